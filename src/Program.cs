using System;

using System.Windows.Forms;
using System.Threading;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// This is the main class that loads the program.  It doesn't have much at all, instead most of the important parts can be
    /// found by looking at the CombatAnalysis class.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Thread.CurrentThread.CurrentUICulture = CombatAnalysis.appCulture;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
#if !DEBUG
            try
#endif
            {
                Application.Run(new CombatAnalysis());
            }
#if !DEBUG
            catch (Exception e)
            {
                MessageBox.Show("Unexpected error:\n\n" + e.Message + "\n\n" + e.StackTrace, 
                    "Application Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
            }
#endif
        }
    }
}
