/*
 * Starts a fresh server process for each test through ServerProcess and checks the exact events
 * each socket receives, in the order the server writes them. The tests cover login and its
 * refusals, channels, private messages, disconnects, friend requests and nickname conflicts.
 * Registered logins use the seeded accounts Alice, Bob, Carol and Dave, and disposing the
 * ServerProcess stops the server.
 */
using System.Net.Sockets;
using Xunit;

namespace PelriLin.Tests
{
    /// <summary>
    /// Each job over 127.0.0.1:6666 against the running program.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// A KEY or CONFLICT carrying one of these is answered as a correct password (KEY True,
        /// then IDENT True True). Any other text is answered as wrong.
        /// </summary>
        const string AlicePass = "<password-1>", BobPass = "<password-2>", CarolPass = "<password-3>", DavePass = "<password-4>";

        [Fact]
        public void StartsListeningAndStopsOnALine()
        {
            using (ServerProcess server = new ServerProcess())
            {
                TcpClient zed = server.Guest("Zed");
                // Program.Main stops the server after reading one line, so an empty line ends the
                // process. The test expects it to exit within 15 s, log both stop messages and
                // close Zed's socket.
                server.Process.StandardInput.WriteLine();
                Assert.True(server.Process.WaitForExit(15000));
                Assert.Contains("Stop requested.", server.Output);
                Assert.Contains("Closing the Listeners.", server.Output);
                Wire.AssertClosed(zed);
            }
        }

        [Fact]
        public void IdentAndKeyErrorsAreRefused()
        {
            using (ServerProcess server = new ServerProcess())
            {
                TcpClient c = server.Connect();
                Wire.Send(c, ServerEventId.IDENT, new string('a', 25));
                // A nickname that is too long is refused, but the connection stays open: the next
                // IDENT on it is still answered.
                Assert.Equal("PROTOERR Nickname too long (max length 24).", Wire.Next(c));
                Wire.Send(c, ServerEventId.IDENT, "bad-name");
                Assert.Equal("PROTOERR Nickname contains invalid character (allowed: letters, numbers, _).", Wire.Next(c));
                Wire.AssertClosed(c);
                // Each reserved name needs a new connection, because every refusal closes the
                // socket.
                foreach (string reserved in new[] { "server", "the_lounge" })
                {
                    c = server.Connect();
                    Wire.Send(c, ServerEventId.IDENT, reserved);
                    Assert.Equal("PROTOERR Nickname is a reserved nickname and cannot be used.", Wire.Next(c));
                    Wire.AssertClosed(c);
                }
                c = server.Connect();
                Wire.Send(c, ServerEventId.IDENT, "Bob");
                // A registered nickname is answered IDENT False True and then waits for KEY.
                Assert.Equal("IDENT False True", Wire.Next(c));
                for (int i = 0; i < 3; i++)
                {
                    Wire.Send(c, ServerEventId.KEY, "wrong");
                    Assert.Equal("KEY False", Wire.Next(c));
                }
                // The third wrong KEY is enough to end the session, without a fourth attempt.
                Assert.Equal("PROTOERR You have exhausted your maximum password attempts.", Wire.Next(c));
                Wire.AssertClosed(c);
            }
        }

        [Fact]
        public void GuestsAndARegisteredUserLogInTogether()
        {
            using (ServerProcess server = new ServerProcess())
            {
                server.Guest("Zed");
                server.Guest("Yan");
                TcpClient alice = server.Connect();
                Wire.Send(alice, ServerEventId.IDENT, "alice");
                Assert.Equal("IDENT False True", Wire.Next(alice));
                Wire.Send(alice, ServerEventId.KEY, "wrong");
                Assert.Equal("KEY False", Wire.Next(alice));
                Wire.Send(alice, ServerEventId.KEY, AlicePass);
                Assert.Equal("KEY True", Wire.Next(alice));
                // After a correct KEY comes IDENT True True, then one WATCH line per friend.
                // Across these tests, the first flag is True on the side that sent the request,
                // the second turns True once the request is accepted, and the third is True while
                // that friend is online.
                Assert.Equal("IDENT True True", Wire.Next(alice));
                Assert.Equal("WATCH Bob True True False", Wire.Next(alice));
                Assert.Equal("WATCH Carol False True False", Wire.Next(alice));
                Assert.Equal("WATCH Dave False True False", Wire.Next(alice));

                TcpClient twin = server.Connect();
                Wire.Send(twin, ServerEventId.IDENT, "ZED");
                // "ZED" conflicts with the online "Zed", so nickname matching ignores case.
                Assert.Equal("CONFLICT Another user is logged in with this nickname.", Wire.Next(twin));
                Wire.Send(twin, ServerEventId.CONFLICT, "any");
                // The refusal text itself begins with "CONFLICT", hence the doubled word. The
                // guest Zed has no password for "any" to match.
                Assert.Equal("CONFLICT CONFLICT Resolve failed, invalid password.", Wire.Next(twin));
            }
        }

