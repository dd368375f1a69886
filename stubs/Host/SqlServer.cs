// Stand-in for the host's SQL Server, which cannot be had here: a TDS listener on a free loopback port
// that Mono's System.Data.SqlClient reaches without encryption (the pre-login answers "not supported",
// so login and all after it stay plain). It runs the SQL batches it is sent on the host stand-in's
// SQLite database, the T-SQL turned into SQLite's dialect by a few rules, and takes SqlBulkCopy's
// metadata query and bulk loads. It understands only what the plug-in sends.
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

namespace Host
{
    public class SqlServer
    {
        const byte IntN = 0x26, DateN = 0x28, NVarChar = 0xE7;
        const int PacketSize = 4096;
        const string CollationName = "SQL_Latin1_General_CP1_CI_AS";
        // That collation on the wire: LCID 1033, case-insensitive, sort order 52.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime DayOne = new DateTime(1, 1, 1);

        // The T-SQL the plug-in sends, and SQLite's words for it.
        static readonly Tuple<Regex, string>[] Dialect =
        {
            Rule(@"\[?dbo\]?\.", ""),
            Rule(@"\bON\s*\[PRIMARY\]", ""),
            Rule(@"^\s*truncate\s+table\b", "DELETE FROM"),
            Rule(@"\bINFORMATION_SCHEMA\.TABLES\b", "(SELECT name AS TABLE_NAME, 'dbo' AS TABLE_SCHEMA FROM sqlite_master WHERE type = 'table')")
        };
        static readonly Regex Condition = new Regex(@"^\s*if\s+(not\s+)?exists\s*\(", RegexOptions.IgnoreCase);
        // SqlBulkCopy first asks for the transaction count, the target's columns and their collations.
        static readonly Regex BulkQuery = new Regex(@"^select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF exec ", RegexOptions.IgnoreCase);
        static readonly Regex BulkInsert = new Regex(@"^insert bulk (\S+) \(", RegexOptions.IgnoreCase);

        readonly string database;
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>Listens on a free loopback port for connections to the SQLite database.</summary>
        public SqlServer(string database)
        {
            this.database = database;
            listener.Start();
            ConnectionString = "Data Source=127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port + ";User ID=host;Password=host;Pooling=false";
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>What a SqlConnection opens this server with.</summary>
        public string ConnectionString { get; }

        static Tuple<Regex, string> Rule(string tsql, string sqlite)
        {
            return Tuple.Create(new Regex(tsql, RegexOptions.IgnoreCase), sqlite);
        }

        static string ToSqlite(string tsql)
        {
            return Dialect.Aggregate(tsql, (sql, rule) => rule.Item1.Replace(sql, rule.Item2));
        }

        /// <summary>One connection: its messages and the answers, until the client closes it.</summary>
        void Serve(TcpClient client)
        {
            string bulkTable = null;
            using (client)
            using (Stream stream = client.GetStream())
            using (SqliteConnection db = new SqliteConnection(database))
            {
                db.Open();
                byte type;
                byte[] message;
                while ((message = Receive(stream, out type)) != null)
                {
                    Tokens reply = new Tokens();
                    try
                    {
                        if (type == 0x12)
                            // Pre-login: version 16.0 at offset 11, encryption 2 (not supported) at 17.
                            reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        else if (type == 0x10)
                            Login(reply);
                        else if (type == 0x01)
                        {
                            // A SQL batch: its headers, then the text.
                            int headers = BitConverter.ToInt32(message, 0);
                            bulkTable = Batch(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), reply) ?? bulkTable;
                        }
                        else if (type == 0x07)
                            BulkLoad(db, bulkTable, new BinaryReader(new MemoryStream(message)), reply);
                        else if (type == 0x06)
                            // An attention, which SqlBulkCopy sends as it ends: acknowledged.
                            reply.Done(0x20, 0);
                    }
                    catch (Exception ex)
                    {
                        reply = new Tokens();
                        reply.Token(0xAA, t =>
                        {
                            t.Write(50000);
                            t.Write((byte)1);
                            t.Write((byte)16);
                            t.Text(ex.Message, true);
                            t.Text("host");
                            t.Text("");
                            t.Write(1);
                        });
                        reply.Done(2, 0);
                    }
                    Send(stream, reply.ToArray());
                }
            }
        }

