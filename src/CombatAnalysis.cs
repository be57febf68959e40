/*
 * Runs the main window and holds the program's shared state. On load it initializes Data, Skills
 * and IO, starts a background parse when IO has a log file name, then reads the ini file and fills
 * the players list. Static fields hold the settings, saved connections and blocked users, and
 * LoadIni and SaveIni move them to and from a tab-separated ini file under IO.pluginDataDirectory.
 * Each window update method can be called from any thread because it re-posts itself to the UI
 * thread, and the encounter methods start and end combats while holding dataLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// The main window. It starts the log parsing, holds the program's settings and the life of each
    /// encounter, and starts and ends the group connections.
    /// </summary>
    public partial class CombatAnalysis : Form
    {
        /// <summary>
        /// Set by the constructor so that static code such as LoadIni and SaveIni can reach this
        /// window's controls.
        /// </summary>
        public static CombatAnalysis instance;
        /// <summary>
        /// Guards the player and encounter data: UpdateListBox, LoadIni, SaveIni and every
        /// encounter method take it before they touch Players or Data.
        /// </summary>
        public static readonly object dataLock = new object();
        public static readonly object connectionLock = new object();
        public static bool printDebugMsgs = false;
        public const string version = "CA1.0:";
        public static CultureInfo appCulture = CultureInfo.CurrentUICulture;

        /// <summary>
        /// LoadIni does not assign this field; it hands any saved tab name to
        /// IO.UpdateCombatTabName.
        /// </summary>
        public static string combatTabName = Strings.CombatTabName.ToLower();
        /// <summary>
        /// Startup defaults; LoadIni overwrites this field and maxPlayers as soon as it reads a
        /// Port or MaxPlayers line.
        /// </summary>
        public static int internalPort = 10101;
        public static int maxPlayers = 12;
        public static bool sendDmgInfo = true;
        public static bool sendTakenInfo = true;
        public static bool sendHealInfo = true;
        public static bool sendPowerInfo = true;
        /// <summary>
        /// Maps a connection name to its address and port. SetConnectionInfo replaces the whole
        /// dictionary instead of editing it, and SaveIni writes every entry.
        /// </summary>
        public static Dictionary<string, ConnectionInfo> connectionList = new Dictionary<string, ConnectionInfo>();
        /// <summary>
        /// LoadIni replaces the whole list, and Blocked scans it by address.
        /// </summary>
        public static List<BlockedUser> blockedUsers = new List<BlockedUser>();

        // Each character's pets, by character name, as kept in the ini file.
        private static Dictionary<string, List<string>> characterPets = new Dictionary<string, List<string>>();
        /// <summary>
        /// Starts with a backslash because it is appended straight to IO.pluginDataDirectory with
        /// no separator.
        /// </summary>
        private const string iniFileName = @"\CombatAnalysis.ini";

        /// <summary>
        /// Holds the address and port as the text that was entered; nothing in this class parses or
        /// checks them.
        /// </summary>
        public class ConnectionInfo
        {
            public string ip;
            public string port;

            public ConnectionInfo(string ip, string port)
            {
                this.ip = ip;
                this.port = port;
            }
        }

        public class BlockedUser
        {
            public string name;
            public string ip;

            public BlockedUser(string name, string ip)
            {
                this.name = name;
                this.ip = ip;
            }

            public override string ToString()
            {
                return name + " (" + ip + ")";
            }

            public override bool Equals(object obj)
            {
                return obj is BlockedUser && ((BlockedUser)obj).ip == ip;
            }

            public override int GetHashCode()
            {
                return ip.GetHashCode();
            }
        }

        /// <summary>
        /// All enables Host, Connect and Connections and disables Disconnect, Disconnect does the
        /// reverse, and None disables all four buttons.
        /// </summary>
        public enum EnabledButtons { None, All, Disconnect }
        public enum ConnectionStatus { Server, Client, NotConnected }

        public static class TerminationCode
        {
            public const int AppCrash = 2;
        }

        public CombatAnalysis()
        {
            instance = this;
            InitializeComponent();
        }

        /// <summary>
        /// Environment.Exit ends the whole process at once with this exit code, for example
        /// TerminationCode.AppCrash (2).
        /// </summary>
        public static void Terminate(int code)
        {
            Environment.Exit(code);
        }

        /// <summary>
        /// Matches on the exact address string only; the name is not compared.
        /// </summary>
        public static bool Blocked(string ip)
        {
            return blockedUsers.Exists(user => user.ip == ip);
        }

        /// <summary>
        /// LoadIni reads IO.pluginDataDirectory and Players.player, so it runs after the Initialize
        /// calls, and UpdateListBox runs after LoadIni.
        /// </summary>
        private void CombatAnalysis_Load(object sender, EventArgs e)
        {
            Data.Initialize();
            Skills.Initialize();
            IO.Initialize();
            if (IO.fileName != null)
            {
                StartThread(Parser.ParseLog);
            }
            LoadIni();
            UpdateListBox();
        }

        #region Window updates, safe from any thread

        public void SetEnabledButtons(EnabledButtons buttons, bool hosting)
        {
            // When called off the UI thread, the method posts itself with the same arguments
            // through BeginInvoke and returns at once, so the change happens later and the caller
            // does not wait for it. The other update methods follow the same pattern.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<EnabledButtons, bool>(SetEnabledButtons), buttons, hosting);
                return;
            }
            bool all = buttons == EnabledButtons.All;
            HostButton.Enabled = all;
            ConnectButton.Enabled = all;
            ConnectionsButton.Enabled = all;
            DisconnectButton.Enabled = buttons == EnabledButtons.Disconnect;
            // hosting changes only the caption; for example, (Disconnect, true) leaves one enabled
            // button reading "Stop Hosting".
            DisconnectButton.Text = hosting ? "Stop Hosting" : "Disconnect";
        }

        public void SetConnectionStatus(ConnectionStatus status)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<ConnectionStatus>(SetConnectionStatus), status);
                return;
            }
            // Every status other than Server or Client, which here means NotConnected, shows "Not
            // Connected".
            ConnectionStatusLabel.Text = status == ConnectionStatus.Server ? "Hosting" :
                status == ConnectionStatus.Client ? "Connected" : "Not Connected";
        }

        public void SetAddress(string ip, string port)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, string>(SetAddress), ip, port);
                return;
            }
            IPAddressTextBox.Text = ip;
            PortTextBox.Text = port;
        }

        public void SetParseStatus(string logName, bool active)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, bool>(SetParseStatus), logName, active);
                return;
            }
            // For example, logName "a.txt" with active false shows "Log a.txt: Waiting for Data".
            ParseStatusLabel.Text = "Log " + logName + ": " + (active ? "Receiving Data" : "Waiting for Data");
        }

        public void UpdateListBox()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateListBox));
                return;
            }
            // The list is rebuilt from scratch on each call, and the players are read under
            // dataLock so that threads taking the lock cannot change them during the loop.
            PlayersListBox.Items.Clear();
            lock (dataLock)
            {
                foreach (KeyValuePair<byte, Players.Player> player in Players.instance)
                {
                    PlayersListBox.Items.Add(player.Value.name + " (" + player.Value.playerClass + ")");
                }
            }
        }

        public void SetConnectionInfo(Dictionary<string, ConnectionInfo> connections, string selectedName, bool save)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<Dictionary<string, ConnectionInfo>, string, bool>(SetConnectionInfo),
                    connections, selectedName, save);
                return;
            }
            // The passed dictionary itself becomes connectionList; SaveIni then writes from it.
            connectionList = connections;
            ConnectionComboBox.Items.Clear();
            // Names are sorted with the default comparer, so Zeta, alpha and Mid appear as alpha,
            // Mid, Zeta.
            ConnectionComboBox.Items.AddRange(connections.Keys.OrderBy(name => name).ToArray());
            // After Clear, a null or unknown name leaves nothing selected. A matching name raises
            // SelectedIndexChanged, which fills the address and port boxes.
            ConnectionComboBox.SelectedItem = selectedName;
            // LoadIni passes false so that loading does not rewrite the file it has just read.
            if (save)
            {
                SaveIni();
            }
        }

        #endregion

        #region Settings file

        /// <summary>
        /// Returns with the current values untouched when no ini file exists. Each line holds a key
        /// and tab-separated values, and unknown keys are skipped. Blocked users, connections and
        /// pets are gathered into local collections that replace the shared ones only after the
        /// whole file has been read.
        /// </summary>
        public static void LoadIni()
        {
            string path = IO.pluginDataDirectory + iniFileName;
            if (!File.Exists(path))
            {
                return;
            }
            string tabName = combatTabName;
            string selected = null;
            Dictionary<string, ConnectionInfo> connections = new Dictionary<string, ConnectionInfo>();
            List<BlockedUser> blocked = new List<BlockedUser>();
            Dictionary<string, List<string>> pets = new Dictionary<string, List<string>>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                switch (parts[0])
                {
                    case "CombatTabName": tabName = parts[1]; break;
                    case "Port": internalPort = Convert.ToInt32(parts[1]); break;
                    case "MaxPlayers": maxPlayers = Convert.ToInt32(parts[1]); break;
                    case "Blocked": blocked.Add(new BlockedUser(parts[1], parts[2])); break;
                    case "Connection": connections[parts[1]] = new ConnectionInfo(parts[2], parts[3]); break;
                    case "Selected": selected = parts[1]; break;
                    // A later line for the same character replaces the earlier one, and
                    // "Pets\tHero" with no names gives an empty list.
                    case "Pets": pets[parts[1]] = parts.Skip(2).ToList(); break;
                }
            }
            blockedUsers = blocked;
            characterPets = pets;
            IO.UpdateCombatTabName(tabName);
            // Routed through SetConnectionInfo, with saving off, so the combo box is filled on the
            // UI thread.
            instance.SetConnectionInfo(connections, selected, false);
            lock (dataLock)
            {
                List<string> userPets;
                // Only the current character's pets are applied. Other characters' entries stay in
                // characterPets so that SaveIni writes them back, and a character with no entry
                // gets an empty list.
                Players.instance.SetUserPets(pets.TryGetValue(Players.player.name, out userPets) ? userPets : new List<string>(), false);
            }
        }

        public static void SaveIni()
        {
            lock (dataLock)
            {
                // The current character's pets are stored first so that the rewritten file has its
                // latest list; the whole file is then replaced while dataLock is held.
                characterPets[Players.player.name] = Players.player.petNamesToIds.Keys.ToList();
                List<string> lines = new List<string>();
                lines.Add("CombatTabName\t" + combatTabName);
                lines.Add("Port\t" + internalPort);
                lines.Add("MaxPlayers\t" + maxPlayers);
                foreach (BlockedUser user in blockedUsers)
                {
                    lines.Add("Blocked\t" + user.name + "\t" + user.ip);
                }
                foreach (KeyValuePair<string, ConnectionInfo> connection in connectionList)
                {
                    lines.Add("Connection\t" + connection.Key + "\t" + connection.Value.ip + "\t" + connection.Value.port);
                }
                // A Selected line is written only when the window's combo box has an item chosen.
                if (instance.ConnectionComboBox.SelectedItem != null)
                {
                    lines.Add("Selected\t" + instance.ConnectionComboBox.SelectedItem);
                }
                foreach (KeyValuePair<string, List<string>> pets in characterPets)
                {
                    // A character with no pets still gets a line, such as "Pets\tHero", so that
                    // LoadIni restores an empty list for it.
                    lines.Add("Pets\t" + pets.Key + (pets.Value.Count > 0 ? "\t" + string.Join("\t", pets.Value) : ""));
                }
                File.WriteAllLines(IO.pluginDataDirectory + iniFileName, lines);
            }
        }

        #endregion

        #region Encounters

        public static void BeginCombat()
        {
            lock (dataLock)
            {
                // If the encounter is still marked current, it is reset in place. Otherwise a new
                // numbered encounter starts, and the mob, restore and mob-id data from the last
                // one is cleared.
                if (Data.encounter.current)
                {
                    Data.encounter.Reset();
                }
                else
                {
                    Data.encounter = new Data.Encounter(++Data.encounterIndex);
                    Data.encounterNames.Add(Data.encounter.name);
                    Data.mobs.Clear();
                    Data.orderedMobs.Clear();
                    Data.restores.Clear();
                    Data.orderedRestores.Clear();
                    Sockets.instance.ClearMobIds();
                    // recentIndex walks a ring of historyLength slots, so with length n the index
                    // n-1 wraps to 0, and that slot's old data is cleared for reuse.
                    Data.recentIndex = (Data.recentIndex + 1) % Data.historyLength;
                    Data.recentDmg[Data.recentIndex].Clear();
                    Data.recentTaken[Data.recentIndex].Clear();
                    Data.recentHeals[Data.recentIndex].Clear();
                    Data.recentPower[Data.recentIndex].Clear();
                }
                IO.combatStarted = true;
            }
        }

        public static void EndCombat()
        {
            lock (dataLock)
            {
                // Returns at once when no encounter is underway.
                if (!Data.encounter.underway)
                {
                    return;
                }
                Data.encounter.Ended();
                // Clearing runs on its own background thread; it is only started while dataLock is
                // held.
                StartThread(Data.ClearEncounter);
            }
        }

        public static void PlayerEnteredCombat()
        {
            lock (dataLock)
            {
                if (!Data.encounter.underway)
                {
                    // BeginCombat takes dataLock again, which does not block because C# locks are
                    // re-entrant for the thread that holds them.
                    BeginCombat();
                }
            }
        }

        public static void PlayerExitedCombat()
        {
            lock (dataLock)
            {
                // Combat ends only when no player in the list is still flagged as in combat.
                foreach (KeyValuePair<byte, Players.Player> player in Players.instance)
                {
                    if (player.Value.inCombat)
                    {
                        return;
                    }
                }
                EndCombat();
            }
        }

        public static void CheckCombatEnd()
        {
            // Checks once a second until the encounter is no longer underway. It reads underway
            // without dataLock and blocks the calling thread the whole time.
            while (Data.encounter.underway)
            {
                Thread.Sleep(1000);
                IO.CheckCombatState();
            }
        }

        #endregion

        #region Buttons

        private void HostButton_Click(object sender, EventArgs e)
        {
            StartThread(Networking.InitServer);
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            StartThread(Networking.InitClient);
        }

        private void DisconnectButton_Click(object sender, EventArgs e)
        {
            // Unlike Host and Connect, this runs on the UI thread.
            Networking.InitDisconnect();
        }

        private void ConnectionsButton_Click(object sender, EventArgs e)
        {
            new ConnectionEditor().ShowDialog(this);
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            new Settings().ShowDialog(this);
        }

        private void ConnectionComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            ConnectionInfo info;
            // The boxes are filled only when the chosen name is in connectionList; otherwise they
            // keep their text.
            if (ConnectionComboBox.SelectedItem != null && connectionList.TryGetValue(ConnectionComboBox.SelectedItem.ToString(), out info))
            {
                IPAddressTextBox.Text = info.ip;
                PortTextBox.Text = info.port;
            }
        }

        private static void StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            // Background threads do not keep the process alive after the main window's message
            // loop ends.
            thread.IsBackground = true;
            thread.Start();
        }

        #endregion
    }
}
