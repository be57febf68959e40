/*
 * Runs the TCP link that shares combat events between instances of the application. One instance
 * hosts and relays what each client sends to the others, and every other instance connects as a
 * client. The host thread binds, listens and accepts sockets. Each accepted socket's first read
 * goes through a handshake that registers a player and replays the current state, and later reads
 * go through OnStdReceive. A client connects, registers its one socket, announces itself and then
 * reads the same way. The static flags, Players.instance and Sockets.instance are shared across
 * threads under connectionLock and dataLock, and wherever both locks are held, connectionLock is
 * taken first.
 */
namespace WindowsFormsApplication1 {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    internal class Networking {
        /// <summary>
        /// True once this instance is listening as host. It makes Send stamp and relay player ids,
        /// makes OnStdReceive find the sender by socket, and makes CloseConnection drop one player
        /// instead of the whole session. Disconnect sets it back to false.
        /// </summary>
        public static bool server;
        /// <summary>
        /// The listening socket. Disconnect closes it and sets it to null, which makes the blocking
        /// Accept in StartServer throw and ends the accept loop.
        /// </summary>
        public static Socket serverSocket;
        /// <summary>
        /// Written by Connect.OnConnect only while StartClient is still waiting, and read by
        /// StartClient when its fixed wait ends.
        /// </summary>
        public static bool connected;
        /// <summary>
        /// Guard against re-entry during teardown. While it is set, Disconnect and CloseConnection
        /// return at once, so sockets closed by Sockets.instance.Clear do not start another
        /// teardown.
        /// </summary>
        public static bool disconnecting;

        public static void InitServer() {
            // StartServer loops on Accept for as long as the host runs, so it is handed to
            // Utils.InitThread instead of being called on the caller's thread.
            Utils.InitThread(StartServer);
        }

