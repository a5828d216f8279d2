/*
 * A command-line tool that reads options and one command from its arguments, opens a PostgreSQL
 * connection through Npgsql, and edits the geoipv4 table, whose rows map an address range
 * (addrfrom to addrto) to a result string. Main collects options until it meets a command name,
 * then passes every later argument to ClearData, AddEntry, RemoveEntry or ImportCSV as that
 * command's parameters. ImportCSV opens a transaction, optionally truncates the table inside it,
 * and hands the transaction to ImportThreeColsCsv or ImportTwoColsCsv. Those read the file line by
 * line, split each line with SplitCSV, insert one row per line, and commit only after the whole
 * file has been read. The connection is opened once in Main, shared by every method, and closed
 * before Main returns 0.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace VPOP3ImportGeoIP
{
    class Program
    {
        /// <summary>
        /// Returns 0 after help or a completed command and -1 for argument or connection errors;
        /// errors inside the command methods are only printed, so Main still returns 0 for them.
        /// </summary>
        static int Main(string[] args)
        {
            bool verbose = false;
            string dbaddress = "127.0.0.1";
            string dbport = "5433";
            string dbuser = "vpop3";
            string dbpass = "vpop3pass";
            string dbname = "vpop3";
            string mode = "";
            // Filled only after a command name has been seen, so options must come before the
            // command; every later argument, including one starting with "-", counts as a command
            // parameter.
            List<string> parameters = new List<string>(3);
            int csvskiplines = 0;
            char csvseparator = ',';
            // Cleared by the -n flag; ImportCSV reads it to decide whether to TRUNCATE before
            // importing.
            bool csvclearexistingdata = true;
            // Used only by the StartsWith test below, so the option check doesn't depend on the
            // machine's culture.
            var culture = new CultureInfo("en-US");

            // Overrides the ',' above with the first character of the current culture's list
            // separator, so the default matches the CSV files that culture produces (for example
            // ';' where that is the list separator); -separator can still change it.
            csvseparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator[0];

            Console.WriteLine("VPOP3ImportGeoIP: Import GeoIP data command line tool for VPOP3 v0.6 - (c) 2013-2021 Northwind Labs");
            // Holds an option that takes a value (such as "-h") until the next argument arrives;
            // it is reset after each value is used.
            string currentOption = "";

            // loop through the parameters
            foreach (string arg in args)
            {
                // Once a command is set, no more option parsing is done.
                if (mode != "")
                {
                    // add remaining parameters to list
                    parameters.Add(arg);
                    continue;
                }
                // Help is printed and the program exits before any connection is made, even when
                // other arguments are present.
                if (arg == "-?")
                {
                    Console.WriteLine("USE:VPOP3ImportGeoIP [options] <COMMAND> <PARAMETERS>");
                    Console.WriteLine("Options are:");
                    Console.WriteLine("  -h <VPOP3 PostgreSQL server address> (default 127.0.0.1)");
                    Console.WriteLine("  -p <VPOP3 PostgreSQL server port> (default 5433)");
                    Console.WriteLine("  -u <VPOP3 PostgreSQL username> (default vpop3)");
                    Console.WriteLine("  -w <VPOP3 PostgreSQL password> (default vpop3pass");
                    Console.WriteLine("  -d <VPOP3 PostgreSQL database> (default vpop3)");
                    Console.WriteLine("  -v ( verbose )");
                    Console.WriteLine("  -n ( don't clear existing data on an import )");
                    Console.WriteLine("  -skip <lines> ( header lines to skip, on an import )");
                    Console.WriteLine("  -separator <char> ( field separator, on an import - default is {0} )", csvseparator);
                    Console.WriteLine("Commands are:");
                    Console.WriteLine("   IMPORTCSV <csv file> <columns to import (from to result) or (cidr result)>");
                    Console.WriteLine("   ADDENTRY <addr from> <addr to> <result>");
                    Console.WriteLine("   REMOVEENTRY <addr from> <addr to> [<result>]");
                    Console.WriteLine("   CLEARDATA");
                    return 0;
                }
                // Command names match case-insensitively; storing the upper-case form lets the
                // later mode tests use exact comparisons.
                if (string.Compare(arg, "IMPORTCSV", true) == 0 ||
                    string.Compare(arg, "ADDENTRY", true) == 0 ||
                    string.Compare(arg, "REMOVEENTRY", true) == 0 ||
                    string.Compare(arg, "CLEARDATA", true) == 0)
                {
                    mode = arg.ToUpper();
                    continue;
                }

                // Flags without a value are tested before the generic dash test below, so they
                // never become a pending currentOption.
                if (arg == "-v")
                {
                    verbose = true;
                    continue;
                }

                if (arg == "-n")
                {
                    csvclearexistingdata = false;
                    continue;
                }

                // Any other dash argument is remembered as a pending option; an unknown one is
                // only reported when its value reaches the default case.
                if (arg.StartsWith("-", true, culture))
                {
                    currentOption = arg;
                    continue;
                }

                // Arriving here means arg is a value, applied to the pending option; for "-p 5432"
                // currentOption is "-p" and dbport becomes "5432".
                switch (currentOption)
                {
                    case "-h":
                        dbaddress = arg;
                        break;
                    case "-p":
                        dbport = arg;
                        break;
                    case "-u":
                        dbuser = arg;
                        break;
                    case "-w":
                        dbpass = arg;
                        break;
                    case "-d":
                        dbname = arg;
                        break;
                    // "-s" and "-skip" are treated alike and both need a numeric value.
                    case "-s":
                    case "-skip":
                        csvskiplines = int.Parse(arg);
                        break;
                    // The words "tab" and "space" stand in for characters that are awkward to pass
                    // on a command line.
                    case "-separator":
                        if (arg == "tab")
                        {
                            csvseparator = '\t';
                        }
                        else if (arg == "space")
                        {
                            csvseparator = ' ';
                        }
                        else
                        {
                            // Any other value must be exactly one character, which becomes the
                            // separator.
                            if (arg.Length != 1)
                            {
                                Console.WriteLine("Invalid separator - can only be a single character or 'tab' or 'space'");
                                return -1;
                            }
                            csvseparator = arg[0];
                        }
                        break;
                    // Reached by a value with no pending option (for example a stray word) or by a
                    // value after an unknown option.
                    default:
                        Console.WriteLine("Invalid parameter: {0}", arg);
                        return -1;

                }
                // always switch the option out
                currentOption = "";
            }

            // if no command specified

            if (mode == "")
            {
                // Options alone, with no command, are rejected before any connection attempt.
                Console.WriteLine("Command not specified. Use -? for help");
                return -1;
            }

            // make the connection to the server

            string connstring = string.Format("Server={0};Port={1};User Id={2};Password={3};Database={4};",
                                dbaddress,
                                dbport,
                                dbuser,
                                dbpass,
                                dbname);

            // The connection is opened here and shared by every command method; only Main closes
            // it.
            var conn = new NpgsqlConnection(connstring);
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to connect to database server - {0}", ex.Message);
                // The error report rebuilds the connection string with the password masked instead
                // of printing connstring.
                string displayconnstring = string.Format("Server={0};Port={1};User Id={2};Password=****;Database={3};",
                                    dbaddress,
                                    dbport,
                                    dbuser,
                                    dbname);
                Console.WriteLine("Connstr: {0}", displayconnstring);
                return -1;
            }

            // Each command checks its own parameter count against the usage text before running.
            if (mode == "IMPORTCSV")
            {
                // need two parameters

                if (parameters.Count != 2)
                {
                    Console.WriteLine("Incorrect number of parameters specified for IMPORTCSV command. Use -? for help");
                    return -1;
                }
                // parameters[0] is the file name and parameters[1] the column list, such as "123"
                // or "12".
                ImportCSV(conn, parameters[0], parameters[1], csvclearexistingdata, verbose, csvskiplines, csvseparator);
            }
            else if (mode == "ADDENTRY")
            {
                // need three parameters

                if (parameters.Count != 3)
                {
                    Console.WriteLine("Incorrect number of parameters specified for ADDENTRY command. Use -? for help");
                    return -1;
                }
                // Addresses are passed as typed strings; AddEntry leaves their parsing to the
                // server.
                AddEntry(conn, parameters[0], parameters[1], parameters[2]);
            }
            else if (mode == "REMOVEENTRY")
            {
                // need 2 or 3 parameters

                if (parameters.Count != 2 && parameters.Count != 3)
                {
                    Console.WriteLine("Incorrect number of parameters specified for REMOVEENTRY command. Use -? for help");
                    return -1;
                }
                // An empty result tells RemoveEntry to delete every row with this range, whatever
                // its result.
                string result = "";
                if (parameters.Count == 3)
                {
                    result = parameters[2];
                }
                RemoveEntry(conn, parameters[0], parameters[1], result);
            }
            else if (mode == "CLEARDATA")
            {
                // no parameters
                if (parameters.Count != 0)
                {
                    Console.WriteLine("Incorrect number of parameters specified for CLEARDATA command. Use -? for help");
                    return -1;
                }
                ClearData(conn);
            }


            // Reached only after one of the four commands has run.
            conn.Close();
            return 0;
        }

        /// <summary>
        /// Deletes every row of geoipv4 in a single statement with no transaction, reporting the
        /// count the server returns; unlike the other commands, its errors are not caught here.
        /// </summary>
        static void ClearData(NpgsqlConnection conn)
        {
            var deleteCmd = new NpgsqlCommand("DELETE FROM geoipv4", conn);
            int deleted = deleteCmd.ExecuteNonQuery();
            Console.WriteLine(string.Format("{0} entries deleted", deleted));
        }

        /// <summary>
        /// Inserts one row, with both addresses sent as varchar and converted by CAST ... AS INET
        /// on the server, so malformed addresses fail there and the exception is printed instead of
        /// raised.
        /// </summary>
        static void AddEntry(NpgsqlConnection conn, string addrfrom, string addrto, string result)
        {
            var insertCmd = new NpgsqlCommand("INSERT INTO geoipv4 (addrfrom, addrto, result) VALUES(CAST(:from AS INET), CAST(:to AS INET), :result)", conn);
            insertCmd.Parameters.Add(new NpgsqlParameter("from", NpgsqlTypes.NpgsqlDbType.Varchar));
            insertCmd.Parameters.Add(new NpgsqlParameter("to", NpgsqlTypes.NpgsqlDbType.Varchar));
            insertCmd.Parameters.Add(new NpgsqlParameter("result", NpgsqlTypes.NpgsqlDbType.Varchar));

            insertCmd.Parameters[0].Value = addrfrom;
            insertCmd.Parameters[1].Value = addrto;
            insertCmd.Parameters[2].Value = result;

            try
            {
                int rowsUpdated = insertCmd.ExecuteNonQuery();
                // A successful INSERT of one VALUES row reports 1, so this prints "1 entry
                // inserted".
                if (rowsUpdated > 0)
                {
                    Console.WriteLine(string.Format("{0} entry inserted", rowsUpdated));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// Imports rows laid out as from, to, result, and returns the number of lines inserted, or
        /// 0 if any line fails, in which case Commit is skipped.
        /// </summary>
        static int ImportThreeColsCsv(NpgsqlConnection conn, string filename, ref string columns, bool verbose, int skiplines, char separator, NpgsqlTransaction t)
        {
            // 3 column format is from to result

            var insertCmd = new NpgsqlCommand("INSERT INTO geoipv4 (addrfrom, addrto, result) VALUES(CAST(:from AS INET), CAST(:to AS INET), :result)", conn);
            // One command and parameter set is reused for every line; only the values change per
            // row.
            insertCmd.Parameters.Add(new NpgsqlParameter("from", NpgsqlTypes.NpgsqlDbType.Varchar));
            insertCmd.Parameters.Add(new NpgsqlParameter("to", NpgsqlTypes.NpgsqlDbType.Varchar));
            insertCmd.Parameters.Add(new NpgsqlParameter("result", NpgsqlTypes.NpgsqlDbType.Varchar));
            int cnt = 0;
            try
            {
                // EndOfStream with ReadLine reads the file one line at a time, so large files
                // aren't loaded whole.
                using (StreamReader f = new StreamReader(filename))
                {
                    while (!f.EndOfStream)
                    {
                        string line = f.ReadLine();
                        // skiplines is a local copy, so counting it down here doesn't change the
                        // caller's value; skipped lines are not split or checked.
                        if (skiplines > 0)
                        {
                            skiplines--;
                            continue;
                        }
                        // An empty line yields no fields, so any column reference then fails the
                        // range check below and ends the import.
                        List<string> fields = SplitCSV(line, separator);

                        string col1 = "";
                        string col2 = "";
                        string col3 = "";

                        for (int i = 0; i < 3; i++)
                        {
                            // Each character of columns is a 1-based column number for one output:
                            // with columns "231" and fields a,b,c, from = b, to = c and result =
                            // a. Non-digits make Convert throw, which the catch below turns into a
                            // return of 0.
                            int fromidx = Convert.ToInt32(columns.Substring(i, 1)) - 1;

                            // Digit 0 gives -1 and any digit past the line's field count is out of
                            // range; one bad line stops the whole import.
                            if (fromidx < 0 || fromidx >= fields.Count)
                            {
                                Console.WriteLine(string.Format("Column list refers to column {0} - only {1} columns", fromidx + 1, fields.Count));
                                // Returning before Commit leaves the TRUNCATE and the rows already
                                // inserted uncommitted by this code.
                                return 0;
                            }

                            string value = fields[fromidx];
                            if (i == 0)
                            {
                                col1 = value;
                            }
                            else if (i == 1)
                            {
                                col2 = value;
                            }
                            else if (i == 2)
                            {
                                col3 = value;
                            }
                        }

                        if (verbose)
                        {
                            Console.WriteLine(string.Format("Add: {0}-{1} = {2}", col1, col2, col3));
                        }

                        // Values are bound as parameters, so quotes or separators inside a field
                        // can't change the SQL text.
                        insertCmd.Parameters[0].Value = col1;
                        insertCmd.Parameters[1].Value = col2;
                        insertCmd.Parameters[2].Value = col3;
                        insertCmd.ExecuteNonQuery();

                        cnt++;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return 0;
            }
            // The commit is reached only after every line has been inserted, so the file goes in
            // as one unit together with any earlier TRUNCATE.
            t.Commit();
            return cnt;
        }

        /// <summary>
        /// Splits one line on separator, honoring double-quoted fields in which separators are
        /// literal and "" stands for one quote. Tracing a,"b,""c""", with ',' gives three fields:
        /// a, then b,"c", then an empty one, because the line ends with a separator.
        /// </summary>
        private static List<string> SplitCSV(string line, char separator)
        {
            // split into multiple strings - we need to cope with quoted strings with delimited data in them


            List<string> fields = new List<string>();

            bool inquote = false;
            string currfield = "";
            // Set right after a separator or a closing quote and cleared by any other character,
            // so an empty last field survives only when one of those ends the line.
            bool addemptyfinal = false;

            for (int i = 0; i < line.Length; i++)
            {
                // Reset for each character, so only the last character decides whether an empty
                // final field is added.
                addemptyfinal = false;

                if (line[i] == '\"')
                {
                    if (inquote)
                    {
                        // if it's a double quote it's a quote
                        if ((i + 1 < line.Length) && (line[i + 1] == '\"'))
                        {
                            // its a double quote
                            currfield += "\"";
                            // Skips the second quote of the pair so it isn't read again as a
                            // closing quote.
                            i++;
                        }
                        else
                        {
                            // it's a single quote, so move back out of the quote
                            inquote = false;
                            // Lets a line that ends in "" (an empty quoted last field) still
                            // produce that empty field.
                            addemptyfinal = true;
                        }
                    }
                    else
                    {
                        // it's a quote, enter quote mode
                        inquote = true;
                    }
                }
                else
                {
                    // A quote character starts quote mode even in the middle of a field and isn't
                    // copied, so a"b,c" becomes the single field ab,c.
                    if (line[i] == separator && !inquote)
                    {
                        // finish current field
                        fields.Add(currfield);
                        currfield = "";
                        // add empty field at end if the line ends with a separator
                        addemptyfinal = true;
                    }
                    else
                    {
                        currfield += line[i].ToString();
                    }
                }
            }
            // Without this test, a line with no characters would produce one empty field rather
            // than none.
            if (currfield.Length > 0 || addemptyfinal)
            {
                fields.Add(currfield);
            }
            return fields;
        }

        /// <summary>
        /// Imports rows laid out as a CIDR network and a result, and returns the inserted count, or
        /// 0 on failure without committing.
        /// </summary>
        static int ImportTwoColsCsv(NpgsqlConnection conn, string filename, ref string columns, bool verbose, int skiplines, char separator, NpgsqlTransaction t)
        {
            // 2 column format is cidr result

            var insertCmd = new NpgsqlCommand("INSERT INTO geoipv4 (addrfrom, addrto, result) VALUES(HOST(CAST(:net AS INET))::INET, HOST(BROADCAST(CAST(:net AS INET)))::INET, :result)", conn);
            insertCmd.Parameters.Add(new NpgsqlParameter("net", NpgsqlTypes.NpgsqlDbType.Varchar));
            insertCmd.Parameters.Add(new NpgsqlParameter("result", NpgsqlTypes.NpgsqlDbType.Varchar));
            int cnt = 0;
            try
            {
                using (StreamReader f = new StreamReader(filename))
                {
                    while (!f.EndOfStream)
                    {
                        string line = f.ReadLine();
                        if (skiplines > 0)
                        {
                            skiplines--;
                            continue;
                        }
                        List<string> fields = SplitCSV(line, separator);

                        string col1 = "";
                        string col2 = "";

                        for (int i = 0; i < 2; i++)
                        {
                            // Same column scheme as the three-column import: "21" takes the
                            // network from field 2 and the result from field 1.
                            int fromidx = Convert.ToInt32(columns.Substring(i, 1)) - 1;

                            if (fromidx < 0 || fromidx >= fields.Count)
                            {
                                Console.WriteLine(string.Format("Column list refers to column {0} - only {1} columns", fromidx + 1, fields.Count));
                                return 0;
                            }

                            string value = fields[fromidx];
                            if (i == 0)
                            {
                                col1 = value;
                            }
                            else if (i == 1)
                            {
                                col2 = value;
                            }
                        }

                        if (verbose)
                        {
                            Console.WriteLine(string.Format("Add: {0} = {1}", col1, col2));
                        }

                        insertCmd.Parameters[0].Value = col1;
                        insertCmd.Parameters[1].Value = col2;
                        insertCmd.ExecuteNonQuery();

                        cnt++;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return 0;
            }
            // As in ImportThreeColsCsv, the commit happens only after the whole file has been read
            // without error.
            t.Commit();
            return cnt;
        }

        /// <summary>
        /// Validates the column list and picks the importer by its length: three characters for
        /// from, to, result, and two for CIDR, result.
        /// </summary>
        static void ImportCSV(NpgsqlConnection conn, string filename, string columns, bool clearexistingdata, bool verbose, int skiplines, char separator)
        {
            // check for valid import column formats

            if (columns.Length < 2 || columns.Length > 3)
            {
                // Only the length is checked here; whether each character is a usable column
                // number is checked per line by the importers.
                Console.WriteLine(string.Format("Column list ({0}) must be 2 or 3 characters long", columns));
                return;
            }

            // The transaction opened here is committed only by the chosen importer, so the
            // optional TRUNCATE and the inserted rows are committed together.
            var t = conn.BeginTransaction();

            if (clearexistingdata)
            {
                // TRUNCATE runs inside the transaction, so the old rows are removed only if the
                // import reaches its commit.
                var clearCmd = new NpgsqlCommand("TRUNCATE geoipv4;", conn);
                clearCmd.ExecuteNonQuery();
            }

            int cnt = 0;

            // The length check above guarantees one of these two branches runs.
            if (columns.Length == 3)
            {
                cnt = ImportThreeColsCsv(conn, filename, ref columns, verbose, skiplines, separator, t);
            }
            else if (columns.Length == 2)
            {
                cnt = ImportTwoColsCsv(conn, filename, ref columns, verbose, skiplines, separator, t);
            }

            // A count of 0 is printed both for an empty import and for a failed one; the
            // importer's own message tells them apart.
            Console.WriteLine("Finished import - {0} lines", cnt);
            
        }

        /// <summary>
        /// Deletes rows whose range matches exactly; an empty result removes every matching range,
        /// and a non-empty one removes only rows that also have that result.
        /// </summary>
        static void RemoveEntry(NpgsqlConnection conn, string addrfrom, string addrto, string result)
        {
            if (result == "")
            {
                // if no result specified, remove all entries that match from-addr+to-addr

                var delCmd = new NpgsqlCommand("DELETE FROM geoipv4 WHERE addrfrom=:from AND addrto=:to;", conn);
                // Unknown sends the addresses without a declared type, leaving the server to infer
                // one from the comparison with the address columns, rather than using the explicit
                // INET casts the inserts use.
                delCmd.Parameters.Add(new NpgsqlParameter("from", NpgsqlTypes.NpgsqlDbType.Unknown));
                delCmd.Parameters.Add(new NpgsqlParameter("to", NpgsqlTypes.NpgsqlDbType.Unknown));

                delCmd.Parameters[0].Value = addrfrom;
                delCmd.Parameters[1].Value = addrto;

                try
                {
                    int noDeleted = delCmd.ExecuteNonQuery();
                    if (noDeleted > 0)
                    {
                        Console.WriteLine(string.Format("{0} entries deleted", noDeleted));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            else
            {
                // if result specified, only remove the entry that matches from-addr+to-addr+result

                var delCmd = new NpgsqlCommand("DELETE FROM geoipv4 WHERE addrfrom=:from AND addrto=:to AND result=:result;", conn);
                delCmd.Parameters.Add(new NpgsqlParameter("from", NpgsqlTypes.NpgsqlDbType.Unknown));
                delCmd.Parameters.Add(new NpgsqlParameter("to", NpgsqlTypes.NpgsqlDbType.Unknown));
                // The result is compared as text, so it must match the stored string exactly for
                // the row to be deleted.
                delCmd.Parameters.Add(new NpgsqlParameter("result", NpgsqlTypes.NpgsqlDbType.Varchar));

                delCmd.Parameters[0].Value = addrfrom;
                delCmd.Parameters[1].Value = addrto;
                delCmd.Parameters[2].Value = result;

                try
                {
                    int noDeleted = delCmd.ExecuteNonQuery();
                    if (noDeleted > 0)
                    {
                        Console.WriteLine(string.Format("{0} entries deleted", noDeleted));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }
    }
}
