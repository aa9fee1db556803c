// Stand-in for SQL Server, which cannot be had on these machines: a TDS 7.4 listener bound to
// 127.0.0.1 that hands the SQL to SQLite (Mono.Data.Sqlite), one database file per Initial Catalog in
// the data folder and one SQLite connection per client connection. It answers only what the
// updater's System.Data.SqlClient needs: PRELOGIN (no encryption), LOGIN7, SQL batches, RPC
// sp_executesql with NVARCHAR and INTN parameters, and begin / commit / rollback requests.
// Usage: mono SqlServerStandIn.exe <port> <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2) { Console.WriteLine("Usage : SqlServerStandIn <port> <dossier des bases>"); return 2; }
            string data = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(data);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Ecoute sur 127.0.0.1," + args[0] + " (bases dans " + data + ")");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, data).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: its TDS messages and its SQLite connection.</summary>
    internal sealed class Session
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, Login7 = 0x10, TransactionManager = 0x0E, PreLogin = 0x12;
        private const int PacketSize = 4096;
        /// <summary>SQL_Latin1_General_CP1_CI_AS, written by the client into every string parameter.</summary>
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly NetworkStream _net;
        private readonly string _dataDir;
        private SqliteConnection _db;
        private long _transaction;

        public Session(TcpClient client, string dataDir)
        {
            _client = client;
            _net = client.GetStream();
            _dataDir = dataDir;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    var reply = new Tokens();
                    try { Handle(type, message, reply); }
                    catch (Exception ex) { reply = new Tokens(); reply.Error(ex.Message); reply.Done(0x02, 0, 0xFD); }
                    byte[] payload = reply.ToArray();
                    if (payload.Length > 0) Send(payload);
                }
            }
            catch (IOException) { }
            finally { if (_db != null) _db.Dispose(); _client.Close(); }
        }

        private void Handle(byte type, byte[] m, Tokens reply)
        {
            switch (type)
            {
                case PreLogin:
                    // VERSION, ENCRYPTION = not supported (the login goes in clear), INSTOPT, MARS off.
                    Send(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                                      16, 0, 0, 0, 0, 0, 2, 0, 0 });
                    return;
                case Login7:
                    // Only the database name is read from LOGIN7, so any user name and password
                    // are accepted, unlike SQL Server, which checks them.
                    string database = Utf16(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70));
                    if (database.Length == 0) database = "master";
                    if (database.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Nom de base invalide : " + database);
                    // An unknown database is created as a new, empty SQLite file when the
                    // connection opens, whereas SQL Server refuses the login for an Initial
                    // Catalog that does not exist.
                    _db = new SqliteConnection("Data Source=" + Path.Combine(_dataDir, database + ".db"));
                    _db.Open();
                    reply.EnvChange(1, Varchar(database), Varchar("master"));
                    // The packet size is always 4096, whatever the client asked for, while SQL
                    // Server grants the size the client requests.
                    reply.EnvChange(4, Varchar(PacketSize.ToString()), Varchar(PacketSize.ToString()));
                    reply.EnvChange(7, Varbyte(Collation), Varbyte(new byte[0]));
                    var ack = new MemoryStream();
                    ack.WriteByte(1);
                    ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
                    byte[] name = Varchar("SqlServerStandIn");
                    ack.Write(name, 0, name.Length);
                    ack.Write(new byte[] { 16, 0, 0, 0 }, 0, 4);
                    reply.Token(0xAD, ack.ToArray());
                    reply.Done(0, 0, 0xFD);
                    return;
                case SqlBatch:
                    int text = AfterHeaders(m);
                    Execute(Utf16(m, text, (m.Length - text) / 2), new Dictionary<string, object>(), reply, false);
                    return;
                case Rpc:
                    ExecuteRpc(m, reply);
                    return;
                case TransactionManager:
                    Transaction(BitConverter.ToUInt16(m, AfterHeaders(m)), reply);
                    return;
                default:
                    throw new NotSupportedException("Message TDS non pris en charge : " + type);
            }
        }

        /// <summary>Begin (5), commit (7) and rollback (8) requests, answered with their ENVCHANGE.</summary>
        private void Transaction(int request, Tokens reply)
        {
            byte[] descriptor;
            switch (request)
            {
                case 5:
                    Run("BEGIN");
                    descriptor = BitConverter.GetBytes(++_transaction);
                    reply.EnvChange(8, Varbyte(descriptor), Varbyte(new byte[0]));
                    break;
                case 7:
                case 8:
                    Run(request == 7 ? "COMMIT" : "ROLLBACK");
                    reply.EnvChange(request == 7 ? (byte)9 : (byte)10, Varbyte(new byte[0]), Varbyte(BitConverter.GetBytes(_transaction)));
                    break;
                default:
                    throw new NotSupportedException("Requete de transaction non prise en charge : " + request);
            }
            reply.Done(0, 0, 0xFD);
        }

        private void Run(string sql)
        {
            using (var c = new SqliteCommand(sql, _db)) c.ExecuteNonQuery();
        }

        /// <summary>sp_executesql (procedure id 10): the statement, the declarations, then the named parameters.</summary>
        private void ExecuteRpc(byte[] m, Tokens reply)
        {
            int p = AfterHeaders(m);
            if (BitConverter.ToUInt16(m, p) != 0xFFFF || BitConverter.ToUInt16(m, p + 2) != 10)
                throw new NotSupportedException("Seule la procedure sp_executesql est prise en charge.");
            p += 6;
            var values = new List<KeyValuePair<string, object>>();
            while (p < m.Length)
            {
                int nameLength = m[p];
                string name = Utf16(m, p + 1, nameLength);
                p += 1 + nameLength * 2 + 1;
                values.Add(new KeyValuePair<string, object>(name, ReadValue(m, ref p)));
            }
            var parameters = new Dictionary<string, object>();
            for (int i = 2; i < values.Count; i++) parameters[values[i].Key] = values[i].Value;
            Execute((string)values[0].Value, parameters, reply, true);
        }

        private static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            if (type == 0x26)
            {
                p++;
                int length = m[p++];
                p += length;
                switch (length)
                {
                    case 0: return null;
                    case 1: return (long)m[p - 1];
                    case 2: return (long)BitConverter.ToInt16(m, p - 2);
                    case 4: return (long)BitConverter.ToInt32(m, p - 4);
                    default: return BitConverter.ToInt64(m, p - 8);
                }
            }
            if (type != 0xE7 && type != 0xEF) throw new NotSupportedException("Type de parametre non pris en charge : 0x" + type.ToString("X2"));
            int max = BitConverter.ToUInt16(m, p);
            p += 2 + 5;
            if (max != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(m, p);
                p += 2;
                if (length == 0xFFFF) return null;
                p += length;
                return Utf16(m, p - length, length / 2);
            }
            // nvarchar(max): a total length, then chunks ended by an empty one.
            if (BitConverter.ToUInt64(m, p) == ulong.MaxValue) { p += 8; return null; }
            p += 8;
            var text = new StringBuilder();
            int chunk;
            while ((chunk = BitConverter.ToInt32(m, p)) > 0)
            {
                text.Append(Utf16(m, p + 4, chunk / 2));
                p += 4 + chunk;
            }
            p += 4;
            return text.ToString();
        }

        /// <summary>Runs a batch on SQLite and writes its results: COLMETADATA / ROW / DONE.</summary>
        private void Execute(string sql, Dictionary<string, object> parameters, Tokens reply, bool rpc)
        {
            // Only these few rewrites are made. Any other T-SQL reaches SQLite unchanged and may
            // fail where SQL Server would run it.
            sql = Translate(sql);
            // IF <condition> <statement>: the statement runs only when the condition holds.
            Match conditional = IfStatement.Match(sql);
            if (conditional.Success)
            {
                using (var c = new SqliteCommand("SELECT CASE WHEN " + conditional.Groups[1].Value + " THEN 1 ELSE 0 END", _db))
                    if (Convert.ToInt64(c.ExecuteScalar()) == 0) { reply.Done(0, 0, rpc ? (byte)0xFE : (byte)0xFD); return; }
                sql = conditional.Groups[2].Value;
            }
            using (var c = new SqliteCommand(sql, _db))
            {
                foreach (var kv in parameters) c.Parameters.Add(new SqliteParameter(kv.Key, kv.Value));
                using (var r = c.ExecuteReader())
                {
                    do
                    {
                        if (r.FieldCount == 0) continue;
                        var rows = new List<object[]>();
                        while (r.Read())
                        {
                            var row = new object[r.FieldCount];
                            r.GetValues(row);
                            rows.Add(row);
                        }
                        reply.Rows(r, rows);
                        reply.Done(0x10 | 0x01, rows.Count, rpc ? (byte)0xFF : (byte)0xFD);
                    } while (r.NextResult());
                    int affected = Math.Max(r.RecordsAffected, 0);
                    if (rpc)
                    {
                        reply.Done(0x10, affected, 0xFF);
                        reply.Token(0x79, BitConverter.GetBytes(0), false);
                        reply.Done(0, 0, 0xFE);
                    }
                    else reply.Done(0x10, affected, 0xFD);
                }
            }
        }

        /// <summary>
        /// Only one CREATE, INSERT, UPDATE, DELETE, ALTER or DROP statement after IF is handled,
        /// while SQL Server accepts any statement or a BEGIN ... END block there.
        /// </summary>
        private static readonly Regex IfStatement = new Regex(@"^\s*IF\s+(.+?)\s+((?:CREATE|INSERT|UPDATE|DELETE|ALTER|DROP)\b.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>The T-SQL that the updater's SQL uses and SQLite lacks.</summary>
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"\bOBJECT_ID\s*\(\s*'([^']*)'\s*,\s*'U'\s*\)", "(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = '$1')", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "CURRENT_TIMESTAMP", RegexOptions.IgnoreCase);
        }

        /// <summary>Offset after ALL_HEADERS, whose first 4 bytes are its total length.</summary>
        private static int AfterHeaders(byte[] m) => BitConverter.ToInt32(m, 0);

        private static string Utf16(byte[] m, int offset, int chars) => Encoding.Unicode.GetString(m, offset, chars * 2);

        private static byte[] Varchar(string s)
        {
            byte[] text = Encoding.Unicode.GetBytes(s);
            var b = new byte[1 + text.Length];
            b[0] = (byte)s.Length;
            text.CopyTo(b, 1);
            return b;
        }

        private static byte[] Varbyte(byte[] v)
        {
            var b = new byte[1 + v.Length];
            b[0] = (byte)v.Length;
            v.CopyTo(b, 1);
            return b;
        }

        /// <summary>A whole message, from packets until the one flagged end of message; null when the client left.</summary>
        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadFull(header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadFull(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private bool ReadFull(byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = _net.Read(buffer, done, count - done);
                if (n == 0) return false;
                done += n;
            }
            return true;
        }

        /// <summary>Sends a tabular result, cut into packets of the negotiated size.</summary>
        private void Send(byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + chunk == payload.Length;
                var packet = new byte[8 + chunk];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = id++;
                Array.Copy(payload, offset, packet, 8, chunk);
                _net.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < payload.Length);
        }
    }

    /// <summary>A stream of response tokens.</summary>
    internal sealed class Tokens
    {
        private readonly MemoryStream _s = new MemoryStream();

        public byte[] ToArray() => _s.ToArray();

        private void Write(byte[] b) => _s.Write(b, 0, b.Length);

        /// <summary>A token, with its 2-byte length unless <paramref name="sized"/> is false.</summary>
        public void Token(byte type, byte[] data, bool sized = true)
        {
            _s.WriteByte(type);
            if (sized) Write(BitConverter.GetBytes((ushort)data.Length));
            Write(data);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            var d = new byte[1 + newValue.Length + oldValue.Length];
            d[0] = type;
            newValue.CopyTo(d, 1);
            oldValue.CopyTo(d, 1 + newValue.Length);
            Token(0xE3, d);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(int status, long rows, byte token)
        {
            _s.WriteByte(token);
            Write(BitConverter.GetBytes((ushort)status));
            Write(BitConverter.GetBytes((ushort)0));
            Write(BitConverter.GetBytes(rows));
        }

        /// <summary>An error of class 16, which the client raises as SqlException.</summary>
        public void Error(string message)
        {
            var d = new MemoryStream();
            d.Write(BitConverter.GetBytes(50000), 0, 4);
            d.WriteByte(1);
            d.WriteByte(16);
            byte[] text = Encoding.Unicode.GetBytes(message);
            d.Write(BitConverter.GetBytes((ushort)message.Length), 0, 2);
            d.Write(text, 0, text.Length);
            d.WriteByte(0);
            d.WriteByte(0);
            d.Write(BitConverter.GetBytes(1), 0, 4);
            Token(0xAA, d.ToArray());
        }

        /// <summary>COLMETADATA then ROW tokens: integers as a 4-byte int, anything else as NVARCHAR.</summary>
        public void Rows(SqliteDataReader r, List<object[]> rows)
        {
            int count = r.FieldCount;
            var isInt = new bool[count];
            for (int i = 0; i < count; i++)
                isInt[i] = rows.Count > 0 && rows.TrueForAll(x => x[i] is DBNull || x[i] is long || x[i] is int);
            _s.WriteByte(0x81);
            Write(BitConverter.GetBytes((ushort)count));
            for (int i = 0; i < count; i++)
            {
                Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00 });
                if (isInt[i]) Write(new byte[] { 0x26, 4 });
                else { Write(new byte[] { 0xE7, 0x40, 0x1F }); Write(Session.Collation); }
                string name = r.GetName(i);
                _s.WriteByte((byte)name.Length);
                Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (var row in rows)
            {
                _s.WriteByte(0xD1);
                for (int i = 0; i < count; i++)
                {
                    if (isInt[i])
                    {
                        if (row[i] is DBNull) _s.WriteByte(0);
                        else { _s.WriteByte(4); Write(BitConverter.GetBytes(Convert.ToInt32(row[i]))); }
                    }
                    else if (row[i] is DBNull) Write(new byte[] { 0xFF, 0xFF });
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                        Write(BitConverter.GetBytes((ushort)text.Length));
                        Write(text);
                    }
                }
            }
        }
    }
}