        /// <summary>Any login is taken: TDS 7.4, and the collation of text.</summary>
        static void Login(Tokens reply)
        {
            reply.Token(0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0, 0, 4 });
                t.Text("Host");
                t.Write(new byte[] { 16, 0, 0, 0 });
            });
            reply.Token(0xE3, t =>
            {
                t.Write((byte)7);
                t.Write((byte)Collation.Length);
                t.Write(Collation);
                t.Write((byte)0);
            });
            reply.Done(0, 0);
        }

        /// <summary>Runs a batch; the table of an "insert bulk", whose rows come next.</summary>
        static string Batch(SqliteConnection db, string sql, Tokens reply)
        {
            Match m = BulkInsert.Match(sql);
            if (m.Success)
            {
                reply.Done(0, 0);
                return ToSqlite(m.Groups[1].Value);
            }
            m = BulkQuery.Match(sql);
            if (m.Success)
            {
                reply.Result(new[] { new Column("", IntN) }, new List<object[]> { new object[] { 0 } }, true);
                Column[] columns = Schema(db, ToSqlite(m.Groups[1].Value));
                reply.Result(columns, new List<object[]>(), true);
                reply.Result(new[] { new Column("colid", IntN), new Column("name", NVarChar), new Column("tds_collation", NVarChar), new Column("collation_name", NVarChar) },
                    columns.Select((c, i) => new object[] { i + 1, c.Name, null, CollationName }).ToList(), false);
                return null;
            }
            sql = ToSqlite(sql);
            m = Condition.Match(sql);
            if (m.Success)
            {
                // "if [not] exists(query) statement": the statement runs when the condition holds.
                int end = m.Length;
                for (int depth = 1; depth > 0; end++)
                    depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                bool exists = Convert.ToInt64(new SqliteCommand("SELECT EXISTS(" + sql.Substring(m.Length, end - 1 - m.Length) + ")", db).ExecuteScalar()) == 1;
                if (exists == m.Groups[1].Success)
                {
                    reply.Done(0, 0);
                    return null;
                }
                sql = sql.Substring(end);
            }
            using (SqliteDataReader r = new SqliteCommand(sql, db).ExecuteReader())
            {
                List<object[]> rows = new List<object[]>();
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(row);
                }
                if (r.FieldCount == 0)
                    reply.Done(r.RecordsAffected < 0 ? 0 : 0x10, Math.Max(r.RecordsAffected, 0));
                else
                    reply.Result(Enumerable.Range(0, r.FieldCount).Select(i => new Column(r.GetName(i),
                        TypeOf(r.GetDataTypeName(i), rows.Select(row => row[i]).FirstOrDefault(v => v != DBNull.Value)))).ToArray(), rows, false);
            }
            return null;
        }

        /// <summary>The table's columns, as its declared types name them.</summary>
        static Column[] Schema(SqliteConnection db, string table)
        {
            List<Column> columns = new List<Column>();
            using (SqliteDataReader r = new SqliteCommand("PRAGMA table_info(" + table + ")", db).ExecuteReader())
                while (r.Read())
                {
                    // SQLite keeps "[nvarchar](255)" as "nvarchar](255".
                    Match size = Regex.Match(r["type"].ToString(), @"\((\d+)");
                    columns.Add(new Column(r["name"].ToString(), TypeOf(r["type"].ToString(), null)) { Length = size.Success ? 2 * int.Parse(size.Groups[1].Value) : 8000 });
                }
            if (columns.Count == 0)
                throw new InvalidOperationException("Invalid object name '" + table + "'.");
            return columns.ToArray();
        }

        static byte TypeOf(string declared, object sample)
        {
            string kind = String.IsNullOrEmpty(declared) ? (sample is long ? "INT" : sample is DateTime ? "DATE" : "") : declared.ToUpperInvariant();
            return kind.Contains("INT") ? IntN : kind.Contains("DATE") ? DateN : NVarChar;
        }

        /// <summary>A bulk load: the columns as the client describes them, then its rows, into the table.</summary>
        static void BulkLoad(SqliteConnection db, string table, BinaryReader r, Tokens reply)
        {
            r.ReadByte();
            Column[] columns = new Column[r.ReadUInt16()];
            for (int i = 0; i < columns.Length; i++)
            {
                r.ReadBytes(6);
                byte type = r.ReadByte();
                r.ReadBytes(type == IntN ? 1 : type == NVarChar ? 7 : 0);
                columns[i] = new Column(Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte())), type);
            }
            int count = 0;
            using (SqliteTransaction transaction = db.BeginTransaction())
            {
                SqliteCommand insert = new SqliteCommand("INSERT INTO " + table + " (" + String.Join(", ", columns.Select(c => "[" + c.Name + "]"))
                    + ") VALUES (" + String.Join(", ", columns.Select((c, i) => "@p" + i)) + ")", db, transaction);
                for (; r.ReadByte() == 0xD1; count++)
                {
                    insert.Parameters.Clear();
                    for (int i = 0; i < columns.Length; i++)
                    {
                        int length = columns[i].Type == NVarChar ? r.ReadUInt16() : r.ReadByte();
                        byte[] v = length == 0xFFFF ? null : r.ReadBytes(length);
                        insert.Parameters.AddWithValue("@p" + i, v == null || (length == 0 && columns[i].Type != NVarChar) ? DBNull.Value
                            : columns[i].Type == IntN ? BitConverter.ToInt32(v, 0)
                            : columns[i].Type == DateN ? DayOne.AddDays(v[0] | v[1] << 8 | v[2] << 16) : (object)Encoding.Unicode.GetString(v));
                    }
                    insert.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            reply.Done(0x10, count);
        }

        /// <summary>A message: the bodies of its packets up to the last one; null once the client is gone.</summary>
        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(stream, header))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - header.Length];
                if (!Fill(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        /// <summary>Reads the buffer full; false once the client has closed or dropped the connection.</summary>
        static bool Fill(Stream stream, byte[] buffer)
        {
            try
            {
                for (int n = 0, read; n < buffer.Length; n += read)
                    if ((read = stream.Read(buffer, n, buffer.Length - n)) == 0)
                        return false;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>Sends a reply in packets of the default size, the last one marked.</summary>
        static void Send(Stream stream, byte[] data)
        {
            for (int at = 0, id = 1; ; id++)
            {
                int n = Math.Min(PacketSize - 8, data.Length - at);
                bool last = at + n == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 }, 0, 8);
                stream.Write(data, at, n);
                at += n;
                if (last)
                    return;
            }
        }

        class Column
        {
            public Column(string name, byte type) { Name = name; Type = type; }

            public string Name { get; }
            public byte Type { get; }
            public int Length { get; set; } = 8000;
        }

        /// <summary>The tokens of a reply.</summary>
        class Tokens : BinaryWriter
        {
            public Tokens() : base(new MemoryStream()) { }

            public byte[] ToArray() { return ((MemoryStream)BaseStream).ToArray(); }

            /// <summary>UTF-16 text behind its length in characters: one byte, or two when wide.</summary>
            public void Text(string s, bool wide = false)
            {
                if (wide)
                    Write((ushort)s.Length);
                else
                    Write((byte)s.Length);
                Write(Encoding.Unicode.GetBytes(s));
            }

            /// <summary>A token whose body follows its length.</summary>
            public void Token(byte type, Action<Tokens> body)
            {
                using (Tokens t = new Tokens())
                {
                    body(t);
                    byte[] b = t.ToArray();
                    Write(type);
                    Write((ushort)b.Length);
                    Write(b);
                }
            }

            /// <summary>Ends a statement: status 1 more follow, 2 error, 0x10 the count holds, 0x20 attention.</summary>
            public void Done(int status, long count)
            {
                Write((byte)0xFD);
                Write((ushort)status);
                Write((ushort)0);
                Write(count);
            }

            /// <summary>A result set: the columns, their rows and its end.</summary>
            public void Result(Column[] columns, List<object[]> rows, bool more)
            {
                Write((byte)0x81);
                Write((ushort)columns.Length);
                foreach (Column c in columns)
                {
                    Write(0);
                    Write((ushort)1);
                    Write(c.Type);
                    if (c.Type == IntN)
                        Write((byte)4);
                    else if (c.Type == NVarChar)
                    {
                        Write((ushort)c.Length);
                        Write(Collation);
                    }
                    Text(c.Name);
                }
                foreach (object[] row in rows)
                {
                    Write((byte)0xD1);
                    for (int i = 0; i < columns.Length; i++)
                        Value(columns[i].Type, row[i] == DBNull.Value ? null : row[i]);
                }
                Done(more ? 0x11 : 0x10, rows.Count);
            }

            void Value(byte type, object v)
            {
                if (type == NVarChar)
                {
                    byte[] s = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    Write((ushort)(s == null ? 0xFFFF : s.Length));
                    if (s != null)
                        Write(s);
                }
                else if (v == null)
                    Write((byte)0);
                else if (type == IntN)
                {
                    Write((byte)4);
                    Write(Convert.ToInt32(v));
                }
                else
                {
                    int days = (Convert.ToDateTime(v, CultureInfo.InvariantCulture) - DayOne).Days;
                    Write((byte)3);
                    Write((byte)days);
                    Write((ushort)(days >> 8));
                }
            }
        }
    }
}
