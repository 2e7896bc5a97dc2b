/*
 * Pairs an HttpListener with an AutoResetEvent so that Tesla.Listen and Tesla.ListenerCallback can
 * pass the listener and a "ready for the next request" signal through the async state object.
 */
using System;
using System.Net;
using System.Threading;

namespace tesla_windows_service
{
    class HttpListenerCallbackState
    {
        private readonly HttpListener _listener;
        private readonly AutoResetEvent _listenForNextRequest;

        public HttpListenerCallbackState(HttpListener listener)
        {
            if (listener == null)
            {
                throw new ArgumentNullException("listener");
            }

            _listener = listener;
            // Starts unsignaled, so Listen blocks until a callback sets it. Being auto-reset, each
            // Set releases exactly one wait.
            _listenForNextRequest = new AutoResetEvent(false);
        }
        public HttpListener Listener
        {
            get { return _listener; }
        }

        public AutoResetEvent ListenForNextRequest
        {
            get { return _listenForNextRequest; }
        }
    }
}
