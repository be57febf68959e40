/*
 * Shared helpers: zero-padded numbers, dot-separated times, and a wrapper that runs a delegate and
 * shuts the application down if it throws.
 */
using System;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    class Utils
    {
        public static string PadWithZeros(int value, int len)
        {
            string s = value.ToString();
            // Prepends "0" until the string reaches len; for example, (7, 2) gives "07". A minus
            // sign counts toward the length, so (-5, 3) gives "0-5".
            while(s.Length < len)
                s = "0" + s;
            return s;
        }
        public static string RemoveColons(string text)
        {
            for(int i = 0; i < text.Length; ++i)
            {
                // Each colon is replaced by a dot, which keeps the length unchanged, so index i
                // stays valid as the loop goes on.
                if(text[i] == ':')
                    text = text.Substring(0, i) + "." + text.Substring(i + 1);
            }
            return text;
        }

        public static string FormatTime(System.DateTime time, bool shortTime)
        {
            if(shortTime)
            {
                return PadWithZeros(time.Hour, 2) +
                    "." + PadWithZeros(time.Minute, 2) +
                    "." + PadWithZeros(time.Second, 2);
            }

            // Maps 24-hour time to a 12-hour clock: hour 0 becomes 12am, 12 becomes 12pm, and
            // 13:05:09 becomes "01.05.09pm".
            return PadWithZeros((time.Hour % 12 == 0 ? 12 : (time.Hour % 12)), 2) +
                "." + PadWithZeros(time.Minute, 2) +
                "." + PadWithZeros(time.Second, 2) +
                (time.Hour < 12 ? "am" : "pm");
        }

        public delegate void InitThreadDelegate();
        public static void InitThread(InitThreadDelegate initThread)
        {
            try
            {
                initThread.Invoke();
            }
            catch(Exception e)
            {
                // Any exception the delegate throws is shown with its stack trace, and the
                // application is then terminated with the AppCrash code.
                MessageBox.Show("Unexpected error:\n\n" + e.Message + "\n\n" + e.StackTrace, "Application Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                CombatAnalysis.Terminate(CombatAnalysis.TerminationCode.AppCrash);
            }
        }
    }
}
