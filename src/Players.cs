/*
 * Keeps one shared registry of players, indexed by byte id and by name, and records which player
 * owns each pet name. Ids come from a running counter or from a queue of freed ids. Id 0 is the
 * user. Adding, removing or updating a player sets IO.playersUpdated, and the user's pet changes
 * can call CombatAnalysis.SaveIni. The user's pets fill five slots, 0 to 4, in turn, so a sixth
 * name takes the oldest slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsFormsApplication1 {
    public class Players {
        public enum Class : byte { Burglar, Captain, Champion, Guardian, Hunter, LoreMaster, Minstrel, RuneKeeper, Warden, Unknown }

        /// <summary>
        /// The id-generating AddPlayer sets this when it hands out id 0. The overload that takes an
        /// explicit id never sets it.
        /// </summary>
        public static Player player;
        public static Players instance = new Players();

        public class Player {
            public byte playerId;
            public Class playerClass;
            public string name;
            public bool inCombat;
            /// <summary>
            /// Slot that AddUserPet fills next. It wraps from 4 back to 0.
            /// </summary>
            public byte nextId;
            public Dictionary<string, byte> petNamesToIds = new Dictionary<string, byte>();
            public Dictionary<byte, string> petIdsToNames = new Dictionary<byte, string>();

            public Player(string name, Class playerClass, byte playerId) {
                this.name = name;
                this.playerClass = playerClass;
                this.playerId = playerId;
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive. Any other text, null included, falls to the
        /// default branch and gives Unknown.
        /// </summary>
        public static Class StringToClass(string className) {
            switch (className) {
                case "Burglar":
                    return Class.Burglar;

                case "Captain":
                    return Class.Captain;

                case "Champion":
                    return Class.Champion;

                case "Guardian":
                    return Class.Guardian;

                case "Hunter":
                    return Class.Hunter;

                case "LoreMaster":
                    return Class.LoreMaster;

                case "Minstrel":
                    return Class.Minstrel;

                case "RuneKeeper":
                    return Class.RuneKeeper;

                case "Warden":
                    return Class.Warden;

                default:
                    return Class.Unknown;
            }
        }

        /// <summary>
        /// Next fresh id, used only when nullIds is empty. It starts at 0, so the first generated
        /// player gets id 0 and becomes the user.
        /// </summary>
        byte idIndex;
        /// <summary>
        /// Ids freed by RemovePlayer. AddPlayer reuses them oldest first before it touches idIndex.
        /// </summary>
        Queue<byte> nullIds = new Queue<byte>();
        Dictionary<byte, Player> idsToPlayers = new Dictionary<byte, Player>();
        Dictionary<string, Player> namesToPlayers = new Dictionary<string, Player>();
        /// <summary>
        /// Each pet name has at most one owner here, even when several players list that name.
        /// </summary>
        Dictionary<string, Player> petsToPlayers = new Dictionary<string, Player>();

        private Players() {}

        public Player this[byte id] {
            get {
                return idsToPlayers[id];
            }
        }

        public Player this[string name] {
            get {
                return namesToPlayers[name];
            }
        }

        /// <summary>
        /// For example, if ids 0, 1 and 2 were handed out and 1 was removed, the next call returns
        /// 1 and idIndex stays at 3.
        /// </summary>
        public byte AddPlayer(string name, Class playerClass) {
            byte id;
            if (nullIds.Count > 0) {
                id = nullIds.Dequeue();
            }
            else {
                id = idIndex;
                ++idIndex;
            }
            Player player = new Player(name, playerClass, id);
            idsToPlayers.Add(id, player);
            namesToPlayers.Add(name, player);
            if (id == 0) {
                Players.player = player;
            }
            IO.playersUpdated = true;
            return id;
        }

        /// <summary>
        /// Takes the id as given and leaves idIndex and nullIds alone. A taken id throws before
        /// either map changes.
        /// </summary>
        public void AddPlayer(string name, Class playerClass, byte id) {
            Player player = new Player(name, playerClass, id);
            if (!idsToPlayers.ContainsKey(id)) {
                idsToPlayers.Add(id, player);
                namesToPlayers.Add(name, player);
            }
            else {
                throw new Exception("Attempted to assign player id ("+ id +") twice.");
            }
            IO.playersUpdated = true;
        }

        /// <summary>
        /// An unknown id throws from the dictionary indexer.
        /// </summary>
        public void RemovePlayer(byte id) {
            Player player = idsToPlayers[id];
            idsToPlayers.Remove(id);
            namesToPlayers.Remove(player.name);
            // Only drops pet names that still point at this player, since AddPet lets another
            // player claim the same pet name first, and that player may have dropped it since.
            foreach (KeyValuePair<string, byte> pair in player.petNamesToIds) {
                ReleasePetName(pair.Key, player);
            }
            // The freed id is queued so the next AddPlayer reuses it.
            nullIds.Enqueue(id);
            IO.playersUpdated = true;
        }

        /// <summary>Drops the pet name's owner entry only while it still points at this player.</summary>
        private void ReleasePetName(string petName, Player owner) {
            if (petsToPlayers.ContainsKey(petName) && petsToPlayers[petName] == owner) {
                petsToPlayers.Remove(petName);
            }
        }

        /// <summary>
        /// Pet ownership holds a reference to the Player object, so it follows the rename without
        /// changes. Only namesToPlayers has to be rekeyed.
        /// </summary>
        public void UpdatePlayer(byte id, string name, Class playerClass) {
            Player player = idsToPlayers[id];
            string oldName = player.name;
            player.name = name;
            player.playerClass = playerClass;
            namesToPlayers.Remove(oldName);
            namesToPlayers.Add(name, player);
            IO.playersUpdated = true;
        }

        public void UpdateUser(string name, Class playerClass) {
            UpdatePlayer(0, name, playerClass);
        }

        /// <summary>
        /// Giving an existing pet id a new name first removes the old name and releases it.
        /// </summary>
        public void AddPet(byte id, byte petId, string petName) {
            Player player = idsToPlayers[id];
            if (player.petIdsToNames.ContainsKey(petId)) {
                string oldName = player.petIdsToNames[petId];
                player.petNamesToIds.Remove(oldName);
                ReleasePetName(oldName, player);
            }
            player.petIdsToNames[petId] = petName;
            player.petNamesToIds[petName] = petId;
            // If another player already owns this name, that player keeps it. The name is still
            // listed under this player.
            if (!petsToPlayers.ContainsKey(petName)) {
                petsToPlayers.Add(petName, player);
            }
        }

        /// <summary>
        /// Does nothing when this player does not list the name.
        /// </summary>
        public void RemovePet(byte id, string petName) {
            Player player = idsToPlayers[id];
            if (player.petNamesToIds.ContainsKey(petName)) {
                player.petIdsToNames.Remove(player.petNamesToIds[petName]);
                player.petNamesToIds.Remove(petName);
                ReleasePetName(petName, player);
            }
        }

        /// <summary>
        /// Example: with nextId at 4, the pet goes in slot 4 and nextId wraps to 0. The next name
        /// then replaces whatever slot 0 held.
        /// </summary>
        public byte AddUserPet(string petName, bool save) {
            if (CombatAnalysis.printDebugMsgs) {
                Console.Out.WriteLine("Detected pet name: "+ petName);
            }
            Player user = idsToPlayers[0];
            byte petId = user.nextId;
            user.nextId = (byte)((user.nextId + 1) % 5);
            if (user.petIdsToNames.ContainsKey(petId)) {
                string oldName = user.petIdsToNames[petId];
                user.petNamesToIds.Remove(oldName);
                ReleasePetName(oldName, user);
            }
            user.petIdsToNames[petId] = petName;
            user.petNamesToIds[petName] = petId;
            // Unlike AddPet, the user takes over the name even if another player owns it.
            petsToPlayers[petName] = user;
            if (save) {
                CombatAnalysis.SaveIni();
            }
            return petId;
        }

        /// <summary>
        /// nextId is not reset, so the new names go into slots starting from where the cycle
        /// stopped. A list longer than five keeps only its last five names.
        /// </summary>
        public void SetUserPets(List<string> pets, bool save) {
            Player user = idsToPlayers[0];
            // Each pass takes the first remaining entry, because removing items inside a foreach
            // over the dictionary would throw.
            while (user.petIdsToNames.Count > 0) {
                string pet = user.petIdsToNames.First().Value;
                user.petIdsToNames.Remove(user.petNamesToIds[pet]);
                user.petNamesToIds.Remove(pet);
                ReleasePetName(pet, user);
            }
            for (int i = 0; i < pets.Count; ++i) {
                AddUserPet(pets[i], false);
            }
            if (save) {
                CombatAnalysis.SaveIni();
            }
        }

        public void ClearUserPets(bool save) {
            SetUserPets(new List<string>(), save);
        }

        /// <summary>
        /// Lets callers write foreach over Players and get each id with its Player.
        /// </summary>
        public Dictionary<byte, Player>.Enumerator GetEnumerator() {
            return idsToPlayers.GetEnumerator();
        }

        /// <summary>
        /// The count is cast to byte, so 256 players would read as 0.
        /// </summary>
        public byte Count() {
            return (byte)idsToPlayers.Count;
        }

        /// <summary>
        /// Removes every player except the user, and frees their pet names on the way.
        /// </summary>
        public void Clear() {
            List<byte> ids = new List<byte>();
            // Ids are collected first, because RemovePlayer changes idsToPlayers and would break
            // this enumeration.
            foreach (KeyValuePair<byte, Player> pair in idsToPlayers) {
                if (pair.Key != 0) {
                    ids.Add(pair.Key);
                }
            }
            // The ids are all non-zero byte keys, so there are at most 255 of them and the byte
            // counter covers them.
            for (byte i = 0; i < ids.Count; ++i) {
                RemovePlayer(ids[i]);
            }
            // Only the user is left, so the next session hands out ids from 1 again; ids that a host
            // gave while this copy was a client must not be queued for reuse.
            nullIds.Clear();
            idIndex = 1;
        }

        public bool ContainsId(byte playerId) {
            return idsToPlayers.ContainsKey(playerId);
        }

        public bool ContainsPlayer(string name) {
            return namesToPlayers.ContainsKey(name);
        }

        public bool ContainsPet(string pet) {
            return petsToPlayers.ContainsKey(pet);
        }

        /// <summary>
        /// Returns null when no player owns the pet name.
        /// </summary>
        public Player GetPlayer(string pet) {
            if (petsToPlayers.ContainsKey(pet)) {
                return petsToPlayers[pet];
            }
            return null;
        }

        public string GetPlayerName(string pet) {
            if (petsToPlayers.ContainsKey(pet)) {
                return petsToPlayers[pet].name;
            }
            return null;
        }

        /// <summary>
        /// Returns a new list of the player's pet names, or null when no player has that name.
        /// </summary>
        public List<string> GetPets(string name) {
            if (namesToPlayers.ContainsKey(name)) {
                return namesToPlayers[name].petNamesToIds.Keys.ToList();
            }
            return null;
        }
    }
}
