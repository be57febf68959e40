/*
 * Drives the program through the files the game side writes, using program.Stub with a command
 * such as combat, log, reset, player or newlog. It then polls Data with WaitForData, or the
 * program's written data files with ReadData, until the watchers catch up. Every test shares one
 * program through the Program collection. Each test therefore first reads the encounter index, the
 * totals or the recent slot, and then asserts relative to them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    /// <summary>
    /// The files that the game and its plugin change, written by the stand-in game and followed by
    /// the program's own watchers.
    /// </summary>
    [Collection("Program")]
    public class GameFilesTests
    {
        private readonly ProgramFixture program;

        public GameFilesTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// Reads the summary file for one encounter, named with the index passed through
        /// Utils.PadWithZeros to width 2.
        /// </summary>
        private string Summary(int encounter)
        {
            return program.ReadData("CombatAnalysis" + Utils.PadWithZeros(encounter, 2));
        }

        [Fact]
        public void CombatStateStartsEndsResumesAndNamesEncounters()
        {
            Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.current));
            int index = Data.encounterIndex;

            program.Stub("combat", "true");
            // Setting combat to true while idle opens a new encounter, so the index rises by
            // exactly one.
            Assert.True(ProgramFixture.WaitForData(() => Data.encounter.underway && Data.encounterIndex == index + 1));
            program.Stub("log", "Hero scored a hit with Sword Strike on the Cave Troll for 300 Common damage to Morale.",
                "Hero scored a hit with Sword Strike on the Goblin S for 30 Common damage to Morale.");
            Assert.True(ProgramFixture.WaitForData(() => Data.mobs.ContainsKey("Goblin S")));
            program.Stub("combat", "false");
            // As soon as combat ends the summary shows a Completed name, while the encounter can
            // still be resumed.
            Assert.True(ProgramFixture.WaitFor(() => Summary(index + 1).Contains("\"Completed (")));

            // Entering combat again before the encounter expires resumes it, so the index stays at
            // index + 1.
            program.Stub("combat", "true");
            Assert.True(ProgramFixture.WaitForData(() => Data.encounter.underway));
            Assert.Equal(index + 1, Data.encounterIndex);
            program.Stub("combat", "false");
            // Once it has expired, the encounter is named after one of its mobs, here the Cave
            // Troll, both in its summary and in the encounter list.
            Assert.True(ProgramFixture.WaitFor(() => Summary(index + 1).Contains("\"Cave Troll (")));
            // The Info file's C entry turns false once combat is over.
            Assert.True(ProgramFixture.WaitFor(() => program.ReadData("CombatAnalysisInfo").Contains("[\"C\"] = false,")));
            Assert.Contains("\"Cave Troll (", program.ReadData("CombatAnalysisEncounters"));

            int total;
            // Reads the totals as a baseline under dataLock, because they carry over from earlier
            // encounters.
            lock (CombatAnalysis.dataLock)
                total = Data.totals.mob.playersDamage["Hero"].totalDmg;
            program.Stub("combat", "true");
            Assert.True(ProgramFixture.WaitForData(() => Data.encounter.underway && Data.encounterIndex == index + 2));
            program.Stub("log", "Hero scored a hit with Sword Strike on the Goblin S for 7 Common damage to Morale.");
            // The new encounter's damage file for mob 0001 shows Hero's 7, and the totals grow by
            // the same 7 across encounters.
            Assert.True(ProgramFixture.WaitFor(() => program.ReadData("CombatAnalysisD" + Utils.PadWithZeros(index + 2, 2) + "0001").Contains("Hero=7=7")));
            lock (CombatAnalysis.dataLock)
                Assert.Equal(total + 7, Data.totals.mob.playersDamage["Hero"].totalDmg);
            program.Stub("combat", "false");
            Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.underway));
        }

        [Fact]
        public void ResetFlagStartsTheTotalsAgain()
        {
            program.Stub("log", "Hero scored a hit with Sword Strike on the Goblin T for 20 Common damage to Morale.");
            Assert.True(ProgramFixture.WaitForData(() => Data.mobs.ContainsKey("Goblin T") && Data.totals.mob.playersDamage.ContainsKey("Hero")));
            // Keeps the old totals object, so the wait below can tell by reference when reset
            // replaces it.
            Data.Encounter before = Data.totals;

            program.Stub("reset");
            Assert.True(ProgramFixture.WaitForData(() => Data.totals != before));
            lock (CombatAnalysis.dataLock)
            {
                Assert.Empty(Data.totals.mob.playersDamage);
                Assert.Empty(Data.totalRestores);
                // The fresh totals are empty and carry the name held at encounterNames[0].
                Assert.Equal(Data.totals.name, Data.encounterNames[0]);
            }
            program.Stub("setup");

            // A reset in the seconds after the fight ended, while the encounter is still current.
            program.Stub("combat", "true");
            Assert.True(ProgramFixture.WaitForData(() => Data.encounter.underway));
            program.Stub("combat", "false");
            Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.underway && Data.encounter.current));
            // A reset while the finished encounter is still current gives totals with a duration
            // of 0.
            before = Data.totals;
            program.Stub("reset");
            Assert.True(ProgramFixture.WaitForData(() => Data.totals != before));
            Assert.Equal(0, Data.totals.duration);
            program.Stub("setup");
        }

        [Fact]
        public void CharacterChangeRenamesThePlayerAndLoadsItsPets()
        {
            // Gives the current character the pet Wolf, so that switching away and back shows
            // whether pets follow the character.
            lock (CombatAnalysis.dataLock)
                Players.instance.SetUserPets(new List<string> { "Wolf" }, true);

            program.Stub("player", "Aria", "Minstrel");
            Assert.True(ProgramFixture.WaitFor(() => Array.IndexOf(program.ListItems("PlayersListBox"), "Aria (Minstrel)") >= 0));
            Assert.True(ProgramFixture.WaitFor(() => program.ReadData("CombatAnalysisPlayers").Contains("[\"Aria\"] = Minstrel,")));
            // Aria starts with no pets, so the pet map empties after the switch.
            Assert.True(ProgramFixture.WaitForData(() => Players.player.petNamesToIds.Count == 0));

            program.Stub("player", "Hero", "Champion");
            Assert.True(ProgramFixture.WaitForData(() => Players.player.name == "Hero" && Players.player.petNamesToIds.ContainsKey("Wolf")));
            Assert.True(ProgramFixture.WaitFor(() => Array.IndexOf(program.ListItems("PlayersListBox"), "Hero (Champion)") >= 0));
        }

        [Fact]
        public void ANewCombatLogIsFollowed()
        {
            // The followed log is expected to move to the next file number, for example from _2 to
            // _3.
            string next = "_" + (IO.fileNumber + 1);
            // CheckNewFile does not report the first log file as new.
            Assert.False(IO.CheckNewFile(CombatAnalysis.combatTabName + "_1.txt"));
            program.Stub("newlog");
            Assert.True(ProgramFixture.WaitFor(() => IO.fileName.EndsWith(next + ".txt")));
            Assert.True(ProgramFixture.WaitFor(() => program.ControlText("ParseStatusLabel").Contains(next)));
            // A short pause before appending, so that the line below goes to the newly followed
            // log.
            Thread.Sleep(300);

            program.Stub("log", "Hero interrupted the Goblin N.");
            Assert.True(ProgramFixture.WaitForData(() => Data.mobs.ContainsKey("Goblin N")));
        }

        [Fact]
        public void TheInfoFileHoldsTheRecentFightsAndTheLargeHits()
        {
            Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.current));
            int recent = Data.recentIndex;
            // The thousands separator in 2,345 is dropped, so the recorded amount is 2345.
            program.Stub("log", "Hero scored a hit with Sword Strike on the Goblin H for 2,345 Common damage to Morale.");

            // The Replace turns =" into "] = ", so the awaited text is the keyed entry whose value
            // is "Goblin H=2345".
            Assert.True(ProgramFixture.WaitFor(() => program.ReadData("CombatAnalysisInfo").Contains("=\"Goblin H=2345\",".Replace("=\"", "\"] = \""))));
            string info = program.ReadData("CombatAnalysisInfo");
            // RDI names the slot this fight took, (recent + 1) modulo historyLength, and that
            // slot's RD entry holds the mob and its amount.
            Assert.Contains("[\"RDI\"] = " + ((recent + 1) % Data.historyLength) + ",", info);
            Assert.Contains("[\"RD" + ((recent + 1) % Data.historyLength) + "\"] = \"Goblin H=2345=\",", info);
            Assert.Contains("[\"LDI\"] = ", info);
            Assert.Contains("[\"RTI\"] = ", info);
            // Waits until IO.largeHitsUpdated is false again.
            Assert.True(ProgramFixture.WaitFor(() => !IO.largeHitsUpdated));
        }
    }
}
