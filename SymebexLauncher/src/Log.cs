/*
 * Provides the launcher's support classes: an append-only text log, the exception type for
 * user-facing failures, and a reader for the payload appended to the launcher's own executable.
 * Payload.Open reads a fixed 56-byte trailer at the end of the exe and uses its offsets to locate
 * and gunzip the manifest. It hands those bytes to Manifest.Parse, which builds the file list,
 * per-group totals and a path index. WriteSevenZip later streams the archive region out to a file.
 * Log.Init must run before Write produces any output, and every payload read failure surfaces as a
 * LauncherException carrying "PAYLOAD".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SymebexLauncher
{
    /// <summary>
    /// A small log at %LocalAppData%\Symebex\launcher.log, cleared once it grows past about 100 KB.
    /// </summary>
    static class Log
    {
        /// <summary>
        /// Stays null until Init succeeds, and Write does nothing while it is null, so logging
        /// failures never reach callers.
        /// </summary>
        static string file;
        static readonly object sync = new object();
        static readonly Stopwatch sw = Stopwatch.StartNew();
        /// <summary>
        /// Time between process start and the Init call, added to the stopwatch so SinceStart
        /// approximates milliseconds since the process was launched.
        /// </summary>
        static double startOffsetMs;

        public static void Init()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Symebex");
                Directory.CreateDirectory(dir);
                file = Path.Combine(dir, "launcher.log");
                // The size limit is checked only here, so the log can grow past it during a single
                // run.
                if (File.Exists(file) && new FileInfo(file).Length > 100000)
                    File.Delete(file);
                startOffsetMs = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
            }
            catch { file = null; }
        }

        public static long SinceStart() { return (long)(startOffsetMs + sw.Elapsed.TotalMilliseconds); }

        public static void Write(string msg)
        {
            if (file == null) return;
            // The lock keeps lines from concurrent threads from interleaving. Write errors are
            // dropped.
            lock (sync)
            {
                try { File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [launcher] " + msg + " +" + SinceStart() + "ms\r\n", Encoding.UTF8); }
                catch { }
            }
        }
    }

    /// <summary>A message that is already safe to show to the person (any language).</summary>
    sealed class LauncherException : Exception
    {
        public LauncherException(string message) : base(message) { }
    }

    /// <summary>
    /// What the launcher can reconstruct from its own exe: a 56-byte trailer holding the
    /// magic and the offsets and lengths of the embedded 7z archive and the gzipped manifest.
    /// </summary>
    sealed class Payload
    {
        const string Magic = "HYTBPL01";
        public string ExePath;
        public long SzOff;
        public long SzLen;
        public Manifest Man;

        public static Payload Open(string exe)
        {
            Payload p = new Payload();
            p.ExePath = exe;
            using (FileStream fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Files under 4096 bytes are rejected before seeking, so a small or plain exe
                // fails with "PAYLOAD" instead of reading a bogus trailer.
                if (fs.Length < 4096) throw new LauncherException("PAYLOAD");
                byte[] tail = new byte[56];
                fs.Seek(-tail.Length, SeekOrigin.End);
                ReadFully(fs, tail, tail.Length);
                // Trailer layout: an 8-byte ASCII magic, then six Int64 values at offsets 8, 16,
                // 24, 32, 40 and 48. BitConverter reads them in the machine's byte order, which is
                // little-endian on Windows.
                if (Encoding.ASCII.GetString(tail, 0, 8) != Magic) throw new LauncherException("PAYLOAD");
                long fixedOff = BitConverter.ToInt64(tail, 8);
                long mzOff = BitConverter.ToInt64(tail, 16);
                p.SzOff = BitConverter.ToInt64(tail, 24);
                p.SzLen = BitConverter.ToInt64(tail, 32);
                long mzOffB = BitConverter.ToInt64(tail, 40);
                long mzLen = BitConverter.ToInt64(tail, 48);
                // Only the manifest range is bounds-checked against the file length here. A short
                // archive region is caught later by WriteSevenZip's read loop.
                if (fixedOff <= 0 || mzOff <= 0 || p.SzLen <= 0 || mzLen <= 0 || mzOffB + mzLen > fs.Length)
                    throw new LauncherException("PAYLOAD");

                byte[] blob = new byte[mzLen];
                fs.Seek(mzOffB, SeekOrigin.Begin);
                ReadFully(fs, blob, blob.Length);
                byte[] raw;
                // The whole manifest is decompressed into memory because Parse needs the raw bytes
                // both for hashing and for splitting into lines.
                using (MemoryStream ms = new MemoryStream())
                {
                    using (GZipStream gz = new GZipStream(new MemoryStream(blob), CompressionMode.Decompress))
                        gz.CopyTo(ms);
                    raw = ms.ToArray();
                }
                p.Man = Manifest.Parse(raw);
            }
            return p;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so it loops. A zero return means end
        /// of file and is reported as "PAYLOAD".
        /// </summary>
        static void ReadFully(Stream s, byte[] buf, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0) throw new LauncherException("PAYLOAD");
                got += r;
            }
        }

        /// <summary>Copies the embedded 7z archive to disk without buffering it in memory.</summary>
        public void WriteSevenZip(string dest)
        {
            // FileShare.ReadWrite lets the running exe be opened for reading. FileMode.Create
            // truncates any existing destination.
            using (FileStream src = new FileStream(ExePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                src.Seek(SzOff, SeekOrigin.Begin);
                byte[] buf = new byte[65536];
                long left = SzLen;
                while (left > 0)
                {
                    // Reads at most 64 KB or the bytes left, whichever is smaller, so copying
                    // stops exactly at SzLen.
                    int r = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (r <= 0) throw new LauncherException("PAYLOAD");
                    dst.Write(buf, 0, r);
                    left -= r;
                }
            }
        }
    }

    /// <summary>
    /// The manifest, parsed once:
    /// <c>version=</c> / <c>exe=</c> header lines, a <c>---</c> line, then <c>&lt;bytes&gt;\t&lt;path&gt;</c> rows.
    /// </summary>
    sealed class Manifest
    {
        public string Version = "0.0.0";
        public string Exe = "Symebex.exe";
        public long TotalBytes;
        public string Hash = "";
        public List<Entry> Files = new List<Entry>();
        public long[] GroupBytes = new long[3];
        public int[] GroupFiles = new int[3];
        public Dictionary<string, Entry> Index = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public static Manifest Parse(byte[] raw)
        {
            Manifest m = new Manifest();
            // Lowercase hex SHA-1 of the decompressed manifest bytes, 40 characters long.
            using (SHA1 sha = SHA1.Create())
                m.Hash = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();

            string[] lines = Encoding.UTF8.GetString(raw).Split('\n');
            bool body = false;
            foreach (string rawLine in lines)
            {
                string line = rawLine.TrimEnd('\r');
                if (line.Length == 0) continue;
                // Header lines are key=value until the "---" line. Unknown keys and lines without
                // '=' are skipped, and Version and Exe keep their defaults if they are absent.
                if (!body)
                {
                    if (line == "---") { body = true; continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                    if (k == "version") m.Version = v;
                    else if (k == "exe") m.Exe = v;
                    continue;
                }
                int tab = line.IndexOf('\t');
                if (tab < 0) continue;
                Entry e = new Entry();
                // long.Parse throws on a non-numeric size, so a malformed row fails the whole
                // parse rather than being skipped.
                e.Size = long.Parse(line.Substring(0, tab), System.Globalization.CultureInfo.InvariantCulture);
                e.Rel = line.Substring(tab + 1);
                // 0 app | 1 vendored API (resources/symebex-api) | 2 PostgreSQL server+DLLs.
                e.Group = e.Rel.StartsWith("resources/symebex-api/", StringComparison.OrdinalIgnoreCase) ? 1
                        : e.Rel.StartsWith("resources/pgsql/", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
                m.Files.Add(e);
                // If a path appears twice, Files, TotalBytes and the group counters include both
                // rows, while Index keeps only the later one. Lookups ignore case.
                m.Index[e.Rel] = e;
                m.TotalBytes += e.Size;
                // Group is 0, 1 or 2, matching the three-element arrays. For example,
                // "resources/pgsql/bin/x.dll" counts toward index 2.
                m.GroupBytes[e.Group] += e.Size;
                m.GroupFiles[e.Group]++;
            }
            return m;
        }
    }

    /// <summary>
    /// One manifest row. Rel is the path exactly as written in the manifest, with forward slashes.
    /// </summary>
    sealed class Entry { public string Rel; public long Size; public int Group; }
}
