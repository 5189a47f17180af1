/*
 * Entry point: starts logging, optionally runs the language self-test, and otherwise shows
 * LauncherForm while holding a per-session mutex so that only one launcher runs at a time.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace SymebexLauncher
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Log.Init();
            foreach (string a in args)
                if (a == "--launcher-selftest")
                    return LocaleDetect.SelfTest() == 0 ? 0 : 1;

            bool created;
            using (Mutex single = new Mutex(true, "Local\\SymebexPortableLauncher", out created))
            {
                // A second instance in the same session exits with code 0.
                if (!created) { Log.Write("another launcher is already running; exiting"); return 0; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                LauncherForm form = new LauncherForm(args);
                Application.Run(form);
                return form.ExitCode;
            }
        }
    }
}
