using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WindowsFormsApplication1 {
    class Data {

        public enum AvoidanceType : byte { None, PartialBlock, PartialParry, PartialEvade, Block, Parry, Evade, Resist, Miss, Immune };
        public enum CriticalType : byte { None, CriticalHit, Devastate };
        public enum DmgSource : ushort { Distributed, Positional, Special, Tactical, Aura, Reflect, Thrown, Ranged, Melee, Unarmed, Aoe }

        public enum CombatType : byte { None, Morale, Power };

        public enum DmgType : ushort { Common, Fire, Frost, Shadow, Lightning, Acid, Light, Beleriand, AncientDwarf, Westernesse, Other };

        public static Encounter encounter; // the encounter currently being tracked
        public static Encounter totals; // the totals over all encounters

        public class BasicInfo {
            public string name;
            public int amount;

            public BasicInfo(string name, int amount) {
                this.name = name;
                this.amount = amount;
            }
        }

        public class Encounter {
            public int index, dmgIndex, takenIndex, healIndex, powerIndex;
            public String name; // name
            public DateTime start; // the current time when the fight first begins
            public String startString; // the string of that time, which cannot be updated
            public float duration = 0; // the number of seconds the fight has been going on for. Once the fight is completed, this is frozen.
            public bool underway = true;
            public bool current = true;
            public bool updated = true;
            public Mob mob = new Mob(null);
            public Restore restore = new Restore(null);

            public Encounter(int index) {
                // Construction time is the fight start; Ended measures duration from here.
                start = DateTime.Now;
                startString = Utils.FormatTime(start, false);
                name = "Current Encounter (" + startString + ")";
                IO.encounterNameChanged = true;
                // Totals are null only while Initialize builds them, so the first encounter skips
                // this flag.
                if (totals != null)
                    totals.updated = true;
                this.index = index;
            }

            // Each mob keeps track of how much damage it has taken from each player.
            public void UpdateDmg(DateTime now, String playerName, String petName, String skillName, DmgType type, int damage, AvoidanceType avoid, CriticalType crit) {
                mob.UpdateDmg(now, this, playerName, petName, skillName, type, damage, avoid, crit); // update the data for that player
            }

            public void RemovedCorruption(String playerName) {
                mob.RemovedCorruption(playerName); // update the data for that player
            }

            public void Interrupted(String playerName) {
                mob.Interrupted(playerName); // update the data for that player
            }

            public void UpdateTaken(DateTime now, String playerName, String skillName, Data.DmgType type, DmgSource source, int taken, AvoidanceType avoid, CriticalType crit) {
                mob.UpdateTaken(now, this, playerName, skillName, type, source, taken, avoid, crit); // update the data for that player
            }

            public void UpdateHeal(DateTime now, String playerName, String petName, String skillName, int heal, CriticalType crit) {
                restore.UpdateHeal(now, this, playerName, petName, skillName, heal, crit); // update the data for that player
            }

            public void UpdatePower(DateTime now, String playerName, String petName, String skillName, int power, CriticalType crit) {
                restore.UpdatePower(now, this, playerName, petName, skillName, power, crit); // update the data for that player
            }

            // Marks this encounter as underway again and removes its duration from the totals.
            public void Reset() {
                // Remove duration
                totals.duration -= duration;
                duration = 0;
                // Totals restorers are reduced first, while the per-encounter restorer durations
                // still hold the values Ended added; zeroing orderedRestores before this loop
                // would subtract 0.
                foreach (Restore restore in orderedTotalRestores) {
                    if (restores.ContainsKey(restore.name)) {
                        restore.duration -= restores[restore.name].duration;
                        restore.updated = true;
                        restore.durationUpdated = true;
                    }
                }
                foreach (Restore restore in orderedRestores) {
                    restore.duration = 0;
                    restore.updated = true;
                    restore.durationUpdated = true;
                }
                // Only living mobs have their duration cleared; dead mobs keep the duration fixed
                // by Died or NotCurrent.
                foreach (Mob mob in orderedMobs) {
                    if (mob.alive) {
                        mob.duration = 0;
                        mob.updated = true;
                        mob.durationUpdated = true;
                    }
                }
                underway = true;
                name = "Current Encounter (" + startString + ")";
                encounterNames[index] = name;
                updated = true;
                totals.updated = true;
                IO.encounterNameChanged = true;
            }

            // Marks this encounter as completed and freezes its duration.
            public void Ended() {
                DateTime now = DateTime.Now;
                // Duration is measured from the encounter's construction time, so a Reset
                // encounter that ends again counts from the original start, not from the Reset.
                duration = (float)now.Subtract(start).TotalSeconds;
                // Totals keep the sum of all completed encounter durations; Reset subtracts this
                // same amount back.
                totals.duration += duration;
                foreach (Restore restore in orderedRestores) {
                    restore.duration = (float)now.Subtract(restore.start).TotalSeconds;
                    restore.updated = true;
                    restore.durationUpdated = true;
                }
                // This runs after the per-encounter restorer durations above are set, so each
                // totals restorer gains the freshly frozen value for the same name.
                foreach (Restore restore in orderedTotalRestores) {
                    if (restores.ContainsKey(restore.name)) {
                        restore.duration += restores[restore.name].duration;
                        restore.updated = true;
                        restore.durationUpdated = true;
                    }
                }
                foreach (Mob mob in orderedMobs) {
                    // Dead mobs already froze their duration in Died, so only living ones are
                    // measured here.
                    if (mob.alive) {
                        mob.duration = (float)now.Subtract(mob.start).TotalSeconds;
                        mob.updated = true;
                        mob.durationUpdated = true;
                    }
                }
                underway = false;
                name = "Completed (" + startString + ")";
                encounterNames[index] = name;
                updated = true;
                totals.updated = true;
                IO.encounterNameChanged = true;
            }

            // Marks this encounter as no longer current and names it after the mob that took the most damage.
            public void NotCurrent() {
                string biggestMob = "Encounter";
                int biggestDamage = 0;
                if (orderedMobs.Count > 0) {
                    // The list is scanned from the end with a strict less-than, so on a tie the
                    // later-encountered mob keeps the name; with no mobs the fight is named
                    // Encounter.
                    biggestMob = orderedMobs[orderedMobs.Count-1].name;
                    biggestDamage = orderedMobs[orderedMobs.Count-1].totalDmg;
                    for (int i = orderedMobs.Count - 2; i >= 0; i--) {
                        int Damage = orderedMobs[i].totalDmg;
                        if (biggestDamage < Damage) {
                            biggestMob = orderedMobs[i].name;
                            biggestDamage = Damage;
                        }
                    }
                }
                current = false;
                // startString never changes, so the fight keeps its original start time in every
                // name it takes.
                name = biggestMob + " (" + startString + ")";
                encounterNames[index] = name;
                updated = true;
                IO.encounterNameChanged = true;
            }
        }
        public static int encounterIndex = 0;
        public static List<String> encounterNames = new List<string>();
        public static List<Mob> orderedMobs = new List<Mob>(); // A list of Mobs in the order they were encountered (not restorers).
        public static Dictionary<String, Mob> mobs = new Dictionary<String, Mob>(); // map from the mob's name to the Mob object (not restorers)
        public static List<Restore> orderedRestores = new List<Restore>(); // A list of restorers in the order they were encountered.
        public static Dictionary<String, Restore> restores = new Dictionary<String, Restore>(); // map from the restorer's name to the Restore object
        public static List<Restore> orderedTotalRestores = new List<Restore>(); // A list of restorers in the order they were encountered.
        public static Dictionary<String, Restore> totalRestores = new Dictionary<String, Restore>(); // map from the restorer's name to the Restore object

        /// <summary>
        /// Changing this after startup leaves the arrays below at their first size, while the ring
        /// code wraps with the new value.
        /// </summary>
        public static int historyLength = 10;
        public static int largeThreshold = 500;
        public static int largeDmgIndex = 0;
        public static int largeTakenIndex = 0;
        public static int largeHealIndex = 0;
        public static int largePowerIndex = 0;
        /// <summary>
        /// Slots stay null until that many large hits have been seen, so readers must skip null
        /// entries.
        /// </summary>
        public static BasicInfo[] largeDmg = new BasicInfo[historyLength]; //the higest single direct damage hits
        public static BasicInfo[] largeTaken = new BasicInfo[historyLength]; //the higest single direct damage hits
        public static BasicInfo[] largeHeal = new BasicInfo[historyLength]; //the higest single direct healing hits
        public static BasicInfo[] largePower = new BasicInfo[historyLength]; //the higest single direct power restoring hits

        // These are for determining the type of damage (dps, tank, healer, pet, etc) for people in the group when nothing is selected.
        public static int recentIndex = 0;
        public static Dictionary<String, int>[] recentDmg = new Dictionary<String, int>[historyLength]; //for the last few fights keep track of what what did
        public static Dictionary<String, int>[] recentTaken = new Dictionary<String, int>[historyLength]; //for the last few fights keep track of who was attacked
        public static Dictionary<String, int>[] recentHeals = new Dictionary<String, int>[historyLength]; //for the last few fights keep track of what heals
        public static Dictionary<String, int>[] recentPower = new Dictionary<String, int>[historyLength]; //for the last few fights keep track of what powers

        public class Mob {
            public String name; //name of target mob.
            public DateTime start;
            public float duration;
            public int totalDmg = 0; //how much damage has been done by the player so far
            public bool alive = true;
            public bool current = true;
            public bool updated = true;
            public bool durationUpdated = true;
            public Dictionary<String, Dmg> playersDamage = new Dictionary<string, Dmg>(); // map from the character's name to the Dmg object
            public Dictionary<String, Taken> playersTaken = new Dictionary<string, Taken>(); // map from the character's name to the Taken object

            public Mob(String name) {
                start = DateTime.Now;
                this.name = name;
            }

            // Each mob keeps track of how much damage it has taken from each player.
            public void UpdateDmg(DateTime now, Encounter encounter, String playerName, String petName, String skillName, DmgType type, int damage, AvoidanceType avoid, CriticalType crit) {
                totalDmg += damage;
                // totalDmg is raised before the per-player lookup, so it counts every call,
                // including avoided attacks of 0 damage.
                if (playersDamage.ContainsKey(playerName)) {
                    playersDamage[playerName].Update(now, encounter, petName, skillName, type, damage, avoid, crit); //update the data for that player
                    updated = true;
                } else {
                    Dmg d = new Dmg(encounter);
                    playersDamage.Add(playerName, d);
                    d.Update(now, encounter, petName, skillName, type, damage, avoid, crit); //update the data for that player
                    updated = true;
                }
            }

            public void RemovedCorruption(String playerName) {
                if (playersDamage.ContainsKey(playerName)) {
                    playersDamage[playerName].RemovedCorruption(); //update the data for that player
                    updated = true;
                } else {
                    // With no encounter passed in, the current Data.encounter supplies the index
                    // counter, so it must already be set by Initialize.
                    Dmg d = new Dmg(Data.encounter);
                    playersDamage.Add(playerName, d);
                    d.RemovedCorruption(); //update the data for that player
                    updated = true;
                }
            }

            public void Interrupted(String playerName) {
                if (playersDamage.ContainsKey(playerName)) {
                    playersDamage[playerName].Interrupted(); //update the data for that player
                    updated = true;
                } else {
                    Dmg d = new Dmg(Data.encounter);
                    playersDamage.Add(playerName, d);
                    d.Interrupted(); //update the data for that player
                    updated = true;
                }
            }

            public void UpdateTaken(DateTime now, Encounter encounter, string playerName, string skillName, DmgType type, DmgSource source, int taken, AvoidanceType avoid, CriticalType crit) {
                if (playersTaken.ContainsKey(playerName)) {
                    playersTaken[playerName].Update(now, encounter, skillName, type, source, taken, avoid, crit); //update the data for that player
                    updated = true;
                } else {
                    Taken t = new Taken(encounter);
                    playersTaken.Add(playerName, t);
                    t.Update(now, encounter, skillName, type, source, taken, avoid, crit); //update the data for that player
                    updated = true;
                }
            }
            
            //marks this mob as dead, and should no longer be updated.
            public void Died() {
                // The duration is at least 1 second, so a later per-second rate never divides by a
                // zero or tiny duration.
                duration = Math.Max(1, (float)DateTime.Now.Subtract(start).TotalSeconds);
                alive = false;
                updated = true;
                durationUpdated = true;
            }

            //marks this mob as dead, and should no longer be updated.
            public void NotCurrent() {
                // A mob that never died is given its real time, at least 1 second as in Died.
                if (alive) {
                    alive = false;
                    // NotCurrent on a mob that died earlier keeps the duration that Died set.
                    duration = Math.Max(1, (float)DateTime.Now.Subtract(start).TotalSeconds);
                }
                current = false;
                updated = true;
                durationUpdated = true;
            }
        }

        public class Attack {
            
            public int dmg;
            public String dmgType;
            public String dmgModifier;
            public String timestamp;
            
            // Constructs the name that will be displayed in the tree as well as what will be used to store the data.
            public Attack(DateTime now, int dmg, DmgType type, AvoidanceType avoid, CriticalType crit) {
                timestamp = Utils.FormatTime(now, true);

                this.dmg = dmg;
                dmgType = DmgTypeToString(type);
                dmgModifier = "";

                switch (avoid) {
                    case AvoidanceType.Miss:            dmgModifier += "Miss"; break;
                    case AvoidanceType.Resist:          dmgModifier += "Resist"; break;
                    case AvoidanceType.Evade:           dmgModifier += "Evade"; break;
                    case AvoidanceType.Block:           dmgModifier += "Block"; break;
                    case AvoidanceType.Parry:           dmgModifier += "Parry"; break;
                    case AvoidanceType.Immune:          dmgModifier += "Immune"; break;
                    case AvoidanceType.PartialEvade:    dmgModifier += "P-Evade"; break;
                    case AvoidanceType.PartialBlock:    dmgModifier += "P-Block"; break;
                    case AvoidanceType.PartialParry:    dmgModifier += "P-Parry"; break;
                    // With no avoidance, 0 damage is labelled Absorb; any avoidance label wins
                    // over Absorb.
                    default:                            dmgModifier += (this.dmg==0)? "Absorb" : ""; break;
                }

                switch (crit) {
                    // The separator is added only when an avoidance label is already present, so a
                    // blocked crit reads Block. Crit and a plain crit reads Crit.
                    case CriticalType.CriticalHit: dmgModifier += (!dmgModifier.Equals("")? ". ":"") + "Crit"; break;
                    case CriticalType.Devastate: dmgModifier += (!dmgModifier.Equals("")? ". ":"") + "Dev"; break;
                    default: dmgModifier += ""; break;
                }
            }
        }

        public class DmgInfo {
            
            public int dmg = 0; // total damage dealt
            public int min = 0;
            public int max = 0;
            public float ave = 0;
            public String index;
            public int corruptions = 0; // times removed corruption
            public int interrupts = 0; // times interrupted
            public int attacks = 0; // number of attacks
            public int hits = 0; // number of normal successfull hits
            public int dmgingHits = 0; // number of hits that did damage
            public int crits = 0; // number of crits
            public int devs = 0; // number of devastates
            public int pBlocks = 0; // number of partial blocks
            public int pParrys = 0; // number of partial parries
            public int pEvades = 0; // number of partial evades
            public int blocks = 0; // number of complete blocks
            public int parrys = 0; // number of complete parries
            public int evades = 0; // number of complete evades
            public int misses = 0; // number of misses
            public int resists = 0; // number of resists
            public int immunes = 0; // number of immunes
            public int attacksIndex = 0;

            public bool updated = true;

            public List<Attack> attacksList = new List<Attack>();

            public DmgInfo() {}

            public DmgInfo(int index) {
                this.index = Utils.PadWithZeros(index, 4);
            }

            public void IncDmg(int dmg) {
                this.dmg += dmg;
                // A min of 0 means no damage seen yet, so the first value is taken as is; later
                // zero-damage attacks leave min alone, so 0, 120, 80 gives 120 then 80.
                this.min = (this.min == 0)? dmg : (dmg == 0)? this.min : Math.Min(this.min, dmg);
                this.max = Math.Max(this.max, dmg);
                // ave is integer division of dmg by dmgingHits before the float store, so 7 damage
                // over 2 damaging hits gives 3, not 3.5; zero damaging hits gives 0 instead of
                // dividing by zero.
                this.ave = (this.dmgingHits == 0)? 0 : this.dmg / this.dmgingHits;
                this.updated = true;
            }
        }

        public class DmgSummary {

            public String index;
            public DmgInfo totalDmg;
            public int skillIndex = 0;

            public Dictionary<Skills.ResistType, DmgInfo> skillTypeDmg = new Dictionary<Skills.ResistType, DmgInfo>();
            public Dictionary<String, DmgInfo> skillDmg = new Dictionary<String, DmgInfo>();

            public bool updated = true;

            public DmgSummary() {
                // skillIndex starts at 0, so the total node is always index 1 and each new skill
                // continues from 2.
                totalDmg = new DmgInfo(++skillIndex);
            }

            // This is run when a mob has been hit by either a pet or the player.
            public void Update(DateTime now, String skillName, DmgType type, int damage, AvoidanceType avoid, CriticalType crit) {
                
                // Updates the skills in the skill tree

                Skills.Skill skill = null;
                Skills.ResistType resistType = Skills.ResistType.None;

                if (Skills.instance.ContainsKey(skillName)) {
                    skill = Skills.instance[skillName];
                    resistType = skill.resistType;
                }

                List<DmgInfo> dmg = new List<DmgInfo>();

                dmg.Add(totalDmg);

                //if something was not discovered from the /loc skill tree, and was not in the above skill tree, then nodes for it were never created
                if(resistType != Skills.ResistType.None) { 
                    if (skillTypeDmg.ContainsKey(resistType)) {
                        dmg.Add(skillTypeDmg[resistType]);
                    } else {
                        DmgInfo value = new DmgInfo();
                        skillTypeDmg.Add(resistType, value);
                        dmg.Add(value);
                    }
                }

                DmgInfo skillDmg;
                if (this.skillDmg.ContainsKey(skillName))
                    skillDmg = this.skillDmg[skillName];
                else {
                    skillDmg = new DmgInfo(++skillIndex);
                    this.skillDmg.Add(skillName, skillDmg);
                }
                dmg.Add(skillDmg);

                skillDmg.attacksList.Add(new Attack(now, damage, type, avoid, crit));

                // increments the proper values for the skill
                switch (avoid) {
                    //normal hits
                    case AvoidanceType.None: foreach (DmgInfo di in dmg) { ++di.hits; if (damage > 0) ++di.dmgingHits; } break;
                    //partial avoids
                    case AvoidanceType.PartialBlock: foreach (DmgInfo di in dmg) { ++di.pBlocks; ++di.hits; if (damage > 0) ++di.dmgingHits;} break;
                    case AvoidanceType.PartialParry: foreach (DmgInfo di in dmg) { ++di.pParrys; ++di.hits; if (damage > 0) ++di.dmgingHits; } break;
                    case AvoidanceType.PartialEvade: foreach (DmgInfo di in dmg) { ++di.pEvades; ++di.hits; if (damage > 0) ++di.dmgingHits; } break;
                    //major avoids
                    case AvoidanceType.Block: foreach (DmgInfo di in dmg) { ++di.blocks; } break;
                    case AvoidanceType.Parry: foreach (DmgInfo di in dmg) { ++di.parrys; } break;
                    case AvoidanceType.Evade: foreach (DmgInfo di in dmg) { ++di.evades; } break;
                    case AvoidanceType.Resist: foreach (DmgInfo di in dmg) { ++di.resists; } break;
                    case AvoidanceType.Miss: foreach (DmgInfo di in dmg) { ++di.misses; } break;
                    case AvoidanceType.Immune: foreach (DmgInfo di in dmg) { ++di.immunes; } break;
                }

                // increments the proper crit/dev counter for the skill
                switch (crit) {
                    case CriticalType.CriticalHit: foreach (DmgInfo di in dmg) { ++di.crits; } break;
                    case CriticalType.Devastate: foreach (DmgInfo di in dmg) { ++di.devs; } break;
                }
                
                // adds the damage (including attack count of 1) to the skills totals
                foreach (DmgInfo di in dmg) {
                    ++di.attacks;
                    di.IncDmg(damage);
                }

                updated = true;
            }

            public void RemovedCorruption() {
                ++totalDmg.corruptions;
                updated = true;
            }

            public void Interrupted() {
                ++totalDmg.interrupts;
                updated = true;
            }
        }

        public class Dmg {
            public int totalDmg = 0; // tracks all damage done by the player/pet to the mob
            public DmgSummary playerDmg = new DmgSummary();
            public Dictionary<String, DmgSummary> petDmg = new Dictionary<string, DmgSummary>();

            public bool updated = true;

            public Dmg(Encounter encounter) {
                // dmgIndex is shared across the whole encounter, so player and pet summaries get
                // distinct, increasing padded indexes in creation order.
                playerDmg.index = Utils.PadWithZeros(++encounter.dmgIndex, 4);
            }

            // Displays the damage this player has dealt to this mob.
            public void Update(DateTime now, Encounter encounter, String petName, String skillName, DmgType type, int damage, AvoidanceType avoid, CriticalType crit) {
                this.totalDmg += damage;
                if (petName == null) {
                    playerDmg.Update(now, skillName, type, damage, avoid, crit);
                    updated = true;
                } else {
                    if (petDmg.ContainsKey(petName)) {
                        petDmg[petName].Update(now, skillName, type, damage, avoid, crit);
                        updated = true;
                    } else {
                        DmgSummary d = new DmgSummary();
                        // Pets draw from the same encounter dmgIndex counter as players so their
                        // index never collides with a player's.
                        d.index = Utils.PadWithZeros(++encounter.dmgIndex, 4);
                        petDmg.Add(petName, d);
                        d.Update(now, skillName, type, damage, avoid, crit);
                        updated = true;
                    }
                }
            }

            public void RemovedCorruption() {
                playerDmg.RemovedCorruption();
                updated = true;
            }

            public void Interrupted() {
                playerDmg.Interrupted();
                updated = true;
            }
        }

        public class Taken { // tracks damage taken from this specific mob
            public String index;
            public DmgInfo totalTaken; //total amount of damage taken by player from the mob
            public int skillIndex = 0;

            public Dictionary<DmgType, int> typeTaken = new Dictionary<DmgType, int>();
            public Dictionary<DmgSource, DmgInfo> sourceTaken = new Dictionary<DmgSource, DmgInfo>();
            public Dictionary<String, DmgInfo> skillTaken = new Dictionary<String, DmgInfo>();

            public bool updated = true;

            public Taken(Encounter encounter) {
                // Taken indexes come from the encounter's takenIndex counter; within one Taken,
                // skillIndex numbers the total as 1 and then sources and skills in first-seen
                // order.
                index = Utils.PadWithZeros(++encounter.takenIndex, 4);
                totalTaken = new DmgInfo(++skillIndex);
            }

            //Displays the damage the mob has dealt to players.
            public void Update(DateTime now, Encounter encounter, String skillName, DmgType type, DmgSource source, int taken, AvoidanceType avoid, CriticalType crit) {
                
                // updates the types
                if (taken > 0) {
                    if (typeTaken.ContainsKey(type))
                        typeTaken[type] += taken;
                    else
                        typeTaken.Add(type, taken);
                }

                List<DmgInfo> dmg = new List<DmgInfo>();

                dmg.Add(totalTaken);

                //Updates the sources in the source tree
                if (sourceTaken.ContainsKey(source))
                    dmg.Add(sourceTaken[source]);
                else {
                    DmgInfo value = new DmgInfo(++skillIndex);
                    sourceTaken.Add(source, value);
                    dmg.Add(value);
                }

                //Updates the skills in the skill tree

                DmgInfo skillTaken;
                if (this.skillTaken.ContainsKey(skillName))
                    skillTaken = this.skillTaken[skillName];
                else {
                    skillTaken = new DmgInfo(++skillIndex);
                    this.skillTaken.Add(skillName, skillTaken);
                }
                dmg.Add(skillTaken);

                skillTaken.attacksList.Add(new Attack(now, taken, type, avoid, crit));

                // increments the proper values for the skill
                switch (avoid) {
                    //normal hits
                    case AvoidanceType.None: foreach (DmgInfo di in dmg) { ++di.hits; if (taken > 0) ++di.dmgingHits; } break;
                    //partial avoids
                    case AvoidanceType.PartialBlock: foreach (DmgInfo di in dmg) { ++di.pBlocks; ++di.hits; if (taken > 0) ++di.dmgingHits; } break;
                    case AvoidanceType.PartialParry: foreach (DmgInfo di in dmg) { ++di.pParrys; ++di.hits; if (taken > 0) ++di.dmgingHits; } break;
                    case AvoidanceType.PartialEvade: foreach (DmgInfo di in dmg) { ++di.pEvades; ++di.hits; if (taken > 0) ++di.dmgingHits; } break;
                    //major avoids
                    case AvoidanceType.Block:  foreach (DmgInfo di in dmg) { ++di.blocks; } break;
                    case AvoidanceType.Parry: foreach (DmgInfo di in dmg) { ++di.parrys; } break;
                    case AvoidanceType.Evade: foreach (DmgInfo di in dmg) { ++di.evades; } break;
                    case AvoidanceType.Resist: foreach (DmgInfo di in dmg) { ++di.resists; } break;
                    case AvoidanceType.Miss: foreach (DmgInfo di in dmg) { ++di.misses; } break;
                    case AvoidanceType.Immune: foreach (DmgInfo di in dmg) { ++di.immunes; } break;
                }

                // increments the proper crit/dev counter for the skill
                switch (crit) {
                    case CriticalType.CriticalHit: foreach (DmgInfo di in dmg) { ++di.crits; } break;
                    case CriticalType.Devastate: foreach (DmgInfo di in dmg) { ++di.devs; } break;
                }

                // adds the damage to the skills totals
                foreach (DmgInfo di in dmg) {
                    ++di.attacks;
                    di.IncDmg(taken);
                }
                
                updated = true;
            }
        }

        public class Restore {

            public String name; //name of target restorer.
            public DateTime start;
            public float duration;
            public bool updated = true;
            public bool durationUpdated = true;
            public Dictionary<String, Heal> playersHeals = new Dictionary<string, Heal>(); // map from the character's name to the Heal object
            public Dictionary<String, Power> playersPowers = new Dictionary<string, Power>(); // map from the character's name to the Power object

            public Restore(String name) {
                start = DateTime.Now;
                this.name = name;
            }

            // Each person restored keeps track of how much they received from each player.
            public void UpdateHeal(DateTime now, Encounter encounter, String playerName, String petName, String skillName, int heal, CriticalType crit) {
                // Entries for a player are created on first sight; each new Heal takes the next
                // encounter heal index.
                if (playersHeals.ContainsKey(playerName)) {
                    playersHeals[playerName].Update(now, encounter, petName, skillName, heal, crit); //update the data for that player
                    updated = true;
                } else {
                    Heal d = new Heal(encounter);
                    playersHeals.Add(playerName, d);
                    d.Update(now, encounter, petName, skillName, heal, crit); //update the data for that player
                    updated = true;
                }
            }

            // Each person restored keeps track of how much they received from each player.
            public void UpdatePower(DateTime now, Encounter encounter, String playerName, String petName, String skillName, int power, CriticalType crit) {
                if (playersPowers.ContainsKey(playerName)) {
                    playersPowers[playerName].Update(now, encounter, petName, skillName, power, crit); //update the data for that player
                    updated = true;
                } else {
                    Power d = new Power(encounter);
                    playersPowers.Add(playerName, d);
                    d.Update(now, encounter, petName, skillName, power, crit); //update the data for that player
                    updated = true;
                }
            }
        }

        public class RestoreAttack {
            
            public int restore;
            public String restoreModifier;
            public String timestamp;
            
            // Constructs the name that will be displayed in the tree as well as what will be used to store the data.
            public RestoreAttack(DateTime now, int restore, CriticalType crit) {
                timestamp = Utils.FormatTime(now, true);
                
                this.restore = restore;
                restoreModifier = "";

                switch (crit) {
                    case CriticalType.CriticalHit: restoreModifier += "Crit"; break;
                    case CriticalType.Devastate: restoreModifier += "Dev"; break;
                    default: restoreModifier += ""; break;
                }
            }
        }

        public class RestoreInfo {
            
            public int restore;
            public int min = 0;
            public int max = 0;
            public float ave = 0;
            public String index;
            public int attacks = 0; // number of attacks
            public int crits = 0; // number of crits
            public int devs = 0; // number of devastates
            public int attacksIndex = 0;

            public bool updated = true;

            public List<RestoreAttack> attacksList = new List<RestoreAttack>();

            public RestoreInfo(int index) {
                this.index = Utils.PadWithZeros(index, 4);
            }

            public void IncRestore(int restore) {
                this.restore += restore;
                // Like DmgInfo, a min of 0 means nothing restored yet and zero-sized restores
                // never lower it.
                this.min = (this.min == 0)? restore : (restore == 0)? this.min : Math.Min(this.min, restore);
                this.max = Math.Max(this.max, restore);
                // Callers increment attacks before calling this, so attacks is at least 1 here;
                // the integer division drops the remainder, so 250 over 2 attacks gives 125 and 7
                // over 2 gives 3.
                this.ave = this.restore / this.attacks;
                this.updated = true;
            }
        }
        
        public class RestoreSummary {
            
            public String index;
            public int skillIndex = 0;
            public RestoreInfo totalRestores;

            public Dictionary<String, RestoreInfo> skillRestores = new Dictionary<String, RestoreInfo>();

            public bool updated = true;

            public RestoreSummary() {
                totalRestores = new RestoreInfo(++skillIndex);
            }

            // This is run when a name has been restored by either a pet or the player.
            public void Update(DateTime now, String skillName, int restore, CriticalType crit) {

                List<RestoreInfo> restores = new List<RestoreInfo>();

                restores.Add(totalRestores);

                //Updates the skills in the skill tree
                RestoreInfo skillRestore;
                if (skillRestores.ContainsKey(skillName))
                    skillRestore = skillRestores[skillName];
                else {
                    skillRestore = new RestoreInfo(++skillIndex);
                    skillRestores.Add(skillName, skillRestore);
                }
                restores.Add(skillRestore);

                // Every restore, including a 0 restore, is stored as an entry in the per-skill
                // list.
                skillRestore.attacksList.Add(new RestoreAttack(now, restore, crit));

                // adds the damage to the skills totals
                foreach (RestoreInfo ri in restores) {
                    ++ri.attacks;
                    ri.IncRestore(restore);
                }

                // increments the proper crit/dev counter for the skill
                switch (crit) {
                    case CriticalType.CriticalHit: foreach (RestoreInfo ri in restores) { ++ri.crits; } break;
                    case CriticalType.Devastate: foreach (RestoreInfo ri in restores) { ++ri.devs; } break;
                }

                updated = true;
            }
        }

        public class Heal {
            public int totalHeals = 0; // tracks all healing done by the player/pet to the restorer
            public RestoreSummary playerHeals = new RestoreSummary();
            public Dictionary<String, RestoreSummary> petHeals = new Dictionary<string, RestoreSummary>();

            public bool updated = true;

            public Heal(Encounter encounter) {
                playerHeals.index = Utils.PadWithZeros(++encounter.healIndex, 4);
            }

            // Displays the healing this player has done to this restorer.
            public void Update(DateTime now, Encounter encounter, String petName, String skillName, int heal, CriticalType crit) {
                this.totalHeals += heal;
                // A null pet name means the player did it; otherwise each pet gets its own summary
                // and index.
                if (petName == null) {
                    playerHeals.Update(now, skillName, heal, crit);
                    updated = true;
                } else {
                    if (petHeals.ContainsKey(petName)) {
                        petHeals[petName].Update(now, skillName, heal, crit);
                        updated = true;
                    } else {
                        RestoreSummary h = new RestoreSummary();
                        // Pet heal summaries draw from the encounter's shared healIndex counter,
                        // the same one the player summary uses.
                        h.index = Utils.PadWithZeros(++encounter.healIndex, 4);
                        petHeals.Add(petName, h);
                        h.Update(now, skillName, heal, crit);
                        updated = true;
                    }
                }
            }
        }

        public class Power {
            public int totalPower = 0; // tracks all power done by the player/pet to the restorer
            public RestoreSummary playerPowers = new RestoreSummary();
            public Dictionary<String, RestoreSummary> petPowers = new Dictionary<string, RestoreSummary>();

            public bool updated = true;

            public Power(Encounter encounter) {
                playerPowers.index = Utils.PadWithZeros(++encounter.powerIndex, 4);
            }

            // Displays the power this player has done to this restorer.
            public void Update(DateTime now, Encounter encounter, String petName, String skillName, int power, CriticalType crit) {
                this.totalPower += power;
                if (petName == null) {
                    playerPowers.Update(now, skillName, power, crit);
                    updated = true;
                } else {
                    if (petPowers.ContainsKey(petName)) {
                        petPowers[petName].Update(now, skillName, power, crit);
                        updated = true;
                    } else {
                        RestoreSummary p = new RestoreSummary();
                        // Pet power summaries draw from the encounter's shared powerIndex counter,
                        // the same one the player summary uses.
                        p.index = Utils.PadWithZeros(++encounter.powerIndex, 4);
                        petPowers.Add(petName, p);
                        p.Update(now, skillName, power, crit);
                        updated = true;
                    }
                }
            }
        }

        /// <summary>
        /// This thread will mark the item in the mobs dictionary as no longer current after a certain wait time.
        /// </summary>
        public class ClearMob {
            private String name;

            public ClearMob(String name) {
                this.name = name;
            }

            public void Clear() {
                try {
                    // The wait lets a mob that keeps fighting within 3 seconds be handled before
                    // it is marked not current; the lookup is under dataLock so it cannot race the
                    // parser threads.
                    Thread.Sleep(3000);

                    lock (CombatAnalysis.dataLock) {
                        // The mob may have been removed from the dictionary during the wait, so it
                        // is checked again under the lock.
                        if (Data.mobs.ContainsKey(name)) {
                            if (CombatAnalysis.printDebugMsgs) Console.Out.WriteLine("Mob " + name + " removed.");
                            Data.mobs[name].NotCurrent();
                        }
                    }
                } catch (Exception e) {
                    MessageBox.Show("Unexpected error:\n\n" + e.Message + "\n\n" + e.StackTrace, "Application Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
                }
            }
        }

        /// <summary>Converts the string of the avoidance type to its enum value</summary>
        /// <param name="avoidanceString">string representation of the avoidance</param>
        /// <returns>AvoidanceType enum of the corresponding string</returns>
        public static AvoidanceType StringToAvoidance(String avoidanceString) {
            if (CombatAnalysis.printDebugMsgs) Console.Out.WriteLine("    Avoidance type '{0}'", avoidanceString);
               if (avoidanceString == Strings.MissedTrying) return AvoidanceType.Miss;
            else if (avoidanceString == Strings.Resisted) return AvoidanceType.Resist;
            else if (avoidanceString == Strings.Evaded) return AvoidanceType.Evade;
            else if (avoidanceString == Strings.Blocked) return AvoidanceType.Block;
            else if (avoidanceString == Strings.Parried) return AvoidanceType.Parry;
            else if (avoidanceString == Strings.WasImmuneTo) return AvoidanceType.Immune;
            else if (avoidanceString == Strings.PartiallyEvaded) return AvoidanceType.PartialEvade;
            else if (avoidanceString == Strings.PartiallyBlocked) return AvoidanceType.PartialBlock;
            else if (avoidanceString == Strings.PartiallyParried) return AvoidanceType.PartialParry;
            // Unknown or empty strings count as a normal hit with no avoidance.
            return AvoidanceType.None;
        }

        /// <summary>Converts the string of the critical type to its enum value</summary>
        /// <param name="criticalString">string representation of the critical type</param>
        /// <returns>CriticalType enum of the corresponding string</returns>
        public static CriticalType StringToCritical(String criticalString) {
               if (criticalString == Strings.CriticalHit) return CriticalType.CriticalHit;
            else if (criticalString == Strings.Devastate) return CriticalType.Devastate;
            return CriticalType.None;
        }


        /// <summary>Converts the string of the type of resistance restored</summary>
        /// <param name="combatString">string representation of the combat resist</param>
        /// <returns>CombatType enum of the corresponding string</returns>
        public static CombatType StringToCombatType(String combatString) {
               if (combatString == Strings.Morale) return CombatType.Morale;
            else if (combatString == Strings.Power) return CombatType.Power;
            return CombatType.None;
        }

        /// <summary>Converts the string of the type of damage that was inflicted by the skill.</summary>
        /// <param name="takenString">string representation of the damage type</param>
        /// <returns>DmgType enum of the corresponding string</returns>
        public static DmgType StringToDmgType(String takenString) {
            if (CombatAnalysis.printDebugMsgs) Console.Out.WriteLine("    Damage type '{0}'", takenString);
               if (takenString == Strings.Common) return DmgType.Common;
            else if (takenString == Strings.Fire) return DmgType.Fire;
            else if (takenString == Strings.Frost) return DmgType.Frost;
            else if (takenString == Strings.Shadow) return DmgType.Shadow;
            else if (takenString == Strings.Lightning) return DmgType.Lightning;
            else if (takenString == Strings.Acid) return DmgType.Acid;
            else if (takenString == Strings.Light) return DmgType.Light;
            else if (takenString == Strings.Beleriand) return DmgType.Beleriand;
            else if (takenString == Strings.AncientDwarf) return DmgType.AncientDwarf;
            else if (takenString == Strings.Westernesse) return DmgType.Westernesse;
            // Unknown damage type names fall into Other, which DmgTypeToString shows as an empty
            // string.
            return DmgType.Other;
        }


        /// <summary>Converts the string of the type of damage source to it's enum value</summary>
        /// <param name="takenSkill">string representation of the skill aspect</param>
        /// <returns>DmgSource enum of the corresponding string</returns>
        public static DmgSource StringToDmgSource(String takenSkill) {
            // The skill name is lowercased first, so the Strings values compared here must be
            // lowercase to match.
            takenSkill = takenSkill.ToLower();
               // Order matters: the first matching substring wins, so a name containing both the
               // melee and ranged text is Melee; Reflect alone needs an exact match.
               if (takenSkill.Contains(Strings.Melee)) return DmgSource.Melee;
            else if (takenSkill.Contains(Strings.Swipe)) return DmgSource.Aoe;
            else if (takenSkill.Contains(Strings.Ranged)) return DmgSource.Ranged;
            else if (takenSkill.Equals(Strings.Reflect)) return DmgSource.Reflect;
            else if (takenSkill.Contains(Strings.Thrown)) return DmgSource.Thrown;
            else if (takenSkill.Contains(Strings.Tactical)) return DmgSource.Tactical;
            else if (takenSkill.Contains(Strings.Aura)) return DmgSource.Aura;
            else if (takenSkill.Contains(Strings.Distributed)) return DmgSource.Distributed;
            else if (takenSkill.Contains(Strings.Positional)) return DmgSource.Positional;
            else if (takenSkill.Contains(Strings.Unarmed)) return DmgSource.Unarmed;
            // Anything unmatched, including an unknown source, counts as Special.
            return DmgSource.Special;
        }


        /// <summary>Converts the enum of the type of damage to it's english string representation</summary>
        /// <param name="dmgType">enum of the damage type</param>
        /// <returns>string of the enum</returns>
        public static String DmgTypeToString(DmgType dmgType) {
            switch (dmgType) {
                case DmgType.Common:         return "Common";
                case DmgType.Fire:           return "Fire";
                case DmgType.Frost:          return "Frost";
                case DmgType.Shadow:         return "Shadow";
                case DmgType.Lightning:      return "Lightning";
                case DmgType.Acid:           return "Acid";
                case DmgType.Light:          return "Light";
                case DmgType.Beleriand:      return "Beleriand";
                case DmgType.AncientDwarf:   return "Ancient Dwarf";
                case DmgType.Westernesse:    return "Westernesse";
                default: return "";
            }
        }

        /// <summary>Converts the enum of the damage source to it's english string representation</summary>
        /// <param name="dmgSource">enum of the damage source</param>
        /// <returns>string of the enum</returns>
        public static String DmgSourceToString(DmgSource dmgSource) {
            switch (dmgSource) {
                case DmgSource.Aoe:         return "AoE";
                case DmgSource.Melee:       return "Melee";
                case DmgSource.Ranged:      return "Ranged";
                case DmgSource.Reflect:     return "Reflect";
                case DmgSource.Thrown:      return "Thrown";
                case DmgSource.Tactical:    return "Tactical";
                case DmgSource.Distributed: return "Distributed";
                case DmgSource.Positional:  return "Positional";
                case DmgSource.Aura:        return "Aura";
                default:                    return "Special";
            }
        }

        /// <summary>Converts the enum of the damage source to it's english string representation</summary>
        /// <param name="dmgSource">enum of the damage source</param>
        /// <returns>string of the enum</returns>
        public static String DmgSourceToShortString(DmgSource dmgSource) {
            switch (dmgSource) {
                case DmgSource.Aoe:         return "E";
                case DmgSource.Melee:       return "M";
                case DmgSource.Ranged:      return "R";
                case DmgSource.Reflect:     return "X";
                case DmgSource.Thrown:      return "W";
                case DmgSource.Tactical:    return "T";
                case DmgSource.Distributed: return "D";
                case DmgSource.Positional:  return "P";
                case DmgSource.Aura:        return "A";
                default:                    return "S";
            }
        }
        
        /// <summary>Run on its own thread; clears the encounter after three seconds unless it is underway again</summary>
        public static void ClearEncounter() {
            try {
                Thread.Sleep(3000);

                lock (CombatAnalysis.dataLock) {
                    // If combat resumed during the 3-second wait the encounter is underway again
                    // and is left alone.
                    if (Data.encounter.underway) return;

                    if (CombatAnalysis.printDebugMsgs) Console.Out.WriteLine("Combat Ended.");
                    // Renaming to the hardest-hit mob happens before IO.WriteInfo so the written
                    // info uses the final name.
                    Data.encounter.NotCurrent();
                    IO.combatEnded = true;
                    IO.WriteInfo();
                }
            } catch (Exception e) {
                MessageBox.Show("Unexpected error:\n\n" + e.Message + "\n\n" + e.StackTrace, "Application Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
            }
        }

        // updates the large hit list and the amounts of damage done by nearby players
        public static void NewDmg(string mobName, int value) {
            // Amounts go into the current slot of the history ring; recentIndex picks the fight
            // and Initialize must have filled every slot first.
            Dictionary<string, int> recentDmg = Data.recentDmg[recentIndex];
            if (recentDmg.ContainsKey(mobName))
                recentDmg[mobName] += value;
            else
                recentDmg.Add(mobName, value);

            // Hits at or above the threshold go into a ring of historyLength entries, overwriting
            // the oldest: with 10 slots the 11th large hit replaces the 1st.
            if (value >= largeThreshold) {
                largeDmg[largeDmgIndex] = new BasicInfo(mobName, value);
                // The index wraps at historyLength, so it always stays within the array bounds.
                largeDmgIndex = (largeDmgIndex + 1) % historyLength;
                IO.largeHitsUpdated = true;
            }
        }

        // updates the large hit list and the amounts of damage received by nearby players
        public static void NewTaken(string mobName, int value) {
            Dictionary<String, int> recentTaken = Data.recentTaken[recentIndex];
            if (recentTaken.ContainsKey(mobName))
                recentTaken[mobName] += value;
            else
                recentTaken.Add(mobName, value);

            if (value >= largeThreshold) {
                largeTaken[largeTakenIndex] = new BasicInfo(mobName, value);
                // Same ring rule as large damage: the newest entry overwrites the oldest once 10
                // are stored.
                largeTakenIndex = (largeTakenIndex + 1) % historyLength;
                IO.largeHitsUpdated = true;
            }
        }

        // updates the large hit list and the amounts of healing done by nearby players
        public static void NewHeal(string restorerName, int value) {
            Dictionary<String, int> recentHeals = Data.recentHeals[recentIndex];
            if (recentHeals.ContainsKey(restorerName))
                recentHeals[restorerName] += value;
            else
                recentHeals.Add(restorerName, value);

            if (value >= largeThreshold) {
                largeHeal[largeHealIndex] = new BasicInfo(restorerName, value);
                // Same ring rule as large damage, for healing.
                largeHealIndex = (largeHealIndex + 1) % historyLength;
                IO.largeHitsUpdated = true;
            }
        }

        // updates the large hit list and the amounts of power restored by nearby players
        public static void NewPower(string restorerName, int value) {
            Dictionary<String, int> recentPower = Data.recentPower[recentIndex];
            if (recentPower.ContainsKey(restorerName))
                recentPower[restorerName] += value;
            else
                recentPower.Add(restorerName, value);

            if (value >= largeThreshold) {
                largePower[largePowerIndex] = new BasicInfo(restorerName, value);
                // Same ring rule as large damage, for power restored.
                largePowerIndex = (largePowerIndex + 1) % historyLength;
                IO.largeHitsUpdated = true;
            }
        }

        // Sets all of the default values
        public static void Initialize() {
            // Totals and the first encounter both use index 0, and only the totals name is added,
            // so encounterNames[0] belongs to the totals.
            Data.totals = new Encounter(0);
            Data.totals.name = "Totals (" + Data.totals.startString + ")";
            Data.encounterNames.Add(totals.name);
            Data.encounter = new Encounter(0);
            // The placeholder encounter starts idle and not current, so nothing treats it as a
            // live fight before the first real one begins.
            Data.encounter.underway = false;
            Data.encounter.current = false;
            Data.encounter.updated = false;

            // Gives each one a new dictionary to keep track of data.
            for (int i = 0; i < Data.historyLength; i++) {
                recentDmg[i] = new Dictionary<string, int>();
                recentTaken[i] = new Dictionary<string, int>();
                recentHeals[i] = new Dictionary<string, int>();
                recentPower[i] = new Dictionary<string, int>();
            }
        }
    }
}
