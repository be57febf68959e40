using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// This class stores information related to the socket objects of all clients that are currently
    /// connected to the server.  It is a singleton class.
    /// </summary>
    class Sockets
    {
        public static Sockets instance = new Sockets();
        /// <summary>
        /// Ids wrap back to 0 at these limits: restore ids stay in 0..24 and mob ids in 0..99, so
        /// each fits in a byte.
        /// </summary>
        private static int maxRestoreId = 25;
        private static int maxMobId = 100;

        /// <summary>
        /// The SocketIds class is a binding of a socket and two Ids objects.  Each are stored in their own dictionaries and can be
        /// accessed by each respective variable.
        /// </summary>
        public class SocketIds
        {
            /// <summary>
            /// The per-socket tables are filled only through AddId, so they hold whatever bindings
            /// the client has sent.
            /// </summary>
            public byte playerId;
            public Ids restoreIds = new Ids(true);
            public Ids mobIds = new Ids(false);

            public SocketIds(byte playerId)
            {
                this.playerId = playerId;
            }
        }

        /// <summary>
        /// The Ids class stores id numbers.  Each id number will be paired with a string which refers to an element by name.  The ids
        /// can be either restore ids or mob ids.  Each Ids object will take care of both instances when the global Ids are stored within
        /// it, and will take care of the socket ids when it is within a SocketIds class.
        /// </summary>
        public class Ids
        {
            public bool restores;
            public byte idCount;
            public Dictionary<byte, string> idsToNames = new Dictionary<byte, string>();
            public Dictionary<string, byte> namesToIds = new Dictionary<string, byte>();

            public Ids(bool restores)
            {
                this.restores = restores;
            }

            /// <summary>
            /// Obtains an id number from its associated name.  If the id had been previously
            /// created, it will be reused, otherwise a new id number will be created.
            /// </summary>
            /// <param name="name">The name of the item.</param>
            /// <returns>An id number for the given name.</returns>
            public byte ObtainUserId(string name)
            {
                // Names and ids are handed out round-robin. Once all slots are used, the oldest
                // binding is evicted. For example, the 26th new restore name gets id 0 and the
                // first name loses its id.
                byte newId;
                lock (CombatAnalysis.connectionLock)
                {
                    // A known name returns early, so nothing is sent for it.
                    if (namesToIds.ContainsKey(name))
                        return namesToIds[name];
                    newId = idCount;
                    // If the slot is still held by an earlier name, that name's reverse entry is
                    // dropped so that both dictionaries stay inverse to each other.
                    if (idsToNames.ContainsKey(newId))
                    {
                        string old = idsToNames[newId];
                        namesToIds.Remove(old);
                        namesToIds.Add(name, newId);
                        idsToNames[newId] = name;
                    }
                    else
                    {
                        namesToIds.Add(name, newId);
                        idsToNames.Add(newId, name);
                    }
                    // Example: with restores and idCount 24, (24 + 1) % 25 = 0.
                    idCount = (byte)((idCount + 1) % (restores ? maxRestoreId : maxMobId));
                }
                // The send runs after the lock is released, so connectionLock is not held during
                // network I/O.
                if (restores)
                    Networking.Send(NetworkMessages.Type.RestoreName, new NetworkMessages.StringIdSocketMessage(name, newId));
                else
                    Networking.Send(NetworkMessages.Type.MobName, new NetworkMessages.StringIdSocketMessage(name, newId));
                return newId;
            }

            /// <summary>
            /// Adds a new id and name binding.  This method is for network messages that send this informaiton.  This lets the server and all his clients
            /// share the same global ids.
            /// </summary>
            /// <param name="id">The id number.</param>
            /// <param name="name">The name of the item.</param>
            public void AddId(byte id, string name)
            {
                // Ids arriving here do not move idCount, so a later ObtainUserId may reach and
                // evict them. This method takes no lock.
                if (idsToNames.ContainsKey(id))
                {
                    // The id is already bound: its old name loses its reverse entry before the id
                    // is rebound, and an old id of the name is released as below.
                    namesToIds.Remove(idsToNames[id]);
                    if (namesToIds.ContainsKey(name)) idsToNames.Remove(namesToIds[name]);
                    idsToNames[id] = name;
                    namesToIds[name] = id;
                }
                else
                {
                    idsToNames.Add(id, name);
                    // If the name was bound to another id, that old id is released so the name
                    // maps to only one id.
                    if (namesToIds.ContainsKey(name))
                    {
                        idsToNames.Remove(namesToIds[name]);
                        namesToIds.Remove(name);
                    }
                    namesToIds.Add(name, id);
                }
            }
        }

        /// <summary>
        /// These are the global tables shared with every client; per-client tables live in each
        /// SocketIds.
        /// </summary>
        public Ids restoreIds = new Ids(true);
        public Ids mobIds = new Ids(false);
        public Dictionary<Socket, SocketIds> socketInfo = new Dictionary<Socket, SocketIds>();

        private Sockets() { }

        /// <summary>
        /// Returns the SocketIds that is associated with the given socket.
        /// </summary>
        /// <param name="socket">The socket of the client.</param>
        /// <returns>The SocketIds associated with the client.</returns>
        public SocketIds this[Socket socket]
        {
            // Throws KeyNotFoundException for a socket that was never added; call Contains first.
            get { return socketInfo[socket]; }
        }

        /// <summary>
        /// Returns the global id number of a given restore.
        /// </summary>
        /// <param name="name">The name of a restore.</param>
        /// <returns>The global id number of a restore.</returns>
        public byte ObtainRestoreId(string name)
        {
            return restoreIds.ObtainUserId(name);
        }

        /// <summary>
        /// Returns the global id number of a given mob.
        /// </summary>
        /// <param name="name">The name of a mob.</param>
        /// <returns>The global id number of a mob.</returns>
        public byte ObtainMobId(string name)
        {
            return mobIds.ObtainUserId(name);
        }

        /// <summary>
        /// Clears all of the global mob ids and creates new ones for new elements.
        /// </summary>
        public void ClearMobIds()
        {
            // Only mob ids are reset and numbering restarts at 0. Restore ids are kept. Nothing is
            // sent to clients here, and no lock is taken.
            mobIds.idsToNames.Clear();
            mobIds.namesToIds.Clear();
            mobIds.idCount = 0;
        }

        /// <summary>
        /// Removes a socket and its identifications of restores and mobs from memory.
        /// </summary>
        /// <param name="socket">The socket to be removed.</param>
        public void RemoveSocket(Socket socket)
        {
            // Removing an unknown socket does nothing. The socket itself is not closed here.
            socketInfo.Remove(socket);
        }

        /// <summary>
        /// Associates a new socket and the network id of a remote connection when they
        /// connect the server.
        /// </summary>
        /// <param name="socket">The socket for a remote client's connection.</param>
        /// <param name="playerId">A network player id of the remote client.</param>
        public void AddSocket(Socket socket, byte playerId)
        {
            // Throws ArgumentException if the socket is already registered.
            socketInfo.Add(socket, new SocketIds(playerId));
        }

        /// <summary>
        /// Associates an id and its name with a client's socket information.
        /// </summary>
        /// <param name="socket">The socket for the given remote client.</param>
        /// <param name="id">The id number of a restore.</param>
        /// <param name="name">The name of a restore.</param>
        public void AddRestoreIdToSocket(Socket socket, byte id, string name)
        {
            // Throws KeyNotFoundException if the socket was not added first.
            socketInfo[socket].restoreIds.AddId(id, name);
        }

        /// <summary>
        /// Associates an id and its name with a client's socket information.
        /// </summary>
        /// <param name="socket">The socket for the given remote client.</param>
        /// <param name="id">The id number of a mob.</param>
        /// <param name="name">The name of a mob.</param>
        public void AddMobIdToSocket(Socket socket, byte id, string name)
        {
            socketInfo[socket].mobIds.AddId(id, name);
        }

        /// <summary>
        /// Returns an enumerator of the associated socket and socket information pairs.
        /// </summary>
        /// <returns>An Enumerator of the Dictionary of Sockets and SocketIds.</returns>
        public Dictionary<Socket, SocketIds>.Enumerator GetEnumerator()
        {
            // Changing socketInfo while this enumerator is in use makes the next MoveNext throw.
            return socketInfo.GetEnumerator();
        }

        /// <summary>
        /// Checks if the Sockets has information about a socket.
        /// </summary>
        /// <param name="socket">The socket to check.</param>
        /// <returns>True if contains information about the client, False otherwise.</returns>
        public bool Contains(Socket socket)
        {
            return socketInfo.ContainsKey(socket);
        }

        /// <summary>
        /// Gets the number of clients connected to the server.
        /// </summary>
        /// <returns>The number of clients connected.</returns>
        public int Count()
        {
            return socketInfo.Count;
        }

        /// <summary>
        /// Clears all socket information and closes the respective sockets.
        /// </summary>
        public void Clear()
        {
            // Every socket is closed before the entries are dropped. The global id tables are
            // kept.
            Dictionary<Socket, SocketIds>.Enumerator e = socketInfo.GetEnumerator();
            while (e.MoveNext())
                e.Current.Key.Close();
            socketInfo.Clear();
        }

        /// <summary>
        /// Gets the network id assoicated with a possible client's socket.
        /// Not used for the server's networking id, as that is saved as a variable in the CombatAnalysis class.
        /// </summary>
        /// <param name="socket">The socket of a remote client.</param>
        /// <returns>The remote client's network player id.</returns>
        public byte GetPlayerId(Socket socket)
        {
            return socketInfo[socket].playerId;
        }
    }
}
