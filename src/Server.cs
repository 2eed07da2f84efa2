/*
 * Starts TCP listeners on ports 80 and 6666 and seeds Global with accounts, friendships and a
 * channel. It then runs two background threads that share Global.Clients under its lock. The
 * listener thread polls every listener once a second and wraps each accepted connection in a
 * Client. The monitor thread sweeps the client list once a second and drops clients that are
 * disconnected, that never attempted ident, or that missed a HiLo probe. Both threads loop until
 * Stop sets StopRequested, and Stop joins the listener thread, so Run must be called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Threading;
using PelriLin.Interfaces;

namespace PelriLin
{
    [Serializable]
    class Server : MarshalByRefObject, IRunnable, ISendable
    {
        static Thread SslListener;
        static Thread Monitor;
        static Thread ListenerThread;
        /// <summary>
        /// Both background loops read this flag on each pass, and Stop sets it. A thread can take
        /// up to one 1000 ms sleep to notice it.
        /// </summary>
        static bool StopRequested = false;
        DateTime Started = DateTime.Now;
        static List<TcpListener> Listeners = new List<TcpListener>(0);
        /// <summary>
        /// The monitor drops a client that has not attempted ident within 5 seconds of
        /// DateConnected.
        /// </summary>
        static TimeSpan NonIdentTimeout = new TimeSpan(0, 0, 5);
        /// <summary>
        /// This is the gap between HiLo probes to accepted clients. A probe that is still
        /// unanswered when the next one falls due gets the client disconnected.
        /// </summary>
        static TimeSpan HiLoPeriod = new TimeSpan(0, 1, 0);

        
        public Server()
        {
           
        }

       
        public void Run()
        {
            // Both listeners are started before any thread exists. If either Start throws, for
            // example because the port is in use, Run stops before any seeding.
            ListenAll(80);
            ListenAll(6666);

                // These four accounts sit at indexes 0 to 3 in insertion order, and the Friend
                // lines below depend on those indexes.
                Global.Accounts.Add(new Account("Alice", "<password-1>"));
                Global.Accounts.Add(new Account("Bob", "<password-2>"));
                Global.Accounts.Add(new Account("Carol", "<password-3>"));
                Global.Accounts.Add(new Account("Dave", "<password-4>"));

                Friend aliceBob = new Friend(Global.Accounts[0], Global.Accounts[1], true);
                Friend carolAlice = new Friend(Global.Accounts[2], Global.Accounts[0], true);
                Friend bobCarol = new Friend(Global.Accounts[1], Global.Accounts[2], true);
                Friend daveAlice = new Friend(Global.Accounts[3], Global.Accounts[0], true);

                // Each Friend is passed to AddFriend on both of the accounts it names.
                Global.Accounts[0].AddFriend(aliceBob);
                Global.Accounts[0].AddFriend(carolAlice);
                Global.Accounts[0].AddFriend(daveAlice);

                Global.Accounts[1].AddFriend(aliceBob);
                Global.Accounts[1].AddFriend(bobCarol);

                Global.Accounts[2].AddFriend(bobCarol);
                Global.Accounts[2].AddFriend(carolAlice);

                Global.Accounts[3].AddFriend(daveAlice);

                // FirstOrDefault yields a null owner if no account has that nickname.
                Global.Channels.Add(new Channel("The_Lounge", Global.Accounts.FirstOrDefault(a => a.Nickname == "Bob")));

            
            ListenerThread = new Thread(Thread_CheckListeners);
            ListenerThread.Start();

            Monitor = new Thread(Thread_MonitorClients);
            Monitor.Start();
        }

        

        public void Stop()
        {
            Global.LogData("Stop requested.  Ceasing operation.");

            // The listener thread ends through its own loop exit, which stops the listeners.
            StopRequested = true;
            // Joining waits for the listener loop to stop its listeners, so no new client is added
            // while the list below is closed.
            ListenerThread.Join();
            lock (Global.Clients)
            {
                foreach (Client c in Global.Clients)
                {
                    // If Abort throws, Close is skipped for that client, and the catch lets the
                    // loop go on to the rest.
                    if (c.TcpClient.Connected)
                    {
                        try
                        {
                            c.Looper.Abort();
                            c.TcpClient.Close();
                        }
                        catch { }
                    }
                }
            }
            Global.DataLogger.Close();
        }

        /// <summary>
        /// Broadcasts the same bytes to every accepted client. The Global.Clients lock keeps the
        /// list fixed during the loop, and each client's Write lock keeps the bytes from
        /// interleaving with other writers. A failed write is ignored.
        /// </summary>
        public void Send(byte[] data)
        {
            lock (Global.Clients)
            {
                foreach (Client c in Global.Clients)
                {
                    if (c.Accepted)
                    {
                        try { lock (c.Write) c.Write.Write(data); }
                        catch { }
                    }
                }
            }

        }
        public static void ListenOn(String IP, int port)
        {
            // IPAddress.Parse throws on a malformed address before anything is added.
            TcpListener t = new TcpListener(IPAddress.Parse(IP), port);
            t.Start();
            Server.Listeners.Capacity += 1;
            Server.Listeners.Add(t);
            Global.LogData(String.Format("Now Listening: {0}:{1}", IP, port));
        }

        public static void ListenAll(int port)
        {
            TcpListener t = new TcpListener(IPAddress.Any, port);
            t.Start();
            Server.Listeners.Capacity += 1;
            Server.Listeners.Add(t);
            Global.LogData(String.Format("Now Listening: {0}:{1}", "All", port));
        }

        public static void UpdateConsole()
        {
        }


        // Thread function that monitors the clients in the background and disconnects any that don't ident quickly.
        public static void Thread_MonitorClients()
        {
            int i = 0;
            bool Looping;
            Client CurrentClient;
            while (!StopRequested)
            {
                lock (Global.Clients)
                {
                    i = 0;
                    while (i < Global.Clients.Count)
                    {
                        Looping = true;
                        CurrentClient = Global.Clients[i];
                        // The checks run in order: disconnected, then ident timeout, then HiLo. At
                        // most one branch acts on a client per pass.
                        if (!CurrentClient.Connected)
                        {
                            Looping = false;
                            Global.Clients.Remove(CurrentClient);
                        }
                        // A client removed as disconnected is checked no further.
                        else if (((DateTime.Now - CurrentClient.DateConnected > NonIdentTimeout) && !CurrentClient.AttemptedIdent))
                        {
                            Looping = false;
                            CurrentClient.Abort();
                            Global.Clients.Remove(CurrentClient);
                            // NonIdentTimeout.Seconds is 5 here.
                            Global.LogData(String.Format("A user didn't attempt ident in {0} seconds; disconnected.", NonIdentTimeout.Seconds));
                        }
                        else if (DateTime.Now - CurrentClient.HiLoSentAt > HiLoPeriod && CurrentClient.Accepted)
                        {
                            // A false flag means no reply was recorded after the previous probe
                            // cleared it.
                            if (!CurrentClient.HiLo_Received)
                            {
                                Global.LogData(String.Format("Disconnecting {0}: HiLo failure.", CurrentClient.Name));
                                CurrentClient.QuitMessage = "HiLo Timeout.";
                                // Closing ends the client's own loop, which tells its friends and channels.
                                CurrentClient.TcpClient.Close();
                                Global.Clients.Remove(CurrentClient);
                                Looping = false;
                            }
                            else
                            {
                                // A probe that fails to write is ignored; the client's own loop
                                // drops it.
                                try { lock (CurrentClient.Write) CurrentClient.Write.Write(ServerEventId.HILO); }
                                catch { }
                                // The clock restarts and the flag is cleared right after the
                                // probe. Example: probe at t=0 with the flag cleared; on the first
                                // pass after t=60 s, a flag that is still false closes the client.
                                CurrentClient.HiLoSentAt = DateTime.Now;
                                CurrentClient.HiLo_Received = false;
                            }
                        }
                        // After a removal, the next client shifts into slot i, so i stays put.
                        // With clients [A,B,C] and B removed at i=1, C moves to index 1 and is
                        // checked next.
                        if (Looping) i++;
                    }
                }
                Server.UpdateConsole();
                Thread.Sleep(1000);
            }
            Global.LogData("Closing the MonitorClients thread.");
        }

        // Thread function that waits for a connection. Upon connection, it passes it
        public static void Thread_CheckListeners()
        {
            int i;
            TcpListener CurrentListener;
            TcpClient Client;
            while (!StopRequested)
            {
                lock (Server.Listeners)
                {
                    for (i = 0; i < Server.Listeners.Count; i++)
                    {
                        CurrentListener = Server.Listeners[i];
                        // Checking Pending first keeps AcceptTcpClient from blocking, so the loop
                        // can still notice StopRequested. At most one connection per listener is
                        // accepted on each pass.
                        if (CurrentListener.Pending())
                        {
                            lock (Global.Clients)
                            {
                                Global.Clients.Capacity += 1;
                                try
                                {
                                    Client = CurrentListener.AcceptTcpClient();
                                    Global.Clients.Add(new PelriLin.Client(Client));
                                }
                                catch
                                {
                                    // This undoes the capacity raised before the accept, covering
                                    // a throw from either AcceptTcpClient or the Client
                                    // constructor.
                                    Global.Clients.Capacity -= 1;
                                }
                            }

                            
                        }
                    }
                }
                Thread.Sleep(1000);
            }
            // The listeners are stopped only after the loop exits, which is the point Stop waits
            // for through Join.
            foreach (TcpListener l in Server.Listeners)
            {
                l.Stop();
            }

            Global.LogData("Closing the Listeners.");

        }
    }
}
