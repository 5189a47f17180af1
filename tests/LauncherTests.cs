/*
 * Exercises the launcher both as running processes and through direct calls into its classes. Pack
 * builds a portable executable with pack.sh from the launcher and the stubs/app folder. The
 * process tests run it under mono with XDG_DATA_HOME set to a new temp folder, so each test gets
 * its own Symebex data tree. They then check what the run leaves there: the extracted app, the
 * .stamp file, ran.log, locale.json and launcher.log. The remaining tests call LocaleDetect, Str,
 * Payload and Manifest in this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SymebexLauncher;
using Xunit;

namespace Symebex.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Built next to the test assembly; both the packing step and the missing-payload case run
        /// this unpacked copy.
        /// </summary>
        static readonly string Launcher = Path.Combine(Proc.Bin, "SymebexLauncher.exe");

        /// <summary>
        /// Only this variable is overridden for child processes, which moves the launcher's data
        /// folder into the test's temp directory.
        /// </summary>
        static Dictionary<string, string> DataHome(string dir) { return new Dictionary<string, string> { { "XDG_DATA_HOME", dir } }; }

        /// <summary>
        /// Passes pack.sh three arguments: the launcher, the stubs/app source and the output path.
        /// The test fails unless bash exits 0, and the script's output is ignored.
        /// </summary>
        static string Pack(string dir)
        {
            string exe = Path.Combine(dir, "Symebex-portable.exe");
            string[] lines;
            Assert.Equal(0, Proc.Run("bash", Path.Combine(Proc.Repo, "SymebexLauncher/pack.sh") + " " + Launcher + " " +
                                             Path.Combine(Proc.Repo, "stubs/app") + " " + exe, out lines));
            return exe;
        }

        static string LogOf(string data) { return File.ReadAllText(Path.Combine(data, "Symebex/launcher.log")); }

        /// <summary>Starts the launcher and waits for its log to show the text; the window then stays open, so the process is killed.</summary>
        static void RunUntilLogged(string exe, string data, string text)
        {
            using (Process p = Proc.Start("mono", exe + " --lang=en", DataHome(data)))
            {
                try
                {
                    // Polls up to 300 times at 100 ms, about 30 seconds. The existence check comes
                    // first because reading a missing log throws. If the time runs out, the
                    // assertion below reports the log's actual content.
                    for (int i = 0; i < 300 && !(File.Exists(Path.Combine(data, "Symebex/launcher.log")) && LogOf(data).Contains(text)); i++)
                        Thread.Sleep(100);
                    Assert.Contains(text, LogOf(data));
                }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void SelfTestPasses()
        {
            string[] lines;
            Assert.Equal(0, Proc.Run("mono", Launcher + " --launcher-selftest", out lines, DataHome(Proc.TempDir())));
        }

        [Fact]
        public void PackedExePreparesTheAppOnceAndStartsIt()
        {
            string dir = Proc.TempDir(), data = Path.Combine(dir, "data"), app = Path.Combine(data, "Symebex/app");
            string exe = Pack(dir);
            string[] lines;
            // The first run with --lang=en must extract both resource files and write .stamp equal
            // to the manifest hash. It must run the app exactly once, giving one ran.log line, and
            // save "en" in locale.json.
            Assert.Equal(0, Proc.Run("mono", exe + " --lang=en", out lines, DataHome(data)));
            Assert.True(File.Exists(Path.Combine(app, "resources/symebex-api/api.txt")));
            Assert.True(File.Exists(Path.Combine(app, "resources/pgsql/pgsql.txt")));
            Assert.Equal(Payload.Open(exe).Man.Hash, File.ReadAllText(Path.Combine(app, ".stamp")));
            Assert.Single(File.ReadAllLines(Path.Combine(app, "ran.log")));
            Assert.Contains("\"lang\":\"en\"", File.ReadAllText(Path.Combine(data, "Symebex/locale.json")));

            // Deleting the log keeps only the second run's messages. That run has no --lang, must
            // still start the app (a second ran.log line) and must not log "step 3".
            File.Delete(Path.Combine(data, "Symebex/launcher.log"));
            Assert.Equal(0, Proc.Run("mono", exe, out lines, DataHome(data)));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(app, "ran.log")).Length);
            Assert.DoesNotContain("step 3", LogOf(data));
        }

        [Fact]
        public void DamagedFileAndMissingPayloadAreReported()
        {
            string dir = Proc.TempDir(), data = Path.Combine(dir, "data");
            string exe = Pack(dir);
            string[] lines;
            Assert.Equal(0, Proc.Run("mono", exe + " --lang=en", out lines, DataHome(data)));
            // Writing "x" over an extracted file damages it. The next start must log the
            // corrupt-file message formatted with 1 and leave no .stamp behind.
            File.WriteAllText(Path.Combine(data, "Symebex/app/resources/pgsql/pgsql.txt"), "x");
            RunUntilLogged(exe, data, Str.For("en").Fmt(Str.For("en").ErrCorrupt, 1));
            Assert.False(File.Exists(Path.Combine(data, "Symebex/app/.stamp")));

            RunUntilLogged(Launcher, Path.Combine(dir, "plain"), Str.For("en").ErrPayload);
        }

        [Fact]
        public void ResolveTakesArgumentThenEnvironmentThenSavedChoice()
        {
            // Resolve and WriteChoice read this process's environment, so the old value is saved
            // here, and finally restores it and clears SYMEBEX_LANG for later tests.
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Proc.TempDir());
                Environment.SetEnvironmentVariable("SYMEBEX_LANG", null);
                string source;
                // Priority is traced step by step. With no argument and no SYMEBEX_LANG, the saved
                // "ar" wins. " FA " from the environment is trimmed and lowercased, and it beats
                // --lang=de, so unsupported argument values don't count. --lang=xx is passed over
                // and --launcher-lang=EN gives "en" from "arg".
                LocaleDetect.WriteChoice("ar");
                Assert.Equal("ar", LocaleDetect.Resolve(new string[0], new List<string>(), out source));
                Assert.Equal("locale.json", source);
                Environment.SetEnvironmentVariable("SYMEBEX_LANG", " FA ");
                Assert.Equal("fa", LocaleDetect.Resolve(new[] { "--lang=de" }, new List<string>(), out source));
                Assert.Equal("env", source);
                Assert.Equal("en", LocaleDetect.Resolve(new[] { "--lang=xx", "--launcher-lang=EN" }, new List<string>(), out source));
                Assert.Equal("arg", source);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
                Environment.SetEnvironmentVariable("SYMEBEX_LANG", null);
            }
        }

        [Fact]
        public void ClassifyReadsTagsAndLanguageIds()
        {
            // Classify accepts locale tags, eight-digit hex ids and three-letter codes. English
            // and empty input give null rather than a fallback language.
            Assert.Equal("fa", LocaleDetect.Classify("fa_IR"));
            Assert.Equal("fa", LocaleDetect.Classify("d0010429"));
            Assert.Equal("ar", LocaleDetect.Classify("00000801"));
            Assert.Equal("ar", LocaleDetect.Classify("ara"));
            Assert.Null(LocaleDetect.Classify("en-US"));
            Assert.Null(LocaleDetect.Classify(""));
            Assert.Equal("fa", LocaleDetect.ClassifyId(0x1048C));
            Assert.Equal("ar", LocaleDetect.ClassifyId(0x3C01));
            Assert.Null(LocaleDetect.ClassifyId(0x0409));
        }

        [Fact]
        public void NumbersUseTheLanguagesDigits()
        {
            // 1610612736 bytes is 1.5 × 1024³, giving "1.5 GB". A single byte still shows "1 MB"
            // while 0 stays "0 MB". fa and ar swap in their own digits, separators and unit words.
            Assert.Equal("1.5 GB", Str.For("en").Size(1610612736));
            Assert.Equal("1 MB", Str.For("en").Size(1));
            Assert.Equal("0 MB", Str.For("en").Size(0));
            Assert.Equal("۱٫۵ گیگابایت", Str.For("fa").Size(1610612736));
            Assert.Equal("٥٠٪", Str.For("ar").Pct(50));
            Str fa = Str.For("fa");
            Assert.Equal("۳ از ۱۲ فایل", fa.Fmt(fa.VerifyFmt, 3, 12));
        }

        [Fact]
        public void PayloadOpenRefusesShortFileAndWrongMagic()
        {
            string dir = Proc.TempDir();
            // 100 bytes is rejected as too short. 5000 zero bytes is long enough but fails the
            // content check. Both must throw with the message "PAYLOAD".
            File.WriteAllBytes(Path.Combine(dir, "short.exe"), new byte[100]);
            File.WriteAllBytes(Path.Combine(dir, "zeros.exe"), new byte[5000]);
            Assert.Equal("PAYLOAD", Assert.Throws<LauncherException>(() => Payload.Open(Path.Combine(dir, "short.exe"))).Message);
            Assert.Equal("PAYLOAD", Assert.Throws<LauncherException>(() => Payload.Open(Path.Combine(dir, "zeros.exe"))).Message);
        }

        [Fact]
        public void ManifestParseGroupsAndTotals()
        {
            // Header key=value lines end at "---", followed by size-tab-path entries, and the
            // blank line is skipped. Total is 10+5+7+3=25. App.exe and resources/other.txt land in
            // group 0 (13 bytes), symebex-api in 1 (5) and pgsql in 2 (7). The uppercase RESOURCES
            // entry still counts, and the Index lookup with different case finds it, so paths
            // compare case-insensitively.
            Manifest m = Manifest.Parse(Encoding.UTF8.GetBytes(
                "version=2.1.0\r\nexe=App.exe\r\n---\r\n10\tApp.exe\r\n\r\n5\tresources/symebex-api/a.js\r\n" +
                "7\tRESOURCES/pgsql/bin/pg.dll\r\n3\tresources/other.txt\r\n"));
            Assert.Equal("2.1.0", m.Version);
            Assert.Equal("App.exe", m.Exe);
            Assert.Equal(25, m.TotalBytes);
            Assert.Equal(new[] { 2, 1, 1 }, m.GroupFiles);
            Assert.Equal(new long[] { 13, 5, 7 }, m.GroupBytes);
            Assert.Equal(2, m.Index["resources/PGSQL/bin/pg.dll"].Group);
            Assert.Equal(40, m.Hash.Length);
        }
    }
}
