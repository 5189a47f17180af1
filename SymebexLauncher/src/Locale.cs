/*
 * Picks the launcher's display language and supplies its localized window text.
 * LocaleDetect.Resolve chooses among fa, ar and en from command-line arguments, an environment
 * variable, a saved locale.json under the Symebex folder in LocalAppData, or else Windows UI
 * languages and keyboards through Decide. WriteChoice stores a later choice in that same file.
 * Str.For builds the strings for the chosen code, and its Digits, Fmt, Pct and Size helpers render
 * numbers with the locale's digits, decimal sign and unit words. SelfTest runs Decide over fixed
 * cases and logs each result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SymebexLauncher
{
    /// <summary>
    /// Window copy for the three locales. Numbers are printed with ASCII digits in English
    /// and with the locale's own digits in Farsi and Arabic.
    /// </summary>
    sealed class Str
    {
        /// <summary>
        /// Public fields filled only by For. Format strings use string.Format placeholders and are
        /// meant to be filled through Fmt so that numbers get localized digits.
        /// </summary>
        public string Lang, AppName, Tagline, Launching, WaitingWindow, FirstRunNote;
        public string StepOf, Retry, Close, Title;
        public string[] Steps;
        public string FilesFmt, DiskFmt, VerifyFmt;
        public string ErrDisk, ErrAccess, ErrCorrupt, ErrExtract, ErrLaunch, ErrPayload, ErrCrash;
        public bool Rtl;
        /// <summary>
        /// Percent sign, decimal separator and unit words. They are private, so numbers reach the
        /// screen in these forms only through Pct and Size.
        /// </summary>
        string pct, dec, mb, gb;

        /// <summary>
        /// Any code other than "en" and "ar" falls through to the Farsi copy, and Rtl is true for
        /// every code except "en". An unexpected code therefore still yields a complete
        /// right-to-left set, while Lang keeps the code as passed.
        /// </summary>
        public static Str For(string lang)
        {
            Str s = new Str();
            s.Lang = lang;
            s.Rtl = lang != "en";
            if (lang == "en")
            {
                s.AppName = "SymeBex"; s.Tagline = "Clinic & practice management";
                s.Title = "SymeBex";
                s.Launching = "Starting SymeBex...";
                s.WaitingWindow = "Waiting for the app window...";
                s.FirstRunNote = "First run: the app files are prepared only once";
                s.StepOf = "Step {0} of {1}"; s.Retry = "Try again"; s.Close = "Close";
                // Each locale's Steps array holds seven labels in the same order, so one step
                // index selects the matching label in every language.
                s.Steps = new string[] { "Checking disk space", "Preparing the app folder", "Copying app files",
                                         "Copying the app server (API)", "Copying database tools",
                                         "Verifying files", "Starting SymeBex" };
                // {2} receives an already formatted string such as a Size result. Fmt passes
                // strings through unchanged, so their digits are not converted twice.
                s.FilesFmt = "{0} of {1} files · {2}";
                s.DiskFmt = "{0} free · {1} needed";
                s.VerifyFmt = "{0} of {1} files";
                s.ErrDisk = "Not enough free disk space. {0} is needed but only {1} is free. Free some space and try again.";
                s.ErrAccess = "The app folder cannot be written:\n{0}\nCheck the folder permissions or your antivirus and try again.";
                s.ErrCorrupt = "{0} app files are missing or damaged. Try again; the copy will be redone from scratch.";
                s.ErrExtract = "Copying the files failed (code {0}).\n{1}";
                s.ErrLaunch = "SymeBex could not be started:\n{0}";
                s.ErrCrash = "SymeBex closed unexpectedly (code {0}). Try again.";
                s.ErrPayload = "This program file is incomplete or damaged. Please download it again.";
                s.pct = "%"; s.dec = "."; s.mb = "MB"; s.gb = "GB";
            }
            else if (lang == "ar")
            {
                s.AppName = "همیار طب"; s.Tagline = "نظام إدارة العيادات";
                s.Title = "همیار طب";
                s.Launching = "جارٍ تشغيل همیار طب...";
                s.WaitingWindow = "بانتظار نافذة البرنامج...";
                s.FirstRunNote = "التشغيل الأول: تُجهَّز ملفات البرنامج مرة واحدة فقط";
                s.StepOf = "الخطوة {0} من {1}"; s.Retry = "إعادة المحاولة"; s.Close = "إغلاق";
                s.Steps = new string[] { "فحص مساحة القرص", "تجهيز مجلد البرنامج", "نسخ ملفات البرنامج",
                                         "نسخ خادم البرنامج (API)", "نسخ أدوات قاعدة البيانات",
                                         "التحقق من سلامة الملفات", "تشغيل همیار طب" };
                s.FilesFmt = "{0} من {1} ملف · {2}";
                s.DiskFmt = "{0} متاح · المطلوب {1}";
                s.VerifyFmt = "{0} من {1} ملف";
                s.ErrDisk = "مساحة القرص غير كافية. المطلوب {0} والمتاح {1} فقط. حرّر مساحة وأعد المحاولة.";
                s.ErrAccess = "لا يمكن الكتابة في مجلد البرنامج:\n{0}\nتحقق من الصلاحيات أو مضاد الفيروسات ثم أعد المحاولة.";
                s.ErrCorrupt = "{0} من ملفات البرنامج ناقصة أو تالفة. أعد المحاولة؛ سيُعاد النسخ من البداية.";
                s.ErrExtract = "فشل نسخ الملفات (الرمز {0}).\n{1}";
                s.ErrLaunch = "تعذر تشغيل البرنامج:\n{0}";
                s.ErrCrash = "أُغلق البرنامج بشكل غير متوقع (الرمز {0}). أعد المحاولة.";
                s.ErrPayload = "ملف البرنامج ناقص أو تالف. يرجى تنزيله مرة أخرى.";
                s.pct = "٪"; s.dec = "٫"; s.mb = "ميغابايت"; s.gb = "غيغابايت";
            }
            else
            {
                s.AppName = "همیار طب"; s.Tagline = "سامانه مدیریت مطب و کلینیک";
                s.Title = "همیار طب";
                s.Launching = "در حال اجرای همیارطب…";
                s.WaitingWindow = "در انتظار پنجرهٔ برنامه…";
                s.FirstRunNote = "اولین اجرا: فایل\u200Cهای برنامه فقط یک\u200Cبار آماده می\u200Cشوند";
                s.StepOf = "مرحلهٔ {0} از {1}"; s.Retry = "تلاش دوباره"; s.Close = "بستن";
                s.Steps = new string[] { "بررسی فضای دیسک", "آماده\u200Cسازی پوشهٔ برنامه", "کپی فایل\u200Cهای برنامه",
                                         "کپی سرور برنامه (API)", "کپی ابزارهای پایگاه داده",
                                         "بررسی سلامت فایل\u200Cها", "اجرای همیارطب" };
                s.FilesFmt = "{0} از {1} فایل · {2}";
                s.DiskFmt = "{0} فضای آزاد · نیاز: {1}";
                s.VerifyFmt = "{0} از {1} فایل";
                s.ErrDisk = "فضای خالی دیسک کافی نیست. حداقل {0} لازم است ولی فقط {1} آزاد است. فضا آزاد کنید و دوباره تلاش کنید.";
                s.ErrAccess = "نوشتن در پوشهٔ برنامه ممکن نیست:\n{0}\nدسترسی پوشه یا آنتی\u200Cویروس را بررسی کنید و دوباره تلاش کنید.";
                s.ErrCorrupt = "{0} فایل برنامه ناقص یا خراب است. دوباره تلاش کنید؛ کپی از نو انجام می\u200Cشود.";
                s.ErrExtract = "کپی فایل\u200Cها ناموفق بود (کد {0}).\n{1}";
                s.ErrLaunch = "اجرای همیارطب ممکن نشد:\n{0}";
                s.ErrCrash = "همیارطب به\u200Cطور ناگهانی بسته شد (کد {0}). دوباره تلاش کنید.";
                s.ErrPayload = "فایل این برنامه ناقص یا خراب است. لطفاً دوباره دانلودش کنید.";
                s.pct = "٪"; s.dec = "٫"; s.mb = "مگابایت"; s.gb = "گیگابایت";
            }
            return s;
        }

        /// <summary>
        /// Maps ASCII 0-9 onto a contiguous digit block by offset from its zero. "fa" uses the
        /// Persian digits and every other non-English code uses the Arabic-Indic ones, so "12"
        /// becomes "۱۲" in Farsi. All other characters pass through unchanged.
        /// </summary>
        public string Digits(string t)
        {
            if (Lang == "en") return t;
            char zero = (Lang == "fa") ? '۰' : '٠';
            StringBuilder sb = new StringBuilder(t.Length);
            foreach (char c in t)
                sb.Append((c >= '0' && c <= '9') ? (char)(zero + (c - '0')) : c);
            return sb.ToString();
        }

        /// <summary>
        /// Formats non-string arguments with the invariant culture before localizing their digits,
        /// so the result does not depend on the machine's culture. For example, (FilesFmt, 3, 10,
        /// "5 MB") gives "3 of 10 files · 5 MB" in English.
        /// </summary>
        public string Fmt(string f, params object[] a)
        {
            object[] d = new object[a.Length];
            for (int i = 0; i < a.Length; i++)
                d[i] = (a[i] is string) ? a[i] : Digits(Convert.ToString(a[i], CultureInfo.InvariantCulture));
            return string.Format(f, d);
        }

        /// <summary>
        /// Pct(45) yields "45%" in English and "۴۵٪" in Farsi.
        /// </summary>
        public string Pct(int p) { return Digits(p.ToString(CultureInfo.InvariantCulture)) + pct; }

        /// <summary>
        /// At 1 GiB and above, shows one decimal place with the locale's separator. Below that,
        /// rounds megabytes up, so 1,500,000 bytes (about 1.43 MiB) shows as "2 MB" and 0 bytes as
        /// "0 MB".
        /// </summary>
        public string Size(long bytes)
        {
            string s;
            if (bytes >= 1024L * 1024 * 1024)
                s = (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture).Replace(".", dec) + " " + gb;
            else
                s = ((long)Math.Ceiling(bytes / (1024.0 * 1024))).ToString(CultureInfo.InvariantCulture) + " " + mb;
            return Digits(s);
        }
    }

    /// <summary>
    /// Language detection from Windows itself: the preferred UI languages and the installed
    /// keyboards are scanned together. Any Farsi entry wins, otherwise any Arabic entry,
    /// otherwise English.
    /// </summary>
    static class LocaleDetect
    {
        /// <summary>
        /// Exact lowercase comparison, which is why callers trim and lowercase before calling it.
        /// </summary>
        public static bool Valid(string l) { return l == "fa" || l == "ar" || l == "en"; }

        /// <summary>Maps a language tag or a 16/32-bit Windows language id to a supported language.</summary>
        public static string Classify(string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            string t = item.Trim();
            if (Regex.IsMatch(t, "^[0-9a-fA-F]{8}$"))                 // KLID, e.g. 0000 0429
                return ClassifyId(Convert.ToInt32(t, 16) & 0xFFFF);
            // Keeps only the primary subtag, normalizing underscores and case, so "fa_IR", "FA-ir"
            // and "prs-AF" reduce to "fa", "fa" and "prs". Unsupported languages return null.
            string p = t.ToLowerInvariant().Replace('_', '-').Split('-')[0];
            if (p == "fa" || p == "prs" || p == "pes" || p == "fas" || p == "per") return "fa";
            if (p == "ar" || p == "ara") return "ar";
            return null;
        }

        public static string ClassifyId(int id)
        {
            // Masking again lets callers pass a full 32-bit value, not only a bare 16-bit id.
            id &= 0xFFFF;
            if (id == 0x0429 || id == 0x048C) return "fa";   // fa-IR and prs-AF
            // The low 10 bits are the primary language. 0x0801 & 0x03FF is 0x0001, so Arabic
            // (Iraq) counts as Arabic.
            if ((id & 0x03FF) == 0x0001) return "ar";        // any ar-* dialect
            return null;
        }

        /// <summary>Pure decision, so it can be tested without touching Windows.</summary>
        public static string Decide(IEnumerable<string> ui, IEnumerable<string> keyboards)
        {
            bool sawArabic = false;
            List<string> all = new List<string>();
            if (ui != null) all.AddRange(ui);
            if (keyboards != null) all.AddRange(keyboards);
            // UI entries are checked before keyboards, but any Farsi entry anywhere returns at
            // once. An earlier Arabic entry only sets a flag, so Farsi outranks Arabic regardless
            // of position. Null lists count as empty.
            foreach (string raw in all)
            {
                string l = Classify(raw);
                if (l == "fa") return "fa";
                if (l == "ar") sawArabic = true;
            }
            return sawArabic ? "ar" : "en";
        }

        /// <summary>
        /// Windows API that returns the user's preferred UI languages as a NUL-separated
        /// multi-string.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetUserPreferredUILanguages(uint flags, out uint numLanguages, IntPtr buffer, ref uint size);

        /// <summary>
        /// Flag asking the API for language names such as "fa-IR" instead of numeric ids.
        /// </summary>
        const uint MUI_LANGUAGE_NAME = 0x8;

        public static List<string> UiLanguages()
        {
            List<string> langs = new List<string>();
            try
            {
                uint n; uint size = 0;
                // The first call passes no buffer and only reports the required size in UTF-16
                // characters. The second call fills the buffer.
                if (GetUserPreferredUILanguages(MUI_LANGUAGE_NAME, out n, IntPtr.Zero, ref size) && size > 0)
                {
                    // The size is in characters, so it is doubled to get bytes for UTF-16.
                    IntPtr buf = Marshal.AllocHGlobal((int)size * 2);
                    try
                    {
                        if (GetUserPreferredUILanguages(MUI_LANGUAGE_NAME, out n, buf, ref size))
                        {
                            // The buffer is a NUL-separated list ending in an extra NUL. Splitting
                            // on '\0' and dropping empty items leaves only the names.
                            string all = Marshal.PtrToStringUni(buf, (int)size);
                            foreach (string item in all.Split(new char[] { '\0' }))
                                if (item.Length > 0) langs.Add(item);
                        }
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
            }
            catch { }
            // Fallbacks if the API is unavailable.
            if (langs.Count == 0)
            {
                // A culture name can be empty, and Classify treats empty input as "no language".
                try { langs.Add(CultureInfo.CurrentUICulture.Name); } catch { }
                try { langs.Add(CultureInfo.InstalledUICulture.Name); } catch { }
            }
            return langs;
        }

        /// <summary>Culture names of all installed keyboards.</summary>
        public static List<string> Keyboards()
        {
            List<string> kb = new List<string>();
            try
            {
                // Each keyboard is read in its own try, so one unreadable layout does not drop the
                // others. Any failure yields an empty or partial list rather than an exception.
                foreach (InputLanguage l in InputLanguage.InstalledInputLanguages)
                {
                    try { if (!string.IsNullOrEmpty(l.Culture.Name)) kb.Add(l.Culture.Name); }
                    catch { }
                }
            }
            catch { }
            return kb;
        }

        /// <summary>
        /// %LocalAppData%\Symebex. Log.Init builds the same path on its own, so locale.json and
        /// launcher.log share one folder.
        /// </summary>
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Symebex"); } }
        static string FilePath() { return Path.Combine(Dir, "locale.json"); }

        /// <summary>Reads {"lang":"fa"} from locale.json.</summary>
        public static string ReadChoice()
        {
            try
            {
                if (!File.Exists(FilePath())) return null;
                // A regex instead of a JSON parser. Only an exact lowercase "fa", "ar" or "en"
                // value is accepted, and any other value, a missing file or a read error gives
                // null, which Resolve treats as no saved choice.
                Match m = Regex.Match(File.ReadAllText(FilePath(), Encoding.UTF8), "\"lang\"\\s*:\\s*\"(fa|ar|en)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch { return null; }
        }

        public static void WriteChoice(string lang)
        {
            // Invalid codes are ignored silently, and failures are only logged, so a failed save
            // never stops the launcher.
            if (!Valid(lang)) return;
            try
            {
                Directory.CreateDirectory(Dir);
                // The full content goes to a temporary file first, so locale.json is only replaced
                // by a complete body.
                string tmp = FilePath() + ".tmp";
                string body = "{\"lang\":\"" + lang + "\",\"by\":\"launcher\",\"updated\":\"" +
                              DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + "\"}\n";
                File.WriteAllText(tmp, body, new UTF8Encoding(false));
                // The existing file is deleted first because File.Move does not overwrite an
                // existing destination.
                if (File.Exists(FilePath())) File.Delete(FilePath());
                File.Move(tmp, FilePath());
                Log.Write("language saved: " + lang);
            }
            catch (Exception ex) { Log.Write("language save failed: " + ex.Message); }
        }

        /// <summary>
        /// Order: a <c>--launcher-lang=…</c> / <c>--lang=…</c> argument > the SYMEBEX_LANG
        /// environment variable > a choice already saved on this computer > the operating system.
        /// </summary>
        public static string Resolve(string[] args, List<string> keyboards, out string source)
        {
            foreach (string a in args)
            {
                string v = null;
                // 16 and 7 are the lengths of the two prefixes. The prefixes match
                // case-insensitively, and the value is trimmed and lowercased, so "--LANG= FA"
                // selects "fa".
                if (a.StartsWith("--launcher-lang=", StringComparison.OrdinalIgnoreCase)) v = a.Substring(16);
                else if (a.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase)) v = a.Substring(7);
                // An argument with an unsupported value is skipped and later arguments are still
                // checked. The first valid one wins.
                if (v != null && Valid(v.Trim().ToLowerInvariant())) { source = "arg"; return v.Trim().ToLowerInvariant(); }
            }
            string env = (Environment.GetEnvironmentVariable("SYMEBEX_LANG") ?? "").Trim().ToLowerInvariant();
            if (Valid(env)) { source = "env"; return env; }
            string saved = ReadChoice();
            if (saved != null) { source = "locale.json"; return saved; }
            // Only this automatic path uses keyboards, and here it must be non-null because its
            // ToArray is called for the log line.
            List<string> ui = UiLanguages();
            string l = Decide(ui, keyboards);
            Log.Write("detected " + l + " ui=[" + string.Join(",", ui.ToArray()) + "] keyboards=[" +
                      string.Join(",", keyboards.ToArray()) + "]");
            source = "auto";
            return l;
        }

        /// <summary>Runs the language decision cases without UI, logs them and returns the number of failures.</summary>
        public static int SelfTest()
        {
            int bad = 0;
            // Each case records a FAIL line in the log but does not stop the run, so one call
            // reports every failing case and the total count.
            Action<string[], string[], string> t = (ui, kb, want) =>
            {
                string got = Decide(ui, kb);
                bool ok = got == want;
                if (!ok) bad++;
                Log.Write("selftest ui=[" + string.Join(",", ui) + "] kb=[" + string.Join(",", kb) + "] -> " + got + (ok ? " OK" : " FAIL (want " + want + ")"));
            };
            t(new[] { "en-US", "fa-IR" }, new string[0], "fa");
            t(new[] { "ar-SA", "en-US" }, new string[0], "ar");
            t(new[] { "fa-IR", "ar-IQ" }, new string[0], "fa");
            t(new[] { "de-DE", "en-US" }, new string[0], "en");
            t(new string[0], new string[0], "en");
            // Keyboards decide when the UI languages are neither Farsi nor Arabic.
            t(new[] { "en-US" }, new[] { "00000409", "00000429" }, "fa");
            t(new[] { "en-US" }, new[] { "fa-IR" }, "fa");
            t(new[] { "en-US" }, new[] { "00000401" }, "ar");
            t(new[] { "en-US" }, new[] { "ar-EG" }, "ar");
            t(new[] { "en-US" }, new[] { "00000429", "00000401" }, "fa");
            // Regional variants
            t(new[] { "prs-AF" }, new string[0], "fa");
            t(new string[0], new[] { "d0010429" }, "fa");      // 0x0429 = Persian
            t(new string[0], new[] { "00000801" }, "ar");      // 0x0801 = Arabic (Iraq)
            t(new string[0], new[] { "00000409" }, "en");      // 0x0409 = English
            Log.Write("selftest done, failures=" + bad);
            return bad;
        }
    }
}
