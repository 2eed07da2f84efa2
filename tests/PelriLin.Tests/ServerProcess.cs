/*
 * Starts the built server under mono in an empty temporary working directory and collects its
 * standard output into a locked buffer that tests can poll. Wire is the client side used by every
 * test: it writes events through ReadWrite and renders each received event as its name followed by
 * its fields. Tests connect through ServerProcess so that Dispose can close their sockets before
 * sending the line that stops the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The server binds the fixed ports 80 and 6666 and seeds static lists: one server at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelriLin.Tests
{
    /// <summary>
    /// The built program, started under mono, and the clients a test connects to it.
    /// </summary>
    sealed class ServerProcess : IDisposable
    {
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();
        readonly List<TcpClient> clients = new List<TcpClient>();

        public ServerProcess()
        {
            // Every server gets its own new directory, so nothing one run leaves in its working
            // directory is seen by the next.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // The quotes keep a path containing spaces as one argument to mono.
            Process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Server).Assembly.Location + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = dir
            });
            // Output lines arrive on another thread, so the buffer is locked both here and in
            // Output.
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            // The constructor blocks until the server logs that it listens on 6666, or fails after
            // 20 s.
            WaitFor("Now Listening: All:6666");
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void WaitFor(string text)
        {
            // Polls every 50 ms for up to 20 s; the failure message carries everything logged so
            // far.
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!Output.Contains(text))
            {
                Assert.True(DateTime.Now < until, "Server never logged: " + text + "\n" + Output);
                Thread.Sleep(50);
            }
        }

        public TcpClient Connect()
        {
            TcpClient c = Wire.Connect();
            clients.Add(c);
            return c;
        }

        public TcpClient Guest(string nick)
        {
            TcpClient c = Connect();
            Wire.Send(c, ServerEventId.IDENT, nick);
            // An unregistered nickname is accepted at once as a guest.
            Assert.Equal("IDENT True False", Wire.Next(c));
            return c;
        }

        /// <summary>Logs in to a seeded account and reads the WATCH line of each of its friends.</summary>
        public TcpClient Login(string nick, string pass, params string[] watches)
        {
            TcpClient c = Connect();
            // IDENT and KEY are sent back to back without waiting. The replies are then read in
            // the order the server writes them: IDENT False True, KEY True, IDENT True True.
            Wire.Send(c, ServerEventId.IDENT, nick);
            Wire.Send(c, ServerEventId.KEY, pass);
            Assert.Equal("IDENT False True", Wire.Next(c));
            Assert.Equal("KEY True", Wire.Next(c));
            Assert.Equal("IDENT True True", Wire.Next(c));
            foreach (string w in watches)
                Assert.Equal("WATCH " + w, Wire.Next(c));
            return c;
        }

        public void Dispose()
        {
            // Sockets are closed first; the server then gets 15 s to stop after its line and is
            // killed if it has not exited.
            foreach (TcpClient c in clients) c.Close();
            if (!Process.HasExited)
            {
                Process.StandardInput.WriteLine();
                if (!Process.WaitForExit(15000)) Process.Kill();
            }
        }
    }

    /// <summary>
    /// The client side of the protocol, through the project's own ReadWrite.
    /// </summary>
    static class Wire
    {
        // What follows each event id the server writes: s a string, b a bool.
        static readonly Dictionary<byte, string> Layout = new Dictionary<byte, string>
        {
            { ServerEventId.IDENT, "bb" }, { ServerEventId.KEY, "b" }, { ServerEventId.JOIN, "ss" },
            { ClientEventId.LEAVE, "sss" }, { ClientEventId.DISCO, "ss" }, { ClientEventId.MESSAGE, "sss" },
            { ServerEventId.HILO, "" }, { ClientEventId.CONFLICT, "s" }, { ClientEventId.PROTOERR, "s" },
            { ClientEventId.WATCH, "sbbb" }
        };

        public static TcpClient Connect()
        {
            TcpClient c = new TcpClient("127.0.0.1", 6666);
            // A missing event fails the read after 10 s instead of blocking the test.
            c.ReceiveTimeout = 10000;
            return c;
        }

        public static void Send(TcpClient c, byte id, params string[] args)
        {
            // The id byte goes first, then each string in turn; JOIN is always given a second,
            // empty argument.
            ReadWrite.Write(c, id);
            foreach (string a in args) ReadWrite.Write(c, a);
        }

        /// <summary>Reads one event as its name and fields, separated by spaces.</summary>
        public static string Next(TcpClient c)
        {
            byte id = ReadWrite.ReadByte(c);
            // The event name is the ServerEventId field whose value equals the id; an id with no
            // such field makes First throw.
            string name = typeof(ServerEventId).GetFields().First(f => (byte)f.GetValue(null) == id).Name;
            // Select is lazy: string.Join enumerates it, so the fields are read in order from the
            // stream during the Join. An id missing from Layout throws KeyNotFoundException.
            IEnumerable<string> fields = Layout[id].Select(k => k == 's' ? ReadWrite.ReadString(c) : ReadWrite.ReadBool(c).ToString());
            return string.Join(" ", new[] { name }.Concat(fields));
        }

        public static void AssertClosed(TcpClient c)
        {
            // A read returning 0 bytes means the server has closed the connection.
            Assert.Equal(0, c.GetStream().Read(new byte[1], 0, 1));
            // Assert.Throws requires the exact type Exception, not a subclass.
            Assert.Throws<Exception>(() => ReadWrite.ReadByte(c));
        }
    }
}
