using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SQLSprocCompareLibrary.Database;
using Xunit;

namespace SQLSprocCompareLibrary.Tests
{
    /// <summary>
    /// Runs DB and ProcedureComparerManager against the SQL Server stand-in (stubs/SqlServer),
    /// started in this process on a free port with a data folder written here.
    /// </summary>
    public class DatabaseTests
    {
        private static readonly string LongText = "create procedure sales.Long as\n" + new string('x', 9000);
        /// <summary>
        /// Set once, before the first test uses the class, so every test shares one server, one
        /// port and one data folder.
        /// </summary>
        private static readonly string Address = StartServer();

        private static string StartServer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sqlsproc-tests-" + Guid.NewGuid().ToString("N"));
            Write(folder, "Source", "dbo.Same", "create procedure dbo.Same as select 1");
            Write(folder, "Source", "dbo.Edited", "create procedure dbo.Edited as select 2");
            Write(folder, "Source", "dbo.Gone", "create procedure dbo.Gone as select 3");
            // Source's copy is padded with a newline and spaces at both ends, 9037 characters in
            // all. The tests still expect it to compare unchanged against Target's bare LongText,
            // and GetProcedureCode to return LongText itself.
            Write(folder, "Source", "sales.Long", "\n  " + LongText + "  \n");
            // Differs from Source only by a trailing newline, and is still expected to count as
            // unchanged.
            Write(folder, "Target", "dbo.Same", "create procedure dbo.Same as select 1\n");
            Write(folder, "Target", "dbo.Edited", "create procedure dbo.Edited as select 22");
            Write(folder, "Target", "sales.Added", "create procedure sales.Added as select 4");
            Write(folder, "Target", "sales.Long", LongText);
            // Port 0 lets the OS pick a free port, and Port reads the bound port after Start. The
            // address uses the server,port form that SQL Server connection strings take.
            SqlServerStandIn.Server server = new SqlServerStandIn.Server(0, folder);
            server.Start();
            return "127.0.0.1," + server.Port;
        }

        private static void Write(string folder, string database, string routine, string text)
        {
            Directory.CreateDirectory(Path.Combine(folder, database));
            File.WriteAllText(Path.Combine(folder, database, routine + ".sql"), text);
        }

        private static DB Connect(string server, string database)
        {
            DB db = new DB();
            db.ConInfo = new ConInfo { ServerName = server, DatabaseName = database, Username = "tester", Password = "secret" };
            return db;
        }

        /// <summary>
        /// Windows authentication cannot sign in on these machines (no Kerberos), so every call
        /// through this DB fails at once.
        /// </summary>
        private static DB Unreachable(string database)
        {
            DB db = Connect(Address, database);
            db.ConInfo.WindowsAuthentication = true;
            return db;
        }

        [Fact]
        public void GetDatabasesListsTheServersDatabases()
        {
            DB db = Connect(Address, "Source");
            List<object> events = new List<object>();
            db.OnGetDatabasesStarted += (s, e) => events.Add("started");
            db.OnGetDatabase += (s, e) => events.Add(e.Item);
            db.OnGetDatabasesEnded += (s, e) => events.Add("ended");

            List<string> databases = db.EndGetDatabases(db.BeginGetDatabases(null, null));

            // Only the two subfolders exist, listed in case-insensitive ordinal order. Each
            // database event arrives between started and ended.
            Assert.Equal(new[] { "Source", "Target" }, databases);
            Assert.Equal(new object[] { "started", "Source", "Target", "ended" }, events);
        }

        [Fact]
        public void GetProceduresNamesEachSchemaRoutine()
        {
            DB db = Connect(Address, "Source");
            List<object> events = new List<object>();
            db.OnGetProcedure += (s, e) => events.Add(e.Item);

            Sprocs procedures = db.EndGetProcedures(db.BeginGetProcedures(null, null));

            string[] names = { "dbo.Edited", "dbo.Gone", "dbo.Same", "sales.Long" };
            Assert.Equal(names, procedures.List.Select(p => p.Name));
            Assert.Equal(names, events);
            Assert.All(procedures.List, p => Assert.Same(db, p.Database));
        }

        [Fact]
        public void AsyncGetProceduresReportsThroughEvents()
        {
            DB db = Connect(Address, "Target");
            List<string> messages = new List<string>();
            List<SP> procedures = new List<SP>();
            db.OnGetProceduresStarted += (s, e) => messages.Add(e.Item);
            db.OnGetProcedure += (s, e) => procedures.Add((SP)e.Item);
            db.OnGetProceduresEnded += (s, e) => messages.Add(e.Item);

            db.AsyncGetProcedures();

            Assert.Equal(new[] { "Retrieving Stored Procedures from " + Address + " at Target started", "Retrieving Stored Procedures from " + Address + " at Target finished" }, messages);
            // Unlike GetProcedures, the asynchronous call is expected to report the bare routine
            // name, with the schema in a separate property, in schema-then-name order.
            Assert.Equal(new[] { "Edited", "Same", "Added", "Long" }, procedures.Select(p => p.Name));
            Assert.Equal(new[] { "dbo", "dbo", "sales", "sales" }, procedures.Select(p => p.Schema));
        }