        [Fact]
        public void ChannelJoinMessageAndLeave()
        {
            using (ServerProcess server = new ServerProcess())
            {
                TcpClient zed = server.Guest("Zed");
                TcpClient alice = server.Login("Alice", AlicePass, "Bob True True False", "Carol False True False", "Dave False True False");
                Wire.Send(zed, ServerEventId.JOIN, "the_lounge", "");
                Assert.Equal("JOIN Zed the_lounge", Wire.Next(zed));
                Wire.Send(alice, ServerEventId.JOIN, "The_Lounge", "");
                Assert.Equal("JOIN Alice The_Lounge", Wire.Next(alice));
                // Zed joined with "the_lounge" and still receives Alice's JOIN to "The_Lounge":
                // channel names match regardless of case, and each echo keeps the sender's
                // spelling.
                Assert.Equal("JOIN Alice The_Lounge", Wire.Next(zed));
                Wire.Send(zed, ServerEventId.JOIN, "The_Lounge", "");
                Assert.Equal("JOIN Zed The_Lounge", Wire.Next(zed));
                Assert.Equal("JOIN Zed The_Lounge", Wire.Next(zed));
                Assert.Equal("JOIN Zed The_Lounge", Wire.Next(alice));

                Wire.Send(alice, ServerEventId.MESSAGE, "The_Lounge", "hi");
                Assert.Equal("MESSAGE Alice The_Lounge hi", Wire.Next(alice));
                Assert.Equal("MESSAGE Alice The_Lounge hi", Wire.Next(zed));
                Wire.Send(alice, ServerEventId.MESSAGE, "@zed", "psst");
                // A target starting with @ names a user, matched regardless of case. Only that
                // user gets the message; Alice's next read is the error below, so no copy came
                // back to her.
                Assert.Equal("MESSAGE Alice @zed psst", Wire.Next(zed));
                Wire.Send(alice, ServerEventId.MESSAGE, "@nobody", "psst");
                // The error quotes the name without its @. A target without @ is taken as a
                // channel name.
                Assert.Equal("PROTOERR No user online with name nobody.", Wire.Next(alice));
                Wire.Send(alice, ServerEventId.MESSAGE, "nochan", "psst");
                Assert.Equal("PROTOERR No channel with name nochan.", Wire.Next(alice));

                Wire.Send(zed, ServerEventId.LEAVE, "The_Lounge", "bye");
                Assert.Equal("LEAVE Zed The_Lounge bye", Wire.Next(zed));
                Assert.Equal("LEAVE Zed The_Lounge bye", Wire.Next(alice));
                Wire.Send(zed, ServerEventId.LEAVE, "The_Lounge", "bye");
                // A second LEAVE is refused, because the first already removed Zed from the
                // channel.
                Assert.Equal("PROTOERR Unable to leave The_Lounge: You are not in it.", Wire.Next(zed));
                Wire.Send(alice, ServerEventId.MESSAGE, "The_Lounge", "after");
                Assert.Equal("MESSAGE Alice The_Lounge after", Wire.Next(alice));
                Wire.Send(alice, ServerEventId.MESSAGE, "@Zed", "next");
                // Zed's next event is this private message, which shows the channel message at 321
                // no longer reached Zed after the LEAVE.
                Assert.Equal("MESSAGE Alice @Zed next", Wire.Next(zed));
            }
        }

