/*
 * Calls CombatAnalysis directly to take one encounter through its start, a pause, a resumption and
 * expiry, and then to start the next one. After each step it checks the encounter index, the name
 * prefix and the recent-damage slot in Data, and it times the three-second window with a real
 * sleep.
 */
using System.Threading;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    [Collection("Program")]
    public class EncounterTests
    {
        private readonly ProgramFixture program;

        public EncounterTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void CombatWithinThreeSecondsResumesTheEncounterAndALaterOneStartsTheNext()
        {
            Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.current));
            int index = Data.encounterIndex;
            int recent = Data.recentIndex;

            CombatAnalysis.BeginCombat();
            Assert.Equal(index + 1, Data.encounterIndex);
            Assert.StartsWith("Current Encounter (", Data.encounterNames[index + 1]);
            // The recent slot moves on by one and wraps at historyLength, so with a length of 10
            // slot 9 is followed by slot 0. The new slot starts empty.
            Assert.Equal((recent + 1) % Data.historyLength, Data.recentIndex);
            Assert.Empty(Data.recentDmg[Data.recentIndex]);

            // While the player still has inCombat set, leaving combat keeps the encounter
            // underway. It only becomes Completed once the flag is false.
            Players.player.inCombat = true;
            CombatAnalysis.PlayerExitedCombat();
            Assert.True(Data.encounter.underway);
            Players.player.inCombat = false;
            CombatAnalysis.PlayerExitedCombat();
            Assert.False(Data.encounter.underway);
            Assert.StartsWith("Completed (", Data.encounterNames[index + 1]);

            CombatAnalysis.PlayerEnteredCombat();
            Assert.Equal(index + 1, Data.encounterIndex);
            Assert.True(Data.encounter.underway);

            CombatAnalysis.EndCombat();
            // Sleeping past three seconds lets the encounter stop being current and take its final
            // name, so the next BeginCombat opens index + 2.
            Thread.Sleep(3500);
            Assert.True(ProgramFixture.WaitForData(() => !Data.encounter.current));
            Assert.StartsWith("Encounter (", Data.encounterNames[index + 1]);

            CombatAnalysis.BeginCombat();
            Assert.Equal(index + 2, Data.encounterIndex);
            Assert.Equal(index + 3, Data.encounterNames.Count);
            CombatAnalysis.EndCombat();
        }
    }
}