        [Fact]
        public void GetProcedureCodeJoinsTheRowsOrGivesEmpty()
        {
            DB db = Connect(Address, "Source");
            SP known = new SP { Name = "sales.Long", Database = db };
            SP unknown = new SP { Name = "dbo.Missing", code = "earlier text" };

            db.GetProcedureCode(unknown);

            // known is never passed to GetProcedureCode: reading Code on an SP with a Database is
            // expected to fetch and join its rows. A name the server lacks resets the code field
            // to an empty string.
            Assert.Equal(LongText, known.Code);
            Assert.Equal("", unknown.code);
        }

        [Fact]
        public void CompareReportsEachKindOfProcedure()
        {
            ProcedureComparerManager manager = new ProcedureComparerManager();
            manager.SourceDB = Connect(Address, "Source");
            manager.TargetDB = Connect(Address, "Target");
            List<string> reported = new List<string>();
            ProgressArgs<object> last = null;
            string result = null;
            SP changed = null;
            manager.OnNewProcedure += (s, e) => reported.Add("new " + e.Item.Name);
            manager.OnChangedProcedure += (s, e) => { reported.Add("chg " + e.Item.Name); changed = e.Item; };
            manager.OnRemovedProcedure += (s, e) => reported.Add("rmv " + e.Item.Name);
            manager.OnCompareProgress += (s, e) => last = e.Item;
            manager.OnCompareEnded += (s, e) => result = e.Item;

            manager.EndCompareProcedures(manager.BeginCompareProcedures(null, null));

            Assert.Equal(new[] { "chg dbo.Edited", "new sales.Added", "rmv dbo.Gone" }, reported);
            // The changed entry's OldSproc is expected to carry Source's text (select 2), not
            // Target's (select 22).
            Assert.Equal("create procedure dbo.Edited as select 2", changed.OldSproc.Code);
            // 8 matches the four procedures fetched from each database, and progress is expected
            // to end at its maximum.
            Assert.Equal(8, last.MaxValue);
            Assert.Equal(8, last.Value);
            // Same and Long make up the 2 unchanged. The rest of the message is a duration that
            // varies from run to run, so only the prefix is compared.
            Assert.StartsWith("Result: 1 new, 1 chg, 1 rmv, 2 nochg, done in ", result);
        }

        [Fact]
        public void FailingCallsRaiseTheirErrorEventOrThrow()
        {
            DB listened = Unreachable("Source");
            List<string> errors = new List<string>();
            bool ended = false;
            listened.OnGetDatabasesError += (s, e) => errors.Add(e.Item);
            listened.OnGetDatabasesEnded += (s, e) => ended = true;

            // GetDatabases reports the failure through its error event, with the exception type in
            // the text, and returns an empty list without raising ended. GetProcedures, by
            // contrast, lets the SqlException escape.
            Assert.Empty(listened.GetDatabases());
            Assert.Single(errors);
            Assert.Contains("SqlException", errors[0]);
            Assert.False(ended);
            Assert.Throws<SqlException>(() => Unreachable("Source").GetProcedures());
        }

        [Fact]
        public void AsyncGetProceduresReportsAFailureOnlyAsEnded()
        {
            DB db = Unreachable("Source");
            List<string> messages = new List<string>();
            db.OnGetProceduresEnded += (s, e) => messages.Add(e.Item);
            db.OnGetProceduresError += (s, e) => messages.Add("error event");

            db.AsyncGetProcedures();

            // A failed asynchronous fetch is expected to surface once, as an ended message
            // starting with Error, and never through the error event.
            Assert.Single(messages);
            Assert.StartsWith("Error: ", messages[0]);
        }

        [Fact]
        public void FailingCompareRaisesErrorNotEnded()
        {
            ProcedureComparerManager manager = new ProcedureComparerManager();
            manager.SourceDB = Connect(Address, "Source");
            manager.TargetDB = Unreachable("Target");
            List<object> events = new List<object>();
            manager.OnCompareError += (s, e) => events.Add(e.Item);
            manager.OnCompareEnded += (s, e) => events.Add(e.Item);

            manager.Compare();

            // The target's failure must reach OnCompareError as the SqlException object itself,
            // and OnCompareEnded must not fire.
            Assert.Single(events);
            Assert.IsType<SqlException>(events[0]);
        }
    }
}
