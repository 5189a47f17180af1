// Stand-in for SQL Server (the real server is not on these machines): a plain TDS 7.4 server on
// 127.0.0.1 without TLS, holding its databases in memory and answering only the statements that
// QualaRa sends. Databases come from its own plain-text backup files.
//
//   mono SqlServer.exe --port N --password P [--data DIR] [--backup-dir DIR] [--attach NAME=FILE]...
//
// --port 0 takes a free port; the port in use is printed as "listening on 127.0.0.1:PORT".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStub
{
    sealed class Column { public string Name, Type; public byte Scale; }

    sealed class Table
    {
        public string Name;
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    sealed class Database
    {
        public int Id;
        public string Name;
        /// <summary>Logical name, type (D or L) and physical name of each file.</summary>
        public List<string[]> Files = new List<string[]>();
        public List<Table> Tables = new List<Table>();

        public Table Find(string name) { return Tables.Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); }
    }

    /// <summary>
    /// The backup file format of the stand-in: a first line beginning with TAPE, then tab-separated
    /// lines "file NAME D|L PHYSICAL", "table NAME", "column NAME TYPE" and "row VALUE...", where
    /// \N is NULL, varbinary is hex, datetime is yyyy-MM-dd HH:mm:ss.fff and bit is 0 or 1.
    /// </summary>
    static class Backup
    {
        public static Database Read(string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || !lines[0].StartsWith("TAPE")) throw new InvalidDataException("not a backup");
            Database db = new Database();
            Table t = null;
            for (int n = 1; n < lines.Length; n++)
            {
                if (lines[n].Length == 0) continue;
                string[] f = lines[n].Split('\t');
                if (f[0] == "file") db.Files.Add(new[] { f[1], f[2], f[3] });
                else if (f[0] == "table") db.Tables.Add(t = new Table { Name = f[1] });
                else if (f[0] == "column") t.Columns.Add(NewColumn(f[1], f[2]));
                else if (f[0] == "row" && f.Length == t.Columns.Count + 1)
                {
                    object[] row = new object[t.Columns.Count];
                    for (int i = 0; i < row.Length; i++) row[i] = Parse(t.Columns[i].Type, f[i + 1]);
                    t.Rows.Add(row);
                }
                else throw new InvalidDataException("line " + (n + 1));
            }
            return db;
        }

        /// <summary>A column of nvarchar, int, bigint, bit, datetime, decimal(p,s), float, varbinary or uniqueidentifier.</summary>
        public static Column NewColumn(string name, string type)
        {
            Column c = new Column { Name = name, Type = type };
            if (type.StartsWith("decimal("))
            {
                c.Type = "decimal";
                c.Scale = byte.Parse(type.Substring(type.IndexOf(',') + 1).TrimEnd(')'), CultureInfo.InvariantCulture);
            }
            else if (Array.IndexOf(new[] { "nvarchar", "int", "bigint", "bit", "datetime", "float", "varbinary", "uniqueidentifier" }, type) < 0)
                throw new InvalidDataException("type " + type);
            return c;
        }

        static object Parse(string type, string v)
        {
            if (v == "\\N") return null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "int": return int.Parse(v, inv);
                case "bigint": return long.Parse(v, inv);
                case "bit": return v == "1";
                case "datetime": return DateTime.ParseExact(v, "yyyy-MM-dd HH:mm:ss.fff", inv);
                case "decimal": return decimal.Parse(v, inv);
                case "float": return double.Parse(v, inv);
                case "uniqueidentifier": return Guid.Parse(v);
                case "varbinary":
                    byte[] b = new byte[v.Length / 2];
                    for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(v.Substring(2 * i, 2), 16);
                    return b;
                default: return v;
            }
        }
    }

    static class Program
    {
        public const string Version = "11.0.7001.0";
        public static string Password, DataDir, BackupDir;
        /// <summary>All databases by name; every access holds a lock on this list.</summary>
        public static readonly List<Database> Databases = new List<Database>();
        static int nextId = 1;

        public static Database Db(string name)
        {
            return Databases.Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a database, or replaces the one of that name, keeping its id.</summary>
        public static void Put(Database db)
        {
            Database old = Db(db.Name);
            if (old != null) { db.Id = old.Id; Databases.Remove(old); }
            else db.Id = nextId++;
            Databases.Add(db);
        }

        static int Main(string[] args)
        {
            int port = -1;
            DataDir = Path.Combine(Path.GetTempPath(), "sqlserver-stub-data");
            List<string> attach = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--password") Password = args[i + 1];
                else if (args[i] == "--data") DataDir = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--backup-dir") BackupDir = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--attach") attach.Add(args[i + 1]);
            }
            if (port < 0 || Password == null)
            {
                Console.Error.WriteLine("usage: SqlServer.exe --port N --password P [--data DIR] [--backup-dir DIR] [--attach NAME=FILE]...");
                return 2;
            }
            Directory.CreateDirectory(DataDir);
            if (BackupDir != null) Directory.CreateDirectory(BackupDir);
            Database master = new Database { Name = "master" };
            master.Files.Add(new[] { "master", "D", Path.Combine(DataDir, "master.mdf") });
            master.Files.Add(new[] { "mastlog", "L", Path.Combine(DataDir, "mastlog.ldf") });
            Put(master);
            foreach (string a in attach)
            {
                int eq = a.IndexOf('=');
                Database db = Backup.Read(a.Substring(eq + 1));
                db.Name = a.Substring(0, eq);
                Put(db);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread t = new Thread(() => new Session(client).Run());
                t.IsBackground = true;
                t.Start();
            }
        }
    }
}