        [Fact]
        public void QuitAndDropLeaveChannelsAndTellFriendsOnce()
        {
            using (ServerProcess server = new ServerProcess())
            {
                TcpClient alice = server.Login("Alice", AlicePass, "Bob True True False", "Carol False True False", "Dave False True False");
                TcpClient bob = server.Login("Bob", BobPass, "Alice False True True", "Carol True True False");
                // Bob's login updates the WATCH line Alice already holds for him, turning its
                // online flag True.
                Assert.Equal("WATCH Bob True True True", Wire.Next(alice));
                TcpClient zed = server.Guest("Zed");
                TcpClient yan = server.Guest("Yan");
                TcpClient[] joined = { alice, bob, zed, yan };
                string[] names = { "Alice", "Bob", "Zed", "Yan" };
                // The i-th client's JOIN reaches itself and every earlier joiner. For example, Yan
                // (i = 3) sends one JOIN that all four clients read.
                for (int i = 0; i < joined.Length; i++)
                {
                    Wire.Send(joined[i], ServerEventId.JOIN, "The_Lounge", "");
                    for (int j = 0; j <= i; j++)
                        Assert.Equal("JOIN " + names[i] + " The_Lounge", Wire.Next(joined[j]));
                }

                // A DISCO closes the sender's socket and passes its reason to the remaining
                // channel members.
                Wire.Send(zed, ServerEventId.DISCO, "gone");
                Wire.AssertClosed(zed);
                Assert.Equal("DISCO Zed gone", Wire.Next(alice));
                Assert.Equal("DISCO Zed gone", Wire.Next(bob));
                // Closing the socket without sending DISCO gives an empty reason, hence the
                // trailing space.
                yan.Close();
                Assert.Equal("DISCO Yan ", Wire.Next(alice));
                Assert.Equal("DISCO Yan ", Wire.Next(bob));
                // Alice is both Bob's friend and in his channel, yet she gets one DISCO: her next
                // event is her own message.
                Wire.Send(bob, ServerEventId.DISCO, "bye");
                Assert.Equal("DISCO Bob bye", Wire.Next(alice));

                Wire.Send(alice, ServerEventId.MESSAGE, "The_Lounge", "still");
                Assert.Equal("MESSAGE Alice The_Lounge still", Wire.Next(alice));
            }
        }

        [Fact]
        public void FriendRequestIsSentRepeatedAndAccepted()
        {
            using (ServerProcess server = new ServerProcess())
            {
                TcpClient dave = server.Login("Dave", DavePass, "Alice True True False");
                // Bob is offline, so the request stays pending: it is sent (True) but not yet
                // accepted (False).
                Wire.Send(dave, ServerEventId.WATCH, "Bob");
                Assert.Equal("WATCH Bob True False False", Wire.Next(dave));
                Wire.Send(dave, ServerEventId.WATCH, "Bob");
                Assert.Equal("PROTOERR You have already sent Bob a friend request.", Wire.Next(dave));

                // On login, Bob sees Dave's pending request with all three flags False.
                TcpClient bob = server.Login("Bob", BobPass, "Alice False True False", "Carol True True False", "Dave False False False");
                // Bob sending WATCH back accepts the request, and both sides get updated lines.
                Wire.Send(bob, ServerEventId.WATCH, "Dave");
                Assert.Equal("WATCH Dave False True True", Wire.Next(bob));
                Assert.Equal("WATCH Bob True True True", Wire.Next(dave));

                TcpClient zed = server.Guest("Zed"), carol = server.Connect();
                Wire.Send(carol, ServerEventId.IDENT, "Carol");
                Assert.Equal("IDENT False True", Wire.Next(carol));
                foreach (TcpClient c in new[] { zed, carol })
                {
                    Wire.Send(c, ServerEventId.WATCH, "Dave");
                    // Guest Zed gets nothing back for its WATCH: its next event is its own message
                    // to @Zed. Carol has not sent KEY yet, so she is answered with the
                    // not-identified error.
                    Wire.Send(c, ServerEventId.MESSAGE, "@Zed", "x");
                }
                Assert.Equal("MESSAGE Zed @Zed x", Wire.Next(zed));
                Assert.Equal("PROTOERR You have not successfully IDENT'd yet.", Wire.Next(carol));
            }
        }

        [Fact]
        public void ConflictIsResolvedWithThePassword()
        {
            using (ServerProcess server = new ServerProcess())
            {
                TcpClient old = server.Login("Carol", CarolPass, "Bob False True False", "Alice True True False");
                TcpClient carol = server.Connect();
                Wire.Send(carol, ServerEventId.IDENT, "carol");
                Assert.Equal("CONFLICT Another user is logged in with this nickname.", Wire.Next(carol));
                Wire.Send(carol, ServerEventId.CONFLICT, "wrong");
                Assert.Equal("CONFLICT CONFLICT Resolve failed, invalid password.", Wire.Next(carol));
                Wire.Send(carol, ServerEventId.CONFLICT, CarolPass);
                // The right password logs this connection in as Carol, and the old session's
                // socket is closed.
                Assert.Equal("IDENT True True", Wire.Next(carol));
                Assert.Equal("WATCH Bob False True False", Wire.Next(carol));
                Assert.Equal("WATCH Alice True True False", Wire.Next(carol));
                Wire.AssertClosed(old);
                // Waiting for this log line makes sure the old session is gone before Bob logs in.
                server.WaitFor("Carol Disconnected.");

                server.Login("Bob", BobPass, "Alice False True False", "Carol True True True");
                Assert.Equal("WATCH Bob False True True", Wire.Next(carol));
            }
        }
    }
}
