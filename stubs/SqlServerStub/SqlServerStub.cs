// Stand-in for Microsoft SQL Server, for running and testing this program where no SQL Server can be
// had. It is not SQL Server: it speaks the part of TDS 7.4 (MS-TDS) that System.Data.SqlClient needs
// for a SQL Server login and plain SQL batches, and hands each batch to SQLite through
// Mono.Data.Sqlite. Every database is the SQLite file <data>/<name>.db; master always exists.
// No TLS, RPC, MARS, transactions or named instances.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public class TdsServer
    {
        private const byte TABULAR_RESULT = 0x04, SQL_BATCH = 0x01, LOGIN7 = 0x10, PRELOGIN = 0x12;
        private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly string _user, _password, _dataDir;
        private readonly TcpListener _listener;

        public TdsServer(int port, string user, string password, string dataDir)
        {
            _user = user;
            _password = password;
            _dataDir = dataDir;
            // This stub listens on the loopback address only, so no other machine can reach it,
            // unlike SQL Server, which can accept connections over the network.
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            Directory.CreateDirectory(_dataDir);
            // Opening a database makes its file.
            Open("master").Dispose();
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private string DatabasePath(string name)
        {
            return Path.Combine(_dataDir, name + ".db");
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                SqliteConnection db = null;
                try
                {
                    NetworkStream stream = client.GetStream();
                    int packetSize = 4096;
                    byte type;
                    byte[] msg = ReadMessage(stream, out type);
                    if (type != PRELOGIN) return;
                    // VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS = off, terminator.
                    SendMessage(stream, packetSize, new byte[]
                    {
                        0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
                        0x03, 0x00, 0x22, 0x00, 0x04, 0x04, 0x00, 0x26, 0x00, 0x01, 0xFF,
                        0x0B, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
                    });

                    msg = ReadMessage(stream, out type);
                    if (type != LOGIN7) return;
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    string user = LoginString(msg, 40);
                    string database = LoginString(msg, 68);
                    if (database.Length == 0) database = "master";
                    // Integrated (Windows) authentication is always refused here, and only the one
                    // user and password given to the constructor can log in, unlike SQL Server,
                    // which accepts Windows logins and many SQL logins.
                    if ((msg[25] & 0x80) != 0)
                    {
                        WriteError(w, 18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
                    }
                    else if (user != _user || LoginPassword(msg) != _password)
                    {
                        WriteError(w, 18456, 14, "Login failed for user '" + user + "'.");
                    }
                    else if (!File.Exists(DatabasePath(database)))
                    {
                        WriteError(w, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                    }
                    if (reply.Length > 0)
                    {
                        WriteDone(w, DONE_ERROR, 0, 0);
                        SendMessage(stream, packetSize, reply.ToArray());
                        return;
                    }
                    int requested = BitConverter.ToInt32(msg, 8);
                    if (requested >= 512) packetSize = requested;
                    db = Open(database);
                    WriteEnvChange(w, 1, database, "master");
                    w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
                    WriteEnvChange(w, 4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
                    byte[] progName = Encoding.Unicode.GetBytes("SqlServerStub");
                    w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + progName.Length + 4));
                    w.Write((byte)1); w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    w.Write((byte)(progName.Length / 2)); w.Write(progName);
                    w.Write(new byte[] { 11, 0, 0, 0 });
                    WriteDone(w, 0, 0, 0);
                    SendMessage(stream, packetSize, reply.ToArray());

                    while (true)
                    {
                        msg = ReadMessage(stream, out type);
                        // Any other message type, such as an RPC request or an attention, ends the
                        // connection here. SQL Server instead answers RPC calls and cancels the
                        // running batch on an attention.
                        if (type != SQL_BATCH) return;
                        // The batch follows its ALL_HEADERS block, whose first four bytes are its length.
                        int headers = BitConverter.ToInt32(msg, 0);
                        string sql = Encoding.Unicode.GetString(msg, headers, msg.Length - headers);
                        reply = new MemoryStream();
                        w = new BinaryWriter(reply, Encoding.Unicode);
                        db = RunBatch(w, db, sql);
                        SendMessage(stream, packetSize, reply.ToArray());
                    }
                }
                catch (Exception)
                {
                    // The client went away or sent what this stand-in does not speak: the
                    // connection ends, the server goes on.
                }
                finally
                {
                    if (db != null) db.Dispose();
                }
            }
        }

        private SqliteConnection Open(string name)
        {
            SqliteConnection db = new SqliteConnection("Data Source=" + DatabasePath(name));
            db.Open();
            return db;
        }

        /// <summary>
        /// Runs one batch and writes its tokens; returns the connection's database afterwards, which
        /// USE changes.
        /// </summary>
        private SqliteConnection RunBatch(BinaryWriter w, SqliteConnection db, string sql)
        {
            // CREATE DATABASE and USE are only understood when one of them makes up the whole
            // batch and the name is word characters. Inside a larger batch they go on to SQLite,
            // which knows neither.
            Match create = Regex.Match(sql, @"^\s*create\s+database\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
            Match use = Regex.Match(sql, @"^\s*use\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
            bool failed = false;
            if (create.Success)
            {
                string name = create.Groups[1].Value;
                failed = File.Exists(DatabasePath(name));
                if (failed)
                    WriteError(w, 1801, 16, "Database '" + name + "' already exists. Choose a different database name.");
                else
                    Open(name).Dispose();
            }
            else if (use.Success)
            {
                string name = use.Groups[1].Value;
                failed = !File.Exists(DatabasePath(name));
                if (failed)
                {
                    WriteError(w, 911, 16, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                }
                else
                {
                    WriteEnvChange(w, 1, name, Path.GetFileNameWithoutExtension(db.DataSource));
                    db.Dispose();
                    db = Open(name);
                }
            }
            else
            {
                // Every other batch runs as SQLite SQL, so T-SQL that SQLite does not accept
                // fails. Of SQL Server's built-in values, only @@VERSION is rewritten.
                sql = Regex.Replace(sql, "@@VERSION", "('SqlServerStub, a stand-in for Microsoft SQL Server, on SQLite ' || sqlite_version())", RegexOptions.IgnoreCase);
                try
                {
                    using (SqliteCommand cmd = new SqliteCommand(sql, db))
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        bool results = false;
                        do
                        {
                            if (reader.FieldCount > 0) WriteResultSet(w, reader);
                            results |= reader.FieldCount > 0;
                        }
                        while (reader.NextResult());
                        reader.Close();
                        // As on SQL Server, a batch of SELECTs alone affects no count (-1).
                        int affected = reader.RecordsAffected;
                        WriteDone(w, affected < 0 || (results && affected == 0) ? (ushort)0 : DONE_COUNT, 0, Math.Max(affected, 0));
                        return db;
                    }
                }
                catch (SqliteException ex)
                {
                    // Each SQLite failure is reported as error 50000 with severity 16 and SQLite's
                    // own message, unlike SQL Server, which sends the number of the specific
                    // error.
                    WriteError(w, 50000, 16, ex.Message);
                    failed = true;
                }
            }
            WriteDone(w, failed ? DONE_ERROR : (ushort)0, 0, 0);
            return db;
        }

        /// <summary>
        /// Each column gets one type from its values: bigint, bit, float, varbinary(max) or
        /// nvarchar(max), the last for text and anything mixed.
        /// </summary>
        private static void WriteResultSet(BinaryWriter w, SqliteDataReader reader)
        {
            int n = reader.FieldCount;
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[n];
                reader.GetValues(values);
                rows.Add(values);
            }

            byte[] types = new byte[n];
            w.Write((byte)0x81); w.Write((ushort)n);
            for (int c = 0; c < n; c++)
            {
                bool ints = true, bools = true, numbers = true, blobs = true;
                foreach (object[] row in rows)
                {
                    object v = row[c];
                    if (v == null || v is DBNull) continue;
                    bool isInt = v is long || v is int || v is short || v is byte;
                    ints &= isInt;
                    bools &= v is bool;
                    numbers &= isInt || v is double || v is float || v is decimal;
                    blobs &= v is byte[];
                }
                types[c] = ints ? (byte)0x26 : bools ? (byte)0x68 : numbers ? (byte)0x6D : blobs ? (byte)0xA5 : (byte)0xE7;
                // Every column is flagged nullable whatever its declaration, unlike SQL Server,
                // which reports each column's real nullability and declared type.
                w.Write(0); w.Write((ushort)0x0001); w.Write(types[c]);
                if (types[c] == 0x26 || types[c] == 0x6D) w.Write((byte)8);
                else if (types[c] == 0x68) w.Write((byte)1);
                else w.Write((ushort)0xFFFF);
                if (types[c] == 0xE7) w.Write(Collation);
                string name = reader.GetName(c);
                w.Write((byte)name.Length); w.Write(Encoding.Unicode.GetBytes(name));
            }

            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < n; c++)
                {
                    object v = row[c];
                    if (v == null || v is DBNull)
                    {
                        if (types[c] == 0xA5 || types[c] == 0xE7) w.Write(ulong.MaxValue);
                        else w.Write((byte)0);
                    }
                    else if (types[c] == 0x26) { w.Write((byte)8); w.Write(Convert.ToInt64(v)); }
                    else if (types[c] == 0x68) { w.Write((byte)1); w.Write((bool)v); }
                    else if (types[c] == 0x6D) { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                    else
                    {
                        // PLP: the total length, one chunk, then the zero-length terminator.
                        byte[] data = types[c] == 0xA5 ? (byte[])v : Encoding.Unicode.GetBytes(v is DateTime
                            ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                            : Convert.ToString(v, CultureInfo.InvariantCulture));
                        // A DateTime value arrives as nvarchar text, unlike SQL Server, which
                        // sends a date or time column in its own binary type.
                        w.Write((ulong)data.Length);
                        if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                        w.Write(0);
                    }
                }
            }
            // 0xC1 marks a SELECT, whose count SqlClient leaves out of RecordsAffected.
            WriteDone(w, DONE_COUNT | DONE_MORE, 0xC1, rows.Count);
        }

        private static void WriteDone(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD); w.Write(status); w.Write(command); w.Write(count);
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            w.Write(type);
            w.Write((byte)newValue.Length); w.Write(Encoding.Unicode.GetBytes(newValue));
            w.Write((byte)oldValue.Length); w.Write(Encoding.Unicode.GetBytes(oldValue));
        }

        private static void WriteError(BinaryWriter w, int number, byte severity, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("SqlServerStub");
            w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            w.Write(number); w.Write((byte)1); w.Write(severity);
            w.Write((ushort)message.Length); w.Write(text);
            w.Write((byte)(server.Length / 2)); w.Write(server);
            w.Write((byte)0);
            // Line number and state are always 1 here, where SQL Server reports the line of the
            // batch that raised the error.
            w.Write(1);
        }

        /// <summary>A LOGIN7 text field: its offset and length in characters stand at pos.</summary>
        private static string LoginString(byte[] login, int pos)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, pos), 2 * BitConverter.ToUInt16(login, pos + 2));
        }

        /// <summary>LOGIN7 sends each password byte with its nibbles swapped, then XORed with 0xA5.</summary>
        private static string LoginPassword(byte[] login)
        {
            byte[] bytes = new byte[2 * BitConverter.ToUInt16(login, 46)];
            Array.Copy(login, BitConverter.ToUInt16(login, 44), bytes, 0, bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i] ^ 0xA5;
                bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>One message: the payloads of its packets, up to the one marked end of message.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                ReadExactly(stream, header);
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                ReadExactly(stream, data);
                payload.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return payload.ToArray();
        }

        private static void ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) throw new IOException("The client closed the connection.");
            }
        }

        private static void SendMessage(Stream stream, int packetSize, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = TABULAR_RESULT;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < payload.Length);
        }

        public static void Main(string[] args)
        {
            int port = 1433;
            string user = "sa", password = "", data = "data";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--user") user = args[i + 1];
                else if (args[i] == "--password") password = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
            }
            TdsServer server = new TdsServer(port, user, password, data);
            server.Start();
            Console.WriteLine("SqlServerStub (a stand-in for Microsoft SQL Server) listening on 127.0.0.1," + server.Port + ", data in " + Path.GetFullPath(data));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
