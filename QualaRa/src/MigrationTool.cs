/*
 * Drives SQL Server from the command line and reports to its caller as one JSON object per line on
 * standard output. Main parses "--key value" pairs into the shared Options map and then runs one
 * subcommand. probe finds the instance and database, and restore loads a backup file into a new
 * timestamped database. tables reports row counts, export writes each table as newline-delimited
 * JSON with binary values in separate files, and drop removes a database that restore created. All
 * output goes through Emit on the shared Out writer, which Main must create before anything else
 * runs. Exit codes are 0 on success, 2 mostly for rejected input, 3 when LocalDB is absent and 1
 * for SQL or unexpected failures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Stream helper for reading the SymeBex (T_...) SQL Server database.
/// One JSON object per stdout line; human messages only on stderr.
///
/// Usage:
///   QualaRa probe
///   QualaRa restore --bak F [--localdb] [--server S --user U --pass P]
///   QualaRa tables  [--server S --db SymeBex --user U --pass P]
///   QualaRa export  --out DIR [--tables T1,T2 --server S --db D --user U --pass P]
///   QualaRa drop    --db TELDAZA_MIG_x [--server S --user U --pass P]
/// </summary>
internal static class MigrationTool
{
    /// <summary>
    /// DbName serves three roles: the default instance name (".\" + DbName) in ConnStr and probe,
    /// the instance name probe checks in the registry, and the default database for tables and
    /// export.
    /// </summary>
    const string DbName = "SymeBex";
    /// <summary>
    /// Out is assigned once in Main and stays null until then, so Emit can only work after Main has
    /// set it up.
    /// </summary>
    static StreamWriter Out;
    /// <summary>
    /// Options keys are case-insensitive, so "--Server" and "--server" fill the same entry, and a
    /// later duplicate overwrites an earlier one.
    /// </summary>
    static Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // ---------- JSON ----------
    static string Esc(string s)
    {
        // Esc returns a complete JSON string literal with its quotes, or the bare token null for
        // null input, so callers concatenate its result directly. For example, a tab becomes \t,
        // and characters from 0x20 upward, non-ASCII included, pass through for the UTF-8 writer
        // to encode.
        if (s == null) return "null";
        var b = new StringBuilder("\"");
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                    else b.Append(c);
                    break;
            }
        }
        return b.Append('"').ToString();
    }

    static void Emit(string json)
    {
        // One call produces one line, and each line must be one JSON object. Callers therefore
        // must not pass raw newlines, which Esc prevents inside string values.
        Out.WriteLine(json);
        Out.Flush();          // every event must reach the caller immediately
    }

    /// <summary>
    /// done and total are written as bare numbers. restore uses them as a percentage out of 100,
    /// while export uses row counts.
    /// </summary>
    static void Progress(string stage, string msg, long done, long total)
    {
        Emit("{\"type\":\"progress\",\"stage\":" + Esc(stage) + ",\"message\":" + Esc(msg) +
             ",\"done\":" + done + ",\"total\":" + total + "}");
    }

    /// <summary>
    /// Fail only writes the error event and does not stop anything, so each caller returns its own
    /// exit code right after it.
    /// </summary>
    static void Fail(string code, string msg)
    {
        Emit("{\"type\":\"error\",\"code\":" + Esc(code) + ",\"message\":" + Esc(msg) + "}");
    }

    /// <summary>
    /// Arg returns the default when the key is absent. A flag given without a value holds "1" (set
    /// in Main), so presence is tested against null.
    /// </summary>
    static string Arg(string k, string d) { string v; return Options.TryGetValue(k, out v) ? v : d; }

    // ---------- SQL Server helpers ----------
    static string ConnStr(string server, string db, string user, string pass)
    {
        var b = new SqlConnectionStringBuilder();
        // Named pipes etc. are passed through; with no server given, the local SymeBex instance.
        b.DataSource = server ?? @".\" + DbName;
        b.InitialCatalog = db;
        // Connection attempts give up after 8 seconds.
        b.ConnectTimeout = 8;
        b.ApplicationName = "SymeBex legacy import";
        // A non-empty user selects SQL login, with a null password sent as empty. A null or empty
        // user selects Windows integrated authentication.
        if (!string.IsNullOrEmpty(user)) { b.UserID = user; b.Password = pass ?? ""; }
        else b.IntegratedSecurity = true;
        return b.ConnectionString;
    }

    static SqlConnection Open(string server, string db, string user, string pass)
    {
        // Open returns an already opened connection, and the caller owns and disposes it.
        var c = new SqlConnection(ConnStr(server, db, user, pass));
        c.Open();
        return c;
    }

    static object Scalar(SqlConnection c, string sql)
    {
        // A CommandTimeout of 0 removes the time limit, so long restores and counts are not cut
        // off.
        using (var cmd = new SqlCommand(sql, c)) { cmd.CommandTimeout = 0; return cmd.ExecuteScalar(); }
    }

    static void Exec(SqlConnection c, string sql)
    {
        using (var cmd = new SqlCommand(sql, c)) { cmd.CommandTimeout = 0; cmd.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Q builds a Unicode T-SQL string literal by doubling single quotes, so O'Brien becomes
    /// N'O''Brien'. Br brackets an identifier by doubling the closing bracket, so a]b becomes
    /// [a]]b]. The statements below that are built by concatenation use these two for names and
    /// paths.
    /// </summary>
    static string Q(string s) { return "N'" + s.Replace("'", "''") + "'"; }
    static string Br(string s) { return "[" + s.Replace("]", "]]") + "]"; }

    // ---------- LocalDB ----------
    static bool LocalDbInstalled()
    {
        // This returns true only if the key listing installed LocalDB versions exists and has at
        // least one subkey. Any registry error counts as not installed.
        try
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions"))
                return k != null && k.GetSubKeyNames().Length > 0;
        }
        catch { return false; }
    }

    /// <summary>A named SQL Server instance already installed on this computer?</summary>
    static bool LocalInstanceExists(string name)
    {
        // The check has two stages. First the service key MSSQL$name must exist. Then the name
        // must appear, compared without regard to case, among the value names under Instance
        // Names\SQL in either registry view.
        try
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MSSQL$" + name))
                if (k == null) return false;
        }
        catch { return false; }
        // The 64-bit view is tried before the 32-bit one, and an error in one view is ignored so
        // the other is still checked.
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            try
            {
                using (var hk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                using (var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    if (k != null)
                        foreach (var v in k.GetValueNames())
                            if (string.Equals(v, name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// FirstLine returns the text before the first newline, trimmed, or "" for null. "Login
    /// failed.\r\nMore" yields "Login failed." because Trim drops the \r. A newline at index 0
    /// leaves the whole string, trimmed.
    /// </summary>
    static string FirstLine(string s) { if (s == null) return ""; int i = s.IndexOf('\n'); return (i > 0 ? s.Substring(0, i) : s).Trim(); }

    // ---------- probe ----------
    static int Probe()
    {
        // If a named instance was given we probe ONLY that one (never fall back to
        // other instances)
        var candidates = new List<string>();
        // The candidate list holds at most one entry: the given --server, or else the local
        // instance named by DbName.
        var named = Arg("server", null);
        if (named != null) { candidates.Add(named); }
        else if (LocalInstanceExists(DbName)) { candidates.Add(@".\" + DbName); }
        else
        {
            // With no --server and no local instance registered, probe reports found:false with a
            // single reason and still exits 0.
            Emit("{\"type\":\"result\",\"found\":false,\"tried\":[\"no SymeBex SQL instance on this computer\"]}");
            return 0;
        }
        // Unlike tables and export, probe falls back to the sa login and a built-in default
        // password when none is given.
        string user = Arg("user", "sa"), pass = Arg("pass", "<sa-password>");
        var tried = new List<string>();
        foreach (var srv in candidates)
        {
            try
            {
                using (var c = Open(srv, "master", user, pass))
                {
                    // The database name is matched case-insensitively through LOWER, and the name
                    // as stored on the server is then used for ChangeDatabase.
                    var dbObj = Scalar(c, "SELECT TOP 1 name FROM sys.databases WHERE LOWER(name)=N'symebex'");
                    var ver = Convert.ToString(Scalar(c, "SELECT CONVERT(nvarchar(50), SERVERPROPERTY('ProductVersion'))"));
                    if (dbObj == null || dbObj == DBNull.Value) { tried.Add(srv + ": no SymeBex database"); continue; }
                    string db = Convert.ToString(dbObj);
                    c.ChangeDatabase(db);
                    // All three named tables must exist. Any fewer is recorded in tried, and the
                    // loop moves on to the next candidate.
                    int tables = Convert.ToInt32(Scalar(c,
                        "SELECT COUNT(*) FROM sys.tables WHERE name IN (N'T_Paziresh', N'T_Customers', N'T_Services')"));
                    if (tables < 3) { tried.Add(srv + ": database found but tables missing"); continue; }
                    Emit("{\"type\":\"result\",\"found\":true,\"server\":" + Esc(srv) +
                         ",\"db\":" + Esc(db) + ",\"version\":" + Esc(ver) + "}");
                    return 0;
                }
            }
            catch (Exception e) { tried.Add(srv + ": " + FirstLine(e.Message)); }
        }
        // The reasons gathered in tried become a JSON array. The exit code is 0 whether or not a
        // database was found, so the caller reads the "found" field instead.
        var b = new StringBuilder("[");
        for (int i = 0; i < tried.Count; i++) { if (i > 0) b.Append(','); b.Append(Esc(tried[i])); }
        b.Append(']');
        Emit("{\"type\":\"result\",\"found\":false,\"tried\":" + b + "}");
        return 0;
    }

    // ---------- restore ----------
    static string TempDb() { return "TELDAZA_MIG_" + DateTime.Now.ToString("yyyyMMddHHmmss"); }

    static int Restore()
    {
        string bak = Arg("bak", null);
        if (bak == null || !File.Exists(bak)) { Fail("bak-missing", "Backup file not found"); return 2; }

        // Validate the backup really is a SQL Server backup
        byte[] hdr = new byte[4];
        // Only the first four bytes are read. A shorter file leaves zero bytes in hdr, and the
        // comparison below then fails.
        using (var fs = File.OpenRead(bak)) fs.Read(hdr, 0, 4);
        // The header must read exactly "TAPE" as ASCII, or the file is rejected with exit 2 before
        // any connection is made.
        if (Encoding.ASCII.GetString(hdr) != "TAPE") { Fail("not-sql-backup", "This file is not a SQL Server backup"); return 2; }

        // --localdb is a flag. It forces the default LocalDB instance with integrated
        // authentication and ignores --server, --user and --pass.
        bool local = Arg("localdb", null) != null;
        string server = local ? @"(localdb)\MSSQLLocalDB" : Arg("server", null);
        string user = local ? null : Arg("user", "sa");
        string pass = local ? null : Arg("pass", "<sa-password>");
        if (server == null) { Fail("no-server", "No server specified"); return 2; }
        if (local && !LocalDbInstalled()) { Fail("localdb-missing", "SQL Server LocalDB is not installed"); return 3; }

        // The new database name is the same prefix that Drop insists on, plus the local time to
        // the second, so Drop can remove it later.
        string tmp = TempDb();
        string fromPath = bak;
        // copyOnTarget becomes non-null only once the backup has been copied. The finally block
        // then deletes the copy whether the restore succeeded or failed.
        string copyOnTarget = null;
        try
        {
            using (var c = Open(server, "master", user, pass))
            {
                Progress("restore", "connected", 0, 100);
                string ver = Convert.ToString(Scalar(c, "SELECT CONVERT(nvarchar(50), SERVERPROPERTY('ProductVersion'))"));

                // Output dir for MOVE: our own dir when local, otherwise server's data dir
                string destDir;
                if (local)
                {
                    destDir = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Path.GetTempPath(), @"SymeBex\migrate");
                    Directory.CreateDirectory(destDir);
                }
                else
                {
                    // For a server, restored data files go into the same folder as master's
                    // primary data file (database_id 1, file_id 1).
                    string def = Convert.ToString(Scalar(c,
                        "SELECT TOP 1 physical_name FROM master.sys.master_files WHERE database_id=1 AND file_id=1"));
                    destDir = Path.GetDirectoryName(def);
                    // RESTORE FROM DISK reads the SERVER's disk — copy the backup into its backup dir
                    string srvBackupDir = null;
                    try
                    {
                        // This reads the server's configured backup folder through
                        // xp_instance_regread. Any failure is swallowed and leaves srvBackupDir
                        // null, so restore reads the original path.
                        using (var cmd = new SqlCommand(
                            @"DECLARE @d nvarchar(4000); EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer', N'BackupDirectory', @d OUTPUT; SELECT @d", c))
                            srvBackupDir = Convert.ToString(cmd.ExecuteScalar());
                    }
                    catch { }
                    // The folder is checked from this machine, so the copy happens only when the
                    // server's backup path is reachable here.
                    if (!string.IsNullOrEmpty(srvBackupDir) && Directory.Exists(srvBackupDir))
                    {
                        copyOnTarget = Path.Combine(srvBackupDir, tmp + ".bak");   // same machine: we can clean up
                        Progress("restore", "copying backup", 5, 100);
                        File.Copy(bak, copyOnTarget, true);
                        fromPath = copyOnTarget;
                    }
                    // If no local access to the server's folder we try in place and let SQL report the error
                }

                // List logical files
                var files = new List<string[]>();
                // FILELISTONLY returns one row per file in the backup. Each row's logical name and
                // type are kept for the MOVE clauses.
                using (var cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK=" + Q(fromPath), c))
                {
                    cmd.CommandTimeout = 0;
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            files.Add(new[] { Convert.ToString(r["LogicalName"]), Convert.ToString(r["Type"]), Convert.ToString(r["PhysicalName"]) });
                }
                if (files.Count == 0) { Fail("empty-backup", "Backup contains no files"); return 2; }

                var move = new StringBuilder();
                int di = 0;
                foreach (var f in files)
                {
                    // A type "L" file gets .ldf. Otherwise di 0 gets .mdf and later indexes get
                    // .ndf. di counts every file, logs included, so data, log, data yields
                    // tmp_0.mdf, tmp_1.ldf and tmp_2.ndf.
                    string ext = f[1] == "L" ? ".ldf" : (di == 0 ? ".mdf" : ".ndf");
                    string target = Path.Combine(destDir, tmp + "_" + di + ext);
                    // Each clause starts with a comma so the whole list can be appended after
                    // STATS=5.
                    move.Append(", MOVE ").Append(Q(f[0])).Append(" TO ").Append(Q(target));
                    di++;
                }

                // Percent progress via SQL Server messages
                c.InfoMessage += delegate(object s, SqlInfoMessageEventArgs e)
                {
                    // STATS=5 makes the server send messages such as "10 percent processed.", and
                    // the number before that phrase is forwarded as progress. Other messages are
                    // ignored. The handler is attached before Exec so that messages arriving
                    // during the restore reach it.
                    foreach (SqlError er in e.Errors)
                    {
                        string m = er.Message;
                        int p = m.IndexOf(" percent processed");
                        int n;
                        if (p > 0 && int.TryParse(m.Substring(0, p).Trim(), out n))
                            Progress("restore", "restoring", n, 100);
                    }
                };

                // REPLACE lets the restore overwrite an existing database of the same name.
                Exec(c, "RESTORE DATABASE " + Br(tmp) + " FROM DISK=" + Q(fromPath) +
                        " WITH REPLACE, STATS=5" + move);

                // The result carries the new database name, which later tables, export and drop
                // calls pass as --db.
                Emit("{\"type\":\"result\",\"server\":" + Esc(server) + ",\"db\":" + Esc(tmp) +
                     ",\"serverVersion\":" + Esc(ver) + ",\"local\":" + (local ? "true" : "false") + "}");
            }
            return 0;
        }
        catch (SqlException e)
        {
            // The failure is classified by its message text. "more recent version" is tested last,
            // so it wins if both phrases appear. Non-SQL exceptions, such as a failed File.Copy,
            // reach Main's handler, and the finally block still runs.
            string code = "restore-failed";
            if (e.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) code = "backup-password";
            if (e.Message.IndexOf("more recent version", StringComparison.OrdinalIgnoreCase) >= 0) code = "backup-too-new";
            Fail(code, FirstLine(e.Message));
            return 1;
        }
        finally
        {
            // Errors while deleting the copied backup are ignored, so cleanup never replaces the
            // real outcome.
            if (copyOnTarget != null) { try { File.Delete(copyOnTarget); } catch { } }
        }
    }

    // ---------- tables ----------
    static int Tables()
    {
        // With no --user these connect through integrated security, and with no --server they use
        // the local DbName instance.
        string server = Arg("server", null), db = Arg("db", DbName), user = Arg("user", null), pass = Arg("pass", null);
        using (var c = Open(server, db, user, pass))
        {
            var b = new StringBuilder("{\"type\":\"result\",\"tables\":{");
            using (var cmd = new SqlCommand(
                "SELECT t.name, SUM(p.rows) FROM sys.tables t JOIN sys.partitions p ON p.object_id=t.object_id AND p.index_id IN (0,1) GROUP BY t.name", c))
            using (var r = cmd.ExecuteReader())
            {
                bool first = true;
                // Row counts are summed from the heap (index 0) or clustered index (index 1)
                // partitions, so the tables are never scanned. Tables with the same name in
                // different schemas are merged into one sum by GROUP BY.
                while (r.Read())
                {
                    if (!first) b.Append(',');
                    first = false;
                    b.Append(Esc(r.GetString(0))).Append(':').Append(Convert.ToInt64(r.GetValue(1)));
                }
            }
            b.Append("},\"customerTypes\":{");
            try
            {
                // The customerTypes breakdown is optional. If this query throws, the exception is
                // swallowed and the JSON object is still closed below.
                using (var cmd = new SqlCommand("SELECT F_Type, COUNT(*) FROM T_Customers GROUP BY F_Type", c))
                using (var r = cmd.ExecuteReader())
                {
                    bool first = true;
                    while (r.Read())
                    {
                        if (!first) b.Append(',');
                        first = false;
                        b.Append(Esc(Convert.ToString(r.GetValue(0)))).Append(':').Append(Convert.ToInt64(r.GetValue(1)));
                    }
                }
            }
            catch { }
            b.Append("}}");
            Emit(b.ToString());
        }
        return 0;
    }

    // ---------- export ----------
    static void WriteValue(StringBuilder b, object v, string table, string col, long rowNo, string outDir)
    {
        // Order matters here: specific types are tested before the IFormattable fallback.
        // DateTime, Guid and similar types are formattable and would otherwise be written
        // unquoted.
        if (v == null || v is DBNull) { b.Append("null"); return; }
        if (v is string) { b.Append(Esc((string)v)); return; }
        if (v is bool) { b.Append((bool)v ? "true" : "false"); return; }
        if (v is byte[])
        {
            byte[] data = (byte[])v;
            if (data.Length == 0) { b.Append("null"); return; }   // empty blob = no value
            // rel always uses forward slashes for the JSON reference, while dir uses the platform
            // separator. For example, row 42 column Photo of table T becomes blobs/T/42_Photo.bin,
            // and the file is overwritten on re-export.
            string rel = "blobs/" + table, dir = Path.Combine(outDir, Path.Combine("blobs", table));
            Directory.CreateDirectory(dir);
            string fname = rowNo + "_" + col + ".bin";
            File.WriteAllBytes(Path.Combine(dir, fname), data);
            b.Append("{\"$file\":").Append(Esc(rel + "/" + fname)).Append('}');
            return;
        }
        // DateTime is written to the second without a time zone, so fractional seconds are
        // dropped.
        if (v is DateTime) { b.Append(Esc(((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture))); return; }
        if (v is decimal) { b.Append(((decimal)v).ToString(CultureInfo.InvariantCulture)); return; }
        // JSON has no NaN or Infinity, so these become null. Other values use the round-trip "R"
        // format.
        if (v is double) { double d = (double)v; b.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture)); return; }
        if (v is float) { float f = (float)v; b.Append(float.IsNaN(f) || float.IsInfinity(f) ? "null" : f.ToString("R", CultureInfo.InvariantCulture)); return; }
        // Guids, times and offset dates are formattable but are not numbers, so they are quoted.
        if (v is Guid || v is TimeSpan || v is DateTimeOffset) { b.Append(Esc(Convert.ToString(v, CultureInfo.InvariantCulture))); return; }
        // Remaining formattable values, such as integer types, are written bare as numbers in
        // invariant culture.
        if (v is IFormattable) { b.Append(((IFormattable)v).ToString(null, CultureInfo.InvariantCulture)); return; }
        b.Append(Esc(Convert.ToString(v)));
    }

    static int Export()
    {
        string server = Arg("server", null), db = Arg("db", DbName), user = Arg("user", null), pass = Arg("pass", null);
        string outDir = Arg("out", null); if (outDir == null) { Fail("no-out", "--out is required"); return 2; }
        Directory.CreateDirectory(outDir);
        // The list is split on commas with empty entries dropped, so "a,,b" gives a and b.
        var want = (Arg("tables", "") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        // UTF-8 is written without a byte-order mark, so each file starts directly with JSON.
        var enc = new UTF8Encoding(false);
        using (var c = Open(server, db, user, pass))
        {
            // Without --tables every table of the database is exported.
            if (want.Length == 0)
                using (var cmd = new SqlCommand("SELECT name FROM sys.tables", c))
                using (var r = cmd.ExecuteReader())
                { var all = new List<string>(); while (r.Read()) all.Add(r.GetString(0)); want = all.ToArray(); }
            // ti counts every entry, skipped ones included, so "index" in the done event is the
            // position in want.
            int ti = 0;
            foreach (var table in want)
            {
                ti++;
                // Names containing any of these characters are skipped with no event at all.
                if (table.IndexOfAny(new[] { ']', '[', ';', '\'', ' ', '-' }) >= 0) continue;   // skip odd names defensively
                long total = 0;
                // COUNT_BIG supplies the progress total. If it raises SqlException, a "missing"
                // event is sent and the table is skipped before any file is created.
                try { total = Convert.ToInt64(Scalar(c, "SELECT COUNT_BIG(*) FROM " + Br(table))); }
                catch (SqlException) { Emit("{\"type\":\"progress\",\"stage\":\"export\",\"table\":" + Esc(table) + ",\"message\":\"missing\",\"done\":0,\"total\":0}"); continue; }
                long rows = 0;
                using (var w = new StreamWriter(Path.Combine(outDir, table + ".ndjson"), false, enc))
                using (var cmd = new SqlCommand("SELECT * FROM " + Br(table), c))
                {
                    cmd.CommandTimeout = 0;
                    // SequentialAccess requires each column to be read in ascending order. The
                    // loop keeps that order, checking IsDBNull before reading the same column.
                    using (var r = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                    {
                        var cols = new string[r.FieldCount];
                        for (int i = 0; i < cols.Length; i++) cols[i] = r.GetName(i);
                        while (r.Read())
                        {
                            rows++;
                            var line = new StringBuilder("{");
                            for (int i = 0; i < cols.Length; i++)
                            {
                                if (i > 0) line.Append(',');
                                line.Append(Esc(cols[i])).Append(':');
                                object v;
                                if (r.IsDBNull(i)) v = null;
                                else if (r.GetFieldType(i) == typeof(byte[]))
                                {
                                    // read the whole blob in chunks via GetBytes
                                    long len = r.GetBytes(i, 0, null, 0, 0);
                                    // The earlier GetBytes call with a null buffer returned the
                                    // total length, which sizes this array.
                                    byte[] data = new byte[len];
                                    long off = 0;
                                    while (off < len)
                                    {
                                        // Each read takes at most 1048576 bytes, so a 2.5 MiB
                                        // value takes three calls.
                                        int got = (int)r.GetBytes(i, off, data, (int)off, (int)Math.Min(1048576, len - off));
                                        // If a read returns nothing, the loop stops and the rest
                                        // of data stays zero.
                                        if (got <= 0) break;
                                        off += got;
                                    }
                                    v = data;
                                }
                                else v = r.GetValue(i);
                                WriteValue(line, v, table, cols[i], rows, outDir);
                            }
                            line.Append('}');
                            w.WriteLine(line.ToString());
                            // A progress event is sent every 500 rows. total comes from the
                            // earlier count and can differ from rows if the table changes.
                            if (rows % 500 == 0)
                                Emit("{\"type\":\"progress\",\"stage\":\"export\",\"table\":" + Esc(table) +
                                     ",\"message\":\"rows\",\"done\":" + rows + ",\"total\":" + total + "}");
                        }
                    }
                }
                Emit("{\"type\":\"progress\",\"stage\":\"export\",\"table\":" + Esc(table) + ",\"message\":\"done\"" +
                     ",\"done\":" + rows + ",\"total\":" + total + ",\"index\":" + ti + ",\"count\":" + want.Length + "}");
            }
        }
        Emit("{\"type\":\"result\",\"out\":" + Esc(outDir) + "}");
        return 0;
    }

    static int Drop()
    {
        string server = Arg("server", null), db = Arg("db", null), user = Arg("user", null), pass = Arg("pass", null);
        // The prefix test is case-sensitive, and any other name is refused with exit 2.
        if (db == null || !db.StartsWith("TELDAZA_MIG_")) { Fail("refuse", "Only TELDAZA_MIG_* databases can be dropped"); return 2; }
        // The DB_ID guard lets a missing database pass silently, and it is still reported as
        // dropped. SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions so DROP is not
        // blocked.
        using (var c = Open(server, "master", user, pass))
            Exec(c, "IF DB_ID(" + Q(db) + ") IS NOT NULL BEGIN ALTER DATABASE " + Br(db) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE " + Br(db) + "; END");
        Emit("{\"type\":\"result\",\"dropped\":" + Esc(db) + "}");
        return 0;
    }

    // ---------- main ----------
    static int Main(string[] args)
    {
        // Out must exist before any Fail or Emit call, including the usage error just below.
        Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        if (args.Length == 0) { Fail("usage", "probe | localdb-status | restore | tables | export | drop"); return 2; }
        // Parsing starts at index 1 because args[0] is the subcommand. A value is taken only when
        // the next token lacks "--". Otherwise the key holds "1", so "--tables --out D" sets
        // tables to "1". Tokens that are neither keys nor values are ignored.
        for (int i = 1; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            string key = args[i].Substring(2);
            string val = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : "1";
            Options[key] = val;
        }
        // Any exception a subcommand does not handle becomes an "exception" event with its first
        // message line, and the exit code is 1.
        try
        {
            // Subcommand names are matched without regard to case.
            switch (args[0].ToLowerInvariant())
            {
                case "probe": return Probe();
                case "localdb-status": Emit("{\"type\":\"result\",\"installed\":" + (LocalDbInstalled() ? "true" : "false") + "}"); return 0;
                case "restore": return Restore();
                case "tables": return Tables();
                case "export": return Export();
                case "drop": return Drop();
                default: Fail("usage", "unknown command"); return 2;
            }
        }
        catch (Exception e) { Fail("exception", FirstLine(e.Message)); return 1; }
    }
}
