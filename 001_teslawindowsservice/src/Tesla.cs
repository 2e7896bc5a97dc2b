/*
 * Runs the service's work. It reports the machine's state to a REST API, accepts GET /shutdown and
 * /restart over HTTP from one configured server address, and powers the computer off or reboots
 * it. When no user is logged on, the command runs at once. Otherwise the command is held in ACTION
 * and a WPF client is asked over XDMessaging to prompt; its accept, cancel or timeout reply later
 * runs or drops the command. Stop and Shutdown set stopEvent, which ends the listen loop, and
 * SendLog can post only after SendState has stored a machine id.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Net;
using System.Runtime.InteropServices;
using IWshRuntimeLibrary;
using System.IO;
using tesla_windows_service.TeslaApi;
using System.Management;
using XDMessaging;
using System.Diagnostics;
using System.Configuration;
using System.Threading;
using System.Runtime.CompilerServices;

namespace tesla_windows_service
{
    class Tesla
    {
        /// <summary>
        /// Command lines that ExecuteCommand hands to cmd.exe; while a user prompt is pending,
        /// ACTION holds one of the first two.
        /// </summary>
        private static string SHUTDOWN = "shutdown.exe /s /f /d p:0:0 /t 0";
        private static string REBOOT = "shutdown.exe /r /f /d p:0:0 /t 0";
        /// <summary>
        /// Run from the service's base directory, which GetLoggedUsers makes the current directory
        /// first.
        /// </summary>
        private static string PSLOGGEDON = "PsLoggedon.exe -x -l -accepteula";

        private int requestCounter = 0;
        /// <summary>
        /// The command waiting for a user reply; null means none. While it is set, ActionRestart
        /// and ActionShutdown ignore new requests. It is written both by HTTP callbacks and by the
        /// message handler.
        /// </summary>
        private string ACTION;
        /// <summary>
        /// Replaced by the API's reply on each SendState; SendLog and createShortcut read its id.
        /// </summary>
        private TeslaApi.Machine machine;
        private XDMessagingClient client;
        private IXDBroadcaster broadcaster;
        private IXDListener listener;
        /// <summary>
        /// Shared by Stop, Shutdown and Listen. Once it is set, WaitAny in Listen returns index 1
        /// and the listener is stopped.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        public Tesla()
        {
            Trace.WriteLine("[TESLA] Init Tesla");

            // Obtenim l'usuari actual
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            ManagementObjectCollection collection = searcher.Get();
            // First() takes the single Win32_ComputerSystem row. The name is read once here, so
            // every reply logged later carries the user seen when the service was constructed.
            string Username = (string)collection.Cast<ManagementBaseObject>().First()["UserName"];
            Console.WriteLine(Username);

            client = new XDMessagingClient();
            // The listener and the broadcaster both use HighPerformanceUI mode, so the WPF side
            // has to use the same transport to exchange messages.
            listener = client.Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI);
            broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.HighPerformanceUI);

            listener.RegisterChannel("TeslaService_toService");
            // Handles replies from the WPF client. Messages on other channels, or messages
            // arriving with no pending ACTION, are ignored. Every handled reply clears ACTION, so
            // the next HTTP request can act again.
            listener.MessageReceived += (o, e) =>
            {
                if (e.DataGram.Channel == "TeslaService_toService" && ACTION != null)
                {
                    switch (e.DataGram.Message)
                    {
                        // "accept" and "timeout" both run the pending command; "cancel" only logs
                        // the reply and drops the command.
                        case "accept":
                            Trace.WriteLine("[TESLA] Message received 'accept'");
                            SendLog("btnaccept",Username);
                            ExecuteCommand(ACTION);
                            ACTION = null;
                            break;
                        case "cancel":
                            Trace.WriteLine("[TESLA] Message received 'cancel'");
                            SendLog("btncancel", Username);
                            ACTION = null;
                            break;
                        case "timeout":
                            Trace.WriteLine("[TESLA] Message received 'timeout'");
                            SendLog("timeout", Username);
                            ExecuteCommand(ACTION);
                            ACTION = null;
                            break;
                        // An unknown message drops the pending command without logging anything.
                        default:
                            ACTION = null;
                            break;
                    }
                }
            };
        }

        public void Start()
        {
            Trace.WriteLine("[TESLA] Start");

            // State "on" is reported on a pool thread, so Start returns to the service controller
            // without waiting for the API; that call also rebuilds the desktop shortcut.
            ThreadPool.QueueUserWorkItem(SendStateCallback, "on");

            HttpListener httpListener = new HttpListener();
            string baseUrl = ConfigurationManager.AppSettings["baseUrl"].Replace("[_COMPUTERNAME_]", System.Environment.GetEnvironmentVariable("COMPUTERNAME")).Replace("[_PORT_]", ConfigurationManager.AppSettings["port"]);
            // Fixed port 8085 on any host name. HttpListener prefixes must end with a slash.
            httpListener.Prefixes.Add("http://*:8085/shutdown/");
            httpListener.Prefixes.Add("http://*:8085/restart/");
            httpListener.Start();

            HttpListenerCallbackState httpListenerCallbackState = new HttpListenerCallbackState(httpListener);
            // Listen runs the accept loop on a pool thread; the state object carries the listener
            // and its wake-up event.
            ThreadPool.QueueUserWorkItem(Listen, httpListenerCallbackState);
        }

        public void Stop()
        {
            Trace.WriteLine("[TESLA] OnStop");

            //Signal the Stop event to initiate orderly shutdown.
            stopEvent.Set();
            SendState("undefined");
        }

        public void Shutdown()
        {
            Trace.WriteLine("[TESLA] OnShutdown");

            //Signal the Stop event to initiate orderly shutdown.
            stopEvent.Set();
            // Pre-shutdown reports "off", whereas a plain Stop reports "undefined".
            SendState("off");
        }

        private void Listen(object state)
        {
            Trace.WriteLine("[TESLA] Listen");

            HttpListenerCallbackState httpListenerCallbackState = (HttpListenerCallbackState)state;
            // Each pass posts one BeginGetContext and then blocks. ListenerCallback sets
            // ListenForNextRequest (index 0) as soon as it has taken the context, so the next
            // accept is posted while the earlier request is still being handled. Setting stopEvent
            // makes WaitAny return 1, which stops the listener and ends this thread.
            while (httpListenerCallbackState.Listener.IsListening)
            {
                Trace.WriteLine("[TESLA] Listening");

                httpListenerCallbackState.Listener.BeginGetContext(ListenerCallback, httpListenerCallbackState);
                if (WaitHandle.WaitAny(new WaitHandle[] { httpListenerCallbackState.ListenForNextRequest, stopEvent }) != 0)
                {
                    httpListenerCallbackState.Listener.Stop();
                    return;
                }
            }
        }

        private void ListenerCallback(IAsyncResult ar)
        {
            Trace.WriteLine("[TESLA] ListenerCallback");

            HttpListenerCallbackState httpListenerCallbackState = (HttpListenerCallbackState)ar.AsyncState;
            HttpListenerContext context = null;
            Interlocked.Increment(ref requestCounter);  // simple integer, to track number of requests

            try
            {
                // The finally releases Listen even when EndGetContext throws, so a failed accept
                // does not stall the loop.
                context = httpListenerCallbackState.Listener.EndGetContext(ar);
            }
            catch (Exception e)
            {
                // Event id 101 marks a failed accept; context stays null and the request is
                // dropped just below.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "TeslaService";
                            eventLog.WriteEntry(e.Message, EventLogEntryType.Warning, 101, 0);
                        }
            }
            finally
            {
                httpListenerCallbackState.ListenForNextRequest.Set();
            }

            if (context == null)
            {
                return;
            }
            HttpListenerRequest request = context.Request;

            try
            {
                // Exactly one address is accepted: teslaEnvironment picks which of the three
                // configured server IPs must equal the caller's remote address, compared as
                // strings. An unrecognised environment value matches no branch, so every caller
                // gets a 404.
                if ((ConfigurationManager.AppSettings["teslaEnvironment"] == "production" && request.RemoteEndPoint.Address.ToString() == ConfigurationManager.AppSettings["teslaProductionServerIp"]) || (ConfigurationManager.AppSettings["teslaEnvironment"] == "preproduction" && request.RemoteEndPoint.Address.ToString() == ConfigurationManager.AppSettings["teslaPreproductionServerIp"]) || (ConfigurationManager.AppSettings["teslaEnvironment"] == "development" && request.RemoteEndPoint.Address.ToString() == ConfigurationManager.AppSettings["teslaDevelopmentServerIp"]))
                {
                    Trace.WriteLine("[TESLA] Tesla server verified");

                    // The 200 reply is sent and closed before the method and path are checked. Any
                    // verified caller therefore gets 200 even for other paths or methods, and the
                    // reply is finished before a shutdown starts.
                    using (HttpListenerResponse response = context.Response)
                    {
                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.OutputStream.Close();
                    }

                    switch (request.HttpMethod)
                    {
                        case "GET":
                            // RawUrl must be exactly "/shutdown": "/shutdown" + "/" matches, but
                            // "/shutdown/" becomes "/shutdown//" and does nothing, and the same
                            // happens with a query string.
                            if (request.RawUrl + "/" == "/shutdown/")
                            {
                                Trace.WriteLine("[TESLA] Endpoint /shutdown");
                                ActionShutdown();
                            }

                            if (request.RawUrl + "/" == "/restart/")
                            {
                                Trace.WriteLine("[TESLA] endpoint /restart");
                                ActionRestart();
                            }

                            break;
                    }
                }
                else
                {
                    Trace.WriteLine("[TESLA] Tesla server NOT verified");
                    // Event id 100 records a request from an address other than the configured
                    // server.
                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "TeslaService";
                        eventLog.WriteEntry("Tesla server NOT verified", EventLogEntryType.Information, 100, 0);
                    }
                    using (HttpListenerResponse response = context.Response)
                    {
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        response.OutputStream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Event id 102 covers failures after a context was obtained, including exceptions
                // thrown by ActionShutdown, ActionRestart or GetLoggedUsers.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "TeslaService";
                    eventLog.WriteEntry(e.Message, EventLogEntryType.Warning, 102, 0);
                }
            }
        }

        protected string GetRequestPostData(HttpListenerRequest request)
        {
            // Returns null when the request has no body. Otherwise it reads the whole body using
            // the request's declared encoding, and disposing the reader also closes the input
            // stream.
            if (!request.HasEntityBody)
            {
                return null;
            }
            using (System.IO.Stream body = request.InputStream)
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(body, request.ContentEncoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        protected void ExecuteCommand(string command)
        {
            Trace.WriteLine("[TESLA] Execute command");

            System.Diagnostics.Process process = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            startInfo.FileName = "cmd.exe";
            // cmd.exe /C runs the command line and exits. Close only frees the Process handle and
            // does not wait, so the caller returns while the command is still running; a failure
            // in Start propagates to the caller.
            startInfo.Arguments = "/C " + command;
            process.StartInfo = startInfo;
            process.Start();
            process.Close();
        }

        protected string[] GetLoggedUsers()
        {
            Trace.WriteLine("[TESLA] Get logged users");

            // Sets the process-wide current directory so cmd.exe finds PsLoggedon.exe next to the
            // service binaries.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/C " + PSLOGGEDON;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;
            process.StartInfo = startInfo;
            process.Start();

            // The output is read to the end before WaitForExit, so the child cannot block on a
            // full redirected pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Close();
            // Runs of exactly five spaces are removed, the text is split on CR, LF and tab into
            // non-empty pieces, and every piece equal to the first one is dropped. For example,
            // "Header\r\n     userA\r\n" gives ["Header","userA"] and returns ["userA"]. Empty
            // output returns an empty array, because Where never evaluates split[0].
            string noWhitespaceOutput = output.Replace("     ", "");
            string[] split = noWhitespaceOutput.Split(new string[] { "\r", "\n", "\t" }, StringSplitOptions.RemoveEmptyEntries);
            return split.Where(w => w != split[0]).ToArray();
        }

        /// <summary>
        /// Synchronized locks on this instance, so restart and shutdown requests from concurrent
        /// callbacks run one at a time and see each other's ACTION. While a prompt is pending, the
        /// request is ignored without logging.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void ActionRestart()
        {
            Trace.WriteLine("[TESLA] ActionRestart");

            if (ACTION == null)
            {
                string[] users = GetLoggedUsers();

                Trace.WriteLine("[TESLA] Users logged in: " + users.Length);

                // When no one is logged on, the reboot runs immediately. The "OK" log is posted
                // before the command, so if ExecuteCommand throws, a second log carries the error.
                if (users.Length == 0)
                {
                    Trace.WriteLine("[TESLA] Execute reboot");

                    try
                    {
                        SendLog("restart", "OK");
                        ExecuteCommand(REBOOT);
                    }
                    catch (Exception e)
                    {
                        SendLog("restart", e.Message);
                    }
                }
                else
                {
                    Trace.WriteLine("[TESLA] Send message to WPF");

                    // The logged-on users are logged, ACTION keeps the reboot command, and the WPF
                    // client is asked to prompt; the message handler in the constructor finishes
                    // the job.
                    SendLog("userlogged", string.Join(",", users));

                    ACTION = REBOOT;
                    broadcaster.SendToChannel("TeslaService_toWPF", "restart");
                }
            }
        }

        /// <summary>
        /// Same flow as ActionRestart, but with the shutdown command and the "shutdown" message.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void ActionShutdown()
        {
            Trace.WriteLine("[TESLA] ActionShutdown");

            if (ACTION == null)
            {
                string[] users = GetLoggedUsers();

                Trace.WriteLine("[TESLA] Users logged in: " + users.Length);

                if (users.Length == 0)
                {
                    Trace.WriteLine("[TESLA] Execute shutdown");

                    try
                    {
                        SendLog("shutdown", "OK");
                        ExecuteCommand(SHUTDOWN);
                    }
                    catch (Exception e)
                    {
                        SendLog("shutdown", e.Message);
                    }
                }
                else
                {
                    Trace.WriteLine("[TESLA] Send message to WPF");

                    SendLog("userlogged", string.Join(",", users));

                    ACTION = SHUTDOWN;
                    broadcaster.SendToChannel("TeslaService_toWPF", "shutdown");
                }
            }
        }

        /// <summary>
        /// Adapter for ThreadPool.QueueUserWorkItem, whose callback takes an object.
        /// </summary>
        protected void SendStateCallback(Object state)
        {
            SendState((string)state);
        }

        protected void SendState(string stateMessage)
        {
            Trace.WriteLine("[TESLA] Send state '" + stateMessage + "'");

            TeslaApi.TeslaApi api = new TeslaApi.TeslaApi();
            TeslaApi.State stateClass = new TeslaApi.State();
            stateClass.state = stateMessage;
            // The reply replaces the stored machine on every call, so a call that yields null
            // clears the id that SendLog and createShortcut rely on.
            machine = api.SetState(stateClass);

            // Only the "on" state logs the start and rebuilds the shortcut; failures there are
            // logged rather than thrown out of the pool thread.
            if (stateMessage == "on")
            {
                try
                {
                    SendLog("start", "OK");
                    createShortcut();
                }
                catch (Exception e)
                {
                    SendLog("start", e.Message);
                }
            }
        }

        /// <summary>
        /// Builds a log entry from code and extra and posts it under the stored machine id.
        /// </summary>
        protected void SendLog(string code, string extra)
        {
            Trace.WriteLine("[TESLA] Send log '" + code + "'");

            TeslaApi.TeslaApi api = new TeslaApi.TeslaApi();
            TeslaApi.Log log = new TeslaApi.Log();
            log.code = code;
            log.extra = extra;
            // Until the state call has given the machine its id there is nowhere to log to.
            if (machine != null)
            {
                api.SetLog(log, machine.id);
            }
        }

        private void createShortcut()
        {
            Trace.WriteLine("[TESLA] Create shortcut");

            // Uses the all-users desktop, so the shortcut shows for every user. The old file is
            // deleted and then re-created; File.Delete does not throw when the file is absent.
            string commonDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            const string linkName = @"\No Apagar PC (Tesla).lnk";
            string fullLinkPath = commonDesktopPath + linkName;
            System.IO.File.Delete(fullLinkPath);

            Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")); //Windows Script Host Shell Object
            // Mono has no COM, and there creating the object aborts the runtime instead of throwing.
            if (Type.GetType("Mono.Runtime") != null) throw new PlatformNotSupportedException();
            // WshShell is the Windows Script Host COM object. CreateShortcut returns an object
            // whose properties are set below and written to disk by Save.
            WshShell shell = (WshShell)Activator.CreateInstance(t);
            IWshShortcut lnk = shell.CreateShortcut(fullLinkPath) as IWshShortcut;
            lnk.Arguments = "";
            // TargetPath is a web address ending in this machine's id; an unrecognised environment
            // leaves TargetPath unset.
            switch (ConfigurationManager.AppSettings["teslaEnvironment"])
            {
                case "production":
                    lnk.TargetPath = "https://power-portal.example/#/quick/" + machine.id;
                    break;
                case "preproduction":
                    lnk.TargetPath = "https://pre.power-portal.example:8448/#/quick/" + machine.id;
                    break;
                case "development":
                    lnk.TargetPath = "https://dev.power-portal.example/#/quick/" + machine.id;
                    break;
            }
            // 1 opens the target in a normal window.
            lnk.WindowStyle = 1;
            lnk.Description = "No Apagar PC (Tesla)";
            lnk.WorkingDirectory = @"C:\";
            lnk.IconLocation = AppDomain.CurrentDomain.BaseDirectory + "treeicon.ico";
            lnk.Save();
        }
    }
}
