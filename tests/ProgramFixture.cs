using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsFormsApplication1.Tests
{
    /// <summary>
    /// Lays out a stand-in game folder with stubs/game.sh and starts the program's main window on
    /// it once for all tests, since the program keeps its state in static fields.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public readonly string Root;
        public readonly string GameHome;
        public readonly string Game;
        public readonly string DataDir;
        public readonly CombatAnalysis Window;

        public ProgramFixture()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "stubs", "game.sh")))
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            GameHome = Path.Combine(Path.GetTempPath(), "ca-tests-" + Guid.NewGuid().ToString("N"));
            Game = Path.Combine(GameHome, "The Lord of the Rings Online");
            DataDir = Path.Combine(Game, "PluginData", "account", "AllServers");
            Stub("setup", "Hero", "Champion");
            IO.lotroDirectory = GameHome + @"\The Lord of the Rings Online";

            ManualResetEvent loaded = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                CombatAnalysis window = new CombatAnalysis();
                window.Shown += (s, e) => loaded.Set();
                Application.Run(window);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(loaded.WaitOne(30000), "the main window did not show");
            Window = CombatAnalysis.instance;
        }

        /// <summary>
        /// Lets the encounter's clearing thread finish and the parse thread leave its loop, then
        /// closes the window, so that no thread of the program is stopped midway.
        /// </summary>
        public void Dispose()
        {
            WaitForData(() => !Data.encounter.current);
            IO.fileName = "";
            Thread.Sleep(500);
            Window.Invoke(new Action(Window.Close));
        }

        /// <summary>Runs the stand-in game with the given words.</summary>
        public void Stub(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("bash",
                string.Join(" ", new[] { Path.Combine(Root, "stubs", "game.sh") }.Concat(args).Select(a => "'" + a.Replace("'", "'\\''") + "'")));
            start.UseShellExecute = false;
            start.EnvironmentVariables["GAME_HOME"] = GameHome;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>Runs a call on the window's thread and returns what it gives.</summary>
        public T Ui<T>(Func<T> call)
        {
            WaitForHandle(Window);
            return (T)Window.Invoke(call);
        }

        /// <summary>
        /// Under Mono a window's handle may be made anew while another window closes; calls wait
        /// until it stands again.
        /// </summary>
        public static void WaitForHandle(Form form)
        {
            Assert.True(WaitFor(() => form.IsHandleCreated), form.Name + " has no handle");
        }

        public string ControlText(string name)
        {
            return Ui(() => Window.Controls[name].Text);
        }

        public string[] ListItems(string name)
        {
            return Items(Window, name);
        }

        /// <summary>Waits for an open window of the type and returns the newest.</summary>
        public T Open<T>() where T : Form
        {
            T form = null;
            Assert.True(WaitFor(() => (form = Ui(() => Application.OpenForms.OfType<T>().LastOrDefault())) != null), typeof(T).Name + " did not open");
            return form;
        }

        public bool IsOpen(Form form)
        {
            return Ui(() => Application.OpenForms.Cast<Form>().Contains(form));
        }

        /// <summary>Clicks a button of the window without waiting, since it may open a modal one.</summary>
        public void Click(Form form, string button)
        {
            WaitForHandle(form);
            form.BeginInvoke(new Action(() => ((Button)form.Controls[button]).PerformClick()));
        }

        public void SetText(Form form, string control, string text)
        {
            form.Invoke(new Action(() => form.Controls[control].Text = text));
        }

        public string[] Items(Form form, string control)
        {
            return Ui(() => (form.Controls[control] is ListBox
                ? ((ListBox)form.Controls[control]).Items.Cast<object>()
                : ((ComboBox)form.Controls[control]).Items.Cast<object>()).Select(o => o.ToString()).ToArray());
        }

        /// <summary>Waits for a message box, answers it and returns its message.</summary>
        public string Answer(DialogResult answer)
        {
            Form box = null;
            Assert.True(WaitFor(() => (box = Ui(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null), "no message box");
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            box.Invoke(new Action(() => box.DialogResult = answer));
            Assert.True(WaitFor(() => !IsOpen(box)));
            return text;
        }

        public string ReadData(string file)
        {
            string path = Path.Combine(DataDir, file + ".plugindata");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>Waits up to ten seconds for the condition.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 10000)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>Waits for a condition on the program's data, checked under its data lock.</summary>
        public static bool WaitForData(Func<bool> condition)
        {
            return WaitFor(() => { lock (CombatAnalysis.dataLock) return condition(); });
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
