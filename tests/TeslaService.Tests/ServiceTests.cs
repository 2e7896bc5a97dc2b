/*
 * Drives the shared service from outside: HTTP orders to its port, answers on the
 * TeslaService_toService channel, and non-public lifecycle methods called by reflection. Then it
 * checks the portal requests, prompts and event log entries that result. The Users file sets who
 * appears logged on, and Orders holds the arguments the fake shutdown received, so a test reads
 * from there which order was run.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using tesla_windows_service;
using XDMessaging;
using Xunit;
using static TeslaService.Tests.ServiceFixture;

namespace TeslaService.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private static readonly string Users = Path.Combine(Fakes, "users");
        private static readonly string Orders = Path.Combine(Fakes, "orders");
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
            // xUnit builds a new instance for each test, so every test starts with neither file;
            // File.Delete does nothing when the file is absent.
            File.Delete(Users);
            File.Delete(Orders);
        }

        private static string OrdersRun()
        {
            // Empty when nothing was run, as the cancel case expects.
            return File.Exists(Orders) ? File.ReadAllText(Orders) : "";
        }

        // A GET to the service's port from one of this machine's loopback addresses: the status code.
        private static int Get(string from, string path)
        {
            // Port 0 lets the system pick the local port; binding the address makes the service
            // see the call as coming from it.
            using (var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                tcp.Connect("127.0.0.1", 8085);
                NetworkStream stream = tcp.GetStream();
                byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                // The status line, such as "HTTP/1.1 404 Not Found", splits to "404" at index 1.
                return int.Parse(new StreamReader(stream).ReadLine().Split(' ')[1]);
            }
        }

        [Fact]
        public void StartReportsOnAndLogsStartWithTheGivenId()
        {
            Assert.True(Eventually(() => service.Reported(0, "PUT /v1/machines {\"state\":\"on\"}") == 1));
            Assert.True(Eventually(() => service.Reported(0, "POST /v1/machines/1/logs {\"code\":\"start\",\"extra\":\"OK\"}") == 1));
        }

        [Fact]
        public void StopReportsUndefined()
        {
            int mark = service.Requests;
            Call(new TelsaService(), "OnStop");
            // There is no Eventually here, so the report must already have reached the portal when
            // OnStop returns.
            Assert.Equal(1, service.Reported(mark, "PUT /v1/machines {\"state\":\"undefined\"}"));
        }

        [Fact]
        public void PreShutdownReportsOff()
        {
            int mark = service.Requests;
            // 0xF is the Windows service control code for pre-shutdown.
            Call(new TelsaService(), "OnCustomCommand", 0xF);
            Assert.Equal(1, service.Reported(mark, "PUT /v1/machines {\"state\":\"off\"}"));
        }

        [Fact]
        public void OrderWithNoOneLoggedOnRunsTheCommand()
        {
            int mark = service.Requests;
            Assert.Equal(200, Get("127.0.0.1", "/shutdown"));
            Assert.True(Eventually(() => OrdersRun() == "/s /f /d p:0:0 /t 0\n"));
            Assert.Equal(1, service.Reported(mark, "/logs {\"code\":\"shutdown\",\"extra\":\"OK\"}"));
        }

        [Fact]
        public void OrderBeforeTheStartReportGaveTheMachineRunsTheCommand()
        {
            // This service never started, so no start report has given it a machine id.
            Call(typeof(TelsaService).GetField("tesla", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(new TelsaService()), "ActionRestart");
            Assert.True(Eventually(() => OrdersRun() == "/r /f /d p:0:0 /t 0\n"));
        }

        [Theory]
        [InlineData("accept", "btnaccept", "/r /f /d p:0:0 /t 0\n")]
        [InlineData("cancel", "btncancel", "")]
        [InlineData("timeout", "timeout", "/r /f /d p:0:0 /t 0\n")]
        public void OrderWithUsersLoggedOnWaitsForTheirAnswer(string answer, string code, string ordersRun)
        {
            File.WriteAllText(Users, "alice\nbob\n");
            int mark = service.Requests, prompts = service.Prompts;

            Assert.Equal(200, Get("127.0.0.1", "/restart"));
            Assert.True(Eventually(() => service.Prompted(prompts, "restart")));
            Assert.Equal(1, service.Reported(mark, "/logs {\"code\":\"userlogged\",\"extra\":\"alice,bob\"}"));
            // A second order is ignored while the first waits for the answer.
            Assert.Equal(200, Get("127.0.0.1", "/shutdown"));
            // Gives the ignored order time to show up, as a prompt or a second userlogged log,
            // before the answer arrives.
            Thread.Sleep(300);

            new XDMessagingClient().Broadcasters.GetBroadcasterForMode(XDTransportMode.HighPerformanceUI)
                .SendToChannel("TeslaService_toService", answer);
            // Each answer gives its own log code: accept logs btnaccept, cancel logs btncancel and
            // timeout logs timeout; only cancel leaves the command unrun.
            Assert.True(Eventually(() => service.Reported(mark, "/logs {\"code\":\"" + code + "\"") == 1));
            Assert.True(Eventually(() => OrdersRun() == ordersRun));
            Assert.Equal(1, service.Reported(mark, "userlogged"));
            Assert.False(service.Prompted(prompts, "shutdown"));
        }

        [Fact]
        public void CallerFromAnotherAddressGetsNotFound()
        {
            Assert.Equal(404, Get("127.0.0.2", "/shutdown"));
            // This reads the local store that the fixture set up through MONO_EVENTLOG_TYPE and
            // emptied when it started.
            using (var log = new EventLog("Application"))
            {
                Assert.Contains(log.Entries.Cast<EventLogEntry>(),
                    entry => entry.Source == "TeslaService" && entry.Message == "Tesla server NOT verified");
            }
        }
    }
}
