/*
 * Runs the send job end to end against a local HTTP server started in the same process. ApiServer
 * claims a free loopback port, hands an HttpListener on that port to STPApi.Program.Serve, and
 * exposes the event URL. xUnit builds one instance for the whole SendTests class and disposes it
 * after the last test. Each test initialises its own STPSend with a fresh cache path, queues
 * events and employees, and sends. It then checks the result, the SendString report and what stays
 * in STPEvents.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace STPSendLibrary.Tests
{
    /// <summary>
    /// This starts the STP API stand-in on a free loopback port for the send tests.
    /// </summary>
    public sealed class ApiServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        public readonly string EndPoint;

        public ApiServer()
        {
            // Binding to port 0 makes the operating system pick an unused port, and the probe is
            // stopped so the HttpListener can bind the same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            Listener.Start();
            // The returned task is discarded, so the server keeps running in the background while
            // the constructor returns.
            _ = STPApi.Program.Serve(Listener);
            EndPoint = $"http://127.0.0.1:{port}/api/STPEvent";
        }

        public void Dispose()
        {
            // This runs once after every test in the class has finished, and it releases the port.
            Listener.Close();
        }
    }

    /// <summary>
    /// These run the send job through STPSend against the STP API stand-in.
    /// </summary>
    public class SendTests : IClassFixture<ApiServer>
    {
        private readonly ApiServer Server;

        public SendTests(ApiServer server)
        {
            Server = server;
        }

        [Fact]
        public async Task SendPostsTheQueuedEventsAndClearsThem()
        {
            string error = "";
            STPSend stp = STPSendTests.Initialised(Server.EndPoint, true, STPSendTests.NewCachePath());
            STPSendTests.AddEvent(stp, "51824753556", "Example Pty Ltd", ref error);
            STPSendTests.AddEmployee(stp, "51824753556", "E1", "123456782", "Jane", ref error);
            STPSendTests.AddEmployee(stp, "51824753556", "E2", "865414088", "John", ref error);
            stp.SingleTouchAddPayEventEmployeeWageAmounts("51824753556", "E1", 1000m, 200m, 0, 0, 0, 0, 0, 0, ref error);

            // The second argument is shown only on failure, so a failed send reports the
            // SendString text.
            Assert.True(await stp.MySingleTouchSendMessage(), stp.SendString());
            Assert.StartsWith("Status: Success", stp.SendString());
            Assert.Contains("51824753556: 2 employee(s) received", stp.SendString());
            Assert.Empty(stp.STPEvents);
        }

        [Fact]
        public async Task SendThatCannotConnectKeepsEveryQueuedEmployee()
        {
            string error = "";
            // The test relies on nothing accepting connections on loopback port 1, so the send
            // cannot connect.
            STPSend stp = STPSendTests.Initialised("http://127.0.0.1:1/api/STPEvent", true, STPSendTests.NewCachePath());
            STPSendTests.AddEvent(stp, "51824753556", "Example Pty Ltd", ref error);
            STPSendTests.AddEmployee(stp, "51824753556", "E1", "123456782", "Jane", ref error);
            STPSendTests.AddEvent(stp, "53004085616", "Second Pty Ltd", ref error);
            STPSendTests.AddEmployee(stp, "53004085616", "E2", "865414088", "John", ref error);

            Assert.False(await stp.MySingleTouchSendMessage());
            // Each of the two events still holds its one employee, so a failed connection drops
            // nothing from the queue.
            Assert.Equal(new[] { 1, 1 }, stp.STPEvents.ConvertAll(x => x.EventRecords.Count));
        }

        [Fact]
        public async Task SendIsRefusedWithoutTheDeclaration()
        {
            string error = "";
            STPSend stp = STPSendTests.Initialised(Server.EndPoint, false, STPSendTests.NewCachePath());
            STPSendTests.AddEvent(stp, "51824753556", "Example Pty Ltd", ref error);

            Assert.False(await stp.MySingleTouchSendMessage());
            Assert.Contains("declaration of authorisation and correctness was not accepted", stp.SendString());
            Assert.Single(stp.STPEvents);
        }

        [Fact]
        public async Task SendOfAnInvalidTfnFailsWithTheServersLine()
        {
            string error = "";
            STPSend stp = STPSendTests.Initialised(Server.EndPoint, true, STPSendTests.NewCachePath());
            STPSendTests.AddEvent(stp, "51824753556", "Example Pty Ltd", ref error);
            STPSendTests.AddEmployee(stp, "51824753556", "E9", "123456789", "Jane", ref error);

            Assert.False(await stp.MySingleTouchSendMessage());
            Assert.StartsWith("Status: Send failed", stp.SendString());
            Assert.Contains("51824753556 E9: TFN 123456789 is not valid", stp.SendString());
            // Unlike a connection failure, a rejection from the server still empties the queue.
            Assert.Empty(stp.STPEvents);
        }
    }
}
