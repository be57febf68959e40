/*
 * Connects the game's plugin data files to this program in both directions. Initialize picks an
 * account folder under PluginData, reads the player's name and class, and then sets up four
 * FileSystemWatchers: three on plugin files and one on the game folder for new combat logs.
 * Watcher events either pass a reader to Utils.InitThread or start Parser.ParseLog on a background
 * thread. The readers retry for a few seconds, because the game may be writing the file while it
 * is read. WriteInfo holds CombatAnalysis.dataLock while it turns the shared Data state into
 * "return { ... }" table files, and the static flags below decide which files it rewrites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// Static-only holder. Its public flags are set by other parts of the program and cleared by
    /// WriteInfo once the matching file is written, so a file whose write failed keeps its flag and
    /// is tried again on the next call.
    /// </summary>
    class IO
    {
        /// <summary>
        /// Set by Initialize to lotroDirectory\PluginData\&lt;account&gt;\AllServers. Every plugin
        /// file read or written here is built from this path by plain string concatenation.
        /// </summary>
        public static string pluginDataDirectory;
        /// <summary>
        /// The watchers are kept in static fields so they stay referenced for the life of the
        /// process and keep raising events.
        /// </summary>
        private static FileSystemWatcher playerWatcher;
        private static FileSystemWatcher combatWatcher;
        private static FileSystemWatcher settingsWatcher;

        /// <summary>
        /// Watches the game folder itself, not the plugin folder, because the combat log text files
        /// are created there.
        /// </summary>
        private static FileSystemWatcher logWatcher;

        /// <summary>
        /// The user's Documents (Personal) folder plus the game folder name. Log files are searched
        /// here, and PluginData sits below it.
        /// </summary>
        public static string lotroDirectory =
            Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\The Lord of the Rings Online";
        /// <summary>
        /// Name of the newest combat log that CheckNewFile has accepted. It stays null until a
        /// matching file is found, and the info file then reports "No Logs Found".
        /// </summary>
        public static string fileName;
        /// <summary>
        /// The eight digits after the log prefix, compared as a number. Together with fileNumber it
        /// orders logs, so a later log must have a larger value here, or the same value and a
        /// larger fileNumber.
        /// </summary>
        public static int fileDate;
        public static int fileNumber;
        /// <summary>
        /// Set when FileCreated accepts a newer log. It forces the info file to be rewritten, and
        /// WriteInfo clears it there.
        /// </summary>
        public static bool newFile = false;
        /// <summary>
        /// Written as the info file's "D" field and cleared after that write. Because it is also in
        /// the write condition, setting it alone triggers an info rewrite.
        /// </summary>
        public static bool newData = false;
        /// <summary>
        /// Like combatEnded, this flag only forces an info rewrite and is cleared by it. Its
        /// content is not written to any file.
        /// </summary>
        public static bool combatStarted = false;
        public static bool combatEnded = false;
        /// <summary>
        /// Starts true so the first WriteInfo writes the encounter name list even if no encounter
        /// has changed yet.
        /// </summary>
        public static bool encounterNameChanged = true;
        /// <summary>
        /// Triggers both the info file and the players file, and is cleared only after the players
        /// file is written.
        /// </summary>
        public static bool playersUpdated = false;
        /// <summary>
        /// Checked only inside the Data.encounter.updated branch of WriteInfo. If it is set while
        /// the encounter is not updated, it waits there until the encounter next changes.
        /// </summary>
        public static bool newRestore = false;
        public static bool newMob = false;
        /// <summary>
        /// Set by CheckSettings when the totals are reset. Like newRestore, it is only acted on
        /// when Data.totals.updated is also true.
        /// </summary>
        public static bool newTotalsRestore = false;
        /// <summary>
        /// Starts true so the first info file includes the large-hit tables.
        /// </summary>
        public static bool largeHitsUpdated = true;

        /// <summary>
        /// Must run before any other member here. It sets pluginDataDirectory, registers the local
        /// player, arms the watchers and seeds fileName from logs that already exist. On IO or
        /// lookup failures during setup the player is registered as "Unknown" and the watchers are
        /// still armed.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // The folder is missing until the game's plugins first save data.
                Directory.CreateDirectory(lotroDirectory + @"\PluginData");
                string[] subDirectories = Directory.GetDirectories(lotroDirectory + @"\PluginData");
                String dataDirectoryName = null;

                // With two or more account folders the user chooses one. The dialog gets the full
                // paths, and its returned value is joined into the path exactly as it comes back.
                if (subDirectories.Length >= 2)
                {
                    SelectUsernameWindow selectUsername = new SelectUsernameWindow();
                    selectUsername.SetComboBoxValues(subDirectories);

                    if (selectUsername.ShowDialog() == DialogResult.OK)
                    {
                        dataDirectoryName = selectUsername.GetComboBoxValue();
                    }
                    else
                    {
                        // Cancelling the choice ends the whole process with exit code 0, so
                        // nothing below runs.
                        Environment.Exit(0);
                    }
                }
                else if (subDirectories.Length == 1)
                {
                    // With exactly one folder, its last path segment is used. With none,
                    // dataDirectoryName stays null and concatenation treats it as empty, leaving
                    // an empty segment in the path.
                    dataDirectoryName = Path.GetFileName(subDirectories[0]);
                }

                pluginDataDirectory = lotroDirectory +
                                        @"\PluginData\" + dataDirectoryName + @"\AllServers";
                // Made here too if missing, since it is watched below.
                Directory.CreateDirectory(pluginDataDirectory);

                Players.Class playerClass;
                string playerName;

                // GetPlayerDetails rethrows FileNotFoundException at once. That is an IOException,
                // so the catch below turns a missing details file into an "Unknown" player.
                GetPlayerDetails(out playerName, out playerClass);

                Players.instance.AddPlayer(playerName, playerClass);
            }
            catch (Exception e)
            {
                // Only these three kinds are turned into the fallback player. Any other exception
                // leaves Initialize before the watchers are created.
                if (e is IOException || e is IndexOutOfRangeException || e is NullReferenceException)
                {
                    Players.instance.AddPlayer("Unknown", Players.Class.Unknown);
                }
                else
                {
                    throw;
                }
            }

            // On Windows the separator is already a backslash, so this Replace changes nothing
            // there. It only matters where the platform separator differs.
            string watchedDirectory = pluginDataDirectory.Replace('\\', Path.DirectorySeparatorChar);
            playerWatcher = new FileSystemWatcher();
            playerWatcher.Path = watchedDirectory;
            // An exact file name is used as the filter. Both Changed and Created are handled, so
            // rewriting the file in place and creating it anew both trigger a reread.
            playerWatcher.Filter = "CombatAnalysisPlayerDetails.plugindata";
            playerWatcher.Changed += new FileSystemEventHandler(PlayerChanged);
            playerWatcher.Created += new FileSystemEventHandler(PlayerChanged);
            playerWatcher.EnableRaisingEvents = true;

            combatWatcher = new FileSystemWatcher();
            combatWatcher.Path = watchedDirectory;
            combatWatcher.Filter = "CombatAnalysisCombatState.plugindata";
            combatWatcher.Changed += new FileSystemEventHandler(CombatStateChanged);
            combatWatcher.Created += new FileSystemEventHandler(CombatStateChanged);
            combatWatcher.EnableRaisingEvents = true;

            settingsWatcher = new FileSystemWatcher();
            settingsWatcher.Path = watchedDirectory;
            settingsWatcher.Filter = "CombatAnalysisSettings.plugindata";
            settingsWatcher.Changed += new FileSystemEventHandler(SettingsChanged);
            settingsWatcher.Created += new FileSystemEventHandler(SettingsChanged);
            settingsWatcher.EnableRaisingEvents = true;

            logWatcher = new FileSystemWatcher();
            logWatcher.Path = lotroDirectory.Replace('\\', Path.DirectorySeparatorChar);
            // Only Created is handled for logs. Growth of an existing log is not watched here, and
            // the parser started for a new file is what follows it.
            logWatcher.Filter = "*.txt";
            logWatcher.Created += new FileSystemEventHandler(FileCreated);
            logWatcher.EnableRaisingEvents = true;

            // Seeds fileName, fileDate and fileNumber from the logs already present. No parse
            // thread is started here, so parsing at startup must be started by the caller.
            string[] files = Directory.GetFiles(lotroDirectory);

            foreach (string file in files)
            {
                CheckNewFile(Path.GetFileName(file));
            }
        }

        /// <summary>
        /// Runs on a watcher thread. The read and the follow-up work are handed to Utils.InitThread
        /// rather than done inside the event.
        /// </summary>
        private static void PlayerChanged(object source, FileSystemEventArgs e)
        {
            Utils.InitThread(new Utils.InitThreadDelegate(CheckPlayerDetails));
        }

        /// <summary>
        /// Matches a tab followed by ["N"] = "…" and captures the quoted text. The greedy .* runs
        /// to the last quote on the line, so for a line ending in = "Xyz", the capture is Xyz even
        /// when a comma follows.
        /// </summary>
        public static Regex namesRegex = new Regex(
            @"\t\[""N""\] = ""(.*)""",
            RegexOptions.Compiled);
        /// <summary>
        /// Same shape as namesRegex, but for the ["C"] key. The capture is handed to
        /// Players.StringToClass.
        /// </summary>
        public static Regex classRegex = new Regex(
            @"\t\[""C""\] = ""(.*)""",
            RegexOptions.Compiled);

        /// <summary>
        /// Rereads the details file and acts only on a real change. It returns when no name could
        /// be read, or when both name and class equal the current player, so repeated watcher
        /// events for one save cause no extra work or network traffic.
        /// </summary>
        private static void CheckPlayerDetails()
        {
            string playerName;
            Players.Class playerClass;

            GetPlayerDetails(out playerName, out playerClass);

            if (playerName == null || (playerName == Players.player.name && playerClass == Players.player.playerClass))
            {
                return;
            }

            lock (CombatAnalysis.dataLock)
            {
                // Taken under dataLock because parser threads and WriteInfo use the same player
                // data.
                Players.instance.UpdateUser(playerName, playerClass);
            }

            // The list box and the ini are refreshed after the lock is released, and then the new
            // name goes to peers with the class cast to a single byte.
            CombatAnalysis.instance.UpdateListBox();
            CombatAnalysis.LoadIni();

            Networking.Send(NetworkMessages.Type.PlayerName,
                new NetworkMessages.StringIdMessage(playerName, (byte)playerClass));
        }

        /// <summary>
        /// Makes up to 30 attempts with a 100 ms pause after each failed one, about 3 seconds in
        /// all. It skips the first two lines and examines only the next two, so the name and class
        /// may appear in either order. If every attempt fails, the outputs keep their starting
        /// values of null and Unknown.
        /// </summary>
        private static void GetPlayerDetails(out string playerName, out Players.Class playerClass)
        {
            playerName = null;
            playerClass = Players.Class.Unknown;

            for (int i = 0; i < 30; ++i)
            {
                StreamReader playerFile = null;

                try
                {
                    // FileShare.ReadWrite lets the file open while the game still has it open for
                    // writing.
                    FileStream fileStream = new FileStream(
                        pluginDataDirectory + @"\CombatAnalysisPlayerDetails.plugindata",
                            FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    playerFile = new StreamReader(fileStream);

                    playerFile.ReadLine();
                    playerFile.ReadLine();

                    List<string> lines = new List<string>();

                    // If the file has fewer than four lines, ReadLine returns null. Regex.Match
                    // then throws ArgumentNullException, which is one of the exceptions that leads
                    // to a retry.
                    lines.Add(playerFile.ReadLine());
                    lines.Add(playerFile.ReadLine());

                    playerFile.Close();

                    // A line that matches neither pattern is ignored. If neither line holds the
                    // name, playerName stays null and the loop still ends as a success.
                    foreach (string line in lines)
                    {
                        Match namesMatch = namesRegex.Match(line);

                        if (namesMatch.Success)
                        {
                            playerName = namesMatch.Groups[1].Value;
                        }
                        else
                        {
                            Match classMatch = classRegex.Match(line);

                            if (classMatch.Success)
                            {
                                playerClass = Players.StringToClass(classMatch.Groups[1].Value);
                            }
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    if (e is IOException || e is NullReferenceException || e is ArgumentNullException ||
                        e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
                    {
                        if (CombatAnalysis.printDebugMsgs)
                        {
                            Console.Out.WriteLine("Error reading player name change");
                        }

                        // The reader is closed before the pause, so this attempt does not keep the
                        // file open while the game writes it.
                        if (playerFile != null) { playerFile.Close(); }

                        Thread.Sleep(100);
                    }
                    else
                    {
                        throw;
                    }

                    continue;
                }

                // Reached only when an attempt finishes without an exception. The continue above
                // skips it on failure.
                break;
            }
        }

        /// <summary>
        /// Public, unlike the other watcher handlers. The combat state check is run through
        /// Utils.InitThread in the same way.
        /// </summary>
        public static void CombatStateChanged(object source, FileSystemEventArgs e)
        {
            Utils.InitThread(new Utils.InitThreadDelegate(CheckCombatState));
        }

        /// <summary>
        /// Makes up to 300 attempts with 10 ms pauses, about 3 seconds, which is a finer retry than
        /// the other readers use. If every attempt fails, inCombat stays false, and a player
        /// currently marked in combat is then taken out of combat below.
        /// </summary>
        public static void CheckCombatState()
        {
            bool inCombat = false;

            for (int i = 0; i < 300; ++i)
            {
                StreamReader combatFile = null;

                try
                {
                    FileStream fileStream = new FileStream(
                        pluginDataDirectory + @"\CombatAnalysisCombatState.plugindata",
                            FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    combatFile = new StreamReader(fileStream);

                    combatFile.ReadLine();
                    combatFile.ReadLine();

                    string combatStateLine = combatFile.ReadLine();

                    // Parses the third line's last space-separated token. For a line ending in "
                    // true", LastIndexOf points at that space and the token is "true". With no
                    // space, -1 + 1 gives 0 and the whole line is parsed. A null line gives
                    // NullReferenceException and a token that is not a boolean gives
                    // FormatException, and both lead to a retry.
                    inCombat = Convert.ToBoolean(combatStateLine.Substring(combatStateLine.LastIndexOf(" ") + 1));

                    combatFile.Close();
                }
                catch (Exception e)
                {
                    if (e is IOException || e is NullReferenceException || e is IndexOutOfRangeException ||
                        e is FormatException)
                    {
                        if (CombatAnalysis.printDebugMsgs)
                        {
                            Console.Out.WriteLine("Error reading combat state change");
                        }

                        if (combatFile != null) { combatFile.Close(); }

                        Thread.Sleep(10);
                    }
                    else
                    {
                        throw;
                    }

                    continue;
                }

                break;
            }

            // Only changes of state act. The in-memory flag is set first, then the peer message is
            // sent, then CombatAnalysis is told, so a repeated event with the same state does
            // nothing.
            if (inCombat && !Players.player.inCombat)
            {
                Players.player.inCombat = true;

                Networking.Send(NetworkMessages.Type.EnterCombat,
                    new NetworkMessages.PlayerIdMessage());

                CombatAnalysis.PlayerEnteredCombat();
            }
            else if (Players.player.inCombat && !inCombat)
            {
                Players.player.inCombat = false;

                Networking.Send(NetworkMessages.Type.ExitCombat,
                    new NetworkMessages.PlayerIdMessage());

                CombatAnalysis.PlayerExitedCombat();
            }
        }

        private static void SettingsChanged(object source, FileSystemEventArgs e)
        {
            Utils.InitThread(new Utils.InitThreadDelegate(CheckSettings));
        }

        /// <summary>
        /// Same retry pattern as the other readers, reading a boolean from the third line's last
        /// token. Only a true value does anything. It starts a fresh totals encounter and clears
        /// the totals restore lists.
        /// </summary>
        private static void CheckSettings()
        {
            bool newEncounter = false;

            for (int i = 0; i < 30; ++i)
            {
                StreamReader settingsFile = null;

                try
                {
                    FileStream fileStream = new FileStream(
                        pluginDataDirectory + @"\CombatAnalysisSettings.plugindata",
                            FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    settingsFile = new StreamReader(fileStream);

                    settingsFile.ReadLine();
                    settingsFile.ReadLine();

                    string line = settingsFile.ReadLine();

                    newEncounter = Convert.ToBoolean(line.Substring(line.LastIndexOf(" ") + 1));

                    settingsFile.Close();
                }
                catch (Exception e)
                {
                    if (e is IOException || e is NullReferenceException || e is IndexOutOfRangeException ||
                        e is ArgumentOutOfRangeException || e is FormatException)
                    {
                        if (CombatAnalysis.printDebugMsgs)
                        {
                            Console.Out.WriteLine("Error reading change to settings");
                        }

                        if (settingsFile != null) { settingsFile.Close(); }

                        Thread.Sleep(100);
                    }
                    else
                    {
                        throw;
                    }

                    continue;
                }

                break;
            }

            if (newEncounter)
            {
                lock (CombatAnalysis.dataLock)
                {
                    // A new Encounter object replaces the totals. Slot 0 of encounterNames holds
                    // the totals name, and that is where the encounters file writes it.
                    Data.totals = new Data.Encounter(0);
                    Data.totals.name = "Totals (" + Data.totals.startString + ")";
                    Data.encounterNames[0] = Data.totals.name;
                    // Ended adds an underway encounter's whole time to the totals, so the part
                    // before the reset is taken off here. An encounter that has ended already
                    // added its time to the old totals.
                    Data.totals.duration = Data.encounter.underway ? (float)Data.encounter.start.Subtract(DateTime.Now).TotalSeconds : 0;

                    // Both the lookup and the ordered list are cleared, so the R00 list and the
                    // numbered totals restore files start again from index 1.
                    Data.totalRestores.Clear();
                    Data.orderedTotalRestores.Clear();

                    // Marks the R00 name list for rewriting. WriteInfo writes it only together
                    // with the totals summary, when Data.totals.updated is true.
                    newTotalsRestore = true;
                }
            }
        }

        /// <summary>
        /// Exceptions on a watcher thread are not seen by the UI thread. This handler shows any
        /// exception in a message box and ends the program through CombatAnalysis.Terminate with
        /// the AppCrash code.
        /// </summary>
        private static void FileCreated(object source, FileSystemEventArgs e)
        {
            try
            {
                // A parse thread is started only when the created file is a newer log, and newFile
                // makes the next WriteInfo report the new name. IsBackground lets the process exit
                // without waiting for the parser.
                if (CheckNewFile(e.Name))
                {
                    newFile = true;

                    Thread thread = new Thread(new ThreadStart(Parser.ParseLog));
                    thread.IsBackground = true;

                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unexpected error:\n\n" + ex.Message + "\n\n" + ex.StackTrace,
                    "Application Crashed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1);

                CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
            }
        }

        /// <summary>
        /// Accepts a name only when, ignoring case, it starts with combatTabName plus "_" and ends
        /// with ".txt" in exact case, and only when it sorts after the current log. On acceptance
        /// it records the log in the static fields and returns true. Malformed names return false
        /// and leave those fields untouched.
        /// </summary>
        public static bool CheckNewFile(string fileName)
        {
            try
            {
                if (!fileName.ToLower().StartsWith(CombatAnalysis.combatTabName + "_") || !fileName.EndsWith(".txt"))
                {
                    return false;
                }

                // Takes ten characters after the prefix. For a tab name "combat" and
                // "combat_12345678_2.txt", this gives "12345678_2", so the date is 12345678 and
                // the number is 2. The character at offset 8 is skipped, and only the single
                // character at offset 9 is read as the number.
                string substring = fileName.Substring(CombatAnalysis.combatTabName.Length + 1, 10);
                // The locals shadow the static fields of the same names, which is why the
                // comparison and the stores below use the IO. prefix.
                int fileDate = Convert.ToInt32(substring.Substring(0, 8));
                int fileNumber = Convert.ToInt32(substring.Substring(9));

                // A later date wins, and on the same date a higher number wins. An equal date and
                // number is not newer, so rescanning the same folder returns false for the current
                // log.
                if (fileDate > IO.fileDate || (fileDate == IO.fileDate && fileNumber > IO.fileNumber))
                {
                    IO.fileName = fileName;
                    IO.fileDate = fileDate;
                    IO.fileNumber = fileNumber;

                    return true;
                }
            }
            catch (Exception e)
            {
                // A name shorter than the prefix plus ten characters throws
                // ArgumentOutOfRangeException, and non-digits throw FormatException. Both are
                // treated as "not a log" instead of failing the caller's scan.
                if (!(e is IndexOutOfRangeException) && !(e is FormatException) && !(e is ArgumentOutOfRangeException))
                {
                    throw;
                }
            }

            return false;
        }

        /// <summary>
        /// Switches which log files count as combat logs. The tab name is stored in lower case
        /// because CheckNewFile compares it with a lower-cased file name, and an unchanged name
        /// returns at once.
        /// </summary>
        public static void UpdateCombatTabName(string newName)
        {
            if (newName.ToLower().Equals(CombatAnalysis.combatTabName))
            {
                return;
            }

            CombatAnalysis.combatTabName = newName.ToLower();

            lock (CombatAnalysis.dataLock)
            {
                int pastFileDate = fileDate;
                int pastFileNumber = fileNumber;
                string pastFileName = fileName;

                // Zeroing the fields makes any file that matches the new prefix count as newer, so
                // the rescan picks the newest log for that prefix.
                fileDate = 0;
                fileNumber = 0;
                fileName = null;

                string[] files = Directory.GetFiles(lotroDirectory);

                foreach (string file in files)
                {
                    CheckNewFile(Path.GetFileName(file));
                }

                // A matching log starts a new parse thread. If none is found, the previous log's
                // fields are restored, so fileName still names the last log that was found.
                if (fileName != null)
                {
                    Thread thread = new Thread(new ThreadStart(Parser.ParseLog));
                    thread.IsBackground = true;
                    thread.Start();
                }
                else
                {
                    fileDate = pastFileDate;
                    fileNumber = pastFileNumber;
                    fileName = pastFileName;
                }
            }
        }

        /// <summary>
        /// Rewrites the plugin-facing files from the current Data state, holding dataLock
        /// throughout so parser threads cannot change Data mid-write. Each file is written only
        /// when its flag or updated marker is set, and that marker is cleared after the write. An
        /// IOException or NullReferenceException ends the pass early and only prints a debug
        /// message.
        /// </summary>
        public static void WriteInfo()
        {
            lock (CombatAnalysis.dataLock)
            {
                FileStream fileStream = null;
                StreamWriter fileWriter = null;

                try
                {
                    // While Data.encounter.current is true, the info file is rewritten on every
                    // call even with no flags set, so the "T" timestamp keeps advancing.
                    if (Data.encounter.current || combatStarted || combatEnded || playersUpdated || newData || newFile ||
                        largeHitsUpdated)
                    {
                        // FileMode.Create truncates an existing file, so each write replaces the
                        // whole table rather than appending to it.
                        fileStream = new FileStream(
                            pluginDataDirectory + @"\CombatAnalysisInfo.plugindata",
                                FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                        fileWriter = new StreamWriter(fileStream);

                        WritePrefix(fileWriter);

                        // DateTime ticks are 100 ns units, so dividing by 10,000,000 gives seconds
                        // since year 1 as a fraction. For example, 15,000,000 ticks becomes 1.5.
                        // The same conversion is used for every "S" start field.
                        fileWriter.WriteLine("\t[\"T\"] = " + (DateTime.Now.Ticks / 10000000.0) + ",");
                        fileWriter.WriteLine("\t[\"C\"] = " + (Data.encounter.current ? "true" : "false") + ",");
                        fileWriter.WriteLine("\t[\"E\"] = " + Data.encounterIndex + ",");
                        fileWriter.WriteLine("\t[\"P\"] = " + Players.instance.Count() + ",");
                        fileWriter.WriteLine("\t[\"L\"] = \"" + (fileName == null ? "No Logs Found" : fileName) + "\",");
                        fileWriter.WriteLine("\t[\"D\"] = " + (newData ? "true" : "false") + ",");
                        // The four running-total series share Data.recentIndex, while each
                        // large-hit series below has its own index.
                        WriteRunningTotalsInfo(fileWriter, "RD", Data.recentIndex, Data.recentDmg);
                        WriteRunningTotalsInfo(fileWriter, "RT", Data.recentIndex, Data.recentTaken);
                        WriteRunningTotalsInfo(fileWriter, "RH", Data.recentIndex, Data.recentHeals);
                        WriteRunningTotalsInfo(fileWriter, "RP", Data.recentIndex, Data.recentPower);
                        WriteLargeHitInfo(fileWriter, "LD", Data.largeDmgIndex, Data.largeDmg);
                        WriteLargeHitInfo(fileWriter, "LT", Data.largeTakenIndex, Data.largeTaken);
                        WriteLargeHitInfo(fileWriter, "LH", Data.largeHealIndex, Data.largeHeal);
                        WriteLargeHitInfo(fileWriter, "LP", Data.largePowerIndex, Data.largePower);

                        WriteSuffix(fileWriter);

                        fileWriter.Close();
                        fileStream.Close();

                        combatStarted = false;
                        combatEnded = false;
                        newFile = false;
                        newData = false;
                        largeHitsUpdated = false;
                    }

                    // One line per player. The class is written through the enum's ToString,
                    // unquoted, while the name is quoted as the key.
                    if (playersUpdated)
                    {
                        fileStream = new FileStream(pluginDataDirectory + @"\CombatAnalysisPlayers.plugindata",
                            FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                        fileWriter = new StreamWriter(fileStream);

                        WritePrefix(fileWriter);

                        IEnumerator<KeyValuePair<byte, Players.Player>> enumerator =
                            Players.instance.GetEnumerator();

                        while (enumerator.MoveNext())
                        {
                            fileWriter.WriteLine("\t[\"" + enumerator.Current.Value.name + "\"] = " +
                                enumerator.Current.Value.playerClass + ",");
                        }

                        WriteSuffix(fileWriter);

                        fileWriter.Close();
                        fileStream.Close();

                        playersUpdated = false;
                    }

                    // The list is 0-based, and slot 0 is the totals name that CheckSettings keeps
                    // up to date.
                    if (encounterNameChanged)
                    {
                        fileStream = new FileStream(pluginDataDirectory + @"\CombatAnalysisEncounters.plugindata",
                            FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                        fileWriter = new StreamWriter(fileStream);

                        WritePrefix(fileWriter);

                        for (int i = 0; i < Data.encounterNames.Count; ++i)
                        {
                            fileWriter.WriteLine("\t[" + i + "] = \"" + Data.encounterNames[i] + "\",");
                        }

                        WriteSuffix(fileWriter);

                        fileWriter.Close();
                        fileStream.Close();

                        encounterNameChanged = false;
                    }

                    // The totals summary always uses encounter number "00". Its "S" comes from the
                    // current encounter's start and is written only while that encounter is
                    // underway, and "M" is always 0 because the totals have no mob list file.
                    if (Data.totals.updated)
                    {
                        fileStream = new FileStream(pluginDataDirectory + @"\CombatAnalysis00.plugindata",
                            FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                        fileWriter = new StreamWriter(fileStream);

                        WritePrefix(fileWriter);

                        fileWriter.WriteLine("\t[\"N\"] = \"" + Data.totals.name + "\",");
                        if (Data.encounter.underway)
                        {
                            fileWriter.WriteLine("\t[\"S\"] = " + (Data.encounter.start.Ticks / 10000000.0) + ",");
                        }
                        fileWriter.WriteLine("\t[\"D\"] = " + Data.totals.duration + ",");
                        fileWriter.WriteLine("\t[\"R\"] = " + Data.orderedTotalRestores.Count + ",");
                        fileWriter.WriteLine("\t[\"M\"] = 0,");

                        WriteSuffix(fileWriter);

                        fileWriter.Close();
                        fileStream.Close();

                        Data.totals.updated = false;

                        if (newTotalsRestore)
                        {
                            fileStream = new FileStream(pluginDataDirectory + @"\CombatAnalysisR00.plugindata",
                                FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                            fileWriter = new StreamWriter(fileStream);

                            WritePrefix(fileWriter);

                            // Restore names are numbered from 1. These numbers match the 1-based
                            // paddedIndex used for the totals restore files below.
                            for (int i = 0; i < Data.orderedTotalRestores.Count; ++i)
                            {
                                fileWriter.WriteLine("\t[" + (i + 1) + "] = \"" +
                                    Data.orderedTotalRestores[i].name + "\",");
                            }

                            WriteSuffix(fileWriter);

                            fileWriter.Close();
                            fileStream.Close();

                            newTotalsRestore = false;
                        }
                    }

                    // The current encounter's number, in the same two-character form as the
                    // literal "00" used for the totals. It is shared by every per-encounter file
                    // name below.
                    string paddedEncIndex = Utils.PadWithZeros(Data.encounterIndex, 2);

                    if (Data.encounter.updated)
                    {
                        fileStream = new FileStream(pluginDataDirectory + @"\CombatAnalysis" + paddedEncIndex + ".plugindata",
                            FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                        fileWriter = new StreamWriter(fileStream);

                        WritePrefix(fileWriter);

                        fileWriter.WriteLine("\t[\"N\"] = \"" + Data.encounter.name + "\",");
                        if (Data.encounter.underway)
                        {
                            fileWriter.WriteLine("\t[\"S\"] = " + (Data.encounter.start.Ticks / 10000000.0) + ",");
                        }
                        fileWriter.WriteLine("\t[\"D\"] = " + Data.encounter.duration + ",");
                        // The counts written here tell the reader how many numbered restore and
                        // mob files exist for this encounter.
                        fileWriter.WriteLine("\t[\"R\"] = " + Data.orderedRestores.Count + ",");
                        fileWriter.WriteLine("\t[\"M\"] = " + Data.orderedMobs.Count + ",");

                        WriteSuffix(fileWriter);

                        fileWriter.Close();
                        fileStream.Close();

                        Data.encounter.updated = false;

                        if (newRestore)
                        {
                            fileStream = new FileStream(pluginDataDirectory + @"\CombatAnalysisR" + paddedEncIndex + ".plugindata",
                                FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                            fileWriter = new StreamWriter(fileStream);

                            WritePrefix(fileWriter);

                            for (int i = 0; i < Data.orderedRestores.Count; ++i)
                            {
                                fileWriter.WriteLine("\t[" + (i + 1) + "] = \"" + Data.orderedRestores[i].name + "\",");
                            }

                            WriteSuffix(fileWriter);

                            fileWriter.Close();
                            fileStream.Close();

                            newRestore = false;
                        }

                        if (newMob)
                        {
                            fileStream = new FileStream(pluginDataDirectory + @"\CombatAnalysisM" + paddedEncIndex + ".plugindata",
                                FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                            fileWriter = new StreamWriter(fileStream);

                            WritePrefix(fileWriter);

                            for (int i = 0; i < Data.orderedMobs.Count; ++i)
                            {
                                fileWriter.WriteLine("\t[" + (i + 1) + "] = \"" + Data.orderedMobs[i].name + "\",");
                            }

                            WriteSuffix(fileWriter);

                            fileWriter.Close();
                            fileStream.Close();

                            newMob = false;
                        }
                    }

                    // Index "0000" is the aggregate mob of the totals or of the encounter.
                    // Numbered mobs start at "0001", so each file name holds a two-character
                    // encounter number and a four-character mob number.
                    WriteMobFile(Data.totals.mob, "0000", "00", out fileStream, out fileWriter);
                    WriteMobFile(
                        Data.encounter.mob, "0000", paddedEncIndex, out fileStream, out fileWriter);

                    for (int i = 0; i < Data.orderedMobs.Count; ++i)
                    {
                        WriteMobFile(
                            Data.orderedMobs[i], Utils.PadWithZeros(i + 1, 4), paddedEncIndex, out fileStream, out fileWriter);
                    }

                    // Restores follow the same layout as mobs: "0000" is the aggregate and the
                    // ordered entries are numbered from 1, first under "00" for the totals and
                    // then under the current encounter.
                    WriteRestoreFile(Data.totals.restore, "0000", "00", out fileStream, out fileWriter);

                    for (int i = 0; i < Data.orderedTotalRestores.Count; ++i)
                    {
                        WriteRestoreFile(
                            Data.orderedTotalRestores[i], Utils.PadWithZeros(i + 1, 4), "00", out fileStream, out fileWriter);
                    }

                    WriteRestoreFile(
                        Data.encounter.restore, "0000", paddedEncIndex, out fileStream, out fileWriter);

                    for (int i = 0; i < Data.orderedRestores.Count; ++i)
                    {
                        WriteRestoreFile(
                            Data.orderedRestores[i], Utils.PadWithZeros(i + 1, 4), paddedEncIndex, out fileStream, out fileWriter);
                    }
                }
                catch (Exception e)
                {
                    // IOException also covers a file that another process has locked. The rest of
                    // this pass is skipped, and any flags not yet cleared cause those files to be
                    // written on the next call.
                    if (e is IOException || e is NullReferenceException)
                    {
                        if (CombatAnalysis.printDebugMsgs)
                        {
                            Console.Out.WriteLine("Error rebuilding info file:\n" + e.Message);
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    // The helpers return their last stream and writer through out parameters, so
                    // these locals always hold the most recently opened pair. Closing a stream or
                    // writer that is already closed does nothing, so this is harmless after a
                    // normal run.
                    if (fileWriter != null)
                    {
                        fileWriter.Close();
                    }

                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// "return" followed by "{" makes each file a chunk that returns a table. Every entry line
        /// ends with a comma, and WriteSuffix closes the brace, so the two calls must always be
        /// paired.
        /// </summary>
        private static void WritePrefix(StreamWriter fileWriter)
        {
            fileWriter.WriteLine("return");
            fileWriter.WriteLine("{");
        }

        private static void WriteSuffix(StreamWriter fileWriter)
        {
            fileWriter.WriteLine("}");
        }

        /// <summary>
        /// Writes a mob's files only when the mob is marked updated. First comes the M summary,
        /// only when its duration changed, then the D damage and T taken overviews, then detail
        /// files for each updated player and pet. When there is nothing to do, the out parameters
        /// are set to null so the caller's finally has nothing to close.
        /// </summary>
        private static void WriteMobFile(Data.Mob mob, string paddedIndex, string paddedEncIndex, out FileStream fileStream,
            out StreamWriter fileWriter)
        {
            if (!mob.updated)
            {
                fileStream = null;
                fileWriter = null;

                return;
            }

            // The mob's flag is cleared before its files are written, while the per-player flags
            // below are cleared one at a time as each player is handled.
            mob.updated = false;

            if (mob.durationUpdated)
            {
                mob.durationUpdated = false;

                fileStream = new FileStream(
                    pluginDataDirectory + @"\CombatAnalysisM" + paddedEncIndex + paddedIndex + ".plugindata",
                        FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                fileWriter = new StreamWriter(fileStream);

                WritePrefix(fileWriter);

                // The start time is written only while the mob is alive. A reader therefore finds
                // "S" missing once the mob is no longer alive.
                if (mob.alive)
                {
                    fileWriter.WriteLine("\t[\"S\"] = " + (mob.start.Ticks / 10000000.0) + ",");
                }
                fileWriter.WriteLine("\t[\"D\"] = " + mob.duration + ",");

                WriteSuffix(fileWriter);

                fileWriter.Close();
                fileStream.Close();
            }

            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysisD" + paddedEncIndex + paddedIndex + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            // One line per damaging player, keyed by the player's index. The value is
            // "name=<total>=<own>", and each pet adds "=<pet index>=<pet name>=<pet dmg>", so a
            // player with one pet has six fields separated by "=".
            foreach (KeyValuePair<string, Data.Dmg> playerDmgInfo in mob.playersDamage)
            {
                string petDmg = "";

                foreach (KeyValuePair<string, Data.DmgSummary> playerDmg in playerDmgInfo.Value.petDmg)
                {
                    petDmg += "=" + playerDmg.Value.index + "=" + playerDmg.Key + "=" + playerDmg.Value.totalDmg.dmg;
                }

                fileWriter.WriteLine("\t[\"" + playerDmgInfo.Value.playerDmg.index + "\"] = \"" +
                    playerDmgInfo.Key + "=" + playerDmgInfo.Value.totalDmg + "=" +
                        playerDmgInfo.Value.playerDmg.totalDmg.dmg + petDmg + "\",");
            }

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();

            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysisT" + paddedEncIndex + paddedIndex + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            // One line per player who took damage. The value is "name=<total>=", then
            // "<source>=<amount>=" pairs, a "%" separator, and then "<type>=<amount>=" pairs. For
            // one source and one type this gives name=total=src=amt=%type=amt=.
            foreach (KeyValuePair<string, Data.Taken> playerTaken in mob.playersTaken)
            {
                string typeTakenText = "";

                foreach (KeyValuePair<Data.DmgType, int> typeInfo in playerTaken.Value.typeTaken)
                {
                    typeTakenText += Data.DmgTypeToString(typeInfo.Key) + "=" + typeInfo.Value + "=";
                }

                string sourceTakenText = "";

                foreach (KeyValuePair<Data.DmgSource, Data.DmgInfo> sourceInfo in playerTaken.Value.sourceTaken)
                {
                    sourceTakenText += Data.DmgSourceToString(sourceInfo.Key) +
                        "=" + sourceInfo.Value.dmg + "=";
                }


                fileWriter.WriteLine("\t[\"" + playerTaken.Value.index + "\"] = \"" +
                    playerTaken.Key + "=" + playerTaken.Value.totalTaken.dmg + "=" +
                        sourceTakenText + "%" + typeTakenText + "\",");
            }

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();

            // Detail files for each updated player: W holds overall stats, A holds stats per
            // resist type, D lists the skills, and each updated skill gets a W stats file and
            // paged D attack files. Pets then get the same set under their own index.
            foreach (KeyValuePair<string, Data.Dmg> playerDmgInfo in mob.playersDamage)
            {
                if (playerDmgInfo.Value.updated)
                {
                    playerDmgInfo.Value.updated = false;

                    // Parts of the name are joined with no separators. Encounter "03", mob "0001"
                    // and player index 2 give CombatAnalysisW0300012.plugindata, so the reader
                    // must know each part's width to split them.
                    WriteDmgStats("W" + paddedEncIndex + paddedIndex + playerDmgInfo.Value.playerDmg.index,
                            playerDmgInfo.Value.playerDmg.totalDmg, out fileStream, out fileWriter);

                    foreach (KeyValuePair<Skills.ResistType, Data.DmgInfo> typeInfo in
                        playerDmgInfo.Value.playerDmg.skillTypeDmg)
                    {
                        if (typeInfo.Value.updated)
                        {
                            typeInfo.Value.updated = false;

                            // The resist type's short string is added after the index, which keeps
                            // the A files apart from W files that carry a skill index at the same
                            // position.
                            WriteDmgStats("A" + paddedEncIndex + paddedIndex + playerDmgInfo.Value.playerDmg.index +
                                    Skills.ResistToShortString(typeInfo.Key),
                                        typeInfo.Value, out fileStream, out fileWriter);
                        }
                    }


                    WriteDmg("D" + paddedEncIndex + paddedIndex + playerDmgInfo.Value.playerDmg.index,
                            playerDmgInfo.Value.playerDmg.skillDmg, out fileStream, out fileWriter);

                    foreach (KeyValuePair<string, Data.DmgInfo> skillInfo in playerDmgInfo.Value.playerDmg.skillDmg)
                    {
                        if (skillInfo.Value.updated)
                        {
                            skillInfo.Value.updated = false;

                            WriteDmgStats("W" + paddedEncIndex + paddedIndex + playerDmgInfo.Value.playerDmg.index +
                                    skillInfo.Value.index,
                                        skillInfo.Value, out fileStream, out fileWriter);
                            WriteSkillDmg("D" + paddedEncIndex + paddedIndex + playerDmgInfo.Value.playerDmg.index +
                                    skillInfo.Value.index,
                                        skillInfo.Value, out fileStream, out fileWriter);
                        }
                    }

                    foreach (KeyValuePair<string, Data.DmgSummary> petInfo in playerDmgInfo.Value.petDmg)
                    {
                        if (petInfo.Value.updated)
                        {
                            petInfo.Value.updated = false;

                            WriteDmgStats("W" + paddedEncIndex + paddedIndex + petInfo.Value.index,
                                    petInfo.Value.totalDmg, out fileStream, out fileWriter);

                            foreach (KeyValuePair<Skills.ResistType, Data.DmgInfo> typeInfo in petInfo.Value.skillTypeDmg)
                            {
                                if (typeInfo.Value.updated)
                                {
                                    typeInfo.Value.updated = false;

                                    WriteDmgStats("A" + paddedEncIndex + paddedIndex + petInfo.Value.index +
                                            Skills.ResistToShortString(typeInfo.Key),
                                                typeInfo.Value, out fileStream, out fileWriter);
                                }
                            }


                            WriteDmg("D" + paddedEncIndex + paddedIndex + petInfo.Value.index,
                                    petInfo.Value.skillDmg, out fileStream, out fileWriter);

                            foreach (KeyValuePair<string, Data.DmgInfo> skillInfo in petInfo.Value.skillDmg)
                            {
                                if (skillInfo.Value.updated)
                                {
                                    skillInfo.Value.updated = false;

                                    WriteDmgStats("W" + paddedEncIndex + paddedIndex + petInfo.Value.index +
                                            skillInfo.Value.index,
                                                skillInfo.Value, out fileStream, out fileWriter);
                                    WriteSkillDmg("D" + paddedEncIndex + paddedIndex + petInfo.Value.index +
                                            skillInfo.Value.index,
                                                skillInfo.Value, out fileStream, out fileWriter);
                                }
                            }
                        }
                    }
                }
            }

            // Taken details: X holds total stats and B holds stats per damage source for each
            // updated player. Only the local player, matched by name, also gets the skill-level T
            // list and paged attack files.
            foreach (KeyValuePair<string, Data.Taken> playerTakenInfo in mob.playersTaken)
            {
                if (playerTakenInfo.Value.updated)
                {
                    playerTakenInfo.Value.updated = false;

                    WriteDmgStats("X" + paddedEncIndex + paddedIndex + playerTakenInfo.Value.index,
                            playerTakenInfo.Value.totalTaken, out fileStream, out fileWriter);

                    foreach (KeyValuePair<Data.DmgSource, Data.DmgInfo> sourceInfo in playerTakenInfo.Value.sourceTaken)
                    {
                        if (sourceInfo.Value.updated)
                        {
                            sourceInfo.Value.updated = false;

                            WriteDmgStats("B" + paddedEncIndex + paddedIndex + playerTakenInfo.Value.index +
                                    Data.DmgSourceToShortString(sourceInfo.Key),
                                        sourceInfo.Value, out fileStream, out fileWriter);
                        }
                    }

                    if (playerTakenInfo.Key.Equals(Players.player.name))
                    {
                        WriteDmg("T" + paddedEncIndex + paddedIndex + playerTakenInfo.Value.index,
                                playerTakenInfo.Value.skillTaken, out fileStream, out fileWriter);

                        foreach (KeyValuePair<string, Data.DmgInfo> skillInfo in playerTakenInfo.Value.skillTaken)
                        {
                            if (skillInfo.Value.updated)
                            {
                                skillInfo.Value.updated = false;

                                WriteDmgStats("X" + paddedEncIndex + paddedIndex + playerTakenInfo.Value.index +
                                        skillInfo.Value.index,
                                            skillInfo.Value, out fileStream, out fileWriter);
                                WriteSkillDmg("T" + paddedEncIndex + paddedIndex + playerTakenInfo.Value.index +
                                        skillInfo.Value.index,
                                            skillInfo.Value, out fileStream, out fileWriter);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one stats table with single-letter keys. The letters are fixed, and the reader
        /// depends on them.
        /// </summary>
        private static void WriteDmgStats(string fileName, Data.DmgInfo stats, out FileStream fileStream,
            out StreamWriter fileWriter)
        {
            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysis" + fileName + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            fileWriter.WriteLine("\t[\"D\"] = " + stats.dmg + ",");
            fileWriter.WriteLine("\t[\"U\"] = " + stats.min + ",");
            fileWriter.WriteLine("\t[\"V\"] = " + stats.max + ",");
            fileWriter.WriteLine("\t[\"W\"] = " + stats.ave + ",");
            fileWriter.WriteLine("\t[\"Z\"] = " + stats.corruptions + ",");
            fileWriter.WriteLine("\t[\"J\"] = " + stats.interrupts + ",");
            fileWriter.WriteLine("\t[\"A\"] = " + stats.attacks + ",");
            fileWriter.WriteLine("\t[\"H\"] = " + stats.hits + ",");
            fileWriter.WriteLine("\t[\"G\"] = " + stats.dmgingHits + ",");
            fileWriter.WriteLine("\t[\"X\"] = " + stats.crits + ",");
            fileWriter.WriteLine("\t[\"Y\"] = " + stats.devs + ",");
            fileWriter.WriteLine("\t[\"M\"] = " + stats.misses + ",");
            fileWriter.WriteLine("\t[\"R\"] = " + stats.resists + ",");
            fileWriter.WriteLine("\t[\"I\"] = " + stats.immunes + ",");
            fileWriter.WriteLine("\t[\"B\"] = " + stats.blocks + ",");
            fileWriter.WriteLine("\t[\"P\"] = " + stats.parrys + ",");
            fileWriter.WriteLine("\t[\"E\"] = " + stats.evades + ",");
            fileWriter.WriteLine("\t[\"C\"] = " + stats.pBlocks + ",");
            fileWriter.WriteLine("\t[\"Q\"] = " + stats.pParrys + ",");
            fileWriter.WriteLine("\t[\"F\"] = " + stats.pEvades + ",");

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();
        }

        /// <summary>
        /// Writes one line per skill, keyed by the skill's index, with the value
        /// "skillName=amount". Every skill is written, not only the updated ones.
        /// </summary>
        private static void WriteDmg(string fileName, Dictionary<string, Data.DmgInfo> skillsDmg, out FileStream fileStream,
            out StreamWriter fileWriter)
        {
            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysis" + fileName + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            foreach (KeyValuePair<string, Data.DmgInfo> skillInfo in skillsDmg)
            {
                fileWriter.WriteLine("\t[\"" + skillInfo.Value.index + "\"] = \"" +
                    skillInfo.Key + "=" + skillInfo.Value.dmg + "\",");
            }

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();
        }

        /// <summary>
        /// Pages a skill's attacks into files of 50 entries, with the page number attacksIndex
        /// added to the file name. Full pages are written once, removed from attacksList and
        /// skipped past, so later calls rewrite only the last partial page. For example,
        /// attacksIndex 0 with 120 attacks writes pages 0 and 1 with 50 entries each, keeps 20, and
        /// writes those to page 2.
        /// </summary>
        private static void WriteSkillDmg(string fileName, Data.DmgInfo dmgInfo, out FileStream fileStream,
            out StreamWriter fileWriter)
        {
            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysis" + fileName + dmgInfo.attacksIndex + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            // With exactly 100 attacks, both full pages are flushed and the next page is written
            // with no entries, leaving just the braces.
            while (dmgInfo.attacksList.Count >= 50)
            {
                for (int i = 0; i < 50; ++i)
                {
                    // The key joins the position on the page with the timestamp, so two attacks
                    // with the same timestamp still get different keys. The ". " separator appears
                    // only when both the type and the modifier are non-empty.
                    fileWriter.WriteLine("\t[\"" + i + "=" + dmgInfo.attacksList[i].timestamp + "\"] = \"" +
                        dmgInfo.attacksList[i].dmg + "=" + dmgInfo.attacksList[i].dmgType +
                            (dmgInfo.attacksList[i].dmgType != "" && dmgInfo.attacksList[i].dmgModifier != "" ? ". " : "") +
                            dmgInfo.attacksList[i].dmgModifier + "\",");
                }

                WriteSuffix(fileWriter);

                fileWriter.Close();
                fileStream.Close();

                // GetRange copies the tail into a new list that replaces attacksList, so the
                // entries already written are dropped from memory.
                dmgInfo.attacksList = dmgInfo.attacksList.GetRange(50,
                    dmgInfo.attacksList.Count - 50);

                ++dmgInfo.attacksIndex;

                fileStream = new FileStream(
                    pluginDataDirectory + @"\CombatAnalysis" + fileName + dmgInfo.attacksIndex + ".plugindata",
                        FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                fileWriter = new StreamWriter(fileStream);

                WritePrefix(fileWriter);
            }

            for (int i = 0; i < dmgInfo.attacksList.Count; ++i)
            {
                fileWriter.WriteLine("\t[\"" + i + "=" + dmgInfo.attacksList[i].timestamp + "\"] = \"" +
                    dmgInfo.attacksList[i].dmg + "=" + dmgInfo.attacksList[i].dmgType +
                        (dmgInfo.attacksList[i].dmgType != "" && dmgInfo.attacksList[i].dmgModifier != "" ? ". " : "") +
                        dmgInfo.attacksList[i].dmgModifier + "\",");
            }

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();
        }

        /// <summary>
        /// Same layout as WriteMobFile, but for restores. R is the summary, written only when its
        /// duration changed. H and P are the heal and power overviews. For each updated player and
        /// pet, Y/H hold heal stats and lists and Z/P hold power stats and lists.
        /// </summary>
        private static void WriteRestoreFile(Data.Restore restore, string paddedIndex, string paddedEncIndex,
            out FileStream fileStream, out StreamWriter fileWriter)
        {
            if (!restore.updated)
            {
                fileStream = null;
                fileWriter = null;

                return;
            }

            restore.updated = false;

            if (restore.durationUpdated)
            {
                restore.durationUpdated = false;

                fileStream = new FileStream(
                    pluginDataDirectory + @"\CombatAnalysisR" + paddedEncIndex + paddedIndex + ".plugindata",
                        FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                fileWriter = new StreamWriter(fileStream);

                WritePrefix(fileWriter);

                // The start time depends on whether the current encounter is underway, not on the
                // restore's own state. This differs from mobs, which use mob.alive.
                if (Data.encounter.underway)
                {
                    fileWriter.WriteLine("\t[\"S\"] = " + (restore.start.Ticks / 10000000.0) + ",");
                }
                fileWriter.WriteLine("\t[\"D\"] = " + restore.duration + ",");

                WriteSuffix(fileWriter);

                fileWriter.Close();
                fileStream.Close();
            }

            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysisH" + paddedEncIndex + paddedIndex + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            foreach (KeyValuePair<string, Data.Heal> playerHealInfo in restore.playersHeals)
            {
                string petHeals = "";

                foreach (KeyValuePair<string, Data.RestoreSummary> playerHeal in playerHealInfo.Value.petHeals)
                {
                    petHeals += "=" + playerHeal.Value.index + "=" + playerHeal.Key + "=" +
                        playerHeal.Value.totalRestores.restore;
                }

                // Same line shape as the damage overview: "name=<total>=<own>", with "=<pet
                // index>=<pet name>=<amount>" added for each pet.
                fileWriter.WriteLine("\t[\"" + playerHealInfo.Value.playerHeals.index + "\"] = \"" +
                    playerHealInfo.Key + "=" + playerHealInfo.Value.totalHeals + "=" +
                        playerHealInfo.Value.playerHeals.totalRestores.restore + petHeals + "\",");
            }

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();

            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysisP" + paddedEncIndex + paddedIndex + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            foreach (KeyValuePair<string, Data.Power> playerPowerInfo in restore.playersPowers)
            {
                string petPowers = "";

                foreach (KeyValuePair<string, Data.RestoreSummary> playerPower in playerPowerInfo.Value.petPowers)
                {
                    petPowers += "=" + playerPower.Value.index + "=" + playerPower.Key + "=" +
                        playerPower.Value.totalRestores.restore;
                }

                fileWriter.WriteLine("\t[\"" + playerPowerInfo.Value.playerPowers.index + "\"] = \"" +
                    playerPowerInfo.Key + "=" + playerPowerInfo.Value.totalPower + "=" +
                        playerPowerInfo.Value.playerPowers.totalRestores.restore + petPowers + "\",");
            }

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();

            foreach (KeyValuePair<string, Data.Heal> playerHealInfo in restore.playersHeals)
            {
                if (playerHealInfo.Value.updated)
                {
                    playerHealInfo.Value.updated = false;

                    WriteRestoreStats("Y" + paddedEncIndex + paddedIndex + playerHealInfo.Value.playerHeals.index,
                        playerHealInfo.Value.playerHeals.totalRestores, out fileStream, out fileWriter);
                    WriteRestores("H" + paddedEncIndex + paddedIndex + playerHealInfo.Value.playerHeals.index,
                            playerHealInfo.Value.playerHeals.skillRestores, out fileStream, out fileWriter);

                    foreach (KeyValuePair<string, Data.RestoreInfo> skillInfo in
                        playerHealInfo.Value.playerHeals.skillRestores)
                    {
                        if (skillInfo.Value.updated)
                        {
                            skillInfo.Value.updated = false;

                            WriteRestoreStats("Y" + paddedEncIndex + paddedIndex + playerHealInfo.Value.playerHeals.index +
                                    skillInfo.Value.index,
                                        skillInfo.Value, out fileStream, out fileWriter);
                            WriteSkillRestores("H" + paddedEncIndex + paddedIndex + playerHealInfo.Value.playerHeals.index +
                                    skillInfo.Value.index,
                                        skillInfo.Value, out fileStream, out fileWriter);
                        }
                    }

                    foreach (KeyValuePair<string, Data.RestoreSummary> petInfo in playerHealInfo.Value.petHeals)
                    {
                        if (petInfo.Value.updated)
                        {
                            petInfo.Value.updated = false;

                            WriteRestoreStats("Y" + paddedEncIndex + paddedIndex + petInfo.Value.index,
                                    petInfo.Value.totalRestores, out fileStream, out fileWriter);
                            WriteRestores("H" + paddedEncIndex + paddedIndex + petInfo.Value.index,
                                    petInfo.Value.skillRestores, out fileStream, out fileWriter);

                            foreach (KeyValuePair<string, Data.RestoreInfo> skillInfo in
                                petInfo.Value.skillRestores)
                            {
                                if (skillInfo.Value.updated)
                                {
                                    skillInfo.Value.updated = false;

                                    WriteRestoreStats("Y" + paddedEncIndex + paddedIndex + petInfo.Value.index +
                                            skillInfo.Value.index,
                                                skillInfo.Value, out fileStream, out fileWriter);
                                    WriteSkillRestores("H" + paddedEncIndex + paddedIndex + petInfo.Value.index +
                                            skillInfo.Value.index,
                                                skillInfo.Value, out fileStream, out fileWriter);
                                }
                            }
                        }
                    }
                }
            }

            foreach (KeyValuePair<string, Data.Power> playerPowerInfo in restore.playersPowers)
            {
                if (playerPowerInfo.Value.updated)
                {
                    playerPowerInfo.Value.updated = false;

                    WriteRestoreStats("Z" + paddedEncIndex + paddedIndex + playerPowerInfo.Value.playerPowers.index,
                        playerPowerInfo.Value.playerPowers.totalRestores, out fileStream, out fileWriter);
                    WriteRestores("P" + paddedEncIndex + paddedIndex + playerPowerInfo.Value.playerPowers.index,
                            playerPowerInfo.Value.playerPowers.skillRestores, out fileStream, out fileWriter);

                    foreach (KeyValuePair<string, Data.RestoreInfo> skillInfo in
                        playerPowerInfo.Value.playerPowers.skillRestores)
                    {
                        if (skillInfo.Value.updated)
                        {
                            skillInfo.Value.updated = false;

                            WriteRestoreStats("Z" + paddedEncIndex + paddedIndex +
                                    playerPowerInfo.Value.playerPowers.index + skillInfo.Value.index,
                                        skillInfo.Value, out fileStream, out fileWriter);
                            WriteSkillRestores("P" + paddedEncIndex + paddedIndex + playerPowerInfo.Value.playerPowers.index +
                                    skillInfo.Value.index,
                                        skillInfo.Value, out fileStream, out fileWriter);
                        }
                    }

                    foreach (KeyValuePair<string, Data.RestoreSummary> petInfo in playerPowerInfo.Value.petPowers)
                    {
                        if (petInfo.Value.updated)
                        {
                            petInfo.Value.updated = false;

                            WriteRestoreStats("Z" + paddedEncIndex + paddedIndex + petInfo.Value.index,
                                    petInfo.Value.totalRestores, out fileStream, out fileWriter);
                            WriteRestores("P" + paddedEncIndex + paddedIndex + petInfo.Value.index,
                                    petInfo.Value.skillRestores, out fileStream, out fileWriter);

                            foreach (KeyValuePair<string, Data.RestoreInfo> skillInfo in
                                petInfo.Value.skillRestores)
                            {
                                if (skillInfo.Value.updated)
                                {
                                    skillInfo.Value.updated = false;

                                    WriteRestoreStats("Z" + paddedEncIndex + paddedIndex + petInfo.Value.index +
                                            skillInfo.Value.index,
                                                skillInfo.Value, out fileStream, out fileWriter);
                                    WriteSkillRestores("P" + paddedEncIndex + paddedIndex + petInfo.Value.index +
                                            skillInfo.Value.index,
                                                skillInfo.Value, out fileStream, out fileWriter);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A smaller stats table than WriteDmgStats. "D" holds the amount restored, and the
        /// avoidance fields are not written.
        /// </summary>
        private static void WriteRestoreStats(string fileName, Data.RestoreInfo stats, out FileStream fileStream,
            out StreamWriter fileWriter)
        {
            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysis" + fileName + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            fileWriter.WriteLine("\t[\"D\"] = " + stats.restore + ",");
            fileWriter.WriteLine("\t[\"U\"] = " + stats.min + ",");
            fileWriter.WriteLine("\t[\"V\"] = " + stats.max + ",");
            fileWriter.WriteLine("\t[\"W\"] = " + stats.ave + ",");
            fileWriter.WriteLine("\t[\"A\"] = " + stats.attacks + ",");
            fileWriter.WriteLine("\t[\"X\"] = " + stats.crits + ",");
            fileWriter.WriteLine("\t[\"Y\"] = " + stats.devs + ",");

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();
        }

        private static void WriteRestores(string fileName,
            Dictionary<string, Data.RestoreInfo> skillsRestores, out FileStream fileStream, out StreamWriter fileWriter)
        {
            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysis" + fileName + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            foreach (KeyValuePair<string, Data.RestoreInfo> skillInfo in skillsRestores)
            {
                fileWriter.WriteLine("\t[\"" + skillInfo.Value.index + "\"] = \"" +
                    skillInfo.Key + "=" + skillInfo.Value.restore + "\",");
            }

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();
        }

        /// <summary>
        /// Same 50-entry paging as WriteSkillDmg. Here each value is "restore=modifier", with no
        /// type and no conditional separator, so the "=" appears even when the modifier is empty.
        /// </summary>
        private static void WriteSkillRestores(string fileName, Data.RestoreInfo restoreInfo, out FileStream fileStream,
            out StreamWriter fileWriter)
        {
            fileStream = new FileStream(
                pluginDataDirectory + @"\CombatAnalysis" + fileName + restoreInfo.attacksIndex + ".plugindata",
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

            fileWriter = new StreamWriter(fileStream);

            WritePrefix(fileWriter);

            while (restoreInfo.attacksList.Count >= 50)
            {
                for (int i = 0; i < 50; ++i)
                {
                    fileWriter.WriteLine("\t[\"" + i + "=" + restoreInfo.attacksList[i].timestamp + "\"] = \"" +
                        restoreInfo.attacksList[i].restore + "=" + restoreInfo.attacksList[i].restoreModifier + "\",");
                }

                WriteSuffix(fileWriter);

                fileWriter.Close();
                fileStream.Close();

                restoreInfo.attacksList = restoreInfo.attacksList.GetRange(50,
                    restoreInfo.attacksList.Count - 50);

                ++restoreInfo.attacksIndex;

                fileStream = new FileStream(
                    pluginDataDirectory + @"\CombatAnalysis" + fileName + restoreInfo.attacksIndex + ".plugindata",
                        FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                fileWriter = new StreamWriter(fileStream);

                WritePrefix(fileWriter);
            }

            for (int i = 0; i < restoreInfo.attacksList.Count; ++i)
            {
                fileWriter.WriteLine("\t[\"" + i + "=" + restoreInfo.attacksList[i].timestamp + "\"] = \"" +
                    restoreInfo.attacksList[i].restore + "=" + restoreInfo.attacksList[i].restoreModifier + "\",");
            }

            WriteSuffix(fileWriter);

            fileWriter.Close();
            fileStream.Close();
        }

        /// <summary>
        /// Writes "&lt;type&gt;I" with the index as given. It then writes one line for each
        /// non-null slot among the first Data.historyLength slots, as name=value pairs each ending
        /// with "=". For example, type "RD" with slot 4 holding A→10 and B→5 gives ["RD4"] =
        /// "A=10=B=5=". An array shorter than historyLength throws IndexOutOfRangeException, which
        /// WriteInfo does not catch.
        /// </summary>
        private static void WriteRunningTotalsInfo(StreamWriter fileWriter, String type, int index,
            Dictionary<string, int>[] info)
        {
            fileWriter.WriteLine("\t[\"" + type + "I\"] = " + index + ",");

            for (int i = 0; i < Data.historyLength; ++i)
            {
                if (info[i] != null)
                {
                    fileWriter.Write("\t[\"" + type + i + "\"] = \"");

                    foreach (KeyValuePair<string, int> playerInfo in info[i])
                    {
                        fileWriter.Write(playerInfo.Key + "=" + playerInfo.Value + "=");
                    }

                    fileWriter.WriteLine("\",");
                }
            }
        }

        /// <summary>
        /// Writes the large-hit series in the same slot layout, one "name=amount" string per
        /// non-null slot. Empty slots are left out instead of being written as blanks.
        /// </summary>
        private static void WriteLargeHitInfo(StreamWriter fileWriter, String type, int index, Data.BasicInfo[] info)
        {
            fileWriter.WriteLine("\t[\"" + type + "I\"] = " + index + ",");

            for (int i = 0; i < Data.historyLength; ++i)
            {
                if (info[i] != null)
                {
                    fileWriter.WriteLine("\t[\"" + type + i + "\"] = \"" + info[i].name + "=" + info[i].amount + "\",");
                }
            }
        }
    }
}
