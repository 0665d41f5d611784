// Stand-in for SQL Server: runs the given .sql scripts into an in-memory SQLite database and answers
// System.Data.SqlClient on 127.0.0.1 with the part of TDS 7.4 it needs (pre-login without encryption,
// login, SQL batches). The only translation is dropping "name.dbo." and "dbo." qualifiers.
// Usage: mono SqlServer.exe [--port N] db/schema.sql [more .sql files]
namespace SqlServerStandIn
{
    using Mono.Data.Sqlite;
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public static class Program
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection db;

        public static void Main(string[] args)
        {
            int port = 1433;
            int first = 0;
            if (args.Length > 1 && args[0] == "--port")
            {
                port = int.Parse(args[1]);
                first = 2;
            }
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            for (int i = first; i < args.Length; i++)
            {
                using (SqliteCommand command = new SqliteCommand(Translate(File.ReadAllText(args[i])), db))
                {
                    command.ExecuteNonQuery();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(delegate() { Serve(client); }) { IsBackground = true }.Start();
            }
        }

        private static string Translate(string sql)
        {
            // Only the qualifiers are rewritten, so T-SQL that SQLite does not accept fails with
            // SQLite's own error, and every database name lands in the one in-memory database,
            // where SQL Server would resolve each named database.
            return Regex.Replace(sql, @"\b(\w+\.)?dbo\.", "", RegexOptions.IgnoreCase);
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION (6 bytes) and ENCRYPTION = 2, not supported.
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 12, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            // Any login is accepted: the user, password and database in the login
                            // packet are never read and the reply always names master, whereas SQL
                            // Server checks the credentials and switches to the requested
                            // database.
                            Token(w, 0xE3, delegate(BinaryWriter t) { t.Write((byte)1); BVarChar(t, "master"); BVarChar(t, "master"); });
                            Token(w, 0xE3, delegate(BinaryWriter t) { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                            Token(w, 0xAD, delegate(BinaryWriter t) { t.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarChar(t, "SqlServerStandIn"); t.Write(new byte[] { 12, 0, 0, 0 }); });
                            Done(w, 0, 0);
                        }
                        else if (type == 0x01)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            Batch(Encoding.Unicode.GetString(message, headers, message.Length - headers), reply);
                        }
                        else
                        {
                            // Other packet types, such as the RPC requests SqlClient sends for
                            // parameterized commands or stored procedures, get no reply here,
                            // while SQL Server executes them.
                            continue;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header))
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                ReadFully(stream, body);
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
            {
                if ((n = stream.Read(buffer, done, buffer.Length - done)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte packet = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(4096 - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0 }, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }

        private static void Batch(string sql, MemoryStream reply)
        {
            BinaryWriter w = new BinaryWriter(reply);
            // All connections share one SQLite database and run one batch at a time, whereas SQL
            // Server runs sessions concurrently, each with its own state.
            lock (db)
            {
                try
                {
                    using (SqliteCommand command = new SqliteCommand(Translate(sql), db))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                ResultSet(reader, w);
                            }
                        }
                        while (reader.NextResult());
                        Done(w, 0x10, Math.Max(0, reader.RecordsAffected));
                    }
                }
                catch (Exception e)
                {
                    reply.SetLength(0);
                    Token(w, 0xAA, delegate(BinaryWriter t)
                    {
                        // Every failure is reported as error 50000, state 1, severity 15 with
                        // SQLite's message text, rather than SQL Server's own error number and
                        // message for the fault.
                        t.Write(50000);
                        t.Write((byte)1);
                        t.Write((byte)15);
                        t.Write((ushort)e.Message.Length);
                        t.Write(Encoding.Unicode.GetBytes(e.Message));
                        BVarChar(t, "SqlServerStandIn");
                        BVarChar(t, "");
                        t.Write(1);
                    });
                    Done(w, 0x02, 0);
                }
            }
        }

        // COLMETADATA, one ROW token a row, DONE with the row count. Types by declared type:
        // INT -> INTN, BINARY/BLOB -> BIGVARBINARY, anything else -> NVARCHAR.
        private static void ResultSet(SqliteDataReader reader, BinaryWriter w)
        {
            char[] kinds = new char[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                string declared = (reader.GetDataTypeName(i) ?? "").ToUpperInvariant();
                kinds[i] = declared.Contains("INT") ? 'i' : declared.Contains("BINARY") || declared.Contains("BLOB") ? 'b' : 's';
                w.Write(0);
                w.Write((ushort)1);
                if (kinds[i] == 'i')
                {
                    w.Write(new byte[] { 0x26, 4 });
                }
                else
                {
                    w.Write(kinds[i] == 'b' ? (byte)0xA5 : (byte)0xE7);
                    w.Write((ushort)8000);
                    if (kinds[i] == 's')
                    {
                        w.Write(Collation);
                    }
                }
                BVarChar(w, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object value = reader.GetValue(i);
                    if (kinds[i] == 'i')
                    {
                        w.Write(value is DBNull ? (byte)0 : (byte)4);
                        if (!(value is DBNull))
                        {
                            w.Write(Convert.ToInt32(value));
                        }
                        continue;
                    }
                    byte[] bytes = value is DBNull ? null : kinds[i] == 'b' ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write(bytes == null ? (ushort)0xFFFF : (ushort)bytes.Length);
                    w.Write(bytes ?? new byte[0]);
                }
            }
            Done(w, 0x11, rows);
        }

        private static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
