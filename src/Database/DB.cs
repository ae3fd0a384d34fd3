/*
 * Reads database names and routine names from a SQL Server instance described by ConInfo, and
 * fetches one routine's text on demand. Each read builds a new connection from
 * GetConnectionString, runs one text query and reports progress through a Started event, one event
 * per row and an Ended event. In the list methods, a subscribed error handler receives the failure
 * as text and the partial result is returned; without one the exception is rethrown. The Begin/End
 * pairs run the same reads on a thread-pool thread through delegate BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;


namespace SQLSprocCompareLibrary.Database
{
    /// <summary>
    /// Event data carrying one value in the public Item field; DB uses strings for status messages
    /// and objects for per-row items.
    /// </summary>
    public class ItemArgs<T> : System.EventArgs
    {
        public T Item;

        public ItemArgs(T item)
        {
            Item = item;
        }
    }

    /// <summary>
    /// Keeps no connection open between calls. The SP objects it creates hold a reference back to
    /// it and call GetProcedureCode through it.
    /// </summary>
    public class DB
    {
        /// <summary>
        /// Read by GetConnectionString on every call, so a change affects only later calls. That
        /// read happens before each try block, so a null ConInfo throws even when an error handler
        /// is subscribed.
        /// </summary>
        public ConInfo ConInfo { get; set; }

        #region GetDatabases

        #region Events

        /// <summary>
        /// Delegate type wrapping GetDatabases so that BeginInvoke and EndInvoke can run it
        /// asynchronously.
        /// </summary>
        public delegate List<string> DelegateGetDatabases();
        public event EventHandler<ItemArgs<string>> OnGetDatabasesStarted;
        public event EventHandler<ItemArgs<object>> OnGetDatabase;
        public event EventHandler<ItemArgs<string>> OnGetDatabasesError;
        public event EventHandler<ItemArgs<string>> OnGetDatabasesEnded;

        /// <summary>
        /// The sender parameter is ignored and this is passed instead; the null check makes raising
        /// an event with no subscribers do nothing.
        /// </summary>
        private void GetDatabasesStarted(object sender, ItemArgs<string> arg)
        {
            if (OnGetDatabasesStarted != null)
                OnGetDatabasesStarted(this, arg);
        }

        private void GetDatabase(object sender, ItemArgs<object> arg)
        {
            if (OnGetDatabase != null)
                OnGetDatabase(this, arg);
        }

        private void GetDatabasesError(object sender, ItemArgs<string> arg)
        {
            if (OnGetDatabasesError != null)
                OnGetDatabasesError(this, arg);
        }

        private void GetDatabasesEnded(object sender, ItemArgs<string> arg)
        {
            if (OnGetDatabasesEnded != null)
                OnGetDatabasesEnded(this, arg);
        }

        #endregion

        #region Async

        /// <summary>
        /// Returns at once while GetDatabases runs on a thread-pool thread, so every GetDatabases
        /// event handler also runs on that thread.
        /// </summary>
        public IAsyncResult BeginGetDatabases(AsyncCallback callback, object state)
        {
            DelegateGetDatabases delegateGetDatabasesCall = new DelegateGetDatabases(GetDatabases);

            return delegateGetDatabasesCall.BeginInvoke(callback, state);
        }
        /// <summary>
        /// The argument must be the IAsyncResult from BeginGetDatabases: it is cast to the remoting
        /// AsyncResult to recover the delegate. EndInvoke blocks until the call ends and rethrows
        /// any exception GetDatabases let escape.
        /// </summary>
        public List<string> EndGetDatabases(IAsyncResult asyncResult)
        {
            System.Runtime.Remoting.Messaging.AsyncResult result = (System.Runtime.Remoting.Messaging.AsyncResult)asyncResult;

            DelegateGetDatabases delegateGetDatabasesCall = (DelegateGetDatabases)result.AsyncDelegate;
            return delegateGetDatabasesCall.EndInvoke(asyncResult);
        }

        #endregion


        /// <summary>
        /// Raises OnGetDatabase once per name as it is read. After a reported error it returns the
        /// names read so far, and the Ended event is not raised.
        /// </summary>
        public List<string> GetDatabases()
        {
            GetDatabasesStarted(this, new ItemArgs<string>("Retrieving Databases started"));
            List<string> listDatabases = new List<string>();
            SqlConnection sqlConnection = new SqlConnection(GetConnectionString());
            // Ordering by 1 sorts on the first selected column, the database name.
            string commandText = "select name from sys.databases order by 1";

            SqlCommand sqlCommand = new SqlCommand(commandText, sqlConnection);
            sqlCommand.CommandType = CommandType.Text;

            try
            {
                sqlCommand.Connection.Open();
                // With CloseConnection, closing the reader also closes the connection; the finally
                // block handles paths that never reach sqlReader.Close.
                SqlDataReader sqlReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read())
                    {
                        // The query selects only one column, so index 0 is the name.
                        listDatabases.Add(sqlReader[0].ToString());
                        GetDatabase(this, new ItemArgs<object>(sqlReader[0].ToString()));
                    }
                }
                sqlReader.Close();
                GetDatabasesEnded(this, new ItemArgs<string>("Retrieving Databases finished"));
            }
            // This is for error handeling.
            catch (Exception ex)
            {
                // With a subscriber, the exception is swallowed after ex.ToString() (message plus
                // stack trace) is passed on. Without one, it reaches the caller or
                // EndGetDatabases.
                if (OnGetDatabasesError != null)
                    GetDatabasesError(this, new ItemArgs<string>(ex.ToString()));
                else
                    throw ex;
            }
            finally
            {
                // Close the connection if needed
                if (sqlConnection.State == ConnectionState.Open)
                {
                    sqlConnection.Close();
                }
            }
            // Empty when the server has no databases or when the first read fails and the error is
            // reported.
            return listDatabases;
        }

        #endregion

        #region GetProcedures

        #region Events

        /// <summary>
        /// Delegate type wrapping GetProcedures so that BeginInvoke and EndInvoke can run it
        /// asynchronously.
        /// </summary>
        public delegate Sprocs DelegateGetProcedures();
        public event EventHandler<ItemArgs<string>> OnGetProceduresStarted;
        public event EventHandler<ItemArgs<object>> OnGetProcedure;
        public event EventHandler<ItemArgs<string>> OnGetProceduresError;
        public event EventHandler<ItemArgs<string>> OnGetProceduresEnded;

        private void GetProceduresStarted(object sender, ItemArgs<string> arg)
        {
            if (OnGetProceduresStarted != null)
                OnGetProceduresStarted(this, arg);
        }

        private void GetProcedure(object sender, ItemArgs<object> arg)
        {
            if (OnGetProcedure != null)
                OnGetProcedure(this, arg);
        }

        private void GetProceduresError(object sender, ItemArgs<string> arg)
        {
            if (OnGetProceduresError != null)
                OnGetProceduresError(this, arg);
        }

        private void GetProceduresEnded(object sender, ItemArgs<string> arg)
        {
            if (OnGetProceduresEnded != null)
                OnGetProceduresEnded(this, arg);
        }

        #endregion

        #region Async

        /// <summary>
        /// As with BeginGetDatabases, every GetProcedures event is raised on the thread-pool
        /// thread.
        /// </summary>
        public IAsyncResult BeginGetProcedures(AsyncCallback callback, object state)
        {
            DelegateGetProcedures delegateGetProceduresCall = new DelegateGetProcedures(GetProcedures);

            return delegateGetProceduresCall.BeginInvoke(callback, state);
        }
        /// <summary>
        /// Needs the IAsyncResult from BeginGetProcedures; EndInvoke blocks and rethrows any
        /// escaped exception.
        /// </summary>
        public Sprocs EndGetProcedures(IAsyncResult asyncResult)
        {
            System.Runtime.Remoting.Messaging.AsyncResult result = (System.Runtime.Remoting.Messaging.AsyncResult)asyncResult;

            DelegateGetProcedures delegateGetProceduresCall = (DelegateGetProcedures)result.AsyncDelegate;
            return delegateGetProceduresCall.EndInvoke(asyncResult);
        }

        #endregion


        /// <summary>
        /// Builds one SP per row of information_schema.routines, ordered by schema and then by
        /// name; that view lists functions as well as procedures. Only names are loaded here, and
        /// each text is fetched later through SP.Code.
        /// </summary>
        public Sprocs GetProcedures()
        {
            GetProceduresStarted(this, new ItemArgs<string>("Retrieving procedures started"));
            Sprocs procedureCollection = new Sprocs();

            string connectionString = GetConnectionString();

            string sqlText = "select specific_schema, routine_name from information_schema.routines order by specific_schema, routine_name;  ";

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            SqlCommand sqlCommand = new SqlCommand(sqlText, sqlConnection);
            sqlCommand.CommandType = CommandType.Text;

            try
            {
                sqlCommand.Connection.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);

                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read())
                    {
                        SP sp = new SP();
                        sp.Schema = sqlReader["specific_schema"].ToString().Trim();
                        // Schema is trimmed and prefixed to the name. For example, schema "dbo"
                        // and routine "GetUser" give "dbo.GetUser". GetProcedureCode passes this
                        // string to OBJECT_ID, and ProcedureComparer matches procedures across
                        // collections by it exactly.
                        sp.Name = sp.Schema + "." + sqlReader["routine_name"].ToString();
                        // This back-reference lets SP.Code load the text lazily through this
                        // instance and its ConInfo.
                        sp.Database = this;

                        procedureCollection.List.Add(sp);
                        // The payload is the qualified name string from SP.ToString, not the SP
                        // itself.
                        GetProcedure(this, new ItemArgs<object>(sp.ToString()));
                    }
                    sqlReader.Close();
                }
                // Raised only when the whole read succeeds.
                GetProceduresEnded(this, new ItemArgs<string>("Retrieving procedures finished"));
            }
            // This is for error handeling.
            catch (Exception ex)
            {
                if (OnGetProceduresError != null)
                    GetProceduresError(this, new ItemArgs<string>(ex.ToString()));
                else
                    throw ex;
            }
            finally
            {
                // Close the connection if needed
                if (sqlConnection.State == ConnectionState.Open)
                {
                    sqlConnection.Close();
                }
            }
            return procedureCollection;
        }

        /// <summary>
        /// Passes each routine to OnGetProcedure as an SP object and builds no collection, so
        /// callers see the results only through events. Unlike GetProcedures, the name is not
        /// schema-qualified and the schema is not trimmed. Query failures are reported on the Ended
        /// event and are not rethrown.
        /// </summary>
        public void AsyncGetProcedures()
        {
            if (OnGetProceduresStarted != null)
                OnGetProceduresStarted(this, new ItemArgs<string>("Retrieving Stored Procedures from " + this.ConInfo.ServerName + " at " + this.ConInfo.DatabaseName + " started"));

            string connectionString = GetConnectionString();
            
            string sqlText = "select specific_schema, routine_name from information_schema.routines order by specific_schema, routine_name;  ";

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            SqlCommand sqlCommand = new SqlCommand(sqlText, sqlConnection);
            sqlCommand.CommandType = CommandType.Text;

            try
            {
                sqlCommand.Connection.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);

                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read())
                    {
                        SP sp = new SP();
                        sp.Schema = sqlReader["specific_schema"].ToString();
                        // Unqualified, for example "GetUser", so GetProcedureCode looks it up
                        // without a schema prefix.
                        sp.Name = sqlReader["routine_name"].ToString();
                        sp.Database = this;
                        GetProcedure(this, new ItemArgs<object>(sp));
                    }
                    sqlReader.Close();
                }
                if (OnGetProceduresEnded != null)
                    OnGetProceduresEnded(this, new ItemArgs<string>("Retrieving Stored Procedures from " + this.ConInfo.ServerName + " at " + this.ConInfo.DatabaseName + " finished"));
            }
            // This is for error handeling.
            catch (Exception ex)
            {
                // Failures go to the Ended event with an "Error: " prefix and the message only,
                // not to OnGetProceduresError.
                if (OnGetProceduresEnded != null)
                    OnGetProceduresEnded(this, new ItemArgs<string>("Error: " + ex.Message));
            }
            finally
            {
                // Close the connection if needed
                if (sqlConnection.State == ConnectionState.Open)
                {
                    sqlConnection.Close();
                }
            }
        }

        /// <summary>
        /// Joins the routine's syscomments rows into procedure.code and trims the result. Errors go
        /// to OnGetProceduresError, or are rethrown when nothing is subscribed.
        /// </summary>
        public void GetProcedureCode(SP procedure)
        {
            // Setting "" first marks the text as loaded. SP.Code reloads only while code is null,
            // so an unknown object or a reported error leaves "" and the query is not run again.
            procedure.code = "";
            string connectionString = GetConnectionString();

            // syscomments can hold one definition over several rows (colid); they are joined in
            // colid order. OBJECT_ID gives NULL for an unknown name, so no
            // rows come back.
            string sqlText = "select\tobject_name(id) as routine_name          , cast( ctext as nvarchar(max)) as routine_definition          , colid\t\t from\tsys.syscomments where\tid = OBJECT_ID(@procName) order by colid";

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            SqlCommand sqlCommand = new SqlCommand(sqlText, sqlConnection);
            sqlCommand.CommandType = CommandType.Text;
            // The name is sent as a parameter rather than placed in the SQL text; a null Name is
            // sent as an empty string, which matches no object.
            sqlCommand.Parameters.Add("@procName", SqlDbType.NVarChar, 776).Value = procedure.Name ?? "";

            try
            {
                sqlCommand.Connection.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);

                if (sqlReader.HasRows)
                {
                    StringBuilder code = new StringBuilder();
                    while (sqlReader.Read())
                    {
                        // Pieces arrive in colid order and are appended with no separator between
                        // them.
                        code.Append(sqlReader["routine_definition"].ToString());
                    }
                    // Trimming happens only after the join, so whitespace at a piece boundary is
                    // kept.
                    procedure.code = code.ToString().Trim();
                }
                sqlReader.Close();
            }
            // This is for error handeling.
            catch (Exception ex)
            {
                if (OnGetProceduresError != null)
                    GetProceduresError(this, new ItemArgs<string>(ex.ToString()));
                else
                    throw ex;
            }
            finally
            {
                // Close the connection if needed
                if (sqlConnection.State == ConnectionState.Open)
                {
                    sqlConnection.Close();
                }
            }
        }

        #endregion

        /// <summary>
        /// Opbouwen connection string
        /// </summary>
        private string GetConnectionString()
        {
            // The timeout is 60 seconds. For example, server "S", database "D" with Windows
            // authentication gives "Data Source=S;Initial Catalog=D;Integrated
            // Security=True;Connect Timeout=60"; Username and Password are then ignored. The
            // builder quotes values that hold a separator; a null value leaves its key out.
            SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
            connectionString["Server"] = this.ConInfo.ServerName;
            connectionString["Database"] = this.ConInfo.DatabaseName;
            connectionString["Connect Timeout"] = 60;
            if (this.ConInfo.WindowsAuthentication)
            {
                connectionString["Trusted_Connection"] = true;
            }
            else
            {
                // Set explicitly to false so that the User ID and Password below are used for SQL
                // authentication.
                connectionString["Trusted_Connection"] = false;
                connectionString["User ID"] = this.ConInfo.Username;
                connectionString["Password"] = this.ConInfo.Password;
            }

            return connectionString.ConnectionString;
        }
    }
}
