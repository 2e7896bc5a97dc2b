using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PowerPortal;
using tesla_windows_service;
using XDMessaging;
using Xunit;

namespace TeslaService.Tests
{
    // The service started as mono-service starts it, reporting to the portal stand-in on
    // 127.0.0.1, with the tests' own PsLoggedon.exe and shutdown.exe beside cmd.exe on PATH.
    public class ServiceFixture : IDisposable
    {
        public static readonly string Fakes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fakes");
        public readonly TelsaService Service;
        private readonly List<string> requests = new List<string>();
        private readonly List<string> prompts = new List<string>();
        private readonly Portal portal;
        private readonly IXDListener toWPF;

        public ServiceFixture()
        {
            string eventLog = Path.Combine(Fakes, "eventlog");
            // Cleared so that entries logged by earlier runs cannot satisfy the event log check of
            // the tests.
            if (Directory.Exists(eventLog)) Directory.Delete(eventLog, true);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            // Prepended, so these fakes are found ahead of any program of the same name further on
            // PATH.
            Environment.SetEnvironmentVariable("PATH", Fakes + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            portal = new Portal("http://127.0.0.1:8087/v1/", line => { lock (requests) requests.Add(line); });
            portal.Start();

            toWPF = new XDMessagingClient().Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI);
            // Registered before the service exists, so no prompt it sends is missed; messages
            // already in the channel folder at this point are never raised.
            toWPF.RegisterChannel("TeslaService_toWPF");
            toWPF.MessageReceived += (o, e) => { lock (prompts) prompts.Add(e.DataGram.Message); };

            Service = new TelsaService();
            Service.OnDebug();
            // Orders need the machine id that the start report brings.
            Eventually(() => Reported(0, "\"code\":\"start\"") > 0);
        }

        public int Requests { get { lock (requests) return requests.Count; } }
        public int Prompts { get { lock (prompts) return prompts.Count; } }

        // How many requests since the mark contain the text.
        public int Reported(int mark, string text)
        {
            // With mark 2 and four lines recorded, only the third and fourth lines are counted.
            lock (requests) return requests.Skip(mark).Count(line => line.Contains(text));
        }

        public bool Prompted(int mark, string message)
        {
            lock (prompts) return prompts.Skip(mark).Contains(message);
        }

        public static void Call(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        public static bool Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Gives up after ten seconds with false instead of throwing, so callers wrap it in
                // Assert.True.
                if (watch.Elapsed > TimeSpan.FromSeconds(10)) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Call(Service, "OnStop");
            portal.Stop();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
