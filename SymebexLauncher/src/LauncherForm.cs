/*
 * Turns the payload stored in the running executable into an app folder and starts the app from
 * it, showing each step in a small dialog. The constructor picks the language and builds the
 * layout, and OnShown and the Retry button both call Start, which runs Work on a background
 * thread. Work skips steps 1 to 5 when the stamp file in the app folder holds the manifest hash.
 * Otherwise Prepare checks disk space, recreates the folder, writes a 7z archive and has Extract
 * unpack it group by group with 7za. Every run then checks file sizes (step 6) and launches the
 * app (step 7); a failure shows a message with Close and, for all but payload errors, Retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SymebexLauncher
{
    /// <summary>
    /// The launcher's window. It prepares the app folder from the payload in seven steps, starts
    /// the app and closes. The work runs on a background thread; the window is only updated
    /// through BeginInvoke.
    /// </summary>
    sealed class LauncherForm : Form
    {
        /// <summary>
        /// Stays 1 unless step 7 finishes, when Work sets it to 0 on the UI thread just before
        /// closing.
        /// </summary>
        public int ExitCode = 1;
        readonly Str s;
        readonly Label step, pct, detail, note, error;
        readonly ProgressBar bar;
        readonly Button retry, close;
        /// <summary>
        /// Shared by every Show call to throttle updates; it is started at construction, so the
        /// first non-final update may also be skipped.
        /// </summary>
        readonly Stopwatch lastShown = Stopwatch.StartNew();

        public LauncherForm(string[] args)
        {
            string source;
            string lang = LocaleDetect.Resolve(args, LocaleDetect.Keyboards(), out source);
            // Only a language that came from the arguments is saved as the user's choice.
            if (source == "arg") LocaleDetect.WriteChoice(lang);
            Log.Write("language " + lang + " (" + source + ")");
            s = Str.For(lang);

            Text = s.Title;
            ClientSize = new Size(560, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(20);
            if (s.Rtl) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }

            Label name = Line(s.AppName, 44);
            name.Font = new Font(Font.FontFamily, 20f, FontStyle.Bold);
            Label tag = Line(s.Tagline, 30);
            step = Line("", 28);
            Panel row = new Panel { Dock = DockStyle.Top, Height = 26 };
            bar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };
            pct = new Label { Dock = DockStyle.Right, Width = 60, TextAlign = ContentAlignment.MiddleCenter };
            row.Controls.Add(bar);
            row.Controls.Add(pct);
            detail = Line("", 28);
            note = Line(s.FirstRunNote, 28);
            error = Line("", 70);
            error.ForeColor = Color.DarkRed;
            retry = new Button { Text = s.Retry, AutoSize = true };
            close = new Button { Text = s.Close, AutoSize = true };
            // Retry starts a fresh Work thread, which repeats the whole sequence from the stamp
            // check.
            retry.Click += delegate { Start(); };
            close.Click += delegate { Close(); };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            buttons.Controls.Add(retry);
            buttons.Controls.Add(close);
            // Dock = Top stacks the last added control at the top, so they are added bottom up.
            Controls.AddRange(new Control[] { buttons, error, note, detail, row, step, tag, name });
            // The note is shown only while Prepare runs, and the error area only after a failure.
            note.Visible = false;
            HideError();
        }

        static Label Line(string text, int height)
        {
            // UseMnemonic false makes an ampersand in translated text show as written instead of
            // underlining the next letter.
            return new Label { Text = text, Dock = DockStyle.Top, Height = height, AutoEllipsis = true, UseMnemonic = false };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Work posts updates with BeginInvoke, which needs the window handle, so the work
            // starts only once the window is shown.
            Start();
        }

        void Start()
        {
            HideError();
            Thread t = new Thread(Work);
            t.IsBackground = true;
            t.Start();
        }

        void HideError() { error.Visible = retry.Visible = close.Visible = false; }

        void ShowError(string message, bool canRetry)
        {
            note.Visible = false;
            error.Text = message;
            error.Visible = close.Visible = true;
            retry.Visible = canRetry;
        }

        /// <summary>Runs a UI update on the window's thread; once the window is gone it is dropped.</summary>
        void Ui(Action a)
        {
            try { if (!IsDisposed) BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        void Step(int n)
        {
            Log.Write("step " + n + ": " + s.Steps[n - 1]);
            // The text is built here on the worker thread, so the delegate only copies values into
            // controls.
            string line = s.Fmt(s.StepOf, n, 7) + " · " + s.Steps[n - 1];
            Ui(delegate { step.Text = line; detail.Text = ""; bar.Value = 0; pct.Text = s.Pct(0); });
        }

        /// <summary>Shows a detail line and the step's percentage; updates closer than 50 ms apart are skipped unless last.</summary>
        void Show(string text, long done, long total, bool last)
        {
            if (!last && lastShown.ElapsedMilliseconds < 50) return;
            lastShown.Restart();
            // Integer percent of done over total; for example, 3 of 8 gives 300 / 8 = 37, and a
            // total of zero or less counts as 100.
            int p = total <= 0 ? 100 : (int)(done * 100 / total);
            Ui(delegate { detail.Text = text; bar.Value = p; pct.Text = s.Pct(p); });
        }

        void Work()
        {
            try
            {
                Payload p = Payload.Open(Assembly.GetEntryAssembly().Location);
                Manifest m = p.Man;
                string app = Path.Combine(LocaleDetect.Dir, "app"), stamp = Path.Combine(app, ".stamp");
                // The folder counts as prepared only when the stamp file's trimmed text equals the
                // manifest hash, so a new payload or a removed stamp forces a full copy.
                bool ready = File.Exists(stamp) && File.ReadAllText(stamp).Trim() == m.Hash;
                Log.Write("payload " + m.Version + ", " + m.Files.Count + " files, prepared before: " + ready);
                if (!ready)
                {
                    Ui(delegate { note.Visible = true; });
                    Prepare(p, app);
                    Ui(delegate { note.Visible = false; });
                }

                // Verification runs on every start, but it compares only existence and length with
                // the manifest, not content.
                Step(6);
                int bad = 0, i = 0;
                foreach (Entry e in m.Files)
                {
                    FileInfo f = new FileInfo(Path.Combine(app, e.Rel));
                    if (!f.Exists || f.Length != e.Size) { bad++; Log.Write("missing or damaged: " + e.Rel); }
                    i++;
                    Show(s.Fmt(s.VerifyFmt, i, m.Files.Count), i, m.Files.Count, i == m.Files.Count);
                }
                if (bad > 0)
                {
                    // Without the stamp the next start, or Retry, copies everything again.
                    if (File.Exists(stamp)) File.Delete(stamp);
                    throw new LauncherException(s.Fmt(s.ErrCorrupt, bad));
                }
                // The stamp is written only after this run prepared the folder and every file
                // passed the size check.
                if (!ready) File.WriteAllText(stamp, m.Hash);

                Step(7);
                Launch(Path.Combine(app, m.Exe), app);
                Ui(delegate { ExitCode = 0; Close(); });
            }
            catch (Exception ex)
            {
                // A LauncherException whose message is "PAYLOAD" stands for an unreadable payload;
                // it gets the translated text and no Retry, while every other error shows its own
                // message and allows Retry.
                bool payload = ex is LauncherException && ex.Message == "PAYLOAD";
                string message = payload ? s.ErrPayload : ex.Message;
                Log.Write("error: " + message);
                Ui(delegate { ShowError(message, !payload); });
            }
        }

        /// <summary>Steps 1 to 5: disk space, a fresh app folder, then the three groups of files.</summary>
        void Prepare(Payload p, string app)
        {
            Manifest m = p.Man;
            Step(1);
            // The temporary archive is counted too, since it sits in the same base folder as the
            // app folder; for example, 900 MB of files and a 300 MB archive need 1200 MB free.
            long need = m.TotalBytes + p.SzLen;
            // The path root of the full path names the drive that holds the app folder.
            long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(app))).AvailableFreeSpace;
            Show(s.Fmt(s.DiskFmt, s.Size(free), s.Size(need)), 1, 1, true);
            if (free < need) throw new LauncherException(s.Fmt(s.ErrDisk, s.Size(need), s.Size(free)));

            Step(2);
            try
            {
                // Any earlier content is removed, so a half-finished copy never mixes with new
                // files.
                if (Directory.Exists(app)) Directory.Delete(app, true);
                Directory.CreateDirectory(app);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Write("app folder: " + ex.Message);
                throw new LauncherException(s.Fmt(s.ErrAccess, app));
            }

            // The archive is written beside the app folder and deleted in the finally block, even
            // when a step fails.
            string archive = Path.Combine(LocaleDetect.Dir, "payload.7z.tmp");
            try
            {
                p.WriteSevenZip(archive);
                // Groups 0, 1 and 2 are shown as steps 3, 4 and 5.
                for (int g = 0; g < 3; g++)
                {
                    Step(3 + g);
                    Extract(m, archive, app, g);
                }
            }
            finally { File.Delete(archive); }
        }

        /// <summary>Extracts one manifest group with 7za, counting the "- path" lines it prints.</summary>
        void Extract(Manifest m, string archive, string app, int g)
        {
            // With no paths 7za would extract the whole archive.
            if (m.GroupFiles[g] == 0) return;
            // 7-Zip switches: x extracts with full paths, -y answers yes to prompts, -bb1 lists
            // each file as it is written, -bd turns off the progress indicator, and -o sets the
            // output folder.
            StringBuilder args = new StringBuilder("x -y -bb1 -bd \"-o" + app + "\" \"" + archive + "\"");
            foreach (Entry e in m.Files)
                if (e.Group == g) args.Append(" \"").Append(e.Rel).Append('"');
            ProcessStartInfo psi = new ProcessStartInfo("7za", args.ToString());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            using (Process x = Process.Start(psi))
            {
                // Standard error is drained in the background so 7za cannot block on a full error
                // pipe while standard output is being read.
                Task<string> err = x.StandardError.ReadToEndAsync();
                int done = 0;
                long bytes = 0;
                string line;
                while ((line = x.StandardOutput.ReadLine()) != null)
                {
                    Entry e;
                    // Only lines of the form "- path" whose path is in the manifest index count;
                    // other output is ignored.
                    if (!line.StartsWith("- ") || !m.Index.TryGetValue(line.Substring(2), out e)) continue;
                    done++;
                    bytes += e.Size;
                    // Progress is measured in bytes of the group, and the call is marked last when
                    // the count reaches the group's file count, so the final 100 percent is never
                    // throttled.
                    Show(s.Fmt(s.FilesFmt, done, m.GroupFiles[g], s.Size(bytes)), bytes, m.GroupBytes[g], done == m.GroupFiles[g]);
                }
                x.WaitForExit();
                // 7za's exit code and its trimmed error output both go into the message.
                if (x.ExitCode != 0) throw new LauncherException(s.Fmt(s.ErrExtract, x.ExitCode, err.Result.Trim()));
            }
        }

        /// <summary>Step 7: starts the app and waits for its window, its exit or 60 seconds.</summary>
        void Launch(string exe, string app)
        {
            Show(s.Launching, 0, 1, true);
            Process proc;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.WorkingDirectory = app;
                psi.UseShellExecute = false;
                proc = Process.Start(psi);
            }
            catch (Exception ex) { throw new LauncherException(s.Fmt(s.ErrLaunch, ex.Message)); }
            Log.Write("started " + exe);
            Show(s.WaitingWindow, 1, 2, true);
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 200 ms until the app shows a main window, exits, or 60 seconds pass; a
            // timeout still counts as started.
            while (!proc.HasExited && waited.Elapsed.TotalSeconds < 60)
            {
                proc.Refresh();
                if (proc.MainWindowHandle != IntPtr.Zero) break;
                Thread.Sleep(200);
            }
            // Only an early exit with a non-zero code is an error; an app that exits with 0 before
            // showing a window counts as launched.
            if (proc.HasExited && proc.ExitCode != 0) throw new LauncherException(s.Fmt(s.ErrCrash, proc.ExitCode));
            Log.Write("app is up");
        }
    }
}
