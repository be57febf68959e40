/*
 * Defines the binary layout of the messages peers exchange, plus the constants and bit packing
 * used inside them. Each message class builds on its parent. GetBytes appends its own fields after
 * the parent's bytes, GetByteCount adds its field sizes to the parent's, and a static SetBytes
 * rebuilds an instance by reading the same fields at fixed offsets. The shared Networking.server
 * flag changes every layout that descends from PlayerIdMessage: the server writes a leading player
 * id and a client reads one, so all later offsets differ by one between the two sides. The
 * ToBitMask and FromBitMask pairs pack two enum values, or a type and a skill id, into one byte or
 * ushort field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WindowsFormsApplication1
{
    class NetworkMessages
    {
        /// <summary>
        /// Skill id used when a skill name is not a key of Skills.instance; DmgMessage and
        /// StdIncomingMessage fall back to it.
        /// </summary>
        public static ushort unknownSkill = 0;
        /// <summary>
        /// Marker in a pet id byte meaning no pet: StdMessage writes it for a null pet name, and
        /// GetPetName turns it back into null.
        /// </summary>
        public static byte standard = 255;

        public static byte hit = 0;
        public static byte miss = 1;
        public static byte resist = 2;
        public static byte evade = 3;
        public static byte block = 4;
        public static byte parry = 5;
        public static byte immune = 6;
        public static byte partialEvade = 7;
        public static byte partialBlock = 8;
        public static byte partialParry = 9;

        public static byte std = 0;
        /// <summary>
        /// These values are multiples of 16, so they sit entirely in the upper four bits of a byte.
        /// </summary>
        public static byte crit = 16;
        public static byte dev = 32;

        public static ushort common = 0;
        public static ushort fire = 1;
        public static ushort frost = 2;
        public static ushort shadow = 3;
        public static ushort lightning = 4;
        public static ushort acid = 5;
        public static ushort light = 6;
        public static ushort beleriand = 7;
        public static ushort ancientDwarf = 8;
        public static ushort westernesse = 9;
        public static ushort other = 10;

        public static ushort distributed = 0;
        /// <summary>
        /// Each value is shifted by 8, so it occupies only the high byte of a ushort; for example,
        /// melee is 8 &lt;&lt; 8 = 2048 (0x0800).
        /// </summary>
        public static ushort positional = 1 << 8;
        public static ushort special = 2 << 8;
        public static ushort tactical = 3 << 8;
        public static ushort aura = 4 << 8;
        public static ushort reflect = 5 << 8;
        public static ushort thrown = 6 << 8;
        public static ushort ranged = 7 << 8;
        public static ushort melee = 8 << 8;
        public static ushort unarmed = 9 << 8;
        public static ushort aoe = 10 << 8;

        /// <summary>
        /// The switch covers all 23 Type members, so "Error" is returned only for a byte cast to
        /// Type that matches no member.
        /// </summary>
        public static string TypeToString(Type type)
        {
            switch(type)
            {
                case Type.Full:
                    return "Full";
                case Type.WrongVersion:
                    return "Wrong Version";
                case Type.Kicked:
                    return "Kicked";
                case Type.Blocked:
                    return "Blocked";
                case Type.VersionAndName:
                    return "Version & Name";
                case Type.Connect:
                    return "Connect";
                case Type.Disconnect:
                    return "Disconnect";
                case Type.PlayerName:
                    return "Player Name";
                case Type.PetName:
                    return "Pet Name";
                case Type.RestoreName:
                    return "Restore Name";
                case Type.MobName:
                    return "Mob Name";
                case Type.EnterCombat:
                    return "Enter Combat";
                case Type.ExitCombat:
                    return "Exit Combat";
                case Type.Dispell:
                    return "Dispell";
                case Type.Interrupt:
                    return "Interrupt";
                case Type.Dmg:
                    return "Dmg";
                case Type.Taken:
                    return "Taken";
                case Type.Heal:
                    return "Heal";
                case Type.Power:
                    return "Power";
                case Type.Morale:
                    return "Morale";
                case Type.Emergency:
                    return "Emergency";
                case Type.TargetedEmergency:
                    return "Targeted Emergency";
                case Type.AoeEmergency:
                    return "AoE Emergency";
                default:
                    return "Error";
            }
        }
        /// <summary>
        /// Reverses StdMessage's pet encoding. The value 255 (standard) yields null; any other
        /// value is looked up in the pet table of the player with the given id.
        /// </summary>
        public string GetPetName(byte value, byte playerId)
        {
            if(value == standard)
                return null;
            return Players.instance[playerId].petIdsToNames[value];
        }
        /// <summary>
        /// Backed by a byte whose values follow declaration order (VersionAndName = 0 through
        /// AoeEmergency = 22), so inserting or reordering members changes the value of every member
        /// after it.
        /// </summary>
        public enum Type : byte
        {
            VersionAndName,
            Full,
            WrongVersion,
            Kicked,
            Blocked,
            Connect,
            Disconnect,
            EnterCombat,
            ExitCombat,
            PlayerName,
            PetName,
            RestoreName,
            MobName,
            Dispell,
            Interrupt,
            Dmg,
            Taken,
            Heal,
            Power,
            Morale,
            Emergency,
            TargetedEmergency,
            AoeEmergency,
        }
        /// <summary>
        /// Root of the chain, contributing zero bytes, so every layout starts at offset 0 with the
        /// first field a subclass adds.
        /// </summary>
        public class NetworkMessage
        {
            public NetworkMessage()
            {
            }
            /// <summary>
            /// Static methods can't be overridden; each subclass hides this one with its own new
            /// static SetBytes. A caller must call SetBytes on the exact type it expects, because
            /// this version ignores the bytes and returns an empty message.
            /// </summary>
            public static NetworkMessage SetBytes(List<byte> bytes)
            {
                return new NetworkMessage();
            }
            public virtual List<byte> GetBytes()
            {
                return new List<byte>();
            }
            public virtual int GetByteCount()
            {
                return 0;
            }
            public override string ToString()
            {
                return "";
            }
        }

        // used for messages that require an identified source to differentiate the peers
        public class PlayerIdMessage : NetworkMessage
        {
            public byte playerId = 0;
            public PlayerIdMessage()
            {
            }
            public new static PlayerIdMessage SetBytes(List<byte> bytes)
            {
                PlayerIdMessage message = new PlayerIdMessage();
                // A client reads the sender's id from byte 0 because the server prepends it; on
                // the server this method leaves playerId at 0.
                if(!Networking.server)
                    message.playerId = bytes[0];
                return message;
            }
            public override int GetByteCount()
            {
                // Counts what SetBytes reads on this side (one extra byte on a client), while
                // GetBytes writes the id only on the server. The count therefore matches the bytes
                // sent across the link, not the bytes this side writes.
                return base.GetByteCount() + (Networking.server ? 0 : 1);
            }
            public override List<byte> GetBytes()
            {
                List<byte> bytes = base.GetBytes();
                // Only the server prepends the id; a client sends its fields starting at offset 0.
                if(Networking.server)
                    bytes.Add(playerId);
                return bytes;
            }
            public override string ToString()
            {
                if(Networking.server)
                    return "";
                // On a client, prefixes the sender's player name, such as "|name"; the server's
                // version adds nothing.
                return "|" + Players.instance[playerId].name;
            }
        }

        // used for dispell
        public class DispellMessage : PlayerIdMessage
        {
            public byte mobId = 0;
            public DispellMessage(string mobName)
            {
                // Converts the mob name into the one-byte id that goes on the wire.
                this.mobId = Sockets.instance.ObtainMobId(mobName);
            }
            private DispellMessage()
            {
            }
            public new static DispellMessage SetBytes(List<byte> bytes)
            {
                DispellMessage message = new DispellMessage();
                if(!Networking.server)
                    message.playerId = bytes[0];
                // The mob id comes after the optional player byte: offset 0 on the server and 1 on
                // a client, for 1 or 2 bytes in total.
                message.mobId = bytes[Networking.server ? 0 : 1];
                return message;
            }
            public override int GetByteCount()
            {
                return base.GetByteCount() + 1;
            }
            public override List<byte> GetBytes()
            {
                List<byte> bytes = base.GetBytes();
                bytes.Add(mobId);
                return bytes;
            }
            /// <summary>
            /// An overload, not an override, because it needs the id tables to turn mobId back into
            /// a name. On a client it yields "|player|mob".
            /// </summary>
            public string ToString(Sockets.SocketIds ids)
            {
                return base.ToString() + "|" + ids.mobIds.idsToNames[mobId];
            }
        }

        // base message containing a short value
        public class ShortMessage : PlayerIdMessage
        {
            public short value;
            public ShortMessage(short value)
            {
                this.value = value;
            }
            protected ShortMessage()
            {
            }
            public new static ShortMessage SetBytes(List<byte> bytes)
            {
                ShortMessage message = new ShortMessage();
                if(!Networking.server)
                    message.playerId = bytes[0];
                // BitConverter reads two bytes in the machine's byte order, the same order
                // GetBytes uses to write them, so both peers must share that order.
                message.value = BitConverter.ToInt16(bytes.ToArray(), Networking.server ? 0 : 1);
                return message;
            }
            public override int GetByteCount()
            {
                return base.GetByteCount() + 2;
            }
            public override List<byte> GetBytes()
            {
                List<byte> bytes = base.GetBytes();
                bytes.AddRange(BitConverter.GetBytes(value));
                return bytes;
            }
            public override string ToString()
            {
                return base.ToString() + "|" + value;
            }
        }

        // used for targeted emergency cooldowns
        public class TargetedEmergencyMessage : ShortMessage
        {
            public byte targetId = 0;
            public TargetedEmergencyMessage(short value, string targetName) : base(value)
            {
                this.targetId = Sockets.instance.ObtainRestoreId(targetName);
            }
            private TargetedEmergencyMessage()
            {
            }
            public new static TargetedEmergencyMessage SetBytes(List<byte> bytes)
            {
                TargetedEmergencyMessage message = new TargetedEmergencyMessage();
                if(!Networking.server)
                    message.playerId = bytes[0];
                message.value = BitConverter.ToInt16(bytes.ToArray(), Networking.server ? 0 : 1);
                // Layout is [player?][value, 2 bytes][target], so the target sits after the short:
                // offset 2 on the server and 3 on a client.
                message.targetId = bytes[Networking.server ? 2 : 3];
                return message;
            }
            public override int GetByteCount()
            {
                return base.GetByteCount() + 1;
            }
            public override List<byte> GetBytes()
            {
                List<byte> bytes = base.GetBytes();
                bytes.Add(targetId);
                return bytes;
            }
            public string ToString(Sockets.SocketIds ids)
            {
                // Resolves the target through the restore-id table, the same registry
                // ObtainRestoreId assigns from in the constructor.
                return base.ToString() + "|" + ids.restoreIds.idsToNames[targetId];
            }
        }

        // used for socket name messages
        public class StringIdSocketMessage : NetworkMessage
        {
            public string name;
            public byte id;
            public StringIdSocketMessage(string name, byte id)
            {
                this.name = name;
                this.id = id;
            }
            private StringIdSocketMessage()
            {
            }
            public new static StringIdSocketMessage SetBytes(List<byte> bytes)
            {
                StringIdSocketMessage message = new StringIdSocketMessage();
                message.id = bytes[0];
                // Decodes everything after the id byte and keeps the text before the first '%'
                // that GetBytes appended as a terminator. If there is no '%', IndexOf returns -1
                // and Substring throws; a name containing '%' comes back cut at that character.
                string s = Encoding.UTF8.GetString(bytes.GetRange(1, bytes.Count - 1).ToArray());
                message.name = s.Substring(0, s.IndexOf("%"));
                return message;
            }
            public override int GetByteCount()
            {
                // One id byte, the UTF-8 name bytes, and one byte for the '%' terminator; for
                // example, "Bob" gives 1 + 3 + 1 = 5.
                return base.GetByteCount() + 1 + Encoding.UTF8.GetByteCount(name) + 1;
            }
            public override List<byte> GetBytes()
            {
                List<byte> bytes = base.GetBytes();
                bytes.Add(id);
                bytes.AddRange(Encoding.UTF8.GetBytes(name + "%"));
                return bytes;
            }
            public override string ToString()
            {
                return base.ToString() + "|" + name + "|" + id;
            }
        }

        // used for name registration: pet, restore, mob
        public class StringIdMessage : PlayerIdMessage
        {
            public string name;
            public byte id;
            public StringIdMessage(string name, byte id)
            {
                this.name = name;
                this.id = id;
            }
            private StringIdMessage()
            {
            }
            public new static StringIdMessage SetBytes(List<byte> bytes)
            {
                StringIdMessage message = new StringIdMessage();
                if(!Networking.server)
                    message.playerId = bytes[0];
                message.id = bytes[Networking.server ? 0 : 1];
                // The name starts after the id byte: index 1 on the server and 2 on a client. The
                // count subtracts the same prefix, so the range runs to the end of the buffer.
                string s = Encoding.UTF8.GetString(bytes.GetRange(Networking.server ? 1 : 2, bytes.Count - (Networking.server ? 1 : 2)).ToArray());
                message.name = s.Substring(0, s.IndexOf("%"));
                return message;
            }
            public override int GetByteCount()
            {
                return base.GetByteCount() + 1 + Encoding.UTF8.GetByteCount(name) + 1;
            }
            public override List<byte> GetBytes()
            {
                List<byte> bytes = base.GetBytes();
                bytes.Add(id);
                bytes.AddRange(Encoding.UTF8.GetBytes(name + "%"));
                return bytes;
            }
            public override string ToString()
            {
                return base.ToString() + "|" + name + "|" + id;
            }
        }

        // base dmg/heal/power message
        public class StdMessage : PlayerIdMessage
        {
            public byte targetId;
            public byte petId;
            /// <summary>
            /// DmgMessage and TakenMessage store a packed ushort mask in this field rather than a
            /// bare skill id.
            /// </summary>
            public ushort skillId;
            public int value;
            /// <summary>
            /// Holds the byte packed by ToBitMask(avoid, crit): avoidance in the high nibble and
            /// critical type in the low nibble.
            /// </summary>
            public byte avoidCrit;
            public StdMessage(byte targetId, string petName, ushort skillId, int value, byte avoidCrit)
            {
                this.targetId = targetId;
                // A null pet name becomes the 255 marker; any other name is mapped to its id
                // through the local player's pet table.
                this.petId = petName == null ? standard : Players.player.petNamesToIds[petName];
                this.skillId = skillId;
                this.value = value;
                this.avoidCrit = avoidCrit;
            }
            protected StdMessage()
            {
            }
            public new static StdMessage SetBytes(List<byte> bytes)
            {
                StdMessage message = new StdMessage();
                if(!Networking.server)
                    message.playerId = bytes[0];
                message.targetId = bytes[Networking.server ? 0 : 1];
                message.petId = bytes[Networking.server ? 1 : 2];
                // The two-byte skill field starts after the target and pet bytes: offset 2 on the
                // server and 3 on a client.
                message.skillId = BitConverter.ToUInt16(bytes.ToArray(), Networking.server ? 2 : 3);
                message.value = BitConverter.ToInt32(bytes.ToArray(), Networking.server ? 4 : 5);
                message.avoidCrit = bytes[Networking.server ? 8 : 9];
                return message;
            }
            public override int GetByteCount()
            {
                // Target, pet, skill (2), value (4) and avoidCrit add 9 bytes; a client's count
                // adds the player byte, giving 10 and offsets 0 to 9.
                return base.GetByteCount() + 1 + 1 + 2 + 4 + 1;
            }
            public override List<byte> GetBytes()
            {
                List<byte> bytes = base.GetBytes();
                bytes.Add(targetId);
                bytes.Add(petId);
                bytes.AddRange(BitConverter.GetBytes(skillId));
                bytes.AddRange(BitConverter.GetBytes(value));
                bytes.Add(avoidCrit);
                return bytes;
            }
            public string ToString(Sockets.SocketIds ids)
            {
                // Prints the numeric ids, except the target, which is resolved to a mob name
                // through the mob-id table.
                return base.ToString() + "|" + ids.mobIds.idsToNames[targetId] + "|" + petId + "|" + skillId + "|" + value + "|" + avoidCrit;
            }
        }
        /// <summary>
        /// The skill field packs dmgType into its top 4 bits and the skill id (or unknownSkill)
        /// into the low 12; for example, type 3 with skill 0x123 gives 0x3123.
        /// </summary>
        public class DmgMessage : StdMessage
        {
            public DmgMessage(string mobName, string petName, Data.DmgType dmgType, string skillName, int value, Data.AvoidanceType avoid, Data.CriticalType crit)
                : base(Sockets.instance.ObtainMobId(mobName), petName, ToBitMask(dmgType, (Skills.instance.ContainsKey(skillName) ? Skills.instance[skillName].skillId : unknownSkill)), value, ToBitMask(avoid, crit))
            {
            }
        }
        /// <summary>
        /// Sends no pet, so petId is the 255 marker. The skill field packs dmgType into the high
        /// byte and the damage source into the low byte.
        /// </summary>
        public class TakenMessage : StdMessage
        {
            public TakenMessage(string mobName, Data.DmgType dmgType, Data.DmgSource dmgSource, int value, Data.AvoidanceType avoid, Data.CriticalType crit)
                : base(Sockets.instance.ObtainMobId(mobName), null, ToBitMask(dmgType, dmgSource), value, ToBitMask(avoid, crit))
            {
            }
        }

        // base incoming dmg/heal/power message
        public class StdIncomingMessage : StdMessage
        {
            /// <summary>
            /// Sent as one extra byte after avoidCrit: 1 for true and 0 for false.
            /// </summary>
            public bool incoming;
            /// <summary>
            /// Passes a plain skill id, not packed with any type, falling back to unknownSkill when
            /// the name is not a key of Skills.instance.
            /// </summary>
            public StdIncomingMessage(byte targetId, string petName, string skillName, int value, byte avoidCrit, bool incoming)
                : base(targetId, petName, (Skills.instance.ContainsKey(skillName) ? Skills.instance[skillName].skillId : unknownSkill), value, avoidCrit)
            {
                this.incoming = incoming;
            }
            private StdIncomingMessage()
            {
            }
            public new static StdIncomingMessage SetBytes(List<byte> bytes)
            {
                StdIncomingMessage message = new StdIncomingMessage();
                if(!Networking.server)
                    message.playerId = bytes[0];
                message.targetId = bytes[Networking.server ? 0 : 1];
                message.petId = bytes[Networking.server ? 1 : 2];
                message.skillId = BitConverter.ToUInt16(bytes.ToArray(), Networking.server ? 2 : 3);
                message.value = BitConverter.ToInt32(bytes.ToArray(), Networking.server ? 4 : 5);
                message.avoidCrit = bytes[Networking.server ? 8 : 9];
                // Any nonzero byte reads back as true; the flag sits at offset 9 on the server and
                // 10 on a client.
                message.incoming = (bytes[Networking.server ? 9 : 10] != 0);
                return message;
            }
            public override int GetByteCount()
            {
                return base.GetByteCount() + 1;
            }
            public override List<byte> GetBytes()
            {
                List<byte> bytes = base.GetBytes();
                bytes.Add(incoming ? (byte)1 : (byte)0);
                return bytes;
            }
            /// <summary>
            /// Hides StdMessage.ToString(ids) instead of calling it. Here base.ToString() is the
            /// parameterless PlayerIdMessage version, so the fields are listed once, with the
            /// target resolved through the restore table and the skill id resolved to its name.
            /// </summary>
            public new string ToString(Sockets.SocketIds ids)
            {
                return base.ToString() + "|" + ids.restoreIds.idsToNames[targetId] + "|" + petId + "|" + Skills.instance.idsToSkills[skillId].skillName + "|" + value + "|" + avoidCrit + "|" + incoming;
            }
        }

        // restoration
        public class RestoreMessage : StdIncomingMessage
        {
            /// <summary>
            /// Avoidance is fixed at None, so only the critical type varies. The target id comes
            /// from the restore-name registry.
            /// </summary>
            public RestoreMessage(string restoreName, string petName, string skillName, int value, Data.CriticalType crit, bool incoming)
                : base(Sockets.instance.ObtainRestoreId(restoreName), petName, skillName, value, ToBitMask(Data.AvoidanceType.None, crit), incoming)
            {
            }
        }

        /// <summary>
        /// Places avoidance in the high nibble and the critical type in the low nibble; for
        /// example, avoid 2 with crit 1 gives 0x21 = 33. Both values must be below 16 to
        /// round-trip: higher avoid bits are dropped by the byte cast, and higher crit bits spill
        /// into the avoid nibble.
        /// </summary>
        public static byte ToBitMask(Data.AvoidanceType avoid, Data.CriticalType crit)
        {
            return (byte)(((byte)avoid << 4) | (byte)crit);
        }
        public static void FromBitMask(byte bitMask, out Data.AvoidanceType avoid, out Data.CriticalType crit)
        {
            // Masks with 0xF0 and shifts right by 4 to recover avoidance, then masks the low
            // nibble to recover the critical type; 33 gives avoid 2 and crit 1.
            avoid = (Data.AvoidanceType)((bitMask & 0xF0) >> 4);
            crit = (Data.CriticalType)(bitMask & 0xF);
        }
        public static ushort ToBitMask(Data.DmgType type, Data.DmgSource source)
        {
            // Places the type in the high byte and the source in the low byte; for example, type 1
            // with source 2 gives 0x0102 = 258.
            return (ushort)(((ushort)type << 8) | (ushort)source);
        }
        public static void FromBitMask(ushort bitMask, out Data.DmgType type, out Data.DmgSource source)
        {
            type = (Data.DmgType)((bitMask & 0xFF00) >> 8);
            source = (Data.DmgSource)(bitMask & 0xFF);
        }
        public static ushort ToBitMask(Data.DmgType type, ushort skillId)
        {
            // Places the type in the top 4 bits and the skill id in the low 12. A round trip needs
            // type < 16 and skillId < 4096, because the OR merges any overlapping bits.
            return (ushort)(((ushort)type << 12) | skillId);
        }
        public static void FromBitMask(ushort bitMask, out Data.DmgType type, out ushort skillId)
        {
            // Splits the mask at bit 12: 0x3123 gives type 3 and skill 0x123.
            type = (Data.DmgType)((bitMask & 0xF000) >> 12);
            skillId = (ushort)(bitMask & 0x0FFF);
        }
    }
}
