/*
 * Acts as the other copy of the program over TCP on the machine's own IPv4 address, while the
 * program itself either hosts through its buttons or joins a listener the test opens. Message
 * builds the wire bytes: a type byte followed by the parts. Strings are UTF-8 ending in %, and
 * ushorts and ints come from BitConverter. Peer reads everything its socket receives on a
 * background thread, and Receives polls until an expected message appears anywhere in that stream.
 * Host, Disconnect and JoinAs press buttons and wait on the status label and the player list,
 * adding Diag's text to any failure message. Each test uses its own port, from 10111 to 10114.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    /// <summary>
    /// Group sessions on loopback: the program hosts or joins, and a socket plays the other copy by
    /// speaking the message bytes of NetworkMessages.
    /// </summary>
    [Collection("Program")]
    public class NetworkingTests
    {
        private readonly ProgramFixture program;
        /// <summary>
        /// The first IPv4 address of this machine's host entry. Both the test listeners and the
        /// program's server are reached on it. First throws if the machine has no IPv4 address.
        /// </summary>
        private static readonly IPAddress hostAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);

        public NetworkingTests(ProgramFixture program)
        {
            this.program = program;
            // Resets the port for each test, because one test switches it to 10112.
            CombatAnalysis.internalPort = 10111;
        }

        /// <summary>The other side of a connection, keeping all that it receives.</summary>
        private class Peer : IDisposable
        {
            public readonly Socket Socket;
            private readonly List<byte> received = new List<byte>();

            /// <summary>
            /// The reader thread is a background thread so it cannot keep the test process alive.
            /// Its loop ends when Receive returns 0 because the other end closed, or throws because
            /// Dispose closed the socket; that exception is swallowed.
            /// </summary>
            public Peer(Socket socket)
            {
                Socket = socket;
                new Thread(() =>
                {
                    byte[] buffer = new byte[2048];
                    try
                    {
                        int count;
                        while ((count = Socket.Receive(buffer)) > 0)
                            lock (received) received.AddRange(buffer.Take(count));
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Opens a plain TCP connection to the program's listener and wraps it. Nothing is sent
            /// yet, so the host sees a connection with no Connect message.
            /// </summary>
            public static Peer Join(int port)
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(hostAddress, port);
                return new Peer(socket);
            }

            /// <summary>
            /// Returns a copy taken under the lock, so callers can scan it while the reader keeps
            /// appending.
            /// </summary>
            public byte[] Received
            {
                get { lock (received) return received.ToArray(); }
            }

            public void Send(NetworkMessages.Type type, params object[] parts)
            {
                Socket.Send(Message(type, parts));
            }

            /// <summary>
            /// Returns WaitFor's result, so a message that never arrives gives false rather than an
            /// exception. It matches anywhere in the stream, so earlier or later messages do not
            /// matter.
            /// </summary>
            public bool Receives(NetworkMessages.Type type, params object[] parts)
            {
                byte[] expected = Message(type, parts);
                return ProgramFixture.WaitFor(() => IndexOf(Received, expected) >= 0);
            }

            public void Dispose()
            {
                Socket.Close();
            }
        }

        /// <summary>
        /// Builds type + parts, for example (Connect, (byte)1, "Bob") gives the type byte, then 1,
        /// then the bytes of B, o, b and %. The checks run byte, string, ushort, and everything
        /// else is unboxed as int. A bare number literal therefore takes four bytes and must be
        /// cast to byte to take one, and any other boxed type, such as a long, throws
        /// InvalidCastException.
        /// </summary>
        private static byte[] Message(NetworkMessages.Type type, params object[] parts)
        {
            List<byte> bytes = new List<byte> { (byte)type };
            foreach (object part in parts)
            {
                if (part is byte) bytes.Add((byte)part);
                else if (part is string) bytes.AddRange(Encoding.UTF8.GetBytes(part + "%"));
                else if (part is ushort) bytes.AddRange(BitConverter.GetBytes((ushort)part));
                else bytes.AddRange(BitConverter.GetBytes((int)part));
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Plain sliding search for the first offset where part occurs in data, returning -1 if
        /// there is none. An empty part matches at 0.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
                if (data.Skip(i).Take(part.Length).SequenceEqual(part))
                    return i;
            return -1;
        }

        /// <summary>
        /// Reads a control's Enabled property through program.Ui rather than from the test thread.
        /// </summary>
        private bool Enabled(string button)
        {
            return program.Ui(() => program.Window.Controls[button].Enabled);
        }

        /// <summary>
        /// Text for failure messages: the status label, the Host and Disconnect enabled flags, the
        /// player list, and each open form's type, title and private msgbox_text field read by
        /// reflection. The ?. leaves that field empty on forms that lack it.
        /// </summary>
        private string Diag()
        {
            return program.ControlText("ConnectionStatusLabel") + " " + Enabled("HostButton") + Enabled("DisconnectButton") + " " + string.Join("|", program.ListItems("PlayersListBox"))
                + " " + string.Join("|", program.Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ":" + f.Text + ":" + f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(f))));
        }

        /// <summary>
        /// Clicks Host and waits until the label reads Hosting and Disconnect is enabled.
        /// </summary>
        private void Host()
        {
            program.Click(program.Window, "HostButton");
            Assert.True(ProgramFixture.WaitFor(() => program.ControlText("ConnectionStatusLabel") == "Hosting" && Enabled("DisconnectButton")), "host " + Diag());
        }

        /// <summary>
        /// Waits until the UI is back to Not Connected with Host enabled, then pauses briefly
        /// before the next step.
        /// </summary>
        private void Disconnect()
        {
            program.Click(program.Window, "DisconnectButton");
            Assert.True(ProgramFixture.WaitFor(() => program.ControlText("ConnectionStatusLabel") == "Not Connected" && Enabled("HostButton")), "disconnect " + Diag());
            Thread.Sleep(200);
        }

        /// <summary>
        /// The Connect message carries the class byte followed by one %-terminated string made of
        /// CombatAnalysis.version with the name appended. The join counts as accepted once the host
        /// lists the player as name (class).
        /// </summary>
        private Peer JoinAs(string name, Players.Class playerClass)
        {
            Peer peer = Peer.Join(CombatAnalysis.internalPort);
            peer.Send(NetworkMessages.Type.Connect, (byte)playerClass, CombatAnalysis.version + name);
            Assert.True(ProgramFixture.WaitFor(() => program.ListItems("PlayersListBox").Contains(name + " (" + playerClass + ")")), "join " + Diag());
            return peer;
        }

        [Fact]
        public void HostingShowsTheAddressAndAPortInUseIsReported()
        {
            // While hosting, Host, Connect and Connections are all disabled, and the port box
            // shows the port in use.
            Host();
            Assert.False(Enabled("HostButton") || Enabled("ConnectButton") || Enabled("ConnectionsButton"));
            Assert.Equal("10111", program.ControlText("PortTextBox"));
            Disconnect();

            // Holds port 10112 with a listener of its own, so the program's server cannot bind it.
            // The error dialog is answered with OK, and the UI returns to Not Connected.
            TcpListener taken = new TcpListener(hostAddress, 10112);
            taken.Start();
            try
            {
                CombatAnalysis.internalPort = 10112;
                program.Click(program.Window, "HostButton");
                Assert.StartsWith("Unexpected Error Initializing Server", program.Answer(DialogResult.OK));
                Assert.True(ProgramFixture.WaitFor(() => Enabled("HostButton") && !Enabled("DisconnectButton")));
                Assert.Equal("Not Connected", program.ControlText("ConnectionStatusLabel"));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void AJoiningClientIsToldOfThePlayersThereAndSharesItsPets()
        {
            Host();
            using (Peer bob = JoinAs("Bob", Players.Class.Minstrel))
            {
                // The host announces its own player to a new client as id 1, with class and name,
                // and the assertions below expect Bob as 2 and Cara as 3.
                Assert.True(bob.Receives(NetworkMessages.Type.Connect, (byte)1, (byte)Players.Class.Champion, "Hero"));
                // A client's EnterCombat starts an encounter on the host.
                bob.Send(NetworkMessages.Type.EnterCombat);
                Assert.True(ProgramFixture.WaitForData(() => Data.encounter.underway));
                using (Peer cara = JoinAs("Cara", Players.Class.Hunter))
                {
                    Assert.True(cara.Receives(NetworkMessages.Type.Connect, (byte)2, (byte)Players.Class.Minstrel, "Bob"));
                    Assert.True(cara.Receives(NetworkMessages.Type.EnterCombat, (byte)2));
                    Assert.False(IndexOf(cara.Received, Message(NetworkMessages.Type.EnterCombat, (byte)1)) >= 0);
                    bob.Send(NetworkMessages.Type.ExitCombat);
                    Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.underway));
                    Assert.True(bob.Receives(NetworkMessages.Type.Connect, (byte)3, (byte)Players.Class.Hunter, "Cara"));
                    // Bob names his pet number 0 Fang. The host records Fang as Bob's, and
                    // forwards the name to Cara with Bob's id 2 in front.
                    bob.Send(NetworkMessages.Type.PetName, (byte)0, "Fang");
                    Assert.True(ProgramFixture.WaitForData(() => Players.instance.ContainsPet("Fang") && Players.instance.GetPlayerName("Fang") == "Bob"));
                    Assert.True(cara.Receives(NetworkMessages.Type.PetName, (byte)2, (byte)0, "Fang"));
                    // The user takes the name Fang and drops it again before Bob leaves.
                    lock (CombatAnalysis.dataLock)
                    {
                        List<string> pets = Players.player.petNamesToIds.Keys.ToList();
                        Players.instance.SetUserPets(pets.Concat(new[] { "Fang" }).ToList(), false);
                        Players.instance.SetUserPets(pets, false);
                    }
                }
            }
            // Once both sockets close, the host drops both players and lists only its own.
            Assert.True(ProgramFixture.WaitFor(() => program.ListItems("PlayersListBox").SequenceEqual(new[] { "Hero (Champion)" })), "leave " + Diag());
            Disconnect();
        }

        [Fact]
        public void AClientsFiguresAreTotalledUnderItsNameAndForwarded()
        {
            Host();
            using (Peer bob = JoinAs("Bob", Players.Class.Minstrel))
            using (Peer cara = JoinAs("Cara", Players.Class.Hunter))
            {
                // Each mask packs a damage type with a skill id. Id 4000 is not a known skill, so
                // its damage is filed under Unknown Skill.
                ushort strike = NetworkMessages.ToBitMask(Data.DmgType.Common, Skills.instance["Sword Strike"].skillId);
                ushort unknown = NetworkMessages.ToBitMask(Data.DmgType.Fire, (ushort)4000);
                bob.Send(NetworkMessages.Type.EnterCombat);
                Assert.True(ProgramFixture.WaitForData(() => Data.encounter.underway));
                // Bob's own mob number 7 and restore number 3 are named first. The sleep gives
                // those names time to register before figures that refer to them arrive.
                bob.Send(NetworkMessages.Type.MobName, (byte)7, "Goblin Y");
                bob.Send(NetworkMessages.Type.RestoreName, (byte)3, "Dora");
                Thread.Sleep(200);
                // Damage carries Bob's mob number, the byte 255, the type and skill mask, the
                // amount as an int, and an avoidance and critical mask. Here that is a 250
                // critical hit.
                bob.Send(NetworkMessages.Type.Dmg, (byte)7, (byte)255, strike, 250, NetworkMessages.ToBitMask(Data.AvoidanceType.None, Data.CriticalType.CriticalHit));
                bob.Send(NetworkMessages.Type.Dmg, (byte)7, (byte)255, unknown, 30, (byte)0);
                // This one reaches the host in two reads.
                byte[] taken = Message(NetworkMessages.Type.Taken, (byte)7, (byte)255, NetworkMessages.ToBitMask(Data.DmgType.Fire, Data.DmgSource.Melee), 80, (byte)0);
                // Sends the first 3 bytes, waits, then sends the rest, so the host must join a
                // message that arrives in two reads.
                bob.Socket.Send(taken.Take(3).ToArray());
                Thread.Sleep(200);
                bob.Socket.Send(taken.Skip(3).ToArray());
                bob.Send(NetworkMessages.Type.Heal, (byte)3, (byte)255, Skills.instance["Healing Word"].skillId, 400, (byte)0, (byte)0);
                bob.Send(NetworkMessages.Type.Power, (byte)3, (byte)255, Skills.instance["Sign of Power"].skillId, 60, (byte)0, (byte)0);
                // The dispel counts as a corruption and the interrupt as an interrupt. The
                // interrupt is sent last, so the wait below, on interrupts == 1, follows every
                // earlier message.
                bob.Send(NetworkMessages.Type.Dispell, (byte)7);
                bob.Send(NetworkMessages.Type.Interrupt, (byte)7);

                Assert.True(ProgramFixture.WaitForData(() => Data.mobs.ContainsKey("Goblin Y") && Data.mobs["Goblin Y"].playersDamage.ContainsKey("Bob")
                    && Data.mobs["Goblin Y"].playersDamage["Bob"].playerDmg.totalDmg.interrupts == 1));
                byte mobId;
                lock (CombatAnalysis.dataLock)
                {
                    Data.DmgSummary dmg = Data.mobs["Goblin Y"].playersDamage["Bob"].playerDmg;
                    Assert.Equal(250, dmg.skillDmg["Sword Strike"].dmg);
                    Assert.Equal(1, dmg.skillDmg["Sword Strike"].crits);
                    Assert.Equal(30, dmg.skillDmg["Unknown Skill"].dmg);
                    Assert.Equal(1, dmg.totalDmg.corruptions);
                    Assert.Equal(80, Data.mobs["Goblin Y"].playersTaken["Bob"].sourceTaken[Data.DmgSource.Melee].dmg);
                    Assert.Equal(400, Data.restores["Dora"].playersHeals["Bob"].totalHeals);
                    Assert.Equal(60, Data.restores["Dora"].playersPowers["Bob"].totalPower);
                    // The host gives the mob its own id, which need not be 7, and forwards the
                    // name to Cara under that id.
                    mobId = Sockets.instance.mobIds.namesToIds["Goblin Y"];
                }
                Assert.True(cara.Receives(NetworkMessages.Type.MobName, mobId, "Goblin Y"));
                // The host forwards Bob's damage to Cara with Bob's id 2 in front and the mob
                // number replaced by the host's id.
                Assert.True(cara.Receives(NetworkMessages.Type.Dmg, (byte)2, mobId, (byte)255, strike, 250, NetworkMessages.ToBitMask(Data.AvoidanceType.None, Data.CriticalType.CriticalHit)));
                // The restores data file for the current encounter now names Dora.
                Assert.True(ProgramFixture.WaitFor(() => program.ReadData("CombatAnalysisR" + Utils.PadWithZeros(Data.encounterIndex, 2)).Contains("\"Dora\"")));

                // A PlayerName message renames Bob to Robert on the host, and the host forwards it
                // to Cara with id 2.
                bob.Send(NetworkMessages.Type.PlayerName, (byte)Players.Class.Minstrel, "Robert");
                Assert.True(ProgramFixture.WaitFor(() => program.ListItems("PlayersListBox").Contains("Robert (Minstrel)")));
                Assert.True(cara.Receives(NetworkMessages.Type.PlayerName, (byte)2, (byte)Players.Class.Minstrel, "Robert"));
                bob.Send(NetworkMessages.Type.ExitCombat);
                Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.underway));

                // Closing Bob's socket removes Robert from the list and sends Cara a Disconnect
                // for id 2.
                bob.Dispose();
                Assert.True(ProgramFixture.WaitFor(() => !program.ListItems("PlayersListBox").Contains("Robert (Minstrel)")));
                Assert.True(cara.Receives(NetworkMessages.Type.Disconnect, (byte)2));
            }
            Disconnect();
            Assert.Equal(new[] { "Hero (Champion)" }, program.ListItems("PlayersListBox"));
        }

        [Fact]
        public void TheProgramJoinsAHostListsItsPlayersAndIsLeftAloneWhenItGoes()
        {
            TcpListener listener = new TcpListener(hostAddress, 10113);
            listener.Start();
            try
            {
                // SetAddress runs through Window.Invoke on the UI thread. The listener stands in
                // the host's place on port 10113.
                program.Window.Invoke(new Action(() => program.Window.SetAddress(hostAddress.ToString(), "10113")));
                program.Click(program.Window, "ConnectButton");
                using (Peer host = new Peer(listener.AcceptSocket()))
                {
                    // As a client the program sends no id, only the class and the version joined
                    // to its name.
                    Assert.True(host.Receives(NetworkMessages.Type.Connect, (byte)Players.Class.Champion, CombatAnalysis.version + "Hero"));
                    Assert.True(ProgramFixture.WaitFor(() => program.ControlText("ConnectionStatusLabel") == "Connected"));
                    Assert.False(Enabled("ConnectButton"));
                    // Players and pets sent by the host appear in the list and in the pet map
                    // under the host's ids.
                    host.Send(NetworkMessages.Type.Connect, (byte)1, (byte)Players.Class.Guardian, "Gimli");
                    host.Send(NetworkMessages.Type.PetName, (byte)1, (byte)0, "Boar");
                    Assert.True(ProgramFixture.WaitFor(() => program.ListItems("PlayersListBox").Contains("Gimli (Guardian)")));
                    Assert.True(ProgramFixture.WaitForData(() => Players.instance.GetPlayerName("Boar") == "Gimli"));
                }
                // When the host's socket closes, the program returns to Not Connected with Connect
                // enabled, and keeps only its own player.
                Assert.True(ProgramFixture.WaitFor(() => program.ControlText("ConnectionStatusLabel") == "Not Connected" && Enabled("ConnectButton")));
                Assert.Equal(new[] { "Hero (Champion)" }, program.ListItems("PlayersListBox"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void BlockedFullAndOtherVersionsAreRefusedWithTheirMessage()
        {
            Host();
            // With the host's own address blocked, the host answers Blocked to a new connection
            // before any Connect is sent.
            CombatAnalysis.blockedUsers.Add(new CombatAnalysis.BlockedUser("Me", hostAddress.ToString()));
            using (Peer blocked = Peer.Join(CombatAnalysis.internalPort))
                Assert.True(blocked.Receives(NetworkMessages.Type.Blocked));
            CombatAnalysis.blockedUsers.Clear();
            // With maxPlayers at 1, the host's own player fills the session, so the next
            // connection gets Full. The value is then set back to 12.
            CombatAnalysis.maxPlayers = 1;
            using (Peer full = Peer.Join(CombatAnalysis.internalPort))
                Assert.True(full.Receives(NetworkMessages.Type.Full));
            CombatAnalysis.maxPlayers = 12;
            using (Peer other = Peer.Join(CombatAnalysis.internalPort))
            {
                // A version string other than the host's gets WrongVersion, and no player is
                // added.
                other.Send(NetworkMessages.Type.Connect, (byte)0, "0.1:Old");
                Assert.True(other.Receives(NetworkMessages.Type.WrongVersion));
            }
            Assert.Equal(new[] { "Hero (Champion)" }, program.ListItems("PlayersListBox"));
            Disconnect();

            TcpListener listener = new TcpListener(hostAddress, 10114);
            listener.Start();
            try
            {
                program.Window.Invoke(new Action(() => program.Window.SetAddress(hostAddress.ToString(), "10114")));
                // The program connects to a listener that answers each refusal in turn. The
                // program must show each one's text in a dialog, answered with OK, and return to
                // Not Connected before the next Connect click.
                foreach (KeyValuePair<NetworkMessages.Type, string> refusal in new Dictionary<NetworkMessages.Type, string>
                {
                    { NetworkMessages.Type.Blocked, "Your IP address has been blocked by this Host." },
                    { NetworkMessages.Type.Full, "Unable to connect to Host. Max no of Players connected." },
                    { NetworkMessages.Type.WrongVersion, "Attempted to connect to a Host that is running a different version of the application." },
                })
                {
                    program.Click(program.Window, "ConnectButton");
                    using (Peer host = new Peer(listener.AcceptSocket()))
                    {
                        Assert.True(host.Receives(NetworkMessages.Type.Connect, (byte)Players.Class.Champion, CombatAnalysis.version + "Hero"));
                        host.Send(refusal.Key);
                        Assert.Equal(refusal.Value, program.Answer(DialogResult.OK));
                    }
                    Assert.True(ProgramFixture.WaitFor(() => program.ControlText("ConnectionStatusLabel") == "Not Connected" && Enabled("ConnectButton")));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
