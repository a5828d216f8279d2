/*
 * Drives the built command-line importer end to end and checks the geoipv4 table it writes. Run
 * starts the program with the given arguments and captures its output and exit code. CsvFile
 * supplies input files, and Rows reads the table back as sorted "from-to=result" strings. The
 * constructor empties the table, so each test starts from nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Npgsql;
using Xunit;

namespace VPOP3ImportGeoIP.Tests
{
    /// <summary>
    /// Runs the built program as a user does, against the database that startdb.sh sets up, and
    /// reads geoipv4 afterwards. All tests share the table, so they stay in this one class and
    /// run one after another.
    /// </summary>
    public class ProgramTests
    {
        const string ConnString = "Server=127.0.0.1;Port=5433;User Id=vpop3;Password=vpop3pass;Database=vpop3;";

        /// <summary>
        /// xUnit builds a new instance for each test, so this delete runs before every test and
        /// earlier rows never leak into later assertions.
        /// </summary>
        public ProgramTests()
        {
            using var conn = new NpgsqlConnection(ConnString);
            conn.Open();
            new NpgsqlCommand("DELETE FROM geoipv4", conn).ExecuteNonQuery();
        }

        /// <summary>
        /// Only standard output is captured, so every message a test checks for, error messages
        /// included, must be written there.
        /// </summary>
        static (int Code, string Output) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // The program's dll is expected next to the test assembly in the test output
            // directory.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VPOP3ImportGeoIP.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            // Reading to the end before waiting keeps the child from blocking on a full output
            // pipe while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        static List<string> Rows()
        {
            using var conn = new NpgsqlConnection(ConnString);
            conn.Open();
            using var reader = new NpgsqlCommand("SELECT host(addrfrom), host(addrto), result FROM geoipv4 ORDER BY addrfrom, result", conn).ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
            {
                rows.Add(string.Format("{0}-{1}={2}", reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            }
            return rows;
        }

        static string CsvFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void HelpPrintsUsageAndCommands()
        {
            // The help text must list every command and name 5433 as the default port.
            var (code, output) = Run("-?");
            Assert.Equal(0, code);
            Assert.Contains("USE:VPOP3ImportGeoIP [options] <COMMAND> <PARAMETERS>", output);
            Assert.Contains("(default 5433)", output);
            foreach (string command in new[] { "IMPORTCSV", "ADDENTRY", "REMOVEENTRY", "CLEARDATA" })
            {
                Assert.Contains("   " + command, output);
            }
        }

        /// <summary>
        /// Extra inline values fill the params array: a lone -v has no command, "ab" is refused as
        /// a separator while "tab" is accepted elsewhere, and ADDENTRY needs a third value.
        /// </summary>
        [Theory]
        [InlineData("Command not specified", "-v")]
        [InlineData("Invalid parameter: stray", "stray", "CLEARDATA")]
        [InlineData("Invalid separator", "-separator", "ab", "CLEARDATA")]
        [InlineData("Incorrect number of parameters specified for ADDENTRY", "ADDENTRY", "1.2.3.0", "1.2.3.255")]
        public void ArgumentErrorsAreReported(string message, params string[] args)
        {
            var (code, output) = Run(args);
            Assert.NotEqual(0, code);
            Assert.Contains(message, output);
        }

        [Fact]
        public void UnreachableServerShowsConnectionStringWithoutPassword()
        {
            // The test expects no server on port 1. The printed connection string must mask the
            // password given with -w.
            var (code, output) = Run("-p", "1", "-w", "s3cretpw", "CLEARDATA");
            Assert.NotEqual(0, code);
            Assert.Contains("Unable to connect", output);
            Assert.Contains("Server=127.0.0.1;Port=1;User Id=vpop3;Password=****;Database=vpop3;", output);
            Assert.DoesNotContain("s3cretpw", output);
        }

        [Fact]
        public void AddEntryInsertsRangesAndRejectsMalformedAddress()
        {
            Assert.Contains("1 entry inserted", Run("ADDENTRY", "1.2.3.0", "1.2.3.255", "GB").Output);
            Assert.Contains("1 entry inserted", Run("ADDENTRY", "5.6.0.0", "5.6.255.255", "FR").Output);
            // A bad address fails in the database, and the table keeps only the two good rows.
            Assert.Contains("invalid input syntax for type inet", Run("ADDENTRY", "1.2.3.x", "1.2.3.255", "US").Output);
            Assert.Equal(new[] { "1.2.3.0-1.2.3.255=GB", "5.6.0.0-5.6.255.255=FR" }, Rows());
        }

        [Fact]
        public void RemoveEntryDeletesOnlyTheRowsItNames()
        {
            Run("ADDENTRY", "1.2.3.0", "1.2.3.255", "GB");
            Run("ADDENTRY", "1.2.3.0", "1.2.3.255", "US");
            Run("ADDENTRY", "5.6.0.0", "5.6.255.255", "FR");

            Assert.Contains("1 entries deleted", Run("REMOVEENTRY", "1.2.3.0", "1.2.3.255", "GB").Output);
            Assert.Equal(new[] { "1.2.3.0-1.2.3.255=US", "5.6.0.0-5.6.255.255=FR" }, Rows());

            // A range that matches nothing prints no deletion count.
            Assert.DoesNotContain("deleted", Run("REMOVEENTRY", "9.9.9.0", "9.9.9.255").Output);
            Assert.Equal(2, Rows().Count);

            // Without a result value, every row in the range goes; only the US row is left here.
            Assert.Contains("1 entries deleted", Run("REMOVEENTRY", "1.2.3.0", "1.2.3.255").Output);
            Assert.Equal(new[] { "5.6.0.0-5.6.255.255=FR" }, Rows());
        }

        [Fact]
        public void ImportFromToResultReplacesTable()
        {
            Run("ADDENTRY", "9.9.9.0", "9.9.9.255", "OLD");
            // The quoted field holds a comma and doubled quotes, so it reads as A,"x". The header
            // line is skipped by -skip 1.
            string file = CsvFile("from,result,to\n1.0.0.0,\"A,\"\"x\"\"\",1.0.0.255\n2.0.0.0,B,2.0.0.255\n");

            // The expected rows show the list 132 taking "from" from column 1, "to" from column 3
            // and the result from column 2. The OLD row must be gone afterwards.
            var (code, output) = Run("-v", "-skip", "1", "-separator", ",", "IMPORTCSV", file, "132");

            Assert.Equal(0, code);
            Assert.Contains("Add: 1.0.0.0-1.0.0.255 = A,\"x\"", output);
            Assert.Contains("Finished import - 2 lines", output);
            Assert.Equal(new[] { "1.0.0.0-1.0.0.255=A,\"x\"", "2.0.0.0-2.0.0.255=B" }, Rows());
        }

        [Fact]
        public void ImportCidrResultKeepsOldRowsWithN()
        {
            Run("ADDENTRY", "9.9.9.0", "9.9.9.255", "OLD");
            string file = CsvFile("10.0.0.0/8\tTEN\n192.168.1.0/24\tLAN\n");

            // Each CIDR block becomes a full range, so /8 ends at 10.255.255.255. With -n, the
            // earlier OLD row stays.
            Assert.Contains("Finished import - 2 lines", Run("-n", "-separator", "tab", "IMPORTCSV", file, "12").Output);
            Assert.Equal(new[] { "9.9.9.0-9.9.9.255=OLD", "10.0.0.0-10.255.255.255=TEN", "192.168.1.0-192.168.1.255=LAN" }, Rows());
        }

        [Fact]
        public void ImportWithShortRowKeepsTableAsItWas()
        {
            Run("ADDENTRY", "9.9.9.0", "9.9.9.255", "OLD");
            string file = CsvFile("3.0.0.0,C,3.0.0.255\n4.0.0.0,D\n");

            var (_, output) = Run("-separator", ",", "IMPORTCSV", file, "132");

            // The second line has only two columns, so column 3 cannot be read.
            Assert.Contains("Column list refers to column 3 - only 2 columns", output);
            Assert.Equal(new[] { "9.9.9.0-9.9.9.255=OLD" }, Rows());
        }

        [Fact]
        public void ClearDataEmptiesTable()
        {
            Run("ADDENTRY", "1.2.3.0", "1.2.3.255", "GB");
            Run("ADDENTRY", "5.6.0.0", "5.6.255.255", "FR");

            Assert.Contains("2 entries deleted", Run("CLEARDATA").Output);
            Assert.Empty(Rows());
        }
    }
}
