/*
 * Runs QualaRa.exe under mono against a SQL server process on a loopback port. The tests check the
 * JSON lines it prints and its exit code: 0 on success, 1 when the operation fails, 2 for usage,
 * refusal or non-backup input, and 3 when localdb is missing. xunit creates one StandIn per test
 * class, shared by every test, so databases restored by one test remain on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Symebex.Tests
{
    /// <summary>Starts the SQL Server stand-in on a free loopback port, with the sample attached as SymeBex.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Handed to the server as --backup-dir; the restore test expects it to be empty once
        /// restore ends.
        /// </summary>
        public readonly string Server, BackupDir = Proc.TempDir();
        readonly Process process;

        public StandIn() : this(" --attach SymeBex=" + Path.Combine(Proc.Repo, "stubs/SqlServer/sample.bak")) { }

        internal StandIn(string attach)
        {
            // Port 0 lets the server choose the port. Its first output line must announce the
            // address, and Server takes the port after the last colon in "host,port" form. Passing
            // "" as attach starts a server with no SymeBex database.
            process = Proc.Start("mono", Path.Combine(Proc.Bin, "SqlServer.exe") + " --port 0 --password Secret#1 --data " +
                                         Proc.TempDir() + " --backup-dir " + BackupDir + attach);
            string line = process.StandardOutput.ReadLine();
            Assert.StartsWith("listening on 127.0.0.1:", line);
            Server = "127.0.0.1," + line.Substring(line.LastIndexOf(':') + 1);
        }

        public void Dispose() { process.Kill(); process.Dispose(); }
    }

    public class QualaRaTests : IClassFixture<StandIn>
    {
        readonly StandIn sql;
        public QualaRaTests(StandIn sql) { this.sql = sql; }

        /// <summary>
        /// Runs QualaRa.exe under mono with no extra environment variables.
        /// </summary>
        static int Tool(string args, out string[] lines)
        {
            return Proc.Run("mono", Path.Combine(Proc.Bin, "QualaRa.exe") + " " + args, out lines);
        }

        /// <summary>
        /// Starts with a space so it can be appended directly to a command string.
        /// </summary>
        string Login { get { return " --server " + sql.Server + " --user sa --pass Secret#1"; } }

        string Restore()
        {
            string[] lines;
            Assert.Equal(0, Tool("restore --bak " + Path.Combine(Proc.Repo, "stubs/SqlServer/sample.bak") + Login, out lines));
            // Piece 11 after splitting the final line on quotes is the new database name. This
            // depends on the field order of the result line.
            string db = lines.Last().Split('"')[11];
            Assert.StartsWith("TELDAZA_MIG_", db);
            return db;
        }

        [Fact]
        public void ProbeFindsTheDatabaseOrSaysWhy()
        {
            string[] lines;
            Assert.Equal(0, Tool("probe" + Login, out lines));
            Assert.Equal("{\"type\":\"result\",\"found\":true,\"server\":\"" + sql.Server + "\",\"db\":\"SymeBex\",\"version\":\"11.0.7001.0\"}", lines.Single());

            // The exit code is not checked here, only that the single line says found:false and
            // carries the server's login error text.
            Tool("probe --server " + sql.Server + " --user sa --pass wrong", out lines);
            Assert.Contains("\"found\":false", lines.Single());
            Assert.Contains("Login failed for user 'sa'.", lines.Single());

            using (StandIn empty = new StandIn(""))
            {
                Tool("probe --server " + empty.Server + " --user sa --pass Secret#1", out lines);
                Assert.Contains("\"found\":false,\"tried\":[\"" + empty.Server + ": no SymeBex database\"]", lines.Single());
            }

            // With no server or login, probe still prints one found:false line, and localdb-status
            // reports it as not installed.
            Tool("probe", out lines);
            Assert.Contains("\"found\":false", lines.Single());
            Tool("localdb-status", out lines);
            Assert.Equal("{\"type\":\"result\",\"installed\":false}", lines.Single());
        }

        [Fact]
        public void RestoreReportsProgressAndTheNewDatabase()
        {
            string[] lines;
            Assert.Equal(0, Tool("restore --bak " + Path.Combine(Proc.Repo, "stubs/SqlServer/sample.bak") + Login, out lines));
            Assert.Contains("\"message\":\"copying backup\"", lines[1]);
            Assert.Contains("\"message\":\"restoring\",\"done\":100,", lines[lines.Length - 2]);
            Assert.Contains("\"db\":\"TELDAZA_MIG_", lines.Last());
            Assert.Empty(Directory.GetFiles(sql.BackupDir));

            string notBackup = Path.Combine(Proc.TempDir(), "notes.bak");
            File.WriteAllText(notBackup, "plain text");
            Assert.Equal(2, Tool("restore --bak " + notBackup + Login, out lines));
            Assert.Contains("\"code\":\"not-sql-backup\"", lines.Single());
            Assert.Equal(3, Tool("restore --localdb --bak " + Path.Combine(Proc.Repo, "stubs/SqlServer/sample.bak"), out lines));
            Assert.Contains("\"code\":\"localdb-missing\"", lines.Single());

            string damaged = notBackup;
            // A file starting with "TAPE" gets past the backup check and fails during the restore,
            // giving exit 1 and restore-failed rather than 2.
            File.WriteAllText(damaged, "TAPE\nrow\tbroken\n");
            Assert.Equal(1, Tool("restore --bak " + damaged + Login, out lines));
            Assert.Contains("\"code\":\"restore-failed\"", lines.Last());
        }

        [Fact]
        public void TablesCountsRowsAndCustomerTypes()
        {
            string[] lines;
            Assert.Equal(0, Tool("tables --db SymeBex" + Login, out lines));
            // customerTypes counts rows by F_Type value; the customer row with a null F_Type is
            // counted under the "" key.
            Assert.Equal("{\"type\":\"result\",\"tables\":{\"T_Customers\":4,\"T_Paziresh\":3,\"T_Services\":3}," +
                         "\"customerTypes\":{\"1\":2,\"2\":1,\"\":1}}", lines.Single());
        }

        [Fact]
        public void ExportWritesEveryTableAndMarksMissingOnes()
        {
            string[] lines;
            string outDir = Proc.TempDir();
            // NoSuchTable doesn't stop the export: it still exits 0, reports that table as missing
            // and writes no file for it.
            Assert.Equal(0, Tool("export --db SymeBex --out " + outDir + " --tables T_Customers,T_Services,NoSuchTable" + Login, out lines));
            Assert.Contains(lines, l => l.Contains("\"table\":\"NoSuchTable\",\"message\":\"missing\""));
            Assert.Contains(lines, l => l.Contains("\"table\":\"T_Services\",\"message\":\"done\",\"done\":3,\"total\":3,\"index\":2,\"count\":3"));
            string[] customers = File.ReadAllLines(Path.Combine(outDir, "T_Customers.ndjson"));
            // Rows are written as one JSON object per line. Dates have no zone, decimals keep
            // their scale, and quotes in strings are escaped. Binary columns go to
            // blobs/<table>/<id>_<column>.bin, referenced through $file.
            Assert.Equal("{\"F_ID\":1,\"F_Name\":\"علی رضایی\",\"F_Type\":1,\"F_BirthDate\":\"1985-03-21T08:30:00\",\"F_Balance\":1250000.50," +
                         "\"F_Photo\":{\"$file\":\"blobs/T_Customers/1_F_Photo.bin\"},\"F_Active\":true}", customers[0]);
            Assert.Contains("\"F_Name\":\"کلینیک \\\"نور\\\"\",\"F_Type\":2,\"F_BirthDate\":null,\"F_Balance\":-320.75", customers[2]);
            Assert.Contains("\"F_BirthDate\":\"2001-07-15T17:45:10\"", customers[3]);
            Assert.Equal(16, File.ReadAllBytes(Path.Combine(outDir, "blobs/T_Customers/1_F_Photo.bin")).Length);
            Assert.Contains("\"F_Discount\":0.1,\"F_RowGuid\":\"0b1e2c3d-4a5b-4c6d-8e7f-90a1b2c3d4e5\"}", File.ReadAllLines(Path.Combine(outDir, "T_Services.ndjson"))[1]);
            Assert.False(File.Exists(Path.Combine(outDir, "NoSuchTable.ndjson")));
        }

        [Fact]
        public void DropRemovesOnlyRestoredDatabases()
        {
            // A freshly restored TELDAZA_MIG_ database is dropped and can no longer be opened,
            // while dropping SymeBex is refused with exit 2.
            string db = Restore();
            string[] lines;
            Assert.Equal(0, Tool("drop --db " + db + Login, out lines));
            Assert.Equal("{\"type\":\"result\",\"dropped\":\"" + db + "\"}", lines.Single());
            Assert.Equal(1, Tool("tables --db " + db + Login, out lines));
            Assert.Contains("Cannot open database", lines.Single());

            Assert.Equal(2, Tool("drop --db SymeBex" + Login, out lines));
            Assert.Contains("\"code\":\"refuse\"", lines.Single());
        }

        [Fact]
        public void NoOrUnknownCommandGivesUsage()
        {
            string[] lines;
            // An empty command and an unknown command both exit 2 with a single usage line.
            Assert.Equal(2, Tool("", out lines));
            Assert.Contains("\"code\":\"usage\"", lines.Single());
            Assert.Equal(2, Tool("bogus", out lines));
            Assert.Contains("\"code\":\"usage\"", lines.Single());
        }
    }
}
