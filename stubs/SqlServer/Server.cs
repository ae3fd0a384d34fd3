// A stand-in for SQL Server, for SQLSprocCompareLibrary's three queries only: it is not SQL Server.
// It speaks TDS 7.4 without TLS on 127.0.0.1. Its databases are the subfolders of a data folder;
// each file schema.routine.sql in one of them is a routine whose text is the file's text.
// Usage: mono SqlServer.exe PORT DATAFOLDER (port 0: any free port, printed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class Server
    {
        private const string DatabasesQuery = "select name from sys.databases order by 1";
        private const string RoutinesQuery = "select specific_schema, routine_name from information_schema.routines order by specific_schema, routine_name;";
        private const string CodeQuery = "select object_name(id) as routine_name , cast( ctext as nvarchar(max)) as routine_definition , colid from sys.syscomments where id = OBJECT_ID(@procName) order by colid";
        private const int PacketSize = 4096;
        private const int RowChars = 4000;

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty) and MARS: token, then
        // offset and length big-endian; then the terminator and the data.
        private static readonly byte[] PreloginReply =
        {
            0x00, 0x00, 0x1A, 0x00, 0x06,
            0x01, 0x00, 0x20, 0x00, 0x01,
            0x02, 0x00, 0x21, 0x00, 0x01,
            0x03, 0x00, 0x22, 0x00, 0x00,
            0x04, 0x00, 0x22, 0x00, 0x01,
            0xFF,
            0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
            0x02,
            0x00,
            0x00
        };

        private readonly TcpListener listener;
        private readonly string dataFolder;

        public Server(int port, string dataFolder)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.dataFolder = dataFolder;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread thread = new Thread(() => Serve(client));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped, or the process is ending (ThreadAbortException).
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    string database = null;
                    int type;
                    byte[] message;
                    while ((message = Read(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == 0x12)
                        {
                            writer.Write(PreloginReply);
                        }
                        else if (type == 0x10)
                        {
                            database = Login(message, writer);
                        }
                        else if (type == 0x01 && database != null)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            Batch(Encoding.Unicode.GetString(message, headers, message.Length - headers), database, writer);
                        }
                        else if (type == 0x03 && database != null)
                        {
                            Rpc(message, database, writer);
                        }
                        else
                        {
                            Error(writer, 0xFD, 50000, "The SQL Server stand-in does not take TDS message type " + type);
                        }
                        Send(stream, reply.ToArray());
                        if (database == null && type == 0x10)
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client went away, or the process is ending (ThreadAbortException).
            }
        }

        /// <summary>
        /// Joins the packets of one message until the one whose status has the EOM bit; null at
        /// the end of the stream.
        /// </summary>
        private static byte[] Read(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    return null;
                }
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body))
                {
                    return null;
                }
                type = header[0];
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int count = stream.Read(buffer, done, buffer.Length - done);
                if (count == 0)
                {
                    return false;
                }
                done += count;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int count = Math.Min(PacketSize - 8, payload.Length - offset);
                int length = count + 8;
                bool last = offset + count == payload.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 };
                stream.Write(header, 0, header.Length);
                stream.Write(payload, offset, count);
                offset += count;
            }
            while (offset < payload.Length);
            stream.Flush();
        }

        /// <summary>
        /// Answers LOGIN7 and returns the login's database, or null when the login fails.
        /// </summary>
        private string Login(byte[] message, BinaryWriter writer)
        {
            // An empty database name becomes master. This stub serves master only if the data
            // folder has a master subfolder, whereas a real SQL Server always has a master
            // database.
            string database = LoginString(message, 68);
            if (database.Length == 0)
            {
                database = "master";
            }
            // The login's user name and password are never read, so any credentials succeed when
            // the database folder exists. SQL Server, by contrast, rejects a wrong login.
            if (!Directory.Exists(Path.Combine(dataFolder, database)))
            {
                Error(writer, 0xFD, 4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                return null;
            }

            string program = "SQL Server stand-in";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteString(writer, program, false);
            writer.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });

            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + 1 + Collation.Length + 1));
            writer.Write((byte)7);
            writer.Write((byte)Collation.Length);
            writer.Write(Collation);
            writer.Write((byte)0);

            Done(writer, 0xFD, 0, 0);
            return database;
        }

        private static string LoginString(byte[] message, int position)
        {
            int offset = BitConverter.ToUInt16(message, position);
            int length = BitConverter.ToUInt16(message, position + 2);
            return Encoding.Unicode.GetString(message, offset, 2 * length);
        }

        private void Batch(string sql, string database, BinaryWriter writer)
        {
            // A batch is matched as a whole against the two known statements after collapsing
            // whitespace and ignoring case. SQL Server would run any valid batch, but here even a
            // differently worded query with the same meaning gets error 50000.
            if (Is(sql, DatabasesQuery))
            {
                // Only subfolders of the data folder are listed. System databases such as master
                // and tempdb, which SQL Server always lists, appear here only if folders with
                // those names exist.
                List<string[]> rows = Directory.GetDirectories(dataFolder)
                    .Select(folder => new[] { Path.GetFileName(folder) })
                    .OrderBy(row => row[0], StringComparer.OrdinalIgnoreCase)
                    .ToList();
                Results(writer, 0xFD, new[] { "name" }, rows);
            }
            else if (Is(sql, RoutinesQuery))
            {
                List<string[]> rows = Routines(database).Select(routine => new[] { routine[0], routine[1] }).ToList();
                Results(writer, 0xFD, new[] { "specific_schema", "routine_name" }, rows);
            }
            else
            {
                Error(writer, 0xFD, 50000, "The SQL Server stand-in does not answer this SQL: " + sql);
            }
        }

        /// <summary>
        /// Answers sp_executesql (ProcID 10) with the syscomments query: its parameters @stmt,
        /// @params and @procName, each a plain NVARCHAR.
        /// </summary>
        private void Rpc(byte[] message, string database, BinaryWriter writer)
        {
            int position = BitConverter.ToInt32(message, 0);
            int procId = BitConverter.ToUInt16(message, position + 2);
            position += 6;
            List<string> values = new List<string>();
            while (position < message.Length && procId == 10)
            {
                position += 1 + 2 * message[position] + 1;
                if (message[position] != 0xE7)
                {
                    break;
                }
                int length = BitConverter.ToUInt16(message, position + 8);
                values.Add(length == 0xFFFF ? null : Encoding.Unicode.GetString(message, position + 10, length));
                position += 10 + (length == 0xFFFF ? 0 : length);
            }
            if (values.Count != 3 || !Is(values[0], CodeQuery))
            {
                Error(writer, 0xFE, 50000, "The SQL Server stand-in answers only sp_executesql with the syscomments query and plain NVARCHAR parameters.");
                return;
            }

            List<string[]> rows = new List<string[]>();
            string[] routine = Routines(database).FirstOrDefault(r => string.Equals(r[2], values[2], StringComparison.OrdinalIgnoreCase));
            if (routine != null)
            {
                string text = File.ReadAllText(Path.Combine(dataFolder, database, routine[2] + ".sql"));
                for (int start = 0; start < text.Length; start += RowChars)
                {
                    rows.Add(new[] { routine[1], text.Substring(start, Math.Min(RowChars, text.Length - start)), (rows.Count + 1).ToString() });
                }
            }
            Results(writer, 0xFE, new[] { "routine_name", "routine_definition", "colid" }, rows);
        }

        /// <summary>
        /// The database's routines, each as schema, routine name and file name without ".sql",
        /// sorted by schema, then name.
        /// </summary>
        private List<string[]> Routines(string database)
        {
            return Directory.GetFiles(Path.Combine(dataFolder, database), "*.sql")
                .Select(file => Path.GetFileNameWithoutExtension(file))
                .Where(name => name.IndexOf('.') > 0)
                .Select(name => new[] { name.Substring(0, name.IndexOf('.')), name.Substring(name.IndexOf('.') + 1), name })
                .OrderBy(routine => routine[0], StringComparer.OrdinalIgnoreCase)
                .ThenBy(routine => routine[1], StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static bool Is(string sql, string query)
        {
            return sql != null && string.Equals(Regex.Replace(sql, @"\s+", " ").Trim(), query, StringComparison.OrdinalIgnoreCase);
        }

        private static void Results(BinaryWriter writer, byte doneToken, string[] columns, List<string[]> rows)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                writer.Write((uint)0);
                writer.Write((ushort)0x0001);
                writer.Write((byte)0xE7);
                // Every column is declared NVARCHAR(4000) and sent as text, so colid arrives as a
                // string, whereas SQL Server's syscomments gives it as a smallint.
                writer.Write((ushort)(2 * RowChars));
                writer.Write(Collation);
                WriteString(writer, column, false);
            }
            foreach (string[] row in rows)
            {
                writer.Write((byte)0xD1);
                foreach (string value in row)
                {
                    writer.Write((ushort)(2 * value.Length));
                    writer.Write(Encoding.Unicode.GetBytes(value));
                }
            }
            Done(writer, doneToken, 0x0010, rows.Count);
        }

        private static void Error(BinaryWriter writer, byte doneToken, int number, string text)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write((byte)16);
            WriteString(writer, text, true);
            WriteString(writer, "", false);
            WriteString(writer, "", false);
            writer.Write(1);
            Done(writer, doneToken, 0x0002, 0);
        }

        private static void Done(BinaryWriter writer, byte token, ushort status, long rows)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0xC1);
            writer.Write(rows);
        }

        private static void WriteString(BinaryWriter writer, string text, bool longLength)
        {
            if (longLength)
            {
                writer.Write((ushort)text.Length);
            }
            else
            {
                writer.Write((byte)text.Length);
            }
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
