// Stand-in for the power portal's REST API, bound to 127.0.0.1. PUT {api}/machines answers
// {"id": n}, one id for each calling address and the same id each time; POST
// {api}/machines/{id}/logs answers 200. Each request is reported on a line of its own:
// method, path and body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PowerPortal
{
    public class Portal
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private readonly string apiPath;
        private readonly Action<string> report;

        public Portal(string prefix, Action<string> report)
        {
            listener.Prefixes.Add(prefix);
            apiPath = new Uri(prefix).AbsolutePath;
            this.report = report;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }

                HttpListenerRequest request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                report(request.HttpMethod + " " + request.Url.AbsolutePath + " " + body);

                string resource = request.Url.AbsolutePath.Substring(apiPath.Length);
                using (HttpListenerResponse response = context.Response)
                {
                    if (request.HttpMethod == "PUT" && resource == "machines")
                    {
                        string caller = request.RemoteEndPoint.Address.ToString();
                        int id;
                        lock (ids)
                        {
                            if (!ids.TryGetValue(caller, out id))
                            {
                                id = ids.Count + 1;
                                ids[caller] = id;
                            }
                        }
                        byte[] json = Encoding.UTF8.GetBytes("{\"id\": " + id + "}");
                        response.ContentType = "application/json";
                        response.OutputStream.Write(json, 0, json.Length);
                    }
                    else if (request.HttpMethod != "POST" || !Regex.IsMatch(resource, @"^machines/\d+/logs$"))
                    {
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8086/v1/";
            new Portal(prefix, Console.WriteLine).Start();
            Console.WriteLine("Power portal stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
