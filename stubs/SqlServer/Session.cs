// Stand-in for SQL Server (see Program.cs): one client connection. It speaks TDS 7.4 in clear
// (PRELOGIN says encryption is not supported), checks LOGIN7 and runs SQL batches, each one of
// the statements that QualaRa sends; anything else is a syntax error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    sealed class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;
        public SqlError(int number, byte cls, string message) : base(message) { Number = number; Class = cls; }
    }

    sealed class Session
    {
        const string Lit = @"N'((?:[^']|'')*)'", Name = @"\[((?:[^\]]|\]\])*)\]";
        static readonly Encoding Utf16 = Encoding.Unicode;
        readonly TcpClient client;
        readonly Stream net;
        int packetSize = 4096;
        byte packetId;
        string db = "master";
        MemoryStream outBuf = new MemoryStream();

        public Session(TcpClient client) { this.client = client; net = client.GetStream(); }

        public void Run()
        {
            try
            {
                byte type;
                byte[] msg;
                while ((msg = Receive(out type)) != null)
                {
                    if (type == 0x12) PreLogin();
                    else if (type == 0x10) { if (!Login(msg)) break; }
                    else if (type == 0x01) Batch(Utf16.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)));
                    else { Error(new SqlError(40000, 16, "Only SQL batches are served here.")); Done(0x02, 0, 0); }
                    Flush();
                }
            }
            catch (IOException) { }
            finally { client.Close(); }
        }

        // ---------- packets ----------
        /// <summary>Reads one message (packets up to the one marked end of message); null at end of stream.</summary>
        byte[] Receive(out byte type)
        {
            MemoryStream m = new MemoryStream();
            byte[] h = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(h, 8)) return null;
                type = h[0];
                byte[] body = new byte[((h[2] << 8) | h[3]) - 8];
                if (!ReadFully(body, body.Length)) return null;
                m.Write(body, 0, body.Length);
                if ((h[1] & 0x01) != 0) return m.ToArray();
            }
        }

        bool ReadFully(byte[] b, int n)
        {
            for (int got = 0, r; got < n; got += r)
                if ((r = net.Read(b, got, n - got)) <= 0) return false;
            return true;
        }

        /// <summary>Sends what was written as a tabular result, split into packets of the agreed size.</summary>
        void Flush()
        {
            byte[] data = outBuf.ToArray();
            outBuf = new MemoryStream();
            int off = 0;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - off);
                bool last = off + n == data.Length;
                byte[] p = new byte[n + 8];
                p[0] = 0x04; p[1] = (byte)(last ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
                // Every session puts the same SPID in its packet headers; SQL Server gives each
                // connection its own.
                p[5] = 0x33; p[6] = ++packetId;
                Buffer.BlockCopy(data, off, p, 8, n);
                net.Write(p, 0, p.Length);
                off += n;
            } while (off < data.Length);
        }

        // ---------- writing ----------
        void B(int v) { outBuf.WriteByte((byte)v); }
        void Bytes(byte[] b) { outBuf.Write(b, 0, b.Length); }
        void U16(int v) { B(v); B(v >> 8); }
        void I32(int v) { Bytes(BitConverter.GetBytes(v)); }
        void I64(long v) { Bytes(BitConverter.GetBytes(v)); }
        void BVarchar(string s) { B(s.Length); Bytes(Utf16.GetBytes(s)); }
        void UsVarchar(string s) { U16(s.Length); Bytes(Utf16.GetBytes(s)); }

        /// <summary>Writes a token whose body starts with a 2-byte length.</summary>
        void Token(int token, Action body)
        {
            MemoryStream keep = outBuf;
            outBuf = new MemoryStream();
            body();
            byte[] b = outBuf.ToArray();
            outBuf = keep;
            B(token); U16(b.Length); Bytes(b);
        }

        void Done(int status, int cmd, long rows) { B(0xFD); U16(status); U16(cmd); I64(rows); }

        void EnvChange(int type, string now, string before) { Token(0xE3, delegate { B(type); BVarchar(now); BVarchar(before); }); }

        void Message(int token, int number, byte cls, string text)
        {
            Token(token, delegate { I32(number); B(1); B(cls); UsVarchar(text); BVarchar("SQLSTUB"); BVarchar(""); I32(1); });
        }

        void Error(SqlError e) { Message(0xAA, e.Number, e.Class, e.Message); }

        // ---------- login ----------
        void PreLogin()
        {
            // VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS; five bytes an option, then 0xFF.
            byte[] data = { 11, 0, 0x1B, 0x59, 0, 0, 2, 0, 0 };
            int[] lens = { 6, 1, 1, 1 };
            int off = 4 * 5 + 1;
            for (int i = 0; i < 4; i++) { B(i == 3 ? 4 : i); B(off >> 8); B(off); B(0); B(lens[i]); off += lens[i]; }
            B(0xFF);
            Bytes(data);
        }

        static string Field(byte[] m, int at)
        {
            return Utf16.GetString(m, BitConverter.ToUInt16(m, at), 2 * BitConverter.ToUInt16(m, at + 2));
        }

        bool Login(byte[] m)
        {
            packetSize = BitConverter.ToInt32(m, 8);
            string user = Field(m, 40), database = Field(m, 68);
            // LOGIN7 carries each password byte with its nibbles swapped and XORed with 0xA5.
            byte[] pw = new byte[2 * BitConverter.ToUInt16(m, 46)];
            Buffer.BlockCopy(m, BitConverter.ToUInt16(m, 44), pw, 0, pw.Length);
            for (int i = 0; i < pw.Length; i++) { int x = pw[i] ^ 0xA5; pw[i] = (byte)((x << 4) | (x >> 4)); }
            SqlError fail = null;
            lock (Program.Databases)
            {
                if (database.Length == 0) database = "master";
                // Only the password is checked; any user name is accepted, whereas SQL Server also
                // checks that the login exists.
                if (Utf16.GetString(pw) != Program.Password)
                    fail = new SqlError(18456, 14, "Login failed for user '" + user + "'.");
                else if (Program.Db(database) == null)
                    fail = new SqlError(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                else db = Program.Db(database).Name;
            }
            if (fail != null) { Error(fail); Done(0x02, 0, 0); Flush(); return false; }
            EnvChange(1, db, "master");
            Token(0xAD, delegate { B(1); Bytes(new byte[] { 0x74, 0, 0, 4 }); BVarchar("SQL Server stand-in"); Bytes(new byte[] { 11, 0, 0x1B, 0x59 }); });
            EnvChange(4, packetSize.ToString(), "4096");
            Done(0, 0, 0);
            return true;
        }

        // ---------- batches ----------
        void Batch(string sql)
        {
            try
            {
                lock (Program.Databases) Run(sql.Trim());
            }
            catch (SqlError e) { Error(e); Done(0x02, 0, 0); }
        }

        static Match M(string sql, string pattern) { return Regex.Match(sql, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline); }
        static string Unquote(string s) { return s.Replace("''", "'"); }
        static string Unbracket(string s) { return s.Replace("]]", "]"); }
        static Column Col(string name, string type) { return new Column { Name = name, Type = type }; }

        Database Current { get { return Program.Db(db); } }

        Table TableOf(string name)
        {
            Table t = Current.Find(name);
            if (t == null) throw new SqlError(208, 16, "Invalid object name '" + name + "'.");
            return t;
        }

        void Run(string sql)
        {
            Match m;
            if ((m = M(sql, @"SELECT TOP 1 name FROM sys\.databases WHERE LOWER\(name\)=" + Lit)).Success)
                Select(new[] { Col("name", "nvarchar") }, Program.Databases.OrderBy(d => d.Id)
                    .Where(d => d.Name.ToLowerInvariant() == Unquote(m.Groups[1].Value)).Take(1).Select(d => new object[] { d.Name }));
            else if (M(sql, @"SELECT CONVERT\(nvarchar\(50\), SERVERPROPERTY\('ProductVersion'\)\)").Success)
                Select(new[] { Col("", "nvarchar") }, new[] { new object[] { Program.Version } });
            else if ((m = M(sql, @"SELECT COUNT\(\*\) FROM sys\.tables WHERE name IN \((.*)\)")).Success)
            {
                var names = Regex.Matches(m.Groups[1].Value, Lit).Cast<Match>().Select(x => Unquote(x.Groups[1].Value)).ToList();
                int n = Current.Tables.Count(t => names.Any(x => string.Equals(x, t.Name, StringComparison.OrdinalIgnoreCase)));
                Select(new[] { Col("", "int") }, new[] { new object[] { n } });
            }
            else if ((m = M(sql, @"SELECT TOP 1 physical_name FROM master\.sys\.master_files WHERE database_id=(\d+) AND file_id=(\d+)")).Success)
            {
                Database d = Program.Databases.Find(x => x.Id.ToString() == m.Groups[1].Value);
                int f = int.Parse(m.Groups[2].Value) - 1;
                Select(new[] { Col("physical_name", "nvarchar") }, d == null || f >= d.Files.Count
                    ? new object[0][] : new[] { new object[] { d.Files[f][2] } });
            }
            else if (M(sql, @"DECLARE @d nvarchar\(4000\); EXEC master\.dbo\.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'[^']*', N'BackupDirectory', @d OUTPUT; SELECT @d").Success)
                Select(new[] { Col("", "nvarchar") }, new[] { new object[] { Program.BackupDir } });
            else if ((m = M(sql, @"RESTORE FILELISTONLY FROM DISK=" + Lit)).Success)
                Select(new[] { Col("LogicalName", "nvarchar"), Col("PhysicalName", "nvarchar"), Col("Type", "nvarchar") },
                    ReadBackup(Unquote(m.Groups[1].Value), "FILELIST").Files.Select(f => new object[] { f[0], f[2], f[1] }));
            else if ((m = M(sql, @"RESTORE DATABASE " + Name + " FROM DISK=" + Lit + " WITH (.*)")).Success)
                Restore(Unbracket(m.Groups[1].Value), Unquote(m.Groups[2].Value), m.Groups[3].Value);
            else if (M(sql, @"SELECT t\.name, SUM\(p\.rows\) FROM sys\.tables t JOIN sys\.partitions p ON p\.object_id=t\.object_id AND p\.index_id IN \(0,1\) GROUP BY t\.name").Success)
                Select(new[] { Col("name", "nvarchar"), Col("", "bigint") }, Current.Tables.Select(t => new object[] { t.Name, (long)t.Rows.Count }));
            else if (M(sql, @"SELECT name FROM sys\.tables").Success)
                Select(new[] { Col("name", "nvarchar") }, Current.Tables.Select(t => new object[] { t.Name }));
            else if ((m = M(sql, @"SELECT (\w+), COUNT\(\*\) FROM (\w+) GROUP BY \1")).Success)
            {
                Table t = TableOf(m.Groups[2].Value);
                int i = t.Columns.FindIndex(c => string.Equals(c.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                if (i < 0) throw new SqlError(207, 16, "Invalid column name '" + m.Groups[1].Value + "'.");
                Select(new[] { t.Columns[i], Col("", "int") }, t.Rows.GroupBy(r => r[i]).Select(g => new object[] { g.Key, g.Count() }));
            }
            else if ((m = M(sql, @"SELECT COUNT_BIG\(\*\) FROM " + Name)).Success)
                Select(new[] { Col("", "bigint") }, new[] { new object[] { (long)TableOf(Unbracket(m.Groups[1].Value)).Rows.Count } });
            else if ((m = M(sql, @"SELECT \* FROM " + Name)).Success)
            {
                Table t = TableOf(Unbracket(m.Groups[1].Value));
                Select(t.Columns.ToArray(), t.Rows);
            }
            else if ((m = M(sql, @"IF DB_ID\(" + Lit + @"\) IS NOT NULL BEGIN ALTER DATABASE " + Name +
                              @" SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE " + Name + "; END")).Success)
            {
                Database d = Program.Db(Unquote(m.Groups[1].Value));
                if (d != null && d.Name != "master") Program.Databases.Remove(d);
                Done(0, 0, 0);
            }
            else if ((m = M(sql, "use " + Name)).Success)
            {
                Database d = Program.Db(Unbracket(m.Groups[1].Value));
                if (d == null) throw new SqlError(911, 16, "Database '" + Unbracket(m.Groups[1].Value) + "' does not exist. Make sure that the name is entered correctly.");
                EnvChange(1, d.Name, db);
                db = d.Name;
                Done(0, 0, 0);
            }
            else throw new SqlError(102, 15, "Incorrect syntax near '" + sql.Split(' ')[0] + "'.");
        }

        Database ReadBackup(string path, string what)
        {
            try { return Backup.Read(path); }
            catch (Exception)
            {
                throw new SqlError(3013, 16, "RESTORE " + what + " is terminating abnormally.");
            }
        }

        /// <summary>Loads a backup as a database with the MOVE targets as its files, reporting every STATS percent of the rows.</summary>
        void Restore(string name, string path, string with)
        {
            Database d = ReadBackup(path, "DATABASE");
            d.Name = name;
            foreach (Match mv in Regex.Matches(with, "MOVE " + Lit + " TO " + Lit, RegexOptions.IgnoreCase))
                foreach (string[] f in d.Files)
                    if (string.Equals(f[0], Unquote(mv.Groups[1].Value), StringComparison.OrdinalIgnoreCase)) f[2] = Unquote(mv.Groups[2].Value);
            Match st = Regex.Match(with, @"STATS\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            int step = st.Success ? Math.Max(1, int.Parse(st.Groups[1].Value)) : 10;
            long total = d.Tables.Sum(t => (long)t.Rows.Count), done = 0;
            int shown = 0;
            Action<int> report = p =>
            {
                p = p / step * step;
                if (p > shown) { Message(0xAB, 3211, 0, p + " percent processed."); shown = p; }
            };
            foreach (Table t in d.Tables)
                foreach (object[] r in t.Rows) report((int)(++done * 100 / total));
            if (total == 0) report(100);
            Program.Put(d);
            Done(0, 0, 0);
        }

        // ---------- results ----------
        void Select(Column[] cols, IEnumerable<object[]> rows)
        {
            B(0x81); U16(cols.Length);
            foreach (Column c in cols)
            {
                I32(0); U16(0x0001);
                switch (c.Type)
                {
                    case "nvarchar": B(0xE7); U16(8000); Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                    case "varbinary": B(0xA5); U16(8000); break;
                    case "int": B(0x26); B(4); break;
                    case "bigint": B(0x26); B(8); break;
                    case "bit": B(0x68); B(1); break;
                    case "datetime": B(0x6F); B(8); break;
                    case "float": B(0x6D); B(8); break;
                    case "uniqueidentifier": B(0x24); B(16); break;
                    case "decimal": B(0x6A); B(17); B(38); B(c.Scale); break;
                }
                BVarchar(c.Name);
            }
            long n = 0;
            foreach (object[] r in rows)
            {
                n++;
                B(0xD1);
                for (int i = 0; i < cols.Length; i++) Value(cols[i], r[i]);
            }
            Done(0x10, 0xC1, n);
        }

        void Value(Column c, object v)
        {
            if (c.Type == "nvarchar" || c.Type == "varbinary")
            {
                if (v == null) { U16(0xFFFF); return; }
                byte[] b = v as byte[] ?? Utf16.GetBytes((string)v);
                U16(b.Length); Bytes(b);
                return;
            }
            if (v == null) { B(0); return; }
            switch (c.Type)
            {
                case "int": B(4); I32((int)v); break;
                case "bigint": B(8); I64((long)v); break;
                case "bit": B(1); B((bool)v ? 1 : 0); break;
                case "float": B(8); Bytes(BitConverter.GetBytes((double)v)); break;
                case "uniqueidentifier": B(16); Bytes(((Guid)v).ToByteArray()); break;
                case "datetime":
                    // Days since 1900-01-01, then the time of day in 1/300 seconds.
                    DateTime t = (DateTime)v;
                    B(8); I32((t.Date - new DateTime(1900, 1, 1)).Days);
                    I32((int)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case "decimal":
                    // Sign (1 positive), then the value times 10^scale as a 128-bit little-endian integer.
                    decimal d = (decimal)v;
                    for (int i = 0; i < c.Scale; i++) d *= 10;
                    int[] bits = decimal.GetBits(decimal.Truncate(d));
                    B(17); B(d < 0 ? 0 : 1); I32(bits[0]); I32(bits[1]); I32(bits[2]); I32(0);
                    break;
            }
        }
    }
}