        /// <summary>
        /// Host setup and accept loop. The buttons are disabled first and only come back through
        /// the failure paths or the UI changes made after the listener is up.
        /// </summary>
        private static void StartServer() {
            CombatAnalysis.instance.SetEnabledButtons(CombatAnalysis.EnabledButtons.None, false);

            IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
            IPAddress[] ipAddresses = ipHostInfo.AddressList;
            IPAddress ipAddress = null;
            // The first IPv4 entry in the host's address list is the one bound. Later entries,
            // including other IPv4 ones, are ignored.
            for (int i = 0; i < ipAddresses.Length; i++) {
                if (ipAddresses[i].AddressFamily == AddressFamily.InterNetwork) {
                    ipAddress = ipAddresses[i];
                    break;
                }
            }

            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, CombatAnalysis.internalPort);
            serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try {
                serverSocket.Bind(localEndPoint);
                // At most 10 connections may wait in the backlog between Accept calls.
                serverSocket.Listen(10);
            }
            catch (Exception e) {
                // If binding or listening fails, all buttons are re-enabled and the thread ends
                // with server still false, so nothing else has to be undone.
                MessageBox.Show("Unexpected Error Initializing Server:\n\n" + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                CombatAnalysis.instance.SetEnabledButtons(CombatAnalysis.EnabledButtons.All, false);
                return;
            }

            // Shown in place of the address when the lookup below fails. The lookup's exceptions
            // are swallowed so that an offline host still serves.
            string extIpAddress = "Unable to Retrieve IP Address";
            try {
                // The first run of digits and dots in the returned page is taken as the public
                // address and shown with the port, for clients outside the local network to type
                // in.
                using (WebClient webClient = new WebClient())
                    extIpAddress = Regex.Match(webClient.DownloadString("http://checkip.dyndns.org/"), @"[\d\.]+").ToString();
            }
            catch (Exception) { }

            CombatAnalysis.instance.SetEnabledButtons(CombatAnalysis.EnabledButtons.Disconnect, true);
            CombatAnalysis.instance.SetAddress(extIpAddress, CombatAnalysis.internalPort.ToString());
            CombatAnalysis.instance.SetConnectionStatus(CombatAnalysis.ConnectionStatus.Server);
            // Set only after listening has succeeded, so Send begins stamping player ids only when
            // there are clients to relay to.
            server = true;

            try {
                while (true) {
                    //Waits for all the connections with clients
                    Socket clientSocket = serverSocket.Accept();
                    // Matches the socket buffers to the 2048-byte read buffer in ReceiveData.
                    clientSocket.ReceiveBufferSize = ReceiveData.bufferSize;
                    clientSocket.SendBufferSize = ReceiveData.bufferSize;
                    clientSocket.DontFragment = true;

                    // Only an IP endpoint has an address that can be checked against the block
                    // list, so any other kind of endpoint is dropped without a reply.
                    if (!(clientSocket.RemoteEndPoint is IPEndPoint)) {
                        clientSocket.Close();
                        continue;
                    }
                    IPEndPoint remoteIpEndPoint = (IPEndPoint)clientSocket.RemoteEndPoint;
                    if (CombatAnalysis.Blocked(remoteIpEndPoint.Address.ToString())) {
                        // SendTo writes synchronously, so the Blocked reply is already handed to
                        // the socket before Close(2), which lingers up to 2 seconds for unsent
                        // data.
                        SendTo(NetworkMessages.Type.Blocked, new NetworkMessages.NetworkMessage(), clientSocket);
                        clientSocket.Close(2);
                        continue;
                    }
                    // A refused client gets Full and is closed before it reaches the handshake, so
                    // it never gets a player id.
                    if (Players.instance.Count() >= CombatAnalysis.maxPlayers) {
                        SendTo(NetworkMessages.Type.Full, new NetworkMessages.NetworkMessage(), clientSocket);
                        clientSocket.Close(2);
                        continue;
                    }

                    lock (CombatAnalysis.connectionLock) {
                        try {
                            ReceiveData data = new ReceiveData(clientSocket);
                            // Each accepted socket gets its own ReceiveData. Its first read goes
                            // to ServerFirstReceive for the handshake, and later reads are
                            // switched to StdReceive by Receive.
                            clientSocket.BeginReceive(data.buffer, 0, ReceiveData.bufferSize, SocketFlags.None, ServerFirstReceive, data);
                        }
                        catch (Exception e) {
                            if (e is SocketException || e is ObjectDisposedException) {
                                // A socket that fails before its first read is closed alone. It is
                                // not yet in Sockets.instance, so CloseConnection removes no
                                // player for it.
                                CloseConnection(clientSocket, e.Message);
                            }
                            else {
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                // Accept throws once serverSocket is closed, and socket errors here end the host
                // session through Disconnect. Any other exception is rethrown.
                if (e is SocketException || e is ObjectDisposedException) {
                    Disconnect(e.Message);
                }
                else {
                    throw;
                }
            }
        }

        public static void InitClient() {
            // StartClient blocks for its connect wait, so it is handed to Utils.InitThread.
            Utils.InitThread(StartClient);
        }

        /// <summary>
        /// Client path: parse the target, connect within a fixed wait, register the socket, send
        /// this player's state, then start reading.
        /// </summary>
        private static void StartClient() {
            CombatAnalysis.instance.SetEnabledButtons(CombatAnalysis.EnabledButtons.None, false);

            IPEndPoint remoteEP = null;
            try {
                // Convert.ToInt32 throws FormatException for non-numeric text such as "abc".
                // IPEndPoint throws ArgumentOutOfRangeException for ports outside 0 to 65535, such
                // as 70000. Both lead to the input message below.
                remoteEP = new IPEndPoint(IPAddress.Parse(CombatAnalysis.instance.IPAddressTextBox.Text), Convert.ToInt32(CombatAnalysis.instance.PortTextBox.Text));
            }
            catch (Exception e) {
                if (e is FormatException || e is ArgumentOutOfRangeException) {
                    MessageBox.Show("Invalid IP Address or Port Number.", "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    CombatAnalysis.instance.SetEnabledButtons(CombatAnalysis.EnabledButtons.All, false);
                    return;
                }
                else {
                    throw;
                }
            }

            Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // The lock is held through the whole wait, so no send, receive or teardown that needs
            // connectionLock can run on other threads during the attempt.
            lock (CombatAnalysis.connectionLock) {
                try {
                    // Reset before each attempt so that a success left over from an earlier
                    // attempt cannot pass the check below.
                    connected = false;
                    Connect connect = new Connect(clientSocket);
                    clientSocket.BeginConnect(remoteEP, connect.OnConnect, null);
                    // The wait is always the full 5 seconds, even when the connection completes
                    // sooner.
                    Thread.Sleep(5000);
                    // Cleared after the wait so that a connection completing later does not set
                    // connected for an attempt already given up.
                    connect.waiting = false;
                    if (!connected) {
                        clientSocket.Close();
                        // A timeout is turned into a SocketException so that it shares the
                        // connection error message with a real connect failure.
                        throw new SocketException(); //Connection timed out.
                    }
                }
                catch (SocketException) {
                    MessageBox.Show("Error connecting with Server.\n\nCheck that you have entered the IP Address & Port correctly.\nAlso ensure that the host has port forwarding set up if they are connected to the internet via a router.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    CombatAnalysis.instance.SetEnabledButtons(CombatAnalysis.EnabledButtons.All, false);
                    return;
                }
            }

            CombatAnalysis.instance.SetEnabledButtons(CombatAnalysis.EnabledButtons.Disconnect, false);
            CombatAnalysis.instance.SetConnectionStatus(CombatAnalysis.ConnectionStatus.Client);

            lock (CombatAnalysis.connectionLock) {
                // On a client the only registered socket is the link to the host, stored under
                // player id 0.
                Sockets.instance.AddSocket(clientSocket, 0);
                // The Connect name is the version string followed by the player name. With a
                // version "v3" and a name "Bob" it is "v3Bob". The host rejects any name without
                // its own version prefix and strips that prefix.
                Send(NetworkMessages.Type.Connect, new NetworkMessages.StringIdMessage(CombatAnalysis.version + Players.player.name, (byte)Players.player.playerClass));
                lock (CombatAnalysis.dataLock) {
                    // Pet, restore and mob names are replayed so the host can turn this client's
                    // numeric ids into names. A client never stamps player ids, because server is
                    // false here.
                    foreach (KeyValuePair<byte, string> kP in Players.player.petIdsToNames) {
                        Send(NetworkMessages.Type.PetName, new NetworkMessages.StringIdMessage(kP.Value, kP.Key));
                    }
                }
                foreach (KeyValuePair<byte, string> kP in Sockets.instance.restoreIds.idsToNames) {
                    Send(NetworkMessages.Type.RestoreName, new NetworkMessages.StringIdSocketMessage(kP.Value, kP.Key));
                }
                foreach (KeyValuePair<byte, string> kP in Sockets.instance.mobIds.idsToNames) {
                    Send(NetworkMessages.Type.MobName, new NetworkMessages.StringIdSocketMessage(kP.Value, kP.Key));
                }
            }

            try {
                ReceiveData data = new ReceiveData(clientSocket);
                // A client goes straight to StdReceive. The handshake step exists only on the host
                // side.
                clientSocket.BeginReceive(data.buffer, 0, ReceiveData.bufferSize, SocketFlags.None, StdReceive, data);
            }
            catch (Exception e) {
                if (e is SocketException || e is ObjectDisposedException) {
                    CloseConnection(clientSocket, e.Message);
                }
                else {
                    throw;
                }
            }
        }

        public static void InitDisconnect() {
            // Disconnect waits for connectionLock, so it is handed to Utils.InitThread.
            Utils.InitThread(Disconnect);
        }

        private static void Disconnect() {
            // A null message marks a disconnect the user asked for, which only changes the log
            // line.
            Disconnect(null);
        }

        /// <summary>
        /// Ends the whole session, whether hosting or connected. The first caller sets
        /// disconnecting and the order is: sockets, players, listener, UI, then the server flag.
        /// The flag is cleared after the lock so that later connections can be torn down.
        /// </summary>
        public static void Disconnect(string errorMsg) {
            if (disconnecting) return;
            disconnecting = true;
            lock (CombatAnalysis.connectionLock) {
                // Clearing the sockets first means any send or receive callback that fails during
                // the rest of teardown finds the guard set and returns.
                Sockets.instance.Clear();
                lock (CombatAnalysis.dataLock) {
                    Players.instance.Clear();
                }
                if (serverSocket != null) {
                    serverSocket.Close();
                    serverSocket = null;
                }

                CombatAnalysis.instance.SetConnectionStatus(CombatAnalysis.ConnectionStatus.NotConnected);
                CombatAnalysis.instance.SetEnabledButtons(CombatAnalysis.EnabledButtons.All, false);
                CombatAnalysis.instance.UpdateListBox();
                CombatAnalysis.PlayerExitedCombat();
                server = false;
            }
            disconnecting = false;
            if (errorMsg == null)
                Console.Out.WriteLine("Disconnected");
            else
                Console.Out.WriteLine("Connection to Server Terminated:\n"+errorMsg);
        }

        /// <summary>
        /// Handles the loss of one socket. On a client any lost socket ends the session. On the
        /// host only a socket that finished the handshake has a player to remove and announce, and
        /// any other socket is just closed. The nested lock on connectionLock is safe for callers
        /// that already hold it, because C# locks are re-entrant on the same thread.
        /// </summary>
        private static void CloseConnection(Socket socket, string errorMsg) {
            if (disconnecting) return;
            socket.Close();
            if (!server) Disconnect(errorMsg);
            else if (Sockets.instance.Contains(socket)) {
                byte playerId;
                string playerName;
                lock (CombatAnalysis.connectionLock) {
                    lock (CombatAnalysis.dataLock) {
                        // The id and name are read before the player is removed, because both are
                        // needed after the removal for the announcement and the log.
                        playerId = Sockets.instance.GetPlayerId(socket);
                        playerName = Players.instance[playerId].name;
                        Players.instance.RemovePlayer(playerId);
                    }
                    CombatAnalysis.instance.UpdateListBox();
                    Sockets.instance.RemoveSocket(socket);
                }
                // Tells the remaining clients which player left. The id is stamped into the
                // message, and any socket still mapped to that id would be skipped.
                Send(NetworkMessages.Type.Disconnect, new NetworkMessages.PlayerIdMessage(), true, playerId);
                CombatAnalysis.PlayerExitedCombat();
                Console.Out.WriteLine("Connection to "+playerName+" Terminated:\n"+errorMsg);
            }
        }
        
        public static void Send(NetworkMessages.Type type, NetworkMessages.NetworkMessage msg) {
            // On the host, outgoing messages are stamped with player id 0, which marks them as the
            // host's own. RestoreName and MobName are never stamped, because receivers file those
            // names against the sending socket, not against a player.
            Send(type, msg, server && type != NetworkMessages.Type.RestoreName && type != NetworkMessages.Type.MobName, 0);
        }

        /// <summary>
        /// Frames one message and queues it on every registered socket. Dmg, Taken, Heal and Power
        /// are dropped here when the matching setting is off, and that includes ones being relayed
        /// for clients.
        /// </summary>
        private static void Send(NetworkMessages.Type type, NetworkMessages.NetworkMessage msg, bool forwarding, byte playerId) {
            if (type == NetworkMessages.Type.Dmg && !CombatAnalysis.sendDmgInfo) return;
            if (type == NetworkMessages.Type.Taken && !CombatAnalysis.sendTakenInfo) return;
            if (type == NetworkMessages.Type.Heal && !CombatAnalysis.sendHealInfo) return;
            if (type == NetworkMessages.Type.Power && !CombatAnalysis.sendPowerInfo) return;
            List<byte> byteData = new List<byte>();
            // A frame is one type byte followed by the message's own bytes. There is no length
            // field, so receivers must know each type's layout.
            byteData.Add((byte)type);
            byteData.AddRange(msg.GetBytes());
            // When forwarding, the first message byte is overwritten with the player id plus one,
            // so id 3 is sent as 4. This needs GetBytes to return at least one byte.
            if (forwarding) byteData[1] = (byte)(playerId+1);
            if (CombatAnalysis.printDebugMsgs)
                Console.Out.WriteLine("Sending Message (to all): " + NetworkMessages.TypeToString(type) + msg.ToString());
            lock (CombatAnalysis.connectionLock) {
                List<Socket> sent = new List<Socket>();
                try {
                    // A copy, since a socket that fails is removed while the others are still sent to.
                    foreach (KeyValuePair<Socket, Sockets.SocketIds> socketInfo in Sockets.instance.socketInfo.ToList()) {
                        // The player the message came from is skipped, so a relayed event is not
                        // echoed back to its sender.
                        if (forwarding && socketInfo.Value.playerId == playerId) continue;
                        if (!sent.Contains(socketInfo.Key)) {
                            try {
                                SendData data = new SendData(socketInfo.Key);
                                // Each send is asynchronous and gets its own array from ToArray.
                                // Completion and failure are handled by SendData.OnSend on another
                                // thread.
                                socketInfo.Key.BeginSend(byteData.ToArray(), 0, byteData.Count, SocketFlags.None, data.OnSend, null);
                                sent.Add(socketInfo.Key);
                            }
                            catch (Exception e) {
                                if (e is SocketException || e is ObjectDisposedException) {
                                    // CloseConnection can remove this socket from socketInfo,
                                    // which the snapshot taken above allows while the loop goes
                                    // on.
                                    CloseConnection(socketInfo.Key, e.Message);
                                }
                                else {
                                    throw;
                                }
                            }
                        }
                    }
                }
                catch (InvalidOperationException) {
                }
            }
        }

        public static void SendTo(NetworkMessages.Type type, NetworkMessages.NetworkMessage msg, Socket socket) {
            // A plain reply to one socket, with no player id stamped.
            SendTo(type, msg, false, 0, socket);
        }

        /// <summary>
        /// Same filtering and framing as Send, but for one socket and written synchronously. The
        /// handshake uses it with forwarding set to replay existing players under their own ids.
        /// </summary>
        public static void SendTo(NetworkMessages.Type type, NetworkMessages.NetworkMessage msg, bool forwarding, byte playerId, Socket socket) {
            if (type == NetworkMessages.Type.Dmg && !CombatAnalysis.sendDmgInfo) return;
            if (type == NetworkMessages.Type.Taken && !CombatAnalysis.sendTakenInfo) return;
            if (type == NetworkMessages.Type.Heal && !CombatAnalysis.sendHealInfo) return;
            if (type == NetworkMessages.Type.Power && !CombatAnalysis.sendPowerInfo) return;
            List<byte> byteData = new List<byte>();
            byteData.Add((byte)type);
            byteData.AddRange(msg.GetBytes());
            if (forwarding) byteData[1] = (byte)(playerId + 1);
            if (CombatAnalysis.printDebugMsgs)
                Console.Out.WriteLine("Sending Message (to new connection): " + NetworkMessages.TypeToString(type) + msg.ToString());
            lock (CombatAnalysis.connectionLock) {
                try {
                    // Sent at once, so that a refusal is on its way before the Close that follows it.
                    socket.Send(byteData.ToArray());
                }
                catch (Exception e) {
                    if (e is SocketException || e is ObjectDisposedException) {
                        CloseConnection(socket, e.Message);
                    }
                    else {
                        throw;
                    }
                }
            }
        }

        private delegate void ReceiveDataCallback(List<byte> data, Socket socket);
        
        /// <summary>
        /// Handshake for a newly accepted socket, run inside Receive's lock on connectionLock. The
        /// first message must be Connect with this build's version prefix. The new socket is then
        /// sent the existing players and name tables, registered, and announced to the others.
        /// </summary>
        private static void OnServerFirstReceive(List<byte> data, Socket socket) {
            string playerName;
            Players.Class playerClass;

            lock (CombatAnalysis.connectionLock) {
                NetworkMessages.Type type;
                NetworkMessages.StringIdMessage msg;
                try {
                    type = (NetworkMessages.Type)data[0];
                    data.RemoveAt(0);
                    // Any other first message type counts as a version mismatch and gets the same
                    // reply.
                    if (type != NetworkMessages.Type.Connect) throw new FormatException();

                    msg = NetworkMessages.StringIdMessage.SetBytes(data);
                    if (!msg.name.StartsWith(CombatAnalysis.version)) throw new FormatException();
                    data.RemoveRange(0, msg.GetByteCount());

                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received First Msg: " + NetworkMessages.TypeToString(type) + msg.ToString());

                    // With a version "v3", the name "v3Bob" yields "Bob".
                    playerName = msg.name.Substring(CombatAnalysis.version.Length);
                    playerClass = (Players.Class)msg.id;
                }
                catch (Exception) {
                    // Every exception while reading the first message leads to a WrongVersion
                    // reply and a close. The socket is never registered, so no player is created.
                    SendTo(NetworkMessages.Type.WrongVersion, new NetworkMessages.NetworkMessage(), socket);
                    socket.Close(2);
                    if (CombatAnalysis.printDebugMsgs) {
                        Console.Out.WriteLine("A client that is not running the same version of this application attempted to connect.");
                    }
                    return;
                }
                int i = 1;
                string baseName = playerName;
                // Names are made unique among connected players. If "Bob" is taken, the newcomer
                // becomes "Bob-1", then "Bob-2", and so on.
                while (Players.instance.ContainsPlayer(playerName)) {
                    playerName = baseName + "-" + i++;
                }
                lock (CombatAnalysis.dataLock) {
                    // Existing players are replayed before the newcomer is added, so the newcomer
                    // receives everyone except itself. Each replayed message carries that player's
                    // own id.
                    foreach (KeyValuePair<byte, Players.Player> p in Players.instance) {
                        Players.Player player = p.Value;
                        SendTo(NetworkMessages.Type.Connect, new NetworkMessages.StringIdMessage(player.name, (byte)player.playerClass), true, player.playerId, socket);
                        foreach (KeyValuePair<byte, string> kP in player.petIdsToNames) {
                            SendTo(NetworkMessages.Type.PetName, new NetworkMessages.StringIdMessage(kP.Value, kP.Key), true, player.playerId, socket);
                        }
                        if (player.inCombat)
                            SendTo(NetworkMessages.Type.EnterCombat, new NetworkMessages.PlayerIdMessage(), true, player.playerId, socket);
                    }
                }
                byte playerId;
                lock (CombatAnalysis.dataLock) {
                    // The id comes from AddPlayer. This socket is mapped to it next, so the socket
                    // takes part in Send and CloseConnection only from this point on.
                    playerId = Players.instance.AddPlayer(playerName, playerClass);
                }
                CombatAnalysis.instance.UpdateListBox();
                Sockets.instance.AddSocket(socket, playerId);
                // The host's current restore and mob name tables go to the newcomer so it can read
                // the ids in messages relayed to it.
                foreach (KeyValuePair<byte, string> kP in Sockets.instance.restoreIds.idsToNames) {
                    SendTo(NetworkMessages.Type.RestoreName, new NetworkMessages.StringIdSocketMessage(kP.Value, kP.Key), socket);
                }
                foreach (KeyValuePair<byte, string> kP in Sockets.instance.mobIds.idsToNames) {
                    SendTo(NetworkMessages.Type.MobName, new NetworkMessages.StringIdSocketMessage(kP.Value, kP.Key), socket);
                }
                // Announces the newcomer to every other socket. Forwarding with the newcomer's id
                // skips its own socket.
                Send(NetworkMessages.Type.Connect, new NetworkMessages.StringIdMessage(playerName, (byte)playerClass), true, playerId);
            }
            // Bytes that arrived after the Connect message in the same read are handled as normal
            // messages.
            if (data.Count > 0) OnStdReceive(data, socket);
        }

        /// <summary>
        /// Parses the message at the front of data, applies it, and calls itself on whatever
        /// remains, so one read can hold several messages. The host finds the sender by socket and
        /// ignores the id in the message, while a client uses the id the host stamped. A truncated
        /// message throws ArgumentException, which Receive buffers. An unknown id or type throws an
        /// exception that makes Receive close the connection.
        /// </summary>
        private static void OnStdReceive(List<byte> data, Socket socket) {
            NetworkMessages.Type type = (NetworkMessages.Type)data[0];
            data.RemoveAt(0);

            NetworkMessages.NetworkMessage msg = null;
            Players.Player player = null;

            switch (type) {
                case NetworkMessages.Type.Full: {
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type));
                    // These refusals reach only clients. MessageBox.Show blocks this read
                    // callback, still holding connectionLock, until the box is closed, and
                    // CloseConnection then ends the session.
                    MessageBox.Show("Unable to connect to Host. Max no of Players connected.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    CloseConnection(socket, "Server full.");
                    break;
                }
                case NetworkMessages.Type.WrongVersion: {
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type));
                    MessageBox.Show("Attempted to connect to a Host that is running a different version of the application.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    CloseConnection(socket, "Invalid version.");
                    break;
                }
                case NetworkMessages.Type.Kicked: {
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type));
                    MessageBox.Show("You have been kicked from the Server by the Host.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    CloseConnection(socket, "Kicked by Host.");
                    break;
                }
                case NetworkMessages.Type.Blocked: {
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type));
                    MessageBox.Show("Your IP address has been blocked by this Host.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    CloseConnection(socket, "Blocked by Host.");
                    break;
                }
                // A client learns about another player under the id the host stamped. msg is left
                // null here and in the other cases that do not set it, so the relay at the end
                // sends none of them on.
                case NetworkMessages.Type.Connect: {
                    NetworkMessages.StringIdMessage msg1 = NetworkMessages.StringIdMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    lock (CombatAnalysis.dataLock) {
                        Players.instance.AddPlayer(msg1.name, (Players.Class)msg1.id, msg1.playerId);
                    }
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + msg1.ToString());
                    CombatAnalysis.instance.UpdateListBox();
                    break;
                }
                case NetworkMessages.Type.Disconnect: {
                    NetworkMessages.PlayerIdMessage msg1 = NetworkMessages.PlayerIdMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    // The player is looked up before removal, so an unknown id throws
                    // KeyNotFoundException and the connection is closed.
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    lock (CombatAnalysis.dataLock) {
                        Players.instance.RemovePlayer(server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId);
                    }
                    CombatAnalysis.PlayerExitedCombat();
                    CombatAnalysis.instance.UpdateListBox();
                    break;
                }
                case NetworkMessages.Type.EnterCombat: {
                    NetworkMessages.PlayerIdMessage msg1 = NetworkMessages.PlayerIdMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    msg = msg1;
                    // Combat state is kept per player. PlayerEnteredCombat and PlayerExitedCombat
                    // are called after each change.
                    player.inCombat = true;
                    CombatAnalysis.PlayerEnteredCombat();
                    break;
                }
                case NetworkMessages.Type.ExitCombat: {
                    NetworkMessages.PlayerIdMessage msg1 = NetworkMessages.PlayerIdMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    msg = msg1;
                    player.inCombat = false;
                    CombatAnalysis.PlayerExitedCombat();
                    break;
                }
                case NetworkMessages.Type.PlayerName: {
                    NetworkMessages.StringIdMessage msg1 = NetworkMessages.StringIdMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    msg = msg1;
                    lock (CombatAnalysis.dataLock) {
                        // On the host a client can only rename its own player, because the id
                        // comes from the socket.
                        Players.instance.UpdatePlayer(server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId, msg1.name, (Players.Class)msg1.id);
                    }
                    CombatAnalysis.instance.UpdateListBox();
                    break;
                }
                case NetworkMessages.Type.PetName: {
                    NetworkMessages.StringIdMessage msg1 = NetworkMessages.StringIdMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    msg = msg1;
                    lock (CombatAnalysis.dataLock) {
                        Players.instance.AddPet(server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId, msg1.id, msg1.name);
                    }
                    break;
                }
                case NetworkMessages.Type.RestoreName: {
                    NetworkMessages.StringIdSocketMessage msg1 = NetworkMessages.StringIdSocketMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + msg1.ToString());
                    lock (CombatAnalysis.dataLock) {
                        // The sender's id for this name is stored against this socket, so later
                        // Heal and Power target ids from that socket resolve to names.
                        // ObtainRestoreId then looks up this instance's own id for the name.
                        Sockets.instance.AddRestoreIdToSocket(socket, msg1.id, msg1.name);
                    }
                    Sockets.instance.ObtainRestoreId(msg1.name);
                    break;
                }
                case NetworkMessages.Type.MobName: {
                    NetworkMessages.StringIdSocketMessage msg1 = NetworkMessages.StringIdSocketMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + msg1.ToString());
                    lock (CombatAnalysis.dataLock) {
                        // Same as RestoreName, but for the per-socket mob id table used by Dmg,
                        // Taken, Dispell and Interrupt.
                        Sockets.instance.AddMobIdToSocket(socket, msg1.id, msg1.name);
                    }
                    Sockets.instance.ObtainMobId(msg1.name);
                    break;
                }
                case NetworkMessages.Type.Dmg: {
                    NetworkMessages.StdMessage msg1 = NetworkMessages.StdMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    msg = msg1;
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    // Mob ids are kept per connection, so the sender's id is turned into a name
                    // through this socket's table. An id that was never announced throws
                    // KeyNotFoundException and closes the connection.
                    string targetName = Sockets.instance[socket].mobIds.idsToNames[msg1.targetId];
                    // Damage from another player starts an encounter here if none is running, and
                    // marks that player as in combat.
                    if (!Data.encounter.current) {
                        if (CombatAnalysis.printDebugMsgs)
                            Console.Out.WriteLine("Combat initiated via other player dmg.");
                        player.inCombat = true;
                        CombatAnalysis.BeginCombat();
                    }
                    lock (CombatAnalysis.dataLock) {
                        Data.AvoidanceType avoidance;
                        Data.CriticalType critical;
                        Data.DmgType dmgType;
                        ushort skillId;
                        NetworkMessages.FromBitMask(msg1.avoidCrit, out avoidance, out critical);
                        // The skillId field packs the damage type and the skill id. A skill id
                        // missing from Skills.instance is logged as "Unknown Skill", and the
                        // standard pet id means the player itself rather than a pet.
                        NetworkMessages.FromBitMask(msg1.skillId, out dmgType, out skillId);
                        Parser.DmgToMob(player.name, targetName, dmgType, avoidance, critical, msg1.value, !Skills.instance.idsToSkills.ContainsKey(skillId) ? "Unknown Skill" : Skills.instance.idsToSkills[skillId].skillName, msg1.petId == NetworkMessages.standard ? null : player.petIdsToNames[msg1.petId]);
                    }
                    // The target id is rewritten into this instance's own mob id space before the
                    // message is relayed, because the receivers know this instance's ids and not
                    // the sender's.
                    msg1.targetId = Sockets.instance.ObtainMobId(targetName);
                    break;
                }
                case NetworkMessages.Type.Taken: {
                    NetworkMessages.StdMessage msg1 = NetworkMessages.StdMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    msg = msg1;
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    string attackerName = Sockets.instance[socket].mobIds.idsToNames[msg1.targetId];
                    lock (CombatAnalysis.dataLock) {
                        Data.AvoidanceType avoidance;
                        Data.CriticalType critical;
                        Data.DmgType dmgType;
                        Data.DmgSource source;
                        NetworkMessages.FromBitMask(msg1.avoidCrit, out avoidance, out critical);
                        // In Taken messages the skillId field packs the damage type and the source
                        // rather than a skill, so the skill is always logged as "Unknown Skill".
                        NetworkMessages.FromBitMask(msg1.skillId, out dmgType, out source);
                        Parser.TakenFromMob(player.name, attackerName, avoidance, critical, msg1.value, dmgType, source, "Unknown Skill");
                    }
                    msg1.targetId = Sockets.instance.ObtainMobId(attackerName);
                    break;
                }
                case NetworkMessages.Type.Dispell: {
                    NetworkMessages.DispellMessage msg1 = NetworkMessages.DispellMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    msg = msg1;
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    // Dispell and Interrupt share one message layout. Its mob id is translated
                    // through the socket's table and rewritten the same way as in Dmg.
                    string attackerName = Sockets.instance[socket].mobIds.idsToNames[msg1.mobId];
                    lock (CombatAnalysis.dataLock) {
                        Parser.DispellToMob(player.name, attackerName);
                    }
                    msg1.mobId = Sockets.instance.ObtainMobId(attackerName);
                    break;
                }
                case NetworkMessages.Type.Interrupt: {
                    NetworkMessages.DispellMessage msg1 = NetworkMessages.DispellMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    msg = msg1;
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    string attackerName = Sockets.instance[socket].mobIds.idsToNames[msg1.mobId];
                    lock (CombatAnalysis.dataLock) {
                        Parser.InterruptToMob(player.name, attackerName);
                    }
                    msg1.mobId = Sockets.instance.ObtainMobId(attackerName);
                    break;
                }
                case NetworkMessages.Type.Heal: {
                    NetworkMessages.StdIncomingMessage msg1 = NetworkMessages.StdIncomingMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    msg = msg1;
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    // The target id indexes this socket's restore name table.
                    string otherPlayerName = Sockets.instance[socket].restoreIds.idsToNames[msg1.targetId];
                    // Events whose other party is the local player or one of its pets are not
                    // logged here, but they are still relayed.
                    if (!otherPlayerName.Equals(Players.player.name) && !Players.player.petNamesToIds.ContainsKey(otherPlayerName)) {
                        lock (CombatAnalysis.dataLock) {
                            Data.AvoidanceType avoidance;
                            Data.CriticalType critical;
                            NetworkMessages.FromBitMask(msg1.avoidCrit, out avoidance, out critical);
                            // The incoming flag swaps the roles. When it is set, the named other
                            // player healed the sender, and when it is clear, the sender healed
                            // the other player.
                            if (msg1.incoming) Parser.HealToPlayer(otherPlayerName, player.name, critical, msg1.value, !Skills.instance.idsToSkills.ContainsKey(msg1.skillId) ? "Unknown Skill" : Skills.instance.idsToSkills[msg1.skillId].skillName, msg1.petId == NetworkMessages.standard ? null : player.petIdsToNames[msg1.petId]);
                            else Parser.HealToPlayer(player.name, otherPlayerName, critical, msg1.value, !Skills.instance.idsToSkills.ContainsKey(msg1.skillId) ? "Unknown Skill" : Skills.instance.idsToSkills[msg1.skillId].skillName, msg1.petId == NetworkMessages.standard ? null : player.petIdsToNames[msg1.petId]);
                        }
                    }
                    msg1.targetId = Sockets.instance.ObtainRestoreId(otherPlayerName);
                    break;
                }
                case NetworkMessages.Type.Power: {
                    NetworkMessages.StdIncomingMessage msg1 = NetworkMessages.StdIncomingMessage.SetBytes(data);
                    data.RemoveRange(0, msg1.GetByteCount());
                    msg = msg1;
                    player = Players.instance[server ? Sockets.instance.GetPlayerId(socket) : msg1.playerId];
                    if (CombatAnalysis.printDebugMsgs)
                        Console.Out.WriteLine("Received Msg: " + NetworkMessages.TypeToString(type) + (server ? "|" + player.name : "") + msg1.ToString());
                    string otherPlayerName = Sockets.instance[socket].restoreIds.idsToNames[msg1.targetId];
                    // Same filter as for Heal.
                    if (!otherPlayerName.Equals(Players.player.name) && !Players.player.petNamesToIds.ContainsKey(otherPlayerName)) {
                        lock (CombatAnalysis.dataLock) {
                            Data.AvoidanceType avoidance;
                            Data.CriticalType critical;
                            NetworkMessages.FromBitMask(msg1.avoidCrit, out avoidance, out critical);
                            // The incoming flag swaps giver and receiver here in the same way as
                            // for Heal.
                            if (msg1.incoming) Parser.PowerToPlayer(otherPlayerName, player.name, critical, msg1.value, !Skills.instance.idsToSkills.ContainsKey(msg1.skillId) ? "Unknown Skill" : Skills.instance.idsToSkills[msg1.skillId].skillName, msg1.petId == NetworkMessages.standard ? null : player.petIdsToNames[msg1.petId]);
                            else Parser.PowerToPlayer(player.name, otherPlayerName, critical, msg1.value, !Skills.instance.idsToSkills.ContainsKey(msg1.skillId) ? "Unknown Skill" : Skills.instance.idsToSkills[msg1.skillId].skillName, msg1.petId == NetworkMessages.standard ? null : player.petIdsToNames[msg1.petId]);
                        }
                    }
                    msg1.targetId = Sockets.instance.ObtainRestoreId(otherPlayerName);
                    break;
                }
                default:
                    // An unknown type byte closes the connection through Receive.
                    throw new FormatException("Invalid msg type.");
            }

