/*
 * Runs one Server inside the test process with shortened timers and checks, over loopback sockets,
 * that clients who ignore keep-alive probes or never IDENT are dropped. Server.Send is also
 * checked against two hand-built Client entries placed in Global.Clients.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PelriLin.Tests
{
    /// <summary>
    /// The server run in this process once, with the keep-alive period and ident timeout shortened.
    /// </summary>
    public sealed class InProcessServer : IDisposable
    {
        readonly Server server = new Server();

        public InProcessServer()
        {
            // Both are private static fields, written through reflection before Run so the started
            // server already uses a 3 s probe period and a 2 s ident limit. Being static, they
            // also hold for any other Server created in this process.
            SetPrivate("HiLoPeriod", TimeSpan.FromSeconds(3));
            SetPrivate("NonIdentTimeout", TimeSpan.FromSeconds(2));
            server.Run();
        }

        static void SetPrivate(string field, TimeSpan value)
        {
            // GetField returns null when no non-public static field has that name, so a renamed
            // field makes this call throw.
            typeof(Server).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    /// <summary>
    /// xUnit creates one InProcessServer for every test of this class, so the tests share its users
    /// and channels, and it disposes the server after the last test.
    /// </summary>
    public class MonitorTests : IClassFixture<InProcessServer>
    {
        /// <summary>Reads the next event, answering up to five keep-alive probes on the way.</summary>
        static string NextAnswering(TcpClient c)
        {
            string e = Wire.Next(c);
            // At most five HILO probes in a row are answered; if a sixth event is still HILO, it
            // is returned as is.
            for (int i = 0; i < 5 && e == "HILO"; i++, e = Wire.Next(c))
                Wire.Send(c, ServerEventId.HILO);
            return e;
        }

        [Fact]
        public void SilentClientsAreDroppedAndTheirChannelKeepsWorking()
        {
            // Accepted in one pass over the listeners, the two silent clients are dropped in one sweep.
            using (TcpClient silent = Wire.Connect())
            using (TcpClient other = new TcpClient("127.0.0.1", 80))
            using (TcpClient answers = Wire.Connect())
            {
                Wire.Send(silent, ServerEventId.IDENT, "Silent");
                Wire.Send(silent, ServerEventId.JOIN, "The_Lounge", "");
                Assert.Equal("IDENT True False", Wire.Next(silent));
                Assert.Equal("JOIN Silent The_Lounge", Wire.Next(silent));
                // This client came in through port 80, yet its JOIN still reaches Silent, who came
                // through 6666.
                Wire.Send(other, ServerEventId.IDENT, "Other");
                Wire.Send(other, ServerEventId.JOIN, "The_Lounge", "");
                Assert.Equal("JOIN Other The_Lounge", Wire.Next(silent));
                Wire.Send(answers, ServerEventId.IDENT, "Answers");
                Wire.Send(answers, ServerEventId.JOIN, "The_Lounge", "");
                Assert.Equal("IDENT True False", NextAnswering(answers));
                Assert.Equal("JOIN Answers The_Lounge", NextAnswering(answers));
                Assert.Equal("JOIN Answers The_Lounge", Wire.Next(silent));

                Assert.Equal("HILO", Wire.Next(silent));
                // Silent and Other never answer, so after one probe period both are dropped; their
                // disconnects may arrive in either order, hence the sort.
                string[] discos = { NextAnswering(answers), NextAnswering(answers) };
                Array.Sort(discos);
                Assert.Equal(new[] { "DISCO Other HiLo Timeout.", "DISCO Silent HiLo Timeout." }, discos);
                Wire.AssertClosed(silent);
                // With both other members gone, the channel still echoes the message to Answers,
                // its one remaining member.
                Wire.Send(answers, ServerEventId.MESSAGE, "The_Lounge", "alone");
                Assert.Equal("MESSAGE Answers The_Lounge alone", NextAnswering(answers));
            }
        }

        [Fact]
        public void ClientThatNeverIdentsIsDisconnected()
        {
            // The 2 s ident limit should close this socket; if it does not, the 10 s receive
            // timeout from Wire.Connect fails the read.
            using (TcpClient c = Wire.Connect())
                Wire.AssertClosed(c);
        }
    }

    public class SendTests
    {
        [Fact]
        public void SendReachesAcceptedClientsOnly()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient accepted = new TcpClient(), waiting = new TcpClient();
            accepted.Connect((IPEndPoint)listener.LocalEndpoint);
            // Each Connect completes before its accept, so the two AcceptTcpClient calls pair with
            // accepted and waiting in that order.
            Client acceptedClient = new Client(listener.AcceptTcpClient()) { Accepted = true };
            waiting.Connect((IPEndPoint)listener.LocalEndpoint);
            Client waitingClient = new Client(listener.AcceptTcpClient());
            listener.Stop();
            lock (Global.Clients)
            {
                Global.Clients.Add(acceptedClient);
                Global.Clients.Add(waitingClient);
            }

            // A Server that was never Run still writes to every Accepted entry in the static list.
            new Server().Send(new byte[] { 1, 2, 3 });
            byte[] got = new byte[3];
            accepted.ReceiveTimeout = 5000;
            // Read may return fewer bytes than asked, so it loops until all three have arrived.
            for (int n = 0; n < 3; ) n += accepted.GetStream().Read(got, n, 3 - n);
            Assert.Equal(new byte[] { 1, 2, 3 }, got);
            // This gives a stray copy time to arrive before checking that the unaccepted client
            // got nothing.
            Thread.Sleep(300);
            Assert.Equal(0, waiting.Available);

            accepted.Close();
            waiting.Close();
        }
    }
}
