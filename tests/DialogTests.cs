/*
 * Drives the real Settings, pet, blocked-user and connection dialogs through the shared
 * ProgramFixture. The tests check that OK commits values to CombatAnalysis's static fields and to
 * the ini file, and that bad input or Cancel leaves those fields as they were. Each step clicks or
 * types into a control by name, waits for modal dialogs to open or close, and answers message
 * boxes through the fixture. The fields are static and shared across the "Program" collection, so
 * several tests put back the values they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    /// <summary>The Settings and Connections dialogs, opened from the main window and clicked through.</summary>
    [Collection("Program")]
    public class DialogTests
    {
        private readonly ProgramFixture program;

        public DialogTests(ProgramFixture program)
        {
            this.program = program;
            // A dialog that an earlier failure left open would keep the main window from being used.
            foreach (Form form in program.Ui(() => Application.OpenForms.Cast<Form>().Where(f => f != program.Window).Reverse().ToArray()))
                form.Invoke(new Action(() => form.DialogResult = DialogResult.Cancel));
        }

        private Settings OpenSettings()
        {
            program.Click(program.Window, "SettingsButton");
            return program.Open<Settings>();
        }

        /// <summary>
        /// When the name is empty, nothing is expected to be added to the list, so the wait for the
        /// last item is skipped.
        /// </summary>
        private void AddPet(Settings settings, string name)
        {
            program.Click(settings, "AddPetButton");
            NewPet pet = program.Open<NewPet>();
            Assert.Equal("New Pet", program.Ui(() => pet.Text));
            program.SetText(pet, "NameTextBox", name);
            program.Click(pet, "OKButton");
            Assert.True(ProgramFixture.WaitFor(() => !program.IsOpen(pet)));
            // The list changes once the dialog's own loop has ended.
            Assert.True(ProgramFixture.WaitFor(() => name == "" || program.Items(settings, "PetsListBox").LastOrDefault() == name));
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// The method does not wait for the dialog to close, because a refused address keeps it
        /// open behind a message box.
        /// </summary>
        private NewBlocked AddBlocked(Settings settings, string name, string ip)
        {
            program.Click(settings, "AddBlockButton");
            NewBlocked blocked = program.Open<NewBlocked>();
            program.SetText(blocked, "NameTextBox", name);
            program.SetText(blocked, "IPTextBox", ip);
            program.Click(blocked, "OKButton");
            return blocked;
        }

        private void BlockedClosed(NewBlocked blocked)
        {
            Assert.True(ProgramFixture.WaitFor(() => !program.IsOpen(blocked)));
            System.Threading.Thread.Sleep(300);
        }

        private string Ini()
        {
            // Reads the file that SaveIni writes in the fixture's data directory.
            return File.ReadAllText(Path.Combine(program.DataDir, "CombatAnalysis.ini"));
        }

        [Fact]
        public void SettingsOkCommitsEveryFieldAndFollowsTheNewTab()
        {
            // An empty log for today is named after the new tab, so the test can see IO switch to
            // it once the tab name changes.
            string raidLog = "Raid_" + DateTime.Now.ToString("yyyyMMdd") + "_1.txt";
            File.WriteAllText(Path.Combine(program.Game, raidLog), "");
            Settings settings = OpenSettings();
            program.SetText(settings, "CombatTabName", "raid");
            program.SetText(settings, "Port", "10202");
            program.SetText(settings, "MaxPlayers", "5");
            // Seven entries go in. The expected list has Fluffy gone after the later additions,
            // and the empty name adds nothing.
            foreach (string pet in new[] { "Fluffy", "Warg", "Spot", "Pet4", "Pet5", "", "Pet6" })
                AddPet(settings, pet);
            Assert.Equal(new[] { "Warg", "Spot", "Pet4", "Pet5", "Pet6" }, program.Items(settings, "PetsListBox"));
            BlockedClosed(AddBlocked(settings, "Griefer", "192.0.2.7"));
            program.Click(settings, "OKButton");
            Assert.True(ProgramFixture.WaitFor(() => !program.IsOpen(settings)));

            // The values reach the static fields only after OK.
            Assert.Equal("raid", CombatAnalysis.combatTabName);
            Assert.Equal(10202, CombatAnalysis.internalPort);
            Assert.Equal(5, CombatAnalysis.maxPlayers);
            Assert.True(CombatAnalysis.Blocked("192.0.2.7"));
            Assert.True(Players.player.petNamesToIds.ContainsKey("Warg") && Players.player.petNamesToIds.ContainsKey("Pet6"));
            Assert.False(Players.player.petNamesToIds.ContainsKey("Fluffy"));
            Assert.True(ProgramFixture.WaitFor(() => IO.fileName == raidLog));
            Assert.Contains("CombatTabName\traid", Ini());
            Assert.Contains("Blocked\tGriefer\t192.0.2.7", Ini());

            // Switches back to the combat tab and clears the blocked users, player limit and pets
            // so later tests start from defaults.
            IO.UpdateCombatTabName("combat");
            Assert.StartsWith("Combat_", IO.fileName);
            CombatAnalysis.blockedUsers.Clear();
            CombatAnalysis.maxPlayers = 12;
            lock (CombatAnalysis.dataLock)
                Players.instance.SetUserPets(new List<string>(), true);
        }

        [Fact]
        public void SettingsRefuseBadFieldsAndCancelDropsEdits()
        {
            // Saved so the checks after Cancel can show that refused and cancelled edits changed
            // nothing.
            string tab = CombatAnalysis.combatTabName;
            int port = CombatAnalysis.internalPort, players = CombatAnalysis.maxPlayers;
            Settings settings = OpenSettings();

            // Each bad field gets its own message box, checked in order: tab name, then player
            // count, then port.
            program.SetText(settings, "CombatTabName", "bad name!");
            program.Click(settings, "OKButton");
            Assert.StartsWith("Invalid Combat Tab Name", program.Answer(DialogResult.OK));
            program.SetText(settings, "CombatTabName", "other_tab");
            program.SetText(settings, "MaxPlayers", "25");
            program.Click(settings, "OKButton");
            Assert.StartsWith("Invalid Max No Players", program.Answer(DialogResult.OK));
            program.SetText(settings, "MaxPlayers", "3");
            program.SetText(settings, "Port", "70000");
            program.Click(settings, "OKButton");
            Assert.StartsWith("Invalid Port No", program.Answer(DialogResult.OK));
            program.SetText(settings, "Port", "80");
            program.Click(settings, "OKButton");
            // Answering No to the low-port question keeps the dialog open without committing
            // anything.
            Assert.StartsWith("Ports below 1024", program.Answer(DialogResult.No));
            Assert.True(program.IsOpen(settings));
            Assert.Equal(new object[] { tab, port, players }, new object[] { CombatAnalysis.combatTabName, CombatAnalysis.internalPort, CombatAnalysis.maxPlayers });

            // A bad address keeps the NewBlocked dialog open, so the address can be corrected and
            // OK clicked again.
            NewBlocked blocked = AddBlocked(settings, "Griefer", "not an address");
            Assert.Equal("Invalid IP Address entered.", program.Answer(DialogResult.OK));
            Assert.True(program.IsOpen(blocked));
            program.SetText(blocked, "IPTextBox", "192.0.2.8");
            program.Click(blocked, "OKButton");
            BlockedClosed(blocked);
            // A second entry with the same address under another name still leaves a single item
            // in the list.
            BlockedClosed(AddBlocked(settings, "Again", "192.0.2.8"));
            Assert.Single(program.Items(settings, "BlockedPlayersListBox"));

            AddPet(settings, "Pet11");

            // Cancel drops the blocked address and the pet added in the dialog.
            program.Click(settings, "CancelButton1");
            Assert.True(ProgramFixture.WaitFor(() => !program.IsOpen(settings)));
            Assert.False(CombatAnalysis.Blocked("192.0.2.8"));
            Assert.False(Players.player.petNamesToIds.ContainsKey("Pet11"));
            Assert.Equal(tab, CombatAnalysis.combatTabName);
        }

        [Fact]
        public void ConnectionsAreAddedCheckedDeletedAndHandedToTheWindow()
        {
            program.Click(program.Window, "ConnectionsButton");
            ConnectionEditor editor = program.Open<ConnectionEditor>();
            // Three names are added out of order, and alpha is given an address that is expected
            // to fail the check on OK.
            foreach (string name in new[] { "Zeta", "alpha", "Mid" })
            {
                program.Click(editor, "NewConnectionButton");
                NewServer server = program.Open<NewServer>();
                program.SetText(server, "NameTextBox", name);
                program.Click(server, "OKButton");
                Assert.True(ProgramFixture.WaitFor(() => !program.IsOpen(server)));
                Assert.True(ProgramFixture.WaitFor(() => program.Ui(() => editor.Controls["SelectConnectionComboBox"].Text) == name));
                program.SetText(editor, "IPAddressTextBox", name == "alpha" ? "bad" : "127.0.0.1");
                program.SetText(editor, "PortTextBox", name == "Zeta" ? "10303" : "10404");
            }
            // A name that is there already: the click ends without an error and adds nothing.
            IAsyncResult click = editor.BeginInvoke(new Action(() => ((Button)editor.Controls["NewConnectionButton"]).PerformClick()));
            // The click goes through BeginInvoke because the name dialog blocks inside the click
            // handler. EndInvoke then waits for that handler to return after the duplicate name
            // has been entered.
            NewServer again = program.Open<NewServer>();
            program.SetText(again, "NameTextBox", "Zeta");
            program.Click(again, "OKButton");
            editor.EndInvoke(click);
            Assert.Equal(new[] { "alpha", "Mid", "Zeta" }, program.Items(editor, "SelectConnectionComboBox"));
            // Mid, still selected from the last addition, is deleted.
            program.Click(editor, "DeleteConnectionButton");
            Assert.True(ProgramFixture.WaitFor(() => program.Items(editor, "SelectConnectionComboBox").SequenceEqual(new[] { "alpha", "Zeta" })));

            program.Click(editor, "OKButton");
            // Checking on OK names the connection with the bad address and keeps the editor open.
            Assert.Equal("Invalid IP Address or Port No entered for \"alpha\".", program.Answer(DialogResult.OK));
            Assert.True(program.IsOpen(editor));
            editor.Invoke(new Action(() => ((ComboBox)editor.Controls["SelectConnectionComboBox"]).SelectedItem = "alpha"));
            program.SetText(editor, "IPAddressTextBox", "127.0.0.2");
            program.Click(editor, "OKButton");
            Assert.True(ProgramFixture.WaitFor(() => !program.IsOpen(editor)));

            // After OK the window holds the list, and choosing Zeta fills the address boxes
            // through SelectedIndexChanged.
            Assert.Equal(new[] { "alpha", "Zeta" }, program.Items(program.Window, "ConnectionComboBox"));
            program.Window.Invoke(new Action(() => program.Window.ConnectionComboBox.SelectedItem = "Zeta"));
            Assert.Equal("127.0.0.1", program.ControlText("IPAddressTextBox"));
            Assert.Equal("10303", program.ControlText("PortTextBox"));
            Assert.Contains("Connection\talpha\t127.0.0.2\t10404", Ini());

            program.Click(program.Window, "ConnectionsButton");
            editor = program.Open<ConnectionEditor>();
            // Reopening the editor starts it at the window's current choice, and OK then saves
            // that choice as Selected.
            Assert.Equal("Zeta", program.Ui(() => editor.Controls["SelectConnectionComboBox"].Text));
            program.Click(editor, "OKButton");
            Assert.True(ProgramFixture.WaitFor(() => !program.IsOpen(editor)));
            Assert.Equal("Zeta", program.Ui(() => program.Window.ConnectionComboBox.Text));
            Assert.Contains("Selected\tZeta", Ini());
        }

        [Fact]
        public void TheIniKeepsTheSettingsAndEveryCharactersPets()
        {
            // Unusual values make a correct load easy to tell apart from both the defaults and the
            // overwritten values.
            CombatAnalysis.internalPort = 12345;
            CombatAnalysis.maxPlayers = 7;
            CombatAnalysis.blockedUsers.Add(new CombatAnalysis.BlockedUser("Troll", "192.0.2.9"));
            lock (CombatAnalysis.dataLock)
                Players.instance.SetUserPets(new List<string> { "Raven" }, false);
            CombatAnalysis.SaveIni();
            // A hand-added line for another character should survive a load and the next save
            // unchanged.
            File.AppendAllText(Path.Combine(program.DataDir, "CombatAnalysis.ini"), "Pets\tOther\tCat\n");

            CombatAnalysis.internalPort = 1;
            CombatAnalysis.maxPlayers = 2;
            CombatAnalysis.blockedUsers.Clear();
            lock (CombatAnalysis.dataLock)
                Players.instance.ClearUserPets(false);
            CombatAnalysis.LoadIni();

            Assert.Equal(12345, CombatAnalysis.internalPort);
            Assert.Equal(7, CombatAnalysis.maxPlayers);
            Assert.True(CombatAnalysis.Blocked("192.0.2.9"));
            // Only the current character's pets are applied on load.
            Assert.Equal(new[] { "Raven" }, Players.player.petNamesToIds.Keys.ToArray());
            lock (CombatAnalysis.dataLock)
                Players.instance.ClearUserPets(true);
            Assert.Contains("Pets\tOther\tCat", Ini());
            // Carriage returns are stripped so the check works whatever line ending the file was
            // written with.
            Assert.Contains("Pets\tHero\n", Ini().Replace("\r", ""));

            // Defaults are restored and saved so that later tests read a file that matches them.
            CombatAnalysis.blockedUsers.Clear();
            CombatAnalysis.internalPort = 10101;
            CombatAnalysis.maxPlayers = 12;
            CombatAnalysis.SaveIni();
        }
    }
}
