/*
 * Runs the server side of one connection per Client. The TcpClient constructor wraps the socket's
 * stream in a BinaryReader and BinaryWriter, then starts Thread_ClientLoop on its own thread. That
 * loop reads one command byte at a time, reads the command's fields and replies through Write.
 * Identity goes through IDENT, and then through KEY or CONFLICT for registered nicknames, which
 * sets Name, Account and Accepted; JOIN, MESSAGE and friend requests check Accepted before acting.
 * When the loop ends, the client sends DISCO to friends and channel members, leaves every channel,
 * clears its account's CurrentClient and removes itself from Global.Clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace PelriLin
{
    /// <summary>
    /// Holds state for one connection that other connections' threads also read. When another
    /// client routes a message, friend notice or disconnect here, it looks at Name, Accepted,
    /// Account, Connected and Write.
    /// </summary>
    class Client
    {
        /// <summary>
        /// Set only by the TcpClient constructor and null when built from an SslStream. The read
        /// loop, Abort and every close in this class go through it.
        /// </summary>
        public TcpClient TcpClient;
		public System.Net.Security.SslStream SslStream;
		/// <summary>
		/// One NetworkStream shared by Read and Write, so requests and replies travel over the same
		/// socket.
		/// </summary>
		private NetworkStream Underlying;
        public BinaryReader Read;
        /// <summary>
        /// Other connections' threads lock this writer object while they write a multi-field
        /// message to this client, so their messages' fields stay together.
        /// </summary>
        public BinaryWriter Write;


        /// <summary>
        /// A flag which is set after the user sends a QUIT command. This is to prevent the error handler broadcasting an
        /// unexpected DISCO message.
        /// </summary>
        private bool HasQuit = false;

        /// <summary>
        /// The clients already told of this client's disconnect, so that none is told twice.
        /// </summary>
        private List<Client> NotifiedClients = new List<Client>(0);

        /// <summary>
        /// Client identifier, must be alphanumeric + underscore
        /// </summary>
        public string Name = "";

        /// <summary>
        /// When the client successfully identifies as a user on an account, this will point to the account's class
        /// object.
        /// </summary>
        public Account Account = null;

        /// <summary>
        /// Holds the systemtime that the client was successfully connected
        /// </summary>
        public DateTime DateConnected = DateTime.Now;

        /// <summary>
        /// Holds the mode string of the client
        /// </summary>
        public string Modes = "";

        /// <summary>
        /// Flag representing whether or not the Client is connected via SSL
        /// </summary>
        public bool SSL = false;

        /// <summary>
        /// Whether or not the client is connected, this is mostly redundant at this point.
        /// </summary>
        public bool Connected = true;

        /// <summary>
        /// This defines whether the client is successfully identified and can access the server fully.
        /// </summary>
        public bool Accepted = false;
        /// <summary>
        /// One counter is shared by the KEY and CONFLICT password checks. Each wrong password takes
        /// one off, and once it reaches zero the connection gets PROTOERR and is closed.
        /// </summary>
        public short RemainingPasswordAttempts = 3;

        /// <summary>
        /// The message to send with DISCO messages, this is defined from a QUIT event or presence loss (when
        /// HasQuit is false)
        /// </summary>
        public string QuitMessage = "";

        /// <summary>
        /// Stores the INFO dialog (OS,Version) that the client will eventually send on connect.
        /// </summary>
        private string Info = "No info received from client.";

        /// <summary>
        /// Set when any IDENT command arrives, including one that is later rejected.
        /// </summary>
        public bool AttemptedIdent = false;

        #region Looper Thread
        /// <summary>
        /// Thread running Thread_ClientLoop. It is started by the TcpClient constructor and stopped
        /// by Abort.
        /// </summary>
        public Thread Looper = null;

        #region Hi Lo AntiLag Vars
        /// <summary>
        /// Past lag searching of this value indicates whether the client has responded to the HiLo sent while
        /// inside their Loop() execution.
        /// </summary>
        public bool HiLo_Received = true;

        /// <summary>
        /// Of this HiLo pair, only the HILO command is handled here, and it sets HiLo_Received back
        /// to true.
        /// </summary>
        public DateTime HiLoSentAt = DateTime.Now;
        #endregion

        /// <summary>
        /// Only stores the stream and sets SSL. Unlike the TcpClient constructor, it creates no
        /// reader, no writer and no loop thread.
        /// </summary>
        public Client(System.Net.Security.SslStream SslStream) {
	        this.SslStream = SslStream;
	        SSL = true;
        }

        /// <summary>
        /// Creates a new client class instance, to represent a connected user to the server.
        /// </summary>
        public Client(TcpClient TcpClient)
        {
            this.TcpClient = TcpClient;
            Global.LogData("Incoming user...");
            // Read and Write are created before the thread starts, so the loop never runs against
            // unset streams.
            Underlying = TcpClient.GetStream();
            Read = new BinaryReader(Underlying);
            Write = new BinaryWriter(Underlying);
            // Each connection gets its own thread, so a blocking ReadByte stalls only this client.
            Looper = new Thread(Thread_ClientLoop);
            Looper.Start();
        }

        /// <summary>
        /// Aborts the looper thread and closes the client. NON GRACEFUL SHUTDOWN
        /// </summary>
        public void Abort() {
            // Stops the loop thread, then closes the socket. Any exception from either step is
            // swallowed, so Abort itself never throws.
            try {
                Looper.Abort();
                TcpClient.Close();
            } catch {
				//Meh, abort client.
			}
        }
		#endregion

		#region Notify Operators (client watch)
		/// <summary>
		/// Sends this client one WATCH record for each friend entry on its account. For each
		/// accepted friend whose client is connected, it also tells that friend that this client is
		/// online. A record is the WATCH id, a nickname, a direction flag, the accepted flag and an
		/// online flag. Online is true only when the friendship is accepted and the friend's
		/// CurrentClient exists and is Connected. Called after a successful KEY or CONFLICT login.
		/// </summary>
		private void SendWATCH(Client c) {
			bool isOnline;
			// The lock is taken on c's friend list. Both callers pass this, so it guards the same
			// list the loop walks.
			lock (c.Account.Friends) {
				foreach (Friend friend in this.Account.Friends) {
					try {
						isOnline = false;
						// When the other account sent the request, the other side is Sender and
						// this client's record carries direction false. The else branch covers
						// requests this account sent: it uses Receiver and direction true.
						if (friend.Sender != this.Account) {
							Write.Write(ClientEventId.WATCH);
							Write.Write(friend.Sender.Nickname); //Who
							Write.Write(false); //Status
							Write.Write(friend.Accepted); //Accepted
							if (friend.Accepted) {
								// Counting a friend as online needs both a CurrentClient and
								// Connected. A null CurrentClient means that account has no
								// session.
								if (friend.Sender.CurrentClient != null) {
									if (friend.Sender.CurrentClient.Connected) {
										Write.Write(true); //Online
										isOnline = true;
										Global.LogData(String.Format("WATCH: Notifying {0}", friend.Sender.Nickname));
										// Locks the friend's writer so this five-field message
										// can't interleave with another thread's write. The friend
										// gets direction true because, from their side, they sent
										// the request. Example: B sent A a request that A
										// accepted, and B is online. A's login writes
										// WATCH,B,false,true,true to A and WATCH,A,true,true,true
										// to B.
										lock (friend.Sender.CurrentClient.Write) {
											friend.Sender.CurrentClient.Write.Write(ClientEventId.WATCH);
											friend.Sender.CurrentClient.Write.Write(Name);
											friend.Sender.CurrentClient.Write.Write(true); //status, sent-to
											friend.Sender.CurrentClient.Write.Write(true); //Accepted
											friend.Sender.CurrentClient.Write.Write(true); //Online?
										}
									} else {
										Write.Write(false); //Online
									}
								} else {
									Write.Write(false); //Online
								}
							} else { //Friend not accepted
								Write.Write(false); //Online
							}
							Global.LogData(String.Format("WATCH: {0} {1} Sent: {2} Accepted: {3} Online: {4}", this.Account.Nickname,
								friend.Sender.Nickname, friend.Sender == this.Account, friend.Accepted, isOnline));
						} else {
							Write.Write(ClientEventId.WATCH);
							Write.Write(friend.Receiver.Nickname); //Who
							Write.Write(true); //status
							Write.Write(friend.Accepted); //Accepted
							if (friend.Accepted) {
								if (friend.Receiver.CurrentClient != null) {
									if (friend.Receiver.CurrentClient.Connected) {
										Write.Write(true); //Online
										isOnline = true;
										Global.LogData(String.Format("WATCH: Notifying {0}", friend.Receiver.Nickname));
										lock (friend.Receiver.CurrentClient.Write) {
											friend.Receiver.CurrentClient.Write.Write(ClientEventId.WATCH);
											friend.Receiver.CurrentClient.Write.Write(Name);
											// Here the friend received the request, so they get
											// direction false: from their side, this account sent
											// it.
											friend.Receiver.CurrentClient.Write.Write(false); //status, sent-by
											friend.Receiver.CurrentClient.Write.Write(true); //Accepted
											friend.Receiver.CurrentClient.Write.Write(true); //Online?
										}
									} else {
										Write.Write(false); //Online
									}
								} else {
									Write.Write(false); //Online
								}
							} else { //Friend not accepted
								Write.Write(false); //Online
							}
							Global.LogData(String.Format("WATCH: {0} {1} Sent: {2} Accepted: {3} Online: {4}", this.Account.Nickname,
								friend.Receiver.Nickname, friend.Sender == this.Account, friend.Accepted, isOnline));
						}
					} catch (Exception watchEx) {
						// Logging and continuing means an error on one friend entry does not stop
						// the notices for the remaining entries.
						Global.LogData(String.Format("An error occurred while processing a WATCH notification: {0}", watchEx.Message));
					}
				}
			}
        }
        #endregion

		/// <summary>
		/// Runs while the socket reports connected. Each pass reads one command byte and dispatches
		/// on it, and each case reads all of that command's fields before deciding anything.
		/// Because of this, an early break never leaves unread bytes that would be taken as the
		/// next command. A byte that matches no case is ignored. After the loop, the disconnect
		/// cleanup runs once.
		/// </summary>
		public void Thread_ClientLoop()
		{
			while (TcpClient.Connected) {
				// A throw anywhere in a command, including a read on a dropped socket, lands in
				// the catch below instead of escaping the thread.
				try {
					if (SSL) {
					} else {
                        #region Read
                        // BinaryReader.ReadByte blocks until a byte arrives. It throws
                        // EndOfStreamException when the peer closes, and the catch turns that into
                        // a disconnect.
                        switch (Read.ReadByte()) {
                            case ServerEventId.IDENT: //IDENT
                                AttemptedIdent = true;
                                String nickname = Read.ReadString();
                                // Checks run in this order: length, characters, restricted name.
                                // Only the length failure leaves the socket open, so after a
                                // 25-character nickname the client can still send another IDENT.
                                if (nickname.Length > 24) {
                                    Global.LogData("New client denied due to invalid nickname (length)");
                                    Write.Write(ClientEventId.PROTOERR);
                                    Write.Write("Nickname too long (max length 24).");
                                    break;
                                }
                                if (!Global.ValidName(nickname)) {
                                    Global.LogData("New client denied due to invalid nickname (invalid characters)");
                                    Write.Write(ClientEventId.PROTOERR);
                                    Write.Write("Nickname contains invalid character (allowed: letters, numbers, _).");
                                    TcpClient.Close();
                                    break;
                                }
                                if (Global.IsNameRestricted(nickname)) {
                                    Global.LogData("New client denied due to invalid nickname (name is restricted)");
                                    Write.Write(ClientEventId.PROTOERR);
                                    Write.Write("Nickname is a reserved nickname and cannot be used.");
                                    TcpClient.Close();
                                    break;
                                }
                                // The account lookup ignores case, so IDENT "bob" finds account
                                // "Bob". A null result means the nickname is unregistered.
                                this.Account = Global.Accounts.FirstOrDefault(A => A.Nickname.ToLower() == nickname.ToLower());
								//Resolve conflict in advance
								bool NameOnline;
								lock (Global.Clients) {
									// A name counts as taken only when an Accepted client holds
									// it. Clients still waiting for KEY do not block it.
									NameOnline = Global.Clients.Any(c => c.Name.ToLower() == nickname.ToLower() && c.Accepted);
								}
								// On a conflict, Name is still stored so a later CONFLICT command
								// can find the other holder by it. Accepted stays false.
								if (NameOnline) {
									this.Name = nickname;
									Write.Write(ClientEventId.CONFLICT);
									Write.Write("Another user is logged in with this nickname.");
									Global.LogData(String.Format("{0}: Already online (Conflict; awaiting KEY or new IDENT).", Name));
									break;
								}

                                //We have relevance, set the client nickname and move onto registration-based ident.
                                this.Name = nickname;
                                // Registered names need a KEY. The reply is IDENT with accepted
                                // false and registered true, and Accepted stays false. Name takes
                                // the account's stored spelling, so "bob" becomes "Bob".
                                if (this.Account != null) { //Account requires KEY
                                    this.Name = Account.Nickname;
                                    Write.Write(ServerEventId.IDENT);
                                    Write.Write(false);
									Write.Write(true); //Registered
                                    Global.LogData(String.Format("{0} connected (registered, awaiting key).", Name));
                                } else {
                                    //Unregistered nickname, allow access.
                                    this.Accepted = true;
                                    Write.Write(ServerEventId.IDENT);
                                    Write.Write(true);
									Write.Write(false); //Unregistered
                                    Global.LogData(String.Format("{0} connected (unregistered).", Name));
                                }
                                break;
                            // Precondition: an earlier IDENT must have set Account to a registered
                            // account. The password string is read before any check, so a refused
                            // KEY still consumes it.
                            case ServerEventId.KEY: //KEY
                                string Password = Read.ReadString();
                                bool AccountOnline;
                                // If any Accepted client already uses this account, KEY is refused
                                // before the password is tested. KEY therefore never starts a
                                // second session for one account; the CONFLICT command is the path
                                // for that.
                                lock (Global.Clients) {
                                    AccountOnline = Global.Clients.Any(user => user.Account == this.Account && user.Accepted);
                                }
                                if (AccountOnline) {
                                    Global.LogData(String.Format("CONFLICT: {0} is already logged in on another session.", Name));
                                    Write.Write(ClientEventId.CONFLICT);
                                    Write.Write("Another user is logged in with this nickname.");
                                    break;
                                }
                                // On success the client gets KEY true, then IDENT accepted and
                                // registered. The client then becomes the account's CurrentClient,
                                // which is what friends' later WATCH checks and DISCO notices look
                                // up, and SendWATCH exchanges friend status.
                                if (this.Account.PassTest(Password)) {
                                    //Success
                                    Write.Write(ServerEventId.KEY);
                                    Write.Write(true);
                                    this.Accepted = true;
                                    Write.Write(ServerEventId.IDENT);
                                    Write.Write(true);
									Write.Write(true); //Registered
                                    Global.LogData(String.Format("{0} logged in successfully.", Name));
                                    this.Account.CurrentClient = this;
									this.SendWATCH(this);
                                    break;
                                } else {
                                    Write.Write(ServerEventId.KEY);
                                    Write.Write(false);
                                    // Example: from 3, a first wrong password leaves 2 and the
                                    // connection open. A third wrong password leaves 0, sends
                                    // PROTOERR and closes.
                                    this.RemainingPasswordAttempts--;
                                    Global.LogData(String.Format("{0} failed password login; {1} attempts remain.", Name, this.RemainingPasswordAttempts));
                                    if (this.RemainingPasswordAttempts <= 0) {
                                        Write.Write(ClientEventId.PROTOERR);
                                        Write.Write("You have exhausted your maximum password attempts.");
                                        TcpClient.Close();
                                    }
                                    break;
                                }
                            // Commands that are read and discarded still consume their fields,
                            // which keeps the stream lined up on the next command byte.
                            case ServerEventId.NICK: //NICK, not implemented
                                String NewNick = Read.ReadString();
                                break;
                            case ServerEventId.JOIN: //JOIN
                                string Chan_join = Read.ReadString();
                                string Key = Read.ReadString();
                                if (this.Accepted) {
                                    // Channel names match regardless of case. An empty channel Key
                                    // lets anyone in; otherwise the supplied key must match
                                    // exactly.
                                    Channel Join_Chan = Global.Channels.FirstOrDefault(chan => chan.Name.ToLower() == Chan_join.ToLower());
                                    if (Join_Chan != null) {
                                        if (Join_Chan.Key == "" || Join_Chan.Key == Key) {
                                            //Client is allowed to join the channel
                                            Write.Write(ServerEventId.JOIN);
                                            Write.Write(Name);
                                            Write.Write(Chan_join);
                                            StringBuilder onChan = new StringBuilder();
                                            // The Joined lock is held across the broadcast and the
                                            // add, so no other thread changes the member list
                                            // while it is walked.
                                            lock (Join_Chan.Joined) {
                                                foreach (Client JoinedUser in Join_Chan.Joined) {
                                                    lock (JoinedUser.Write) {
                                                        JoinedUser.Write.Write(ServerEventId.JOIN);
                                                        JoinedUser.Write.Write(Name);
                                                        JoinedUser.Write.Write(Chan_join);
                                                    }
                                                    onChan.Append(JoinedUser.Name);
                                                    onChan.Append(",");
                                                    Global.LogData(String.Format("{0} joined {1}.", Name, Join_Chan.Name));
                                                }
                                                // The Contains check stops a repeat JOIN from
                                                // listing the client twice, but members are still
                                                // sent the JOIN again.
                                                if (!Join_Chan.Joined.Contains(this))
                                                    Join_Chan.Joined.Add(this);
                                            }
                                        } else {
                                            //Incorrect Key
                                            Global.LogData(String.Format("{0} denied joining to {1} (invalid key).", Name, Chan_join));
                                            Write.Write(ClientEventId.PROTOERR);
                                            Write.Write(String.Format("Invalid key for {0}.", Chan_join));
                                        }
                                    } else {
                                        //Invalid channel
                                        Global.LogData(String.Format("{0} denied joining to {1} (invalid channel).", Name, Chan_join));
                                        Write.Write(ClientEventId.PROTOERR);
                                        Write.Write(String.Format("Channel '{0}' does not exist.", Chan_join));
                                    }
                                } else {
                                    //Client not identified
                                    Global.LogData(String.Format("{0} denied joining to {1} (non-successful IDENT).", Name == "" ? "Unidentified Client" : Name, Chan_join));
                                    Write.Write(ClientEventId.PROTOERR);
                                    Write.Write("You have not IDENT'd successfully yet.");
                                }
                                break;
                            case ServerEventId.PART: //PART
                                string Chan_part = Read.ReadString();
                                string Leave_Msg = Read.ReadString();
                                break;
                            case ServerEventId.NAMES: //Generate a list of clients
                                String C = Read.ReadString();
                                break;
                            // LEAVE has no Accepted check. It only requires the client to be in
                            // the named channel.
                            case ServerEventId.LEAVE: //LEAVE
                                string Chan_leave = Read.ReadString();
                                string Leave_Message = Read.ReadString();
                                Channel Leave_Chan = Global.Channels.FirstOrDefault(ch => ch.Name.ToLower() == Chan_leave.ToLower());
                                if (Leave_Chan != null) {
                                    if (Leave_Chan.Joined.Contains(this)) {
                                        lock (Leave_Chan.Joined) {
                                            // Every member, the leaver included, gets LEAVE with
                                            // name, channel and message before the leaver is
                                            // removed.
                                            foreach (Client LeaveUser in Leave_Chan.Joined) {
                                                lock (LeaveUser.Write) {
                                                    LeaveUser.Write.Write(ClientEventId.LEAVE);
                                                    LeaveUser.Write.Write(Name);
                                                    LeaveUser.Write.Write(Leave_Chan.Name);
                                                    LeaveUser.Write.Write(Leave_Message);
                                                }
                                            }
                                            Leave_Chan.Joined.Remove(this);
                                        }
                                    } else {
                                        Write.Write(ClientEventId.PROTOERR);
                                        Write.Write(String.Format("Unable to leave {0}: You are not in it.", Chan_leave));
                                    }
                                } else {
                                    Write.Write(ClientEventId.PROTOERR);
                                    Write.Write(String.Format("Unable to leave {0}: Channel does not exist.", Chan_leave));
                                }
                                break;
                            // Closing the socket first makes this the last pass of the loop.
                            // HasQuit then stops the post-loop cleanup from sending friends a
                            // second DISCO. Each friend told here is recorded in NotifiedClients,
                            // so the channel cleanup skips them.
                            case ServerEventId.DISCO: //DISCO
								String Message_Quit = Read.ReadString();
                                TcpClient.Close();
                                this.HasQuit = true;
                                // Accepted is captured before it is cleared, so friends are told
                                // only when the quitting client had logged in.
                                bool WasAccepted = this.Accepted;
                                this.Accepted = false;
                                Global.LogData(String.Format("{0} is disconnecting: {1}", Name, Message_Quit));
                                this.QuitMessage = Message_Quit;
                                if (this.Account != null) {
                                    if (WasAccepted) {
										// Only accepted friendships get a DISCO. For each one, the
										// other party is whichever of Sender and Receiver is not
										// this account, and they are told only while their client
										// is Connected.
										foreach (Friend friend in this.Account.Friends.Where(friend => friend.Accepted)) {
											if (friend.Sender != this.Account) {
												if (friend.Sender.CurrentClient != null) {
													if (friend.Sender.CurrentClient.Connected) {
														lock (friend.Sender.CurrentClient.Write) {
															friend.Sender.CurrentClient.Write.Write(ClientEventId.DISCO);
															friend.Sender.CurrentClient.Write.Write(this.Account.Nickname);
															friend.Sender.CurrentClient.Write.Write(QuitMessage);
														}
														NotifiedClients.Add(friend.Sender.CurrentClient);
														Global.LogData(String.Format("Notified {0} that {1} quit.", friend.Sender.Nickname, this.Account.Nickname));
													}
												}
											} else {
												if (friend.Receiver.CurrentClient != null) {
													if (friend.Receiver.CurrentClient.Connected) {
														lock (friend.Receiver.CurrentClient.Write) {
															friend.Receiver.CurrentClient.Write.Write(ClientEventId.DISCO);
															friend.Receiver.CurrentClient.Write.Write(this.Account.Nickname);
															friend.Receiver.CurrentClient.Write.Write(QuitMessage);
														}
														NotifiedClients.Add(friend.Receiver.CurrentClient);
														Global.LogData(String.Format("Notified {0} that {1} quit.", friend.Receiver.Nickname, this.Account.Nickname));
													}
												}
											}
										}
                                    }
                                }
                                break;
                            // A target starting with "@" is a private message to an online,
                            // accepted user, matched without case after the "@". Any other target
                            // names a channel. Example: "@Bob" reaches a client named "bob", who
                            // sees the target exactly as sent, "@Bob".
                            case ServerEventId.MESSAGE: //MESSAGE
                                string Chan_msg = Read.ReadString();
                                string Message = Read.ReadString();
                                if (Accepted) {
                                    if (Chan_msg.StartsWith("@")) {
                                        Client U;
                                        lock (Global.Clients) {
                                            U = Global.Clients.FirstOrDefault(c => c.Accepted && c.Name.ToLower() == Chan_msg.Substring(1).ToLower());
                                        }
                                        if (U != null) {
                                            //Person should see this message
                                            lock (U.Write) {
                                                U.Write.Write(ClientEventId.MESSAGE);
                                                U.Write.Write(Name);
                                                U.Write.Write(Chan_msg);
                                                U.Write.Write(Message);
                                            }
                                            Global.LogData(String.Format("[{0}] => {1}: {2}",Name,Chan_msg,Message));
                                        } else {
                                            Write.Write(ClientEventId.PROTOERR);
                                            Write.Write(String.Format("No user online with name {0}.", Chan_msg.Substring(1)));
                                        }
                                    } else {
                                        Channel Chan = Global.Channels.FirstOrDefault(ch => ch.Name.ToLower() == Chan_msg.ToLower());
                                        if (Chan != null) {
                                            // Channels whose Modes contains "n" refuse messages
                                            // from non-members. Without it, any accepted client
                                            // can post to a channel it has not joined.
                                            if (Chan.Modes.Contains("n") && !Chan.Joined.Contains(this)) {
                                                Write.Write(ClientEventId.PROTOERR);
                                                Write.Write(String.Format("Channel {0} has mode +n - no external messages.", Chan.Name));
                                                Global.LogData(String.Format("{0} prevented from speaking in {1} (mode +n, not in channel).",Name,Chan.Name));
                                                break;
                                            }
                                            lock (Chan.Joined) {
                                                // The broadcast covers every member, so a sender who
                                                // is in the channel also receives its own message.
                                                foreach (Client TxUser in Chan.Joined) {
                                                    lock (TxUser.Write) {
                                                        TxUser.Write.Write(ClientEventId.MESSAGE);
                                                        TxUser.Write.Write(Name);
                                                        TxUser.Write.Write(Chan.Name);
                                                        TxUser.Write.Write(Message);
                                                    }
                                                }
                                            }
                                            Global.LogData(String.Format("[{0}] [{1}]: {2}", Name, Chan.Name, Message));
                                        } else {
                                            Write.Write(ClientEventId.PROTOERR);
                                            Write.Write(String.Format("No channel with name {0}.",Chan_msg));
                                            Global.LogData(String.Format("Unable to send message to {0} from {1} as {0} doesn't exist.", Chan_msg, Name));
                                        }
                                    }
                                } else {
                                    Write.Write(ClientEventId.PROTOERR);
                                    Write.Write("You have not successfully IDENT'd yet.");
                                    Global.LogData(String.Format("Unable to send message, {0} has not IDENT'd yet. (Debug: {1})", Name, Accepted ));
                                }
                                break;
                            // PING, NAMESTEST and PROTOERR read nothing after the command byte.
                            case ServerEventId.PING:
                                break;
                            case ServerEventId.HILO:
                                // Marks the outstanding HiLo check as answered.
                                this.HiLo_Received = true;
                                break;
                            case ServerEventId.NAMESTEST:
                                break;
                            case ServerEventId.INFO:
                                // Replaces the default text in Info; here it is only logged.
                                Info = Read.ReadString();
                                Global.LogData(String.Format("Client sent info: {0}",Info));
                                break;
                            case ServerEventId.MODE:
                                byte Mode = Read.ReadByte();
                                string Target1 = Read.ReadString();
                                break;
                            case ServerEventId.REGISTER:
                                Read.ReadString();
                                Read.ReadString();
                                break;
                            case ServerEventId.INVITE:
                                Read.ReadString();
                                Read.ReadString();
                                break;
                            case ServerEventId.KICK:
                                Read.ReadString();
                                Read.ReadString();
                                Read.ReadString();
                                break;
                            case ServerEventId.WHOIS:
                                Read.ReadString();
                                break;
                            case ServerEventId.OPER:
                                Read.ReadString();
                                Read.ReadString();
                                break;
                            // Settles a name clash left by IDENT. Name must already be set,
                            // another accepted client must hold the same name, and this client's
                            // account password must pass. On success the other client's socket is
                            // closed and this client becomes accepted and the account's
                            // CurrentClient, then gets IDENT accepted and registered plus
                            // SendWATCH.
                            case ServerEventId.CONFLICT: //Resolve a nickname conflict
                                string Conflict_Pass = Read.ReadString();
                                if (Name != "") {
                                    Client Other;
                                    lock (Global.Clients) {
                                        Other = Global.Clients.FirstOrDefault(user => user != this && user.Name.ToLower() == Name.ToLower() && user.Accepted);
                                    }
                                    if (Other != null) {
                                        // An unregistered name, with Account null, counts as a
                                        // wrong password and still costs an attempt.
                                        if (this.Account != null && this.Account.PassTest(Conflict_Pass)) {
                                            // The QuitMessage is set before closing the other
                                            // client's socket. When that client's own thread
                                            // leaves its loop, its cleanup sends this text in the
                                            // DISCO notices to its friends and channels.
                                            Other.QuitMessage = "GHOST: Resolving Conflict";
                                            Other.TcpClient.Close();
                                            this.Accepted = true;
                                            this.Account.CurrentClient = this;
                                            Write.Write(ServerEventId.IDENT);
                                            Write.Write(true);
                                            Write.Write(true); //Registered
                                            this.SendWATCH(this);
                                        } else {
                                            // Uses the same counter as KEY, so two wrong KEYs
                                            // followed by one wrong CONFLICT also exhaust it and
                                            // close the connection.
                                            this.RemainingPasswordAttempts--;
                                            Write.Write(ClientEventId.CONFLICT);
                                            Write.Write("CONFLICT Resolve failed, invalid password.");
                                            Global.LogData(String.Format("{0} failed to resolve conflict (invalid password, {1} attempts remaining).", Name, this.RemainingPasswordAttempts));
                                            if (this.RemainingPasswordAttempts <= 0) {
                                                Write.Write(ClientEventId.PROTOERR);
                                                Write.Write("You have exhausted your maximum password attempts.");
                                                TcpClient.Close();
                                            }
                                        }
                                    } else {
                                        Write.Write(ClientEventId.PROTOERR);
                                        Write.Write("Unable to resolve CONFLICT: no other user is connected with your nickname.");
                                    }
                                } else {
                                    Write.Write(ClientEventId.PROTOERR);
                                    Write.Write("No conflict possible; you have not IDENT'd yet.");
                                }
                                break;
                            case ServerEventId.PROTOERR:
                                break;
                            // A friend request needs an accepted client with an Account and an
                            // existing target account; otherwise nothing is sent back. There are
                            // three outcomes. A request this account already sent is refused. A
                            // pending request from the target is accepted instead. Otherwise a
                            // new, unaccepted Friend goes into both accounts' lists.
                            case ServerEventId.WATCH: //Friend request
                                string Username = Read.ReadString();
                                Account Added = Global.Accounts.FirstOrDefault(a => a.Nickname.ToLower() == Username.ToLower());
                                if (Added != null && this.Accepted && this.Account != null) {
                                    // Matching on Receiver finds only requests this account sent.
                                    // A request the target sent shows up through Sender, because
                                    // one Friend object sits in both lists.
                                    bool AlreadySent = this.Account.Friends.FirstOrDefault(f => f.Receiver == Added) != null;
                                    if (AlreadySent) {
                                        Write.Write(ClientEventId.PROTOERR);
                                        Global.LogData(String.Format("{0} duplicated a friend request to {1}.", this.Account.Nickname, Added.Nickname));
                                        Write.Write(String.Format("You have already sent {0} a friend request.", Username));
                                    } else {
                                        Friend Incoming = this.Account.Friends.FirstOrDefault(f => f.Sender == Added);
                                        if (Incoming != null) {
                                            // Accepting changes the shared Friend object, so both
                                            // accounts see it as accepted. This client's reply
                                            // uses direction false because the target sent the
                                            // request, and a connected target gets direction true,
                                            // matching SendWATCH.
                                            Incoming.Accepted = true;
                                            Global.LogData(String.Format("{0} accepted {1}'s friend request.", this.Account.Nickname, Added.Nickname));
                                            Write.Write(ClientEventId.WATCH);
                                            Write.Write(Username);
                                            Write.Write(false); //status
                                            Write.Write(true); //Accepted
                                            if (Added.CurrentClient != null && Added.CurrentClient.Connected) {
                                                Write.Write(true); //Online
                                                lock (Added.CurrentClient.Write) {
                                                    Added.CurrentClient.Write.Write(ClientEventId.WATCH);
                                                    Added.CurrentClient.Write.Write(Name);
                                                    Added.CurrentClient.Write.Write(true); //status
                                                    Added.CurrentClient.Write.Write(true); //Accepted
                                                    Added.CurrentClient.Write.Write(true); //Online
                                                }
                                            } else {
                                                Write.Write(false); //Online
                                            }
                                        } else {
                                            Global.LogData(String.Format("{0} sent a friend request to {1}.", this.Account.Nickname, Added.Nickname));
                                            // The same Friend object goes into both lists, so a
                                            // later accept through either list changes it for
                                            // both. The sender's reply is direction true, not
                                            // accepted, not online.
                                            Friend NewFriend = new Friend(this.Account, Added, false);
                                            this.Account.AddFriend(NewFriend);
                                            Added.AddFriend(NewFriend);
                                            Write.Write(ClientEventId.WATCH);
                                            Write.Write(Username);
                                            Write.Write(true); //status
                                            Write.Write(false); //Accepted
                                            Write.Write(false); //Online
                                        }
                                    }
                                }
                                break;
                            case ServerEventId.UNWATCH:
                                Read.ReadString();
                                Read.ReadBoolean();
                                Read.ReadBoolean();
                                break;

                        }
                        #endregion

                    }
                }
                #region Crash handling
                catch (Exception e) {
					// Any exception in a command is logged under the client's name and ends the
					// connection. Setting Connected to false makes friends' online checks skip
					// this client.
					Global.LogData(String.Format("{0} Crashed: {1}", Name == "" ? "Unidentified Client" : Name, e.Message));
					TcpClient.Close();
					Connected = false;
				}
				#endregion
			}
			#region Disconnect
            //Announce the disconnect to channels.
			Global.LogData(String.Format("{0} Disconnected.", Name == "" ? "Unidentified Client" : Name));
			// Friends get a DISCO here only for accepted clients that did not send DISCO
			// themselves, such as dropped or ghosted sessions. The text is QuitMessage, which is
			// empty unless a CONFLICT set it.
			if (this.Accepted && !HasQuit) {
				if (this.Account != null) {
					//Construct a list of all people in channels client has joined
					if (this.Account != null) {
						// Same pairing as elsewhere: the other party is Sender when this account
						// received the request, and Receiver otherwise. Each send has its own try,
						// so one friend's broken socket does not stop the rest.
						foreach (Friend request in this.Account.Friends.Where(request => request.Accepted)) {
							if (request.Receiver == Account) {
								if (request.Sender.CurrentClient != null) {
									if (request.Sender.CurrentClient.Connected) {
										try {
											lock (request.Sender.CurrentClient.Write) {
												request.Sender.CurrentClient.Write.Write(ClientEventId.DISCO);
												request.Sender.CurrentClient.Write.Write(Name);
												request.Sender.CurrentClient.Write.Write(QuitMessage);
											}
											NotifiedClients.Add(request.Sender.CurrentClient);
											Global.LogData(String.Format("Notified {0} that {1} is disconnecting.", request.Sender.Nickname, Name));
										} catch {
											//Nothing - DISCO message won't be sent as socket crashed.
										}
									}
								}
							} else {
								if (request.Receiver.CurrentClient != null) {
									if (request.Receiver.CurrentClient.Connected) {
										try {
											lock (request.Receiver.CurrentClient.Write) {
												request.Receiver.CurrentClient.Write.Write(ClientEventId.DISCO);
												request.Receiver.CurrentClient.Write.Write(Name);
												request.Receiver.CurrentClient.Write.Write(QuitMessage);
											}
											NotifiedClients.Add(request.Receiver.CurrentClient);
											Global.LogData(String.Format("Notified {0} that {1} is disconnecting.", request.Receiver.Nickname, Name));
										} catch {
											//Nothing - DISCO message won't be sent as socket crashed.
										}
									}
								}
							}
						}
					}
				}
			}
			// Runs for every disconnect. The client is removed from each channel it is in, then
			// the remaining members get DISCO. Members already in NotifiedClients are skipped, and
			// each member told here is added, so someone sharing two channels with this client
			// hears of it once.
			lock (Global.Channels) {
				foreach (Channel Chan in Global.Channels) {
					lock (Chan.Joined) {
						if (Chan.Joined.Contains(this)) {
							Chan.Joined.Remove(this);
							foreach (Client User in Chan.Joined) {
								if (!NotifiedClients.Contains(User)) {
									try {
										lock (User.Write) {
											User.Write.Write(ClientEventId.DISCO);
											User.Write.Write(Name);
											User.Write.Write(QuitMessage);
										}
										NotifiedClients.Add(User);
										Global.LogData(String.Format("Notified {0} that {1} is disconnecting.", User.Name, Name));
									} catch {
										//Nothing - DISCO message won't be sent as socket crashed.
									}
								}
							}
						}
					}
				}
			}

			
			// Marking the client disconnected makes friends' WATCH and DISCO checks treat it as
			// offline.
			this.Connected = false;
            if (this.Account != null) {
                // CurrentClient is cleared only if it still points to this client, so a session
                // that took over the account through CONFLICT keeps its own.
                if (Accepted && this.Account.CurrentClient == this) {
                    this.Account.CurrentClient = null;
                }
            }
			// Removal uses the same lock the IDENT, KEY, MESSAGE and CONFLICT lookups take on
			// Global.Clients.
			lock (Global.Clients) {
				Global.Clients.Remove(this);
			}
			#endregion
		}
    }
}
