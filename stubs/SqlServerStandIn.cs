// A stand-in for Microsoft SQL Server, which no machine here has. It answers TDS 7.4 on 127.0.0.1
// and hands the SQL on to SQLite, one SQLite file (<database>.db) per database in its data folder.
// It speaks only what the program sends through System.Data.SqlClient: PRELOGIN without encryption,
// LOGIN7, SQL batches, sp_executesql RPCs and SqlBulkCopy's bulk loads. The few T-SQL forms that
// SQLite lacks (TOP, NEWID(), N'' literals, FMTONLY, sp_tablecollations_100) are rewritten.
//
// Usage: SqlServerStandIn.exe <port> <data folder> [script.sql ...]
// Each script runs against the database named by its file name, or by its USE lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn {
    /// <summary>
    /// Accepts TDS connections and runs their requests against SQLite.
    /// </summary>
    public class TdsServer {

        #region Fields

        /// <summary>SQLite is used by one request at a time.</summary>
        private static readonly object Gate = new object();

        /// <summary>Collation sent for every character column: Latin1_General_CI_AS.</summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly string folder;

        private readonly TcpListener listener;

        #endregion Fields

        #region Constructors

        /// <summary>Starts listening on 127.0.0.1.</summary>
        /// <param name="port">The port, or 0 for any free one.</param>
        /// <param name="folder">The folder that holds the database files.</param>
        public TdsServer(int port, string folder) {
            this.folder = folder;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        #endregion Constructors

        #region Properties

        /// <summary>Gets the port the server listens on.</summary>
        public int Port {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        #endregion Properties

        #region Methods

        public static void Main(string[] args) {
            foreach (string script in args.Skip(2)) {
                RunScript(args[1], script);
            }
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs a T-SQL script, creating the databases it names.
        /// </summary>
        /// <param name="folder">The folder that holds the database files.</param>
        /// <param name="path">The script; its file name names the database until a USE line.</param>
        public static void RunScript(string folder, string path) {
            Directory.CreateDirectory(folder);
            string[] parts = Regex.Split(File.ReadAllText(path), @"^\s*USE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            string database = Path.GetFileNameWithoutExtension(path);
            for (int i = 0; i < parts.Length; i++) {
                if (i % 2 == 1) {
                    database = parts[i];
                } else if (Regex.Replace(parts[i], "--.*", "").Trim().Length > 0) {
                    lock (Gate) {
                        using (SqliteConnection connection = Open(folder, database)) {
                            using (SqliteCommand command = connection.CreateCommand()) {
                                command.CommandText = Translate(parts[i]);
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        private static SqliteConnection Open(string folder, string database) {
            SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(folder, database + ".db"));
            connection.Open();
            return connection;
        }

        private void Accept() {
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers one client's messages until it disconnects.
        /// </summary>
        private void Serve(TcpClient client) {
            SqliteConnection database = null;
            string bulkTable = null;
            try {
                using (client) {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null) {
                        Reply reply = new Reply();
                        switch (type) {
                            case 0x12:
                                reply.PreLogin();
                                break;
                            case 0x10:
                                database = Login(message, reply);
                                break;
                            case 0x01:
                                // A SQL batch: ALL_HEADERS, then the text.
                                string sql = Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0));
                                // Only the table name of INSERT BULK is used here; its column list
                                // and WITH options are ignored, while SQL Server applies options
                                // such as CHECK_CONSTRAINTS and FIRE_TRIGGERS.
                                Match bulk = Regex.Match(sql, @"^\s*insert\s+bulk\s+\[?(\w+)\]?", RegexOptions.IgnoreCase);
                                if (bulk.Success) {
                                    bulkTable = bulk.Groups[1].Value;
                                    reply.Done(0, 0, 0xFD);
                                } else {
                                    Execute(database, sql, new Dictionary<string, object>(), reply, 0xFD, 0xFD);
                                }
                                break;
                            case 0x03:
                                ExecuteRpc(database, message, reply);
                                break;
                            case 0x07:
                                BulkLoad(database, bulkTable, message, reply);
                                break;
                            case 0x06:
                                reply.Done(0x20, 0, 0xFD);
                                break;
                        }
                        reply.Send(stream);
                        if (type == 0x10 && database == null) {
                            break;
                        }
                    }
                }
            } catch (IOException) {
            } finally {
                if (database != null) {
                    database.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message.
        /// </summary>
        /// <returns>The message's payload, or null when the client has gone.</returns>
        private static byte[] ReadMessage(Stream stream, out byte type) {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do {
                if (!ReadFully(stream, header, 8)) {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length)) {
                    return null;
                }
                payload.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return payload.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count) {
            for (int read = 0, n; read < count; read += n) {
                if ((n = stream.Read(buffer, read, count - read)) == 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts a LOGIN7 to a database that has a file here, as any user.
        /// </summary>
        /// <returns>The open database, or null when the login failed.</returns>
        private SqliteConnection Login(byte[] message, Reply reply) {
            // No password is read or checked and any user name is accepted, while SQL Server
            // authenticates each login; here a login fails only when its database has no .db file
            // in the folder.
            string user = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 40), 2 * BitConverter.ToUInt16(message, 42));
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
            if (database.Length == 0 || !File.Exists(Path.Combine(folder, database + ".db"))) {
                reply.Error(18456, 14, "Cannot open database \"" + database + "\" requested by the login. Login failed for user '" + user + "'.");
                reply.Done(0x02, 0, 0xFD);
                return null;
            }
            reply.EnvChange(1, database, "master");
            reply.Token(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
            // The packet size is always 4096 here, whatever size LOGIN7 asks for, while SQL Server
            // can take the size the client requests.
            reply.EnvChange(4, "4096", "4096");
            reply.Token(0xAD, w => {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                Reply.BVarChar(w, "SQL Server stand-in");
                w.Write(new byte[] { 16, 0, 0, 0 });
            });
            reply.Done(0, 0, 0xFD);
            return Open(folder, database);
        }

        /// <summary>
        /// Runs an sp_executesql RPC: its statement, its parameter list and then its values.
        /// </summary>
        private static void ExecuteRpc(SqliteConnection database, byte[] message, Reply reply) {
            int pos = BitConverter.ToInt32(message, 0);
            ushort nameLength = BitConverter.ToUInt16(message, pos);
            pos += nameLength == 0xFFFF ? 4 : 2 + 2 * nameLength;
            pos += 2;
            string sql = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            for (int index = 0; pos < message.Length; index++) {
                string name = Encoding.Unicode.GetString(message, pos + 1, 2 * message[pos]);
                pos += 2 + 2 * message[pos];
                object value = ReadValue(message, ref pos, ReadTypeInfo(message, ref pos));
                if (index == 0) {
                    sql = (string)value;
                } else if (index > 1) {
                    parameters[name] = value;
                }
            }
            Execute(database, sql, parameters, reply, 0xFF, 0xFE);
        }

        /// <summary>
        /// Inserts the rows of a bulk load into the table that the preceding INSERT BULK named.
        /// </summary>
        private static void BulkLoad(SqliteConnection database, string table, byte[] message, Reply reply) {
            int pos = 1;
            int count = BitConverter.ToUInt16(message, pos);
            pos += 2;
            List<KeyValuePair<string, TypeInfo>> columns = new List<KeyValuePair<string, TypeInfo>>();
            for (int i = 0; i < count; i++) {
                pos += 6;
                TypeInfo info = ReadTypeInfo(message, ref pos);
                columns.Add(new KeyValuePair<string, TypeInfo>(Encoding.Unicode.GetString(message, pos + 1, 2 * message[pos]), info));
                pos += 1 + 2 * message[pos];
            }
            string insert = "insert into [" + table + "] (" + string.Join(", ", columns.Select(c => "[" + c.Key + "]"))
                + ") values (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            int rows = 0;
            try {
                lock (Gate) {
                    using (SqliteTransaction transaction = database.BeginTransaction()) {
                        while (message[pos++] == 0xD1) {
                            using (SqliteCommand command = database.CreateCommand()) {
                                command.CommandText = insert;
                                for (int i = 0; i < columns.Count; i++) {
                                    command.Parameters.Add(new SqliteParameter("@p" + i, ReadValue(message, ref pos, columns[i].Value) ?? DBNull.Value));
                                }
                                command.ExecuteNonQuery();
                                rows++;
                            }
                        }
                        transaction.Commit();
                    }
                }
                reply.Done(0x10, rows, 0xFD);
            } catch (Exception e) {
                reply.Failed(e, 0xFD);
            }
        }

        /// <summary>
        /// Runs T-SQL against SQLite and writes its result sets, each followed by a DONE token.
        /// </summary>
        private static void Execute(SqliteConnection database, string sql, Dictionary<string, object> parameters, Reply reply, byte innerDone, byte lastDone) {
            try {
                // All requests from every connection, and the scripts RunScript runs, wait on this
                // one lock, so they run one after another, while SQL Server runs sessions side by
                // side.
                lock (Gate) {
                    using (SqliteCommand command = database.CreateCommand()) {
                        command.CommandText = Translate(sql);
                        foreach (KeyValuePair<string, object> parameter in parameters) {
                            command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value ?? DBNull.Value));
                        }
                        using (SqliteDataReader reader = command.ExecuteReader()) {
                            do {
                                if (reader.FieldCount > 0) {
                                    reply.Done(0x11, reply.ResultSet(reader), innerDone);
                                }
                            } while (reader.NextResult());
                            reply.Done(reader.RecordsAffected >= 0 ? (ushort)0x10 : (ushort)0, Math.Max(0, reader.RecordsAffected), lastDone);
                        }
                    }
                }
            } catch (Exception e) {
                reply.Failed(e, lastDone);
            }
        }

        /// <summary>
        /// Rewrites the T-SQL forms that SQLite lacks.
        /// </summary>
        private static string Translate(string sql) {
            if (Regex.IsMatch(sql, @"^\s*create\s+table", RegexOptions.IgnoreCase | RegexOptions.Multiline)) {
                // SQL Server compares uniqueidentifiers whatever case they were written in.
                sql = Regex.Replace(sql, @"\buniqueidentifier\b", "uniqueidentifier collate nocase", RegexOptions.IgnoreCase);
            }
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"SET\s+FMTONLY\s+ON\s+(select\s+\*\s+from\s+\S+)\s+SET\s+FMTONLY\s+OFF", "$1 limit 0;", RegexOptions.IgnoreCase);
            // Every column is reported with a null collation here, while SQL Server's
            // sp_tablecollations_100 returns each column's collation.
            sql = Regex.Replace(sql, @"exec\s+\S*sp_tablecollations_\d+\s+N'[^']*?\[?(\w+)\]?'",
                "select cid colid, name, null tds_collation, null collation_name from pragma_table_info('$1')", RegexOptions.IgnoreCase);
            // @@trancount always reads as 0 here, even inside an open transaction, while SQL
            // Server returns the number of open transactions.
            sql = Regex.Replace(sql, @"@@trancount", "0", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"\bNEWID\(\)",
                "(select lower(substr(h, 1, 8) || '-' || substr(h, 9, 4) || '-' || substr(h, 13, 4) || '-' || substr(h, 17, 4) || '-' || substr(h, 21)) from (select hex(randomblob(16)) h))",
                RegexOptions.IgnoreCase);
            // TOP is rewritten only when the whole text begins with SELECT TOP, and LIMIT is then
            // appended at the very end of the text; T-SQL also allows TOP in subqueries, UPDATE
            // and DELETE, and those reach SQLite unchanged.
            return Regex.Replace(sql, @"^\s*select\s+top\s*\(?(\d+)\)?\s+(.*?)[\s;]*$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static TypeInfo ReadTypeInfo(byte[] message, ref int pos) {
            TypeInfo info = new TypeInfo { Type = message[pos++] };
            if (info.Type == 0xE7) {
                info.Length = BitConverter.ToUInt16(message, pos);
                pos += 2 + Collation.Length;
            } else {
                info.Length = message[pos++];
            }
            return info;
        }

        /// <summary>
        /// Reads a parameter or bulk value as the value SQLite stores.
        /// </summary>
        private static object ReadValue(byte[] message, ref int pos, TypeInfo info) {
            if (info.Type == 0xE7) {
                int bytes = BitConverter.ToUInt16(message, pos);
                pos += 2;
                if (bytes == 0xFFFF) {
                    return null;
                }
                pos += bytes;
                return Encoding.Unicode.GetString(message, pos - bytes, bytes);
            }
            int length = message[pos++];
            pos += length;
            if (length == 0) {
                return null;
            }
            int start = pos - length;
            switch (info.Type) {
                case 0x24:
                    return new Guid(message.Skip(start).Take(16).ToArray()).ToString();
                case 0x6D:
                    return BitConverter.ToDouble(message, start);
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(message, start))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(message, start + 4) * (TimeSpan.TicksPerSecond / 300.0)));
                // Values of any other TDS type, int among them, are refused here, while SQL Server
                // accepts parameters and bulk columns of those types.
                default:
                    throw new NotSupportedException("TDS type 0x" + info.Type.ToString("X2"));
            }
        }

        #endregion Methods

        /// <summary>A column's or parameter's TDS type and length.</summary>
        private struct TypeInfo {
            public byte Type;
            public int Length;
        }

        /// <summary>
        /// Builds the tokens of one reply and sends them as packets of 4096 bytes at most.
        /// </summary>
        private class Reply {

            private readonly MemoryStream tokens = new MemoryStream();

            private readonly BinaryWriter writer;

            public Reply() {
                writer = new BinaryWriter(tokens);
            }

            public static void BVarChar(BinaryWriter w, string value) {
                w.Write((byte)value.Length);
                w.Write(Encoding.Unicode.GetBytes(value));
            }

            /// <summary>Answers PRELOGIN: version 16.0, no encryption, no MARS.</summary>
            public void PreLogin() {
                // The reply is fixed and the client's PRELOGIN is not read, so encryption is never
                // agreed, while SQL Server can negotiate TLS when a client asks for it.
                writer.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
                writer.Write(new byte[] { 16, 0, 0, 0, 0, 0, 2, 0, 0 });
            }

            public void Token(byte type, Action<BinaryWriter> body) {
                MemoryStream buffer = new MemoryStream();
                body(new BinaryWriter(buffer));
                writer.Write(type);
                writer.Write((ushort)buffer.Length);
                writer.Write(buffer.ToArray());
            }

            public void EnvChange(byte type, string newValue, string oldValue) {
                Token(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });
            }

            public void Error(int number, byte severity, string text) {
                Token(0xAA, w => {
                    w.Write(number);
                    w.Write((byte)1);
                    w.Write(severity);
                    w.Write((ushort)text.Length);
                    w.Write(Encoding.Unicode.GetBytes(text));
                    BVarChar(w, "stand-in");
                    BVarChar(w, "");
                    w.Write(1);
                });
            }

            /// <summary>Replaces what was written with an error, as a failed statement does.</summary>
            public void Failed(Exception e, byte doneToken) {
                tokens.SetLength(0);
                // Any failure becomes error 50000 at severity 16 with the SQLite message, while
                // SQL Server raises a number and text specific to each error.
                Error(50000, 16, e.Message);
                Done(0x02, 0, doneToken);
            }

            public void Done(ushort status, long count, byte token) {
                writer.Write(token);
                writer.Write(status);
                writer.Write((ushort)0);
                writer.Write(count);
            }

            /// <summary>
            /// Writes a result set's COLMETADATA and ROW tokens. Column types follow the declared
            /// SQLite types, or the values where a column has none.
            /// </summary>
            /// <returns>The number of rows.</returns>
            public int ResultSet(SqliteDataReader reader) {
                List<object[]> rows = new List<object[]>();
                while (reader.Read()) {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                TypeInfo[] types = new TypeInfo[reader.FieldCount];
                writer.Write((byte)0x81);
                writer.Write((ushort)types.Length);
                for (int i = 0; i < types.Length; i++) {
                    object sample = rows.Select(r => r[i]).FirstOrDefault(v => v != DBNull.Value);
                    types[i] = TypeOf((reader.GetDataTypeName(i) ?? "").ToLowerInvariant(), sample);
                    writer.Write(0);
                    writer.Write((ushort)0x0009);
                    writer.Write(types[i].Type);
                    if (types[i].Type == 0xE7) {
                        writer.Write((ushort)8000);
                        writer.Write(Collation);
                    } else {
                        writer.Write((byte)types[i].Length);
                    }
                    BVarChar(writer, reader.GetName(i));
                }
                foreach (object[] row in rows) {
                    writer.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++) {
                        WriteValue(types[i], row[i]);
                    }
                }
                return rows.Count;
            }

            private static TypeInfo TypeOf(string declared, object sample) {
                if (declared.Contains("uniqueidentifier")) {
                    return new TypeInfo { Type = 0x24, Length = 16 };
                } else if (declared.Contains("date")) {
                    return new TypeInfo { Type = 0x6F, Length = 8 };
                } else if (declared.Contains("bit")) {
                    return new TypeInfo { Type = 0x68, Length = 1 };
                } else if (declared.Contains("int") || (declared.Length == 0 && sample is long)) {
                    return new TypeInfo { Type = 0x26, Length = 4 };
                } else if (declared.Contains("float")) {
                    return new TypeInfo { Type = 0x6D, Length = 8 };
                }
                return new TypeInfo { Type = 0xE7 };
            }

            private void WriteValue(TypeInfo type, object value) {
                if (value == null || value == DBNull.Value) {
                    if (type.Type == 0xE7) {
                        writer.Write((ushort)0xFFFF);
                    } else {
                        writer.Write((byte)0);
                    }
                    return;
                }
                byte[] data;
                switch (type.Type) {
                    case 0x24:
                        data = (value is Guid ? (Guid)value : new Guid(value.ToString())).ToByteArray();
                        break;
                    case 0x6F:
                        DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                        TimeSpan since = date - new DateTime(1900, 1, 1);
                        data = BitConverter.GetBytes(since.Days).Concat(BitConverter.GetBytes((uint)Math.Round((since - TimeSpan.FromDays(since.Days)).Ticks / (TimeSpan.TicksPerSecond / 300.0)))).ToArray();
                        break;
                    case 0x68:
                        data = new[] { Convert.ToBoolean(value) ? (byte)1 : (byte)0 };
                        break;
                    case 0x26:
                        data = BitConverter.GetBytes(Convert.ToInt32(value));
                        break;
                    case 0x6D:
                        data = BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        break;
                    default:
                        data = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        writer.Write((ushort)data.Length);
                        writer.Write(data);
                        return;
                }
                writer.Write((byte)data.Length);
                writer.Write(data);
            }

            public void Send(Stream stream) {
                byte[] all = tokens.ToArray();
                int offset = 0;
                do {
                    int size = Math.Min(4096 - 8, all.Length - offset);
                    byte[] packet = new byte[size + 8];
                    packet[0] = 0x04;
                    packet[1] = (byte)(offset + size == all.Length ? 0x01 : 0x00);
                    packet[2] = (byte)(packet.Length >> 8);
                    packet[3] = (byte)packet.Length;
                    Buffer.BlockCopy(all, offset, packet, 8, size);
                    stream.Write(packet, 0, packet.Length);
                    offset += size;
                } while (offset < all.Length);
            }
        }
    }
}
