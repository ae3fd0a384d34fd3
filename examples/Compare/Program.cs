/*
 * Takes a server, two database names and one SQL login from the command line, and points the
 * manager's source and target DBs at the two databases with the same server and login. It then
 * prints the source server's database list through event handlers. Last, it runs one comparison
 * and waits for it, printing each new, changed and removed procedure and the summary or error as
 * events arrive.
 */
using System;
using SQLSprocCompareLibrary;
using SQLSprocCompareLibrary.Database;

namespace Compare
{
    /// <summary>
    /// Lists a server's databases, then compares the procedures of two of them.
    /// Usage: Compare.exe SERVER SOURCE_DATABASE TARGET_DATABASE USER PASSWORD
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Any other argument count prints the usage line and exits before any connection is
            // made.
            if (args.Length != 5)
            {
                Console.WriteLine("Usage: Compare.exe SERVER SOURCE_DATABASE TARGET_DATABASE USER PASSWORD");
                return;
            }

            ProcedureComparerManager manager = new ProcedureComparerManager();
            manager.SourceDB.ConInfo = new ConInfo { ServerName = args[0], DatabaseName = args[1], Username = args[3], Password = args[4] };
            manager.TargetDB.ConInfo = new ConInfo { ServerName = args[0], DatabaseName = args[2], Username = args[3], Password = args[4] };

            manager.SourceDB.OnGetDatabase += (sender, e) => Console.WriteLine("Database: " + e.Item);
            manager.SourceDB.OnGetDatabasesError += (sender, e) => Console.WriteLine("Error: " + e.Item);
            manager.SourceDB.GetDatabases();

            manager.OnNewProcedure += (sender, e) => Console.WriteLine("New: " + e.Item.Name);
            manager.OnChangedProcedure += (sender, e) => Console.WriteLine("Changed: " + e.Item.Name);
            manager.OnRemovedProcedure += (sender, e) => Console.WriteLine("Removed: " + e.Item.Name);
            manager.OnCompareEnded += (sender, e) => Console.WriteLine(e.Item);
            manager.OnCompareError += (sender, e) => Console.WriteLine("Error: " + e.Item);
            // The handlers are attached before the comparison begins. Null callback and state mean
            // no completion callback, and EndCompareProcedures holds Main until the run finishes.
            manager.EndCompareProcedures(manager.BeginCompareProcedures(null, null));
        }
    }
}
