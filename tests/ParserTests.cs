/*
 * Appends log lines with program.Stub("log", ...), then reads what the parse thread recorded, both
 * from Data under CombatAnalysis.dataLock and from the data files it writes. Totals accumulate
 * across tests, so each test that checks them first reads a baseline and asserts on differences.
 * HeroSkill and Mob give empty objects for entries not yet present, so they work in wait
 * predicates and baseline reads. MobIndex recovers a mob's written index, which together with the
 * two-digit encounter index and the player and skill indexes makes up the D, T, W and A file
 * names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    /// <summary>
    /// Lines of each kind are appended to the followed log by the stand-in game and read by the
    /// program's own parse thread. Each test uses mobs of its own, since the totals are shared.
    /// </summary>
    [Collection("Program")]
    public class ParserTests
    {
        private readonly ProgramFixture program;

        public ParserTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// Gives Hero's figures for one skill on a mob, or a new zeroed DmgInfo when Hero or the
        /// skill has none yet. Baselines then start at 0.
        /// </summary>
        private static Data.DmgInfo HeroSkill(Data.Mob mob, string skill)
        {
            Data.Dmg dmg;
            Data.DmgInfo info;
            return mob.playersDamage.TryGetValue("Hero", out dmg) && dmg.playerDmg.skillDmg.TryGetValue(skill, out info) ? info : new Data.DmgInfo();
        }

        /// <summary>
        /// An unknown name gives a new Mob that is not added to Data.mobs, so waits can test it
        /// without a key check.
        /// </summary>
        private static Data.Mob Mob(string name)
        {
            Data.Mob mob;
            return Data.mobs.TryGetValue(name, out mob) ? mob : new Data.Mob(name);
        }

        /// <summary>
        /// Searches the current encounter's M file for an entry [n] = "name" and returns n through
        /// Utils.PadWithZeros with width 4. It returns null until the mob has been written, which
        /// lets the wait below keep polling.
        /// </summary>
        private string MobIndex(string name)
        {
            Match match = Regex.Match(program.ReadData("CombatAnalysisM" + Utils.PadWithZeros(Data.encounterIndex, 2)), @"\[(\d+)\] = """ + name + @"""");
            return match.Success ? Utils.PadWithZeros(int.Parse(match.Groups[1].Value), 4) : null;
        }

        [Fact]
        public void DamageLinesAreTotalledAndWritten()
        {
            int before = 0, critsBefore = 0, devsBefore = 0, takenBefore = 0;
            lock (CombatAnalysis.dataLock)
            {
                Data.DmgInfo strike = HeroSkill(Data.totals.mob, "Sword Strike");
                before = strike.dmg;
                critsBefore = strike.crits;
                devsBefore = HeroSkill(Data.totals.mob, "Swift Bow").devs;
                Data.Taken taken;
                takenBefore = Data.totals.mob.playersTaken.TryGetValue("Hero", out taken) ? taken.totalTaken.dmg : 0;
            }
            program.Stub("log",
                "Hero scored a hit with Sword Strike on the Goblin A for 1,234 Common damage to Morale.",
                "Hero scored a critical partially blocked hit with Sword Strike on the Goblin A for 100 Fire damage to Morale.",
                "Hero scored a devastating hit with Swift Bow on the Goblin A for 10 Common damage to Morale.",
                "Hero scored a partially parried hit with Sword Strike on the Goblin A for 5 Common damage to Morale.",
                "Hero scored a hit with Sword Strike on the Goblin A for 50 Common damage to Power.",
                "The Goblin A scored a hit with Melee Swipe on Hero for 80 Fire damage to Morale.");

            // Waits for the last line's effect, the damage Hero took.
            Assert.True(ProgramFixture.WaitForData(() => Mob("Goblin A").playersTaken.ContainsKey("Hero")));
            lock (CombatAnalysis.dataLock)
            {
                Data.DmgInfo strike = HeroSkill(Data.mobs["Goblin A"], "Sword Strike");
                // Only the three Sword Strike lines to Morale count: 1234 + 100 + 5 = 1339. The
                // line to Power is not in this sum. The critical partially blocked hit adds one
                // crit and one pBlock, and the partially parried hit adds one pParry.
                Assert.Equal(1339, strike.dmg);
                Assert.Equal(new[] { 3, 1, 1, 1 }, new[] { strike.hits, strike.crits, strike.pBlocks, strike.pParrys });
                Assert.Equal(1339, HeroSkill(Data.totals.mob, "Sword Strike").dmg - before);
                Assert.Equal(1, HeroSkill(Data.totals.mob, "Sword Strike").crits - critsBefore);
                Assert.Equal(1, HeroSkill(Data.totals.mob, "Swift Bow").devs - devsBefore);
                Data.Taken taken = Data.mobs["Goblin A"].playersTaken["Hero"];
                Assert.Equal(80, taken.totalTaken.dmg);
                // The 80 taken is filed both under its Fire type and under the Melee source.
                Assert.Equal(80, taken.typeTaken[Data.DmgType.Fire]);
                Assert.Equal(80, taken.sourceTaken[Data.DmgSource.Melee].dmg);
                Assert.Equal(80, Data.totals.mob.playersTaken["Hero"].totalTaken.dmg - takenBefore);
                // Goblin A appears either in the encounter's name or among its ordered mobs.
                Assert.Contains("Goblin A", Data.encounter.name + string.Join("|", Data.orderedMobs.Select(m => m.name)));
            }

            string mob = null;
            Assert.True(ProgramFixture.WaitFor(() => (mob = MobIndex("Goblin A")) != null));
            string enc = Utils.PadWithZeros(Data.encounterIndex, 2);
            // Hero's total in the D file is 1349, the 1339 from Sword Strike plus the 10 from
            // Swift Bow.
            Assert.True(ProgramFixture.WaitFor(() => program.ReadData("CombatAnalysisD" + enc + mob).Contains("Hero=1349=1349")));
            Assert.Contains("Hero=80=Melee=80=%Fire=80=", program.ReadData("CombatAnalysisT" + enc + mob));
            string player, skill;
            lock (CombatAnalysis.dataLock)
            {
                player = Data.mobs["Goblin A"].playersDamage["Hero"].playerDmg.index;
                skill = HeroSkill(Data.mobs["Goblin A"], "Sword Strike").index;
            }
            // The W file for Hero's Sword Strike on Goblin A holds D as 1339 and X, C and Q each
            // as 1, and the A file ending in M holds the same D.
            string stats = program.ReadData("CombatAnalysisW" + enc + mob + player + skill);
            Assert.Contains("[\"D\"] = 1339,", stats);
            Assert.Contains("[\"X\"] = 1,", stats);
            Assert.Contains("[\"C\"] = 1,", stats);
            Assert.Contains("[\"Q\"] = 1,", stats);
            Assert.Contains("[\"D\"] = 1339,", program.ReadData("CombatAnalysisA" + enc + mob + player + "M"));
        }

        [Fact]
        public void HealAndPowerLinesAreTotalledForTheirTarget()
        {
            int heals = 0, powers = 0;
            lock (CombatAnalysis.dataLock)
            {
                Data.Restore bob;
                if (Data.totalRestores.TryGetValue("Bob", out bob))
                {
                    heals = bob.playersHeals.ContainsKey("Hero") ? bob.playersHeals["Hero"].totalHeals : 0;
                    powers = bob.playersPowers.ContainsKey("Hero") ? bob.playersPowers["Hero"].totalPower : 0;
                }
            }
            program.Stub("log",
                "Hero scored a hit with Sword Strike on the Goblin B for 10 Common damage to Morale.",
                "Hero applied a heal with Healing Word to Bob restoring 500 points to Morale.",
                "Hero applied a critical heal with Healing Word to Bob restoring 1,000 points to Morale.",
                "Hero applied a benefit with Rally to Bob.",
                "Hero applied a heal with Sign of Power to Bob restoring 120 points to Power.");

            // Waits on the last line, the Power restore, to be counted.
            Assert.True(ProgramFixture.WaitForData(() => Data.totalRestores.ContainsKey("Bob") && Data.totalRestores["Bob"].playersPowers.ContainsKey("Hero")
                && Data.totalRestores["Bob"].playersPowers["Hero"].totalPower > powers));
            lock (CombatAnalysis.dataLock)
            {
                Data.Heal heal = Data.totalRestores["Bob"].playersHeals["Hero"];
                // The two Healing Word lines give 500 + 1000 = 1500 over 2 attacks, 1 of them
                // critical. The benefit with Rally restores nothing and is not recorded as a
                // skill.
                Assert.Equal(1500, heal.totalHeals - heals);
                Assert.Equal(120, Data.totalRestores["Bob"].playersPowers["Hero"].totalPower - powers);
                Assert.False(heal.playerHeals.skillRestores.ContainsKey("Rally"));
                Data.RestoreInfo word = Data.restores["Bob"].playersHeals["Hero"].playerHeals.skillRestores["Healing Word"];
                Assert.Equal(new[] { 1500, 2, 1 }, new[] { word.restore, word.attacks, word.crits });
            }
            Assert.True(ProgramFixture.WaitFor(() => Regex.IsMatch(program.ReadData("CombatAnalysisR" + Utils.PadWithZeros(Data.encounterIndex, 2)), "\"Bob\"")));
        }

        [Fact]
        public void AvoidLinesCountMissesParriesAndImmunes()
        {
            program.Stub("log",
                "Hero missed trying to use Sword Strike on the Goblin C.",
                "The Goblin C tried to use Bite on Hero but it was parried.",
                "The Goblin C was immune to Hero's Sword Strike.");

            Assert.True(ProgramFixture.WaitForData(() => Mob("Goblin C").playersTaken.ContainsKey("Hero") && HeroSkill(Mob("Goblin C"), "Sword Strike").immunes == 1));
            lock (CombatAnalysis.dataLock)
            {
                Data.DmgInfo strike = HeroSkill(Data.mobs["Goblin C"], "Sword Strike");
                // A miss and an immune line each add one count to Hero's Sword Strike, and add no
                // hits or damage.
                Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { strike.misses, strike.immunes, strike.hits, strike.dmg });
                // The Goblin's attack that Hero parried counts among Hero's taken parrys.
                Assert.Equal(1, Data.mobs["Goblin C"].playersTaken["Hero"].totalTaken.parrys);
            }
        }

        [Fact]
        public void ReflectLinesAreDamageWithATypeAndHealsWithout()
        {
            program.Stub("log",
                "Hero scored a hit with Sword Strike on the Goblin R for 10 Common damage to Morale.",
                "Hero reflected 42 points of Common damage to the Morale of the Goblin R.",
                "Hero reflected 30 points to the Morale of Rob.");

            Assert.True(ProgramFixture.WaitForData(() => Data.restores.ContainsKey("Rob")));
            lock (CombatAnalysis.dataLock)
            {
                // A reflect that names a damage type is recorded as damage from the skill Reflect
                // on the mob. Without a type it is recorded as a heal of Reflect to the target
                // named.
                Assert.Equal(42, HeroSkill(Data.mobs["Goblin R"], "Reflect").dmg);
                Assert.Equal(30, Data.restores["Rob"].playersHeals["Hero"].playerHeals.skillRestores["Reflect"].restore);
            }
        }

        [Fact]
        public void DefeatMarksTheMobDead()
        {
            program.Stub("log",
                "Hero scored a hit with Sword Strike on the Goblin D for 10 Common damage to Morale.",
                "Hero defeated the Goblin D.");

            Assert.True(ProgramFixture.WaitForData(() => Data.mobs.ContainsKey("Goblin D") && !Data.mobs["Goblin D"].alive));

            // A Goblin K that was never hit is defeated, and another is hit before that clearing runs.
            program.Stub("log",
                "Hero defeated the Goblin K.",
                "Hero scored a hit with Sword Strike on the Goblin K for 10 Common damage to Morale.");
            // Goblin K ends up not current, and its duration stays between 2 and 4.
            Assert.True(ProgramFixture.WaitForData(() => Data.mobs.ContainsKey("Goblin K") && !Data.mobs["Goblin K"].current));
            lock (CombatAnalysis.dataLock)
                Assert.InRange(Data.mobs["Goblin K"].duration, 2, 4);
        }

        [Fact]
        public void DispelsAndInterruptsCountInThePlayersZAndJKeys()
        {
            int corruptions = 0, interrupts = 0;
            lock (CombatAnalysis.dataLock)
            {
                Data.Dmg hero;
                if (Data.totals.mob.playersDamage.TryGetValue("Hero", out hero))
                {
                    corruptions = hero.playerDmg.totalDmg.corruptions;
                    interrupts = hero.playerDmg.totalDmg.interrupts;
                }
            }
            // The dispel line names no player and is counted for Hero as a corruption. The
            // interrupt comes last, so waiting on it covers both lines.
            program.Stub("log", "You have dispelled Dark Ward from the Goblin E.", "Hero interrupted the Goblin E.");

            Assert.True(ProgramFixture.WaitForData(() => Data.totals.mob.playersDamage.ContainsKey("Hero")
                && Data.totals.mob.playersDamage["Hero"].playerDmg.totalDmg.interrupts == interrupts + 1));
            string index;
            lock (CombatAnalysis.dataLock)
            {
                Assert.Equal(corruptions + 1, Data.totals.mob.playersDamage["Hero"].playerDmg.totalDmg.corruptions);
                index = Data.totals.mob.playersDamage["Hero"].playerDmg.index;
            }
            Assert.True(ProgramFixture.WaitFor(() =>
            {
                // Reads the W file for the totals, with encounter and mob indexes of zero and
                // Hero's player index, where Z holds the corruptions and J the interrupts.
                string stats = program.ReadData("CombatAnalysisW000000" + index);
                return stats.Contains("[\"Z\"] = " + (corruptions + 1) + ",") && stats.Contains("[\"J\"] = " + (interrupts + 1) + ",");
            }));
        }

        [Fact]
        public void UnknownLinesAndDamageWithoutAnAmountChangeNoTotals()
        {
            Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.current));
            int encounter = Data.encounterIndex;
            int total;
            lock (CombatAnalysis.dataLock)
            {
                total = Data.totals.mob.playersDamage["Hero"].totalDmg;
            }
            // Neither an unknown line nor a hit without an amount changes the totals. The
            // interrupt on Goblin G marks that the parser has reached the end.
            program.Stub("log",
                "Hero waves at the Goblin F.",
                "Hero scored a hit with Sword Strike on the Goblin F.",
                "Hero interrupted the Goblin G.");

            Assert.True(ProgramFixture.WaitForData(() => Data.mobs.ContainsKey("Goblin G")));
            lock (CombatAnalysis.dataLock)
            {
                // None of these lines starts an encounter, so the index is unchanged.
                Assert.Equal(encounter, Data.encounterIndex);
                Assert.Equal(total, Data.totals.mob.playersDamage["Hero"].totalDmg);
                // The Goblin F hit with no amount leaves Sword Strike's damage at 0.
                Assert.Equal(0, HeroSkill(Data.mobs["Goblin F"], "Sword Strike").dmg);
            }
        }
    }
}
