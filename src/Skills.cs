/*
 * Loads skill definitions from a CSV file into one shared Skills instance and indexes each skill
 * both by name and by a numeric id. Initialize must run before any lookup. It first registers a
 * placeholder "Unknown Skill" under NetworkMessages.unknownSkill. It then parses each CSV row into
 * a Skill, numbering skills 1, 2, 3 in file order and converting the class, type, resist and bonus
 * columns through the static string-to-enum helpers. Read and parse errors of the listed kinds
 * stop loading and are printed only when debug messages are on; skills read before the error are
 * kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Specialized;

namespace WindowsFormsApplication1 {
    class Skills {
        /// <summary>
        /// Created when the type is first used; the private constructor keeps this the only
        /// instance.
        /// </summary>
        public static Skills instance = new Skills();        

        private Skills() {
        }

        /// <summary>
        /// One CSV row; duration stays 0 unless bonusType is something other than None.
        /// </summary>
        public class Skill {
            public ushort skillId;
            public String skillName;
            public List<SkillType> skillTypes = new List<SkillType>();
            public Players.Class skillClass;
            public ResistType resistType;
            public BonusType bonusType;
            public int duration;
        }
        
        // Attack (damaging), Benefit (Courage, Mettle, etc), Heal, and Power skills
        public enum SkillType : byte {
            Attack,
            Benefit,
            Heal,
            Power
        }
        
        /// <summary>
        /// Splits on '|', so "Attack|Heal" gives [Attack, Heal]. An empty string yields one empty
        /// token, and any unrecognized token throws FormatException.
        /// </summary>
        public static List<SkillType> StringToSkillTypes(String skillTypes) {
            List<SkillType> types = new List <SkillType>();
            foreach(String type in skillTypes.Split('|')){
                switch (type) {
                    case "Attack": types.Add(SkillType.Attack); break;
                    case "Benefit": types.Add(SkillType.Benefit); break;
                    case "Heal": types.Add(SkillType.Heal); break;
                    case "Power": types.Add(SkillType.Power); break;
                    default: throw new FormatException("Invalid Skill Type " + type);
                }
            }
            return types;
        }

        public enum ResistType : byte {
            None,
            Reflect,
            Melee,
            Ranged,
            Thrown,
            Bleed,
            Tactical,
            Physical,
            Song,
            Cry
        }

        /// <summary>
        /// Unrecognized text, including "None" and empty text, maps to ResistType.None rather than
        /// failing.
        /// </summary>
        public static ResistType StringToResistType(String resistType) {
            switch (resistType) {
                case "Melee": return ResistType.Melee;
                case "Ranged": return ResistType.Ranged;
                case "Tactical": return ResistType.Tactical;
                case "Physical": return ResistType.Physical;
                case "Song": return ResistType.Song;
                case "Cry": return ResistType.Cry;
                case "Bleed": return ResistType.Bleed;
                case "Reflect": return ResistType.Reflect;
                case "Thrown": return ResistType.Thrown;
                default: return ResistType.None;
            }
        }

        public enum BonusType : byte {
            None,
            Debuff,
            Buff,
            Daze,
            Emergency,
            AoeEmergency,
            TargetedEmergency
        }
        /// <summary>
        /// The two-word inputs "AoE Emergency" and "Targeted Emergency" contain spaces, unlike
        /// their enum names; anything unrecognized becomes None.
        /// </summary>
        public static BonusType StringToBonusType(String bonusType) {
            switch (bonusType) {
                case "Debuff": return BonusType.Debuff;
                case "Buff": return BonusType.Buff;
                case "Daze": return BonusType.Daze;
                case "Emergency": return BonusType.Emergency;
                case "AoE Emergency": return BonusType.AoeEmergency;
                case "Targeted Emergency": return BonusType.TargetedEmergency;
                default: return BonusType.None;
            }
        }

        /// <summary>
        /// None and any unlisted value give "Unknown".
        /// </summary>
        public static String ResistToString(ResistType resist) {
            switch (resist) {
                case ResistType.Melee: return "Melee";
                case ResistType.Ranged: return "Ranged";
                case ResistType.Tactical: return "Tactical";
                case ResistType.Physical: return "Physical";
                case ResistType.Song: return "Song";
                case ResistType.Cry: return "Cry";
                case ResistType.Bleed: return "Bleed";
                case ResistType.Reflect: return "Reflect";
                case ResistType.Thrown: return "Thrown";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Reflect maps to "X" and Thrown to "W", keeping every letter distinct from Ranged's "R"
        /// and Tactical's "T"; anything else gives "U".
        /// </summary>
        public static String ResistToShortString(ResistType resist) {
            switch (resist) {
                case ResistType.Melee: return "M";
                case ResistType.Ranged: return "R";
                case ResistType.Tactical: return "T";
                case ResistType.Physical: return "P";
                case ResistType.Song: return "S";
                case ResistType.Cry: return "C";
                case ResistType.Bleed: return "B";
                case ResistType.Reflect: return "X";
                case ResistType.Thrown: return "W";
                default: return "U";
            }
        }
        
        /// <summary>
        /// Both maps hold the same Skill objects, filled together in Initialize.
        /// </summary>
        public Dictionary<String, Skill> namesToSkills = new Dictionary<String, Skill>();
        public Dictionary<UInt16, Skill> idsToSkills = new Dictionary<UInt16, Skill>();

        /// <summary>
        /// The byte id widens to the UInt16 key, so ids above 255 cannot be reached through this
        /// indexer, and a missing id throws KeyNotFoundException.
        /// </summary>
        public Skill this[byte id] { 
            get { return idsToSkills[id]; }
        }
        
        public Skill this[String name] { 
            get { return namesToSkills[name]; }
        }

        /// <summary>
        /// Checks only the name map.
        /// </summary>
        public bool ContainsKey(String name) {
            return namesToSkills.ContainsKey(name);
                }
        
        public static void Initialize () {
            Skill unknownSkill = new Skill();
            unknownSkill.skillId = NetworkMessages.unknownSkill;
            unknownSkill.skillName = "Unknown Skill";
            unknownSkill.skillClass = Players.Class.Unknown;
            unknownSkill.skillTypes = new List<SkillType>();
            unknownSkill.resistType = ResistType.None;
            unknownSkill.bonusType = BonusType.None;
            unknownSkill.duration = 0;
            
            instance.namesToSkills.Add(unknownSkill.skillName, unknownSkill);
            instance.idsToSkills.Add(NetworkMessages.unknownSkill, unknownSkill);

            FileStream reader = null;
            StreamReader input = null;
            try {
                // The base path lives under IO.lotroDirectory.
                string line, path = IO.lotroDirectory + "\\Plugins\\CombatAnalysis\\Skills.csv";
                try { 
                    // Tries a culture-specific file first, e.g. culture "en-US" turns Skills.csv
                    // into Skills.en-US.csv; any failure opening it falls back to the plain file
                    // below.
                    reader = new FileStream(path.Insert(path.IndexOf(".csv"), "." + CombatAnalysis.appCulture.Name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (Exception e){
                    Console.Out.WriteLine(e.Message);
                    reader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }

                input = new StreamReader(reader);
                
                // Counter for file-order ids; it is incremented before use, so the first data row
                // gets id 1.
                UInt16 id = 0;
                int startIndex = 0, endIndex = 0;
                var splits = new StringCollection();
                
                while ((line = input.ReadLine()) != null) {
                    splits.Clear();                
                    endIndex = startIndex = 0;
                    // Splits on commas while honouring double quotes. For a line such as A,"B,
                    // C",Attack the fields are A, then B, C with its comma kept, then Attack. A
                    // trailing comma adds no empty last field.
                    while (startIndex < line.Length) {
                        endIndex = startIndex;
                        if (line[startIndex]== '"') {
                            // Skips the opening quote and takes text up to the next quote; an
                            // unterminated quote takes the rest of the line.
                            endIndex = line.IndexOf('"', ++startIndex);
                            if (endIndex == -1) {
                                endIndex = line.Length;
                            }
                            splits.Add(line.Substring(startIndex, endIndex - startIndex));
                            // Any characters between the closing quote and the next comma are
                            // dropped.
                            endIndex = line.IndexOf(',', endIndex) ; 
                            if (endIndex == -1) {
                                endIndex = line.Length;
                            }
                        } else {
                            endIndex = line.IndexOf(',', startIndex);
                            if (endIndex == -1) {
                                endIndex = line.Length;
                            }
                            splits.Add(line.Substring(startIndex, endIndex - startIndex));
                        }
                        startIndex = endIndex + 1;
                    }

                    // Skips the header row. A line with fewer than two fields, such as an empty
                    // line, throws ArgumentOutOfRangeException here, which the catch below
                    // handles, ending the load.
                    if (!splits[1].Equals("Skill Name")) {
                        Skill skill = new Skill();
                        skill.skillId = ++id;
                        // The name stored and used as the namesToSkills key is the form returned
                        // by Utils.RemoveColons, so lookups must use that same form.
                        skill.skillName = Utils.RemoveColons(splits[1]);
                        skill.skillClass = Players.StringToClass(splits[0]);
                        skill.skillTypes = StringToSkillTypes(splits[2]);
                        skill.resistType = StringToResistType(splits[3]);
                        skill.bonusType = StringToBonusType(splits[4]);
                        // Column 5 is read only when a bonus type is set, so rows without a bonus
                        // may omit it.
                        skill.duration = skill.bonusType == BonusType.None ? 0 : Convert.ToInt32(splits[5]);
                        // A repeated skill name makes Add throw ArgumentException, which is not in
                        // the handled list below and is rethrown.
                        instance.namesToSkills.Add(skill.skillName, skill);
                        instance.idsToSkills.Add(skill.skillId, skill);
                    }
                }
                input.Close();
                reader.Close();
            }
            catch (Exception e) {
                // Only these exception types are swallowed; any other propagates to the caller.
                if (e is IOException || e is NullReferenceException || e is ArgumentOutOfRangeException 
                    || e is IndexOutOfRangeException || e is FormatException || e is FileNotFoundException) {
                    if (CombatAnalysis.printDebugMsgs) {
                        Console.Out.WriteLine("Error initializing skills file:\n" + e.Message);
                    }
                }
                else throw;
            } finally {
                // The finally block closes both streams whether loading finished or stopped early.
                if (reader != null)
                    reader.Close();
                if (input != null)
                    input.Close();
            }
           
        }
        

    }
}
