/*
 * Checks start-up against the shared running window: it follows today's first combat log, lists
 * the stub character, shows no connection and has skills loaded. A second test starts a separate
 * copy whose home holds only a game folder with one empty log, and waits for it to write its info
 * file while still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    /// <summary>
    /// Joining the "Program" collection reuses the one fixture window, because the program's state
    /// lives in static fields.
    /// </summary>
    [Collection("Program")]
    public class StartUpTests
    {
        private readonly ProgramFixture program;

        public StartUpTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void StartUpShowsTheCharacterAndFollowsTheNewestLog()
        {
            string date = DateTime.Now.ToString("yyyyMMdd");
            Assert.Equal("Combat_" + date + "_1.txt", IO.fileName);
            // The status label may change after start-up, so it is polled for up to ten seconds.
            Assert.True(ProgramFixture.WaitFor(() => program.ControlText("ParseStatusLabel").Contains(date + "_1")));
            Assert.Contains("Hero (Champion)", program.ListItems("PlayersListBox"));
            Assert.Equal("Not Connected", program.ControlText("ConnectionStatusLabel"));
            Assert.True(Skills.instance.ContainsKey("Sword Strike"));
        }

        [Fact]
        public void StartUpGoesOnBeforeThePluginDataFolderIsMade()
        {
            string home = Path.Combine(Path.GetTempPath(), "ca-bare-" + Guid.NewGuid().ToString("N"));
            string game = Path.Combine(home, "The Lord of the Rings Online");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "Combat_" + DateTime.Now.ToString("yyyyMMdd") + "_1.txt"), "");
            // A separate process keeps this run's static state apart from the fixture's window.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CombatAnalysis.exe") + "\"");
            start.UseShellExecute = false;
            start.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(start))
            {
                try
                {
                    Assert.True(ProgramFixture.WaitFor(() => File.Exists(Path.Combine(game, "PluginData", "AllServers", "CombatAnalysisInfo.plugindata"))));
                    Assert.False(process.HasExited);
                }
                finally
                {
                    // Killing here stops the child even when an assertion fails.
                    if (!process.HasExited)
                        process.Kill();
                }
            }
        }
    }
}