            // Only the host relays, and only messages that set msg. Those cases also set player,
            // whose id is stamped into the copies while the sender's socket is skipped.
            if (server && msg != null) Send(type, msg, true, player.playerId);
            // Parsing goes on with the bytes after this message. The message count of a single
            // read sets the recursion depth.
            if (data.Count > 0) OnStdReceive(data, socket);
        }

        /// <summary>
        /// Callback for every read after a socket's first one. Any exception that escapes Receive
        /// is treated as a crash and ends the application.
        /// </summary>
        private static void StdReceive(IAsyncResult a) {
            try {
                Receive(OnStdReceive, a);
            }
            catch (Exception e) {
                MessageBox.Show("Unexpected error:\n\n"+e.Message+"\n\n"+e.StackTrace, "Application Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
            }
        }

        /// <summary>
        /// Callback for the first read on an accepted socket. Receive re-arms the socket with
        /// StdReceive, so the handshake runs once per socket.
        /// </summary>
        private static void ServerFirstReceive(IAsyncResult a) {
            try {
                Receive(OnServerFirstReceive, a);
            }
            catch (Exception e) {
                MessageBox.Show("Unexpected error:\n\n" + e.Message + "\n\n" + e.StackTrace, "Application Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
            }
        }

        /// <summary>
        /// Finishes one read, joins it with any bytes held back from the previous read, passes them
        /// to the parser under connectionLock, and starts the next read. A read of zero bytes means
        /// the remote end closed the connection.
        /// </summary>
        private static void Receive(ReceiveDataCallback callback, IAsyncResult a) {
            ReceiveData data = (ReceiveData)a.AsyncState;
            int bytesRead = 0;
            try {
                bytesRead = data.socket.EndReceive(a);
            }
            catch (Exception e) {
                if (e is SocketException || e is ObjectDisposedException) {
                    lock (CombatAnalysis.connectionLock) {
                        CloseConnection(data.socket, e.Message);
                    }
                    return;
                }
                else throw;
            }
            if (bytesRead > 0) {
                // Bytes of a message that an earlier read cut short come first.
                List<byte> received = data.pending.Concat(data.buffer.Take(bytesRead)).ToList();
                // The parser consumes this copy, while received keeps every byte, so the two
                // lengths show how far parsing got before a failure.
                List<byte> bytes = new List<byte>(received);
                // Cleared before parsing, because any tail that needs keeping is rebuilt from
                // received in the handler below.
                data.pending.Clear();
                try {
                    lock (CombatAnalysis.connectionLock) {
                        callback(bytes, data.socket);
                    }
                }
                catch (Exception e) {
                    // A message cut short at the end of the read fails to parse with bytes left
                    // past its type byte; from that type byte on, they wait for the next read.
                    if (e is ArgumentException) {
                        // The parser has removed each finished message and the failing message's
                        // type byte, so received.Count minus bytes.Count minus 1 is the index of
                        // that type byte. With 30 bytes, a 12-byte message parsed and 17 bytes
                        // left, skipping 12 keeps 18 bytes from the type byte on. Messages already
                        // applied are not undone.
                        data.pending.AddRange(received.Skip(received.Count - bytes.Count - 1));
                    }
                    else if (e is IndexOutOfRangeException || e is KeyNotFoundException || e is FormatException) {
                        // A bad index, an unknown id or an unknown type drops just this
                        // connection. On a client that ends the session.
                        CloseConnection(data.socket, "Received invalid data from connection.");
                    }
                    else {
                        throw;
                    }
                }
            }
            else {
                lock (CombatAnalysis.connectionLock) {
                    CloseConnection(data.socket, "Connection closed by remote host.");
                }
                return;
            }
            try {
                // The next read is started whatever the parser did. If the socket was closed
                // meanwhile, this throws and the catch closes it through CloseConnection.
                data.socket.BeginReceive(data.buffer, 0, ReceiveData.bufferSize, SocketFlags.None, StdReceive, data);
            }
            catch (Exception e) {
                if (e is SocketException || e is ObjectDisposedException) {
                    CloseConnection(data.socket, e.Message);
                }
                else {
                    throw;
                }
            }
        }

        /// <summary>
        /// State for one connect attempt. The callback needs the socket, and waiting tells it
        /// whether StartClient is still inside its wait.
        /// </summary>
        private class Connect {
            public Socket socket;
            public bool waiting = true;

            public Connect(Socket s) {
                socket = s;
            }

            public void OnConnect(IAsyncResult ar) {
                try {
                    socket.EndConnect(ar);
                    // A connection that completes after the wait has ended does not set connected.
                    // StartClient closed that socket when the wait ran out.
                    if (waiting) Networking.connected = true;
                }
                catch (Exception e) {
                    if (e is SocketException || e is ObjectDisposedException) {
                        // A failed connect closes the socket, and on a client CloseConnection then
                        // ends the session.
                        CloseConnection(socket, e.Message);
                    }
                    else {
                        MessageBox.Show("Unexpected error:\n\n" + e.Message + "\n\n" + e.StackTrace, "Application Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the socket for one asynchronous send so that a failure can close that connection.
        /// </summary>
        private class SendData {
            public Socket socket;
            public SendData(Socket s) {
                socket = s;
            }
            public void OnSend(IAsyncResult ar) {
                try {
                    // Finishes the send. Socket errors close the connection, and any other
                    // exception is treated as a crash.
                    socket.EndSend(ar);
                }
                catch (Exception e) {
                    if (e is SocketException || e is ObjectDisposedException) {
                        CloseConnection(socket, e.Message);
                    }
                    else {
                        MessageBox.Show("Unexpected error:\n\n" + e.Message + "\n\n" + e.StackTrace, "Application Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
                    }
                }
            }
        }

        /// <summary>
        /// Per-socket read state reused for every read on that socket. The buffer receives each
        /// read, and pending holds the cut-off start of a message until the next read arrives.
        /// </summary>
        private class ReceiveData {
            public Socket socket;
            public byte[] buffer = new byte[bufferSize];
            public List<byte> pending = new List<byte>();
            /// <summary>
            /// Also used for the send and receive buffer sizes of accepted sockets.
            /// </summary>
            public static int bufferSize = 2048;
            public ReceiveData(Socket s) { socket = s; }
        }
    }
}
