// Stand-in for SQL Server, for the System.Data.SqlClient calls of PELBENEX.Updater and no others.
// Written from the published MS-TDS description: a TDS 7.4 listener on 127.0.0.1 (port and data folder
// as arguments) that answers PRELOGIN without encryption, accepts any SQL login (LOGIN7), and runs SQL
// batches, sp_executesql RPCs (int and nvarchar parameters) and Transaction Manager begin/commit/rollback.
// Each Initial Catalog is the SQLite file <data folder>/<catalog>.db, run through Microsoft.Data.Sqlite, so
// the SQL it takes is SQLite's. `BACKUP DATABASE @db TO DISK = @file` writes a copy of the catalog at @file.
// A failing statement answers with an ERROR token, which the client raises as a SqlException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string dataDir = Path.GetFullPath(args[1]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => { using (client) new Session(client.GetStream(), dataDir).Run(); }) { IsBackground = true }.Start();
            }
        }
    }

    internal sealed class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS

        private readonly Stream _net;
        private readonly string _dataDir;
        private readonly MemoryStream _out = new MemoryStream();   // tokens of the response being built
        private readonly BinaryWriter _w;
        private SqliteConnection _db;
        private SqliteTransaction _tx;
        private long _txId;

        public Session(Stream net, string dataDir) { _net = net; _dataDir = dataDir; _w = new BinaryWriter(_out); }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] msg = ReadMessage(out type);
                    try
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(); break;
                            case 0x10: Login(msg); break;
                            case 0x01: Execute(Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)), new List<SqliteParameter>(), false); break;
                            case 0x03: Rpc(msg); break;
                            case 0x0E: TransactionManager(msg); break;
                            default: throw new NotSupportedException("TDS message type " + type + " is not supported.");
                        }
                    }
                    catch (Exception e) when (!(e is IOException))
                    {
                        _out.SetLength(0);
                        Error(e);
                        Done(0xFD, 0x02, 0);
                    }
                    Send();
                }
            }
            catch (IOException) { /* the client went away */ }
            finally { _tx?.Dispose(); _db?.Dispose(); }
        }

        // ------------------------------------------------------------ packets
        private byte[] ReadMessage(out byte type)
        {
            var msg = new MemoryStream();
            byte[] head = new byte[8];
            do
            {
                _net.ReadExactly(head);            // EndOfStreamException is an IOException
                byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
                _net.ReadExactly(body);
                msg.Write(body);
            } while ((head[1] & 0x01) == 0);       // until End Of Message
            type = head[0];
            return msg.ToArray();
        }

        private void Send()
        {
            byte[] data = _out.ToArray();
            _out.SetLength(0);
            int pos = 0, id = 1;
            do
            {
                // Each packet carries at most 4088 data bytes, which is a fixed 4096-byte packet
                // size. The packet size the client asks for in LOGIN7 is never read, and Login
                // sends no packet-size ENVCHANGE as SQL Server does.
                int n = Math.Min(4088, data.Length - pos);
                bool last = pos + n == data.Length;
                _net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, (byte)id++, 0 });
                _net.Write(data, pos, n);
                pos += n;
            } while (pos < data.Length);
            _net.Flush();
        }

        // ------------------------------------------------------------ messages
        private void PreLogin()
        {
            // VERSION 16.0, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0 (option table, terminator, data)
            _w.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0 });
        }

        private void Login(byte[] login)
        {
            string catalog = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            _db = Open(catalog);
            Token(0xE3, w => { w.Write((byte)1); BVarChar(w, catalog); BVarChar(w, ""); });
            Token(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
            Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "Microsoft SQL Server"); w.Write(new byte[] { 16, 0, 0, 0 }); });
            Done(0xFD, 0, 0);
        }

        private void Rpc(byte[] msg)
        {
            var r = new BinaryReader(new MemoryStream(msg));
            r.BaseStream.Position = r.ReadInt32();           // skip ALL_HEADERS
            ushort nameLength = r.ReadUInt16();
            // A procedure sent by ProcID is accepted only when the ID is 10, and one sent by name
            // only when the name is sp_executesql. SQL Server runs any stored procedure called
            // either way.
            string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only sp_executesql can be called.");
            r.ReadUInt16();                                  // option flags
            var values = new List<SqliteParameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();                                // status flags
                values.Add(new SqliteParameter(name, ReadValue(r)));
            }
            // @stmt, @params (the declarations), then the parameters themselves
            Execute((string)values[0].Value, values.GetRange(2, values.Count - 2), true);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x26)                                // INTN
            {
                r.ReadByte();
                int n = r.ReadByte();
                return n == 0 ? DBNull.Value : n == 4 ? r.ReadInt32() : (object)r.ReadInt64();
            }
            if (type == 0xE7)                                // NVARCHAR
            {
                r.ReadBytes(7);                              // max length, collation
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }

        private void TransactionManager(byte[] msg)
        {
            int request = BitConverter.ToUInt16(msg, BitConverter.ToInt32(msg, 0));
            // Only the request type is read. The isolation level and transaction name that
            // TM_BEGIN_XACT carries are ignored, so the client's chosen isolation level does not
            // take effect as it would on SQL Server.
            if (request == 5)                                // TM_BEGIN_XACT
            {
                _tx = _db.BeginTransaction();
                _txId++;
                Token(0xE3, w => { w.Write((byte)8); w.Write((byte)8); w.Write(_txId); w.Write((byte)0); });
            }
            else if (request == 7 || request == 8)           // TM_COMMIT_XACT, TM_ROLLBACK_XACT
            {
                if (request == 7) _tx.Commit(); else _tx.Rollback();
                _tx.Dispose();
                _tx = null;
                Token(0xE3, w => { w.Write((byte)(request == 7 ? 9 : 10)); w.Write((byte)0); w.Write((byte)8); w.Write(_txId); });
            }
            else throw new NotSupportedException("Transaction Manager request " + request + " is not supported.");
            Done(0xFD, 0, 0);
        }

        // ------------------------------------------------------------ SQL
        private void Execute(string sql, List<SqliteParameter> parameters, bool rpc)
        {
            ushort status = 0x10;                            // DONE_COUNT
            long count = 0;
            try
            {
                // The backup form is recognised only when both the database and the disk file are
                // given as parameters. SQL Server also accepts literal names and WITH options;
                // here such statements reach SQLite as ordinary SQL.
                Match backup = Regex.Match(sql, @"^\s*BACKUP\s+DATABASE\s+(@\w+)\s+TO\s+DISK\s*=\s*(@\w+)", RegexOptions.IgnoreCase);
                if (backup.Success)
                {
                    string file = (string)parameters.Find(p => p.ParameterName == backup.Groups[2].Value).Value;
                    using (SqliteConnection source = Open((string)parameters.Find(p => p.ParameterName == backup.Groups[1].Value).Value))
                    using (var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
                    {
                        copy.Open();
                        source.BackupDatabase(copy);
                    }
                }
                else
                {
                    using (var cmd = new SqliteCommand(sql, _db, _tx))
                    {
                        cmd.Parameters.AddRange(parameters);
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            do { if (reader.FieldCount > 0) Rows(reader, rpc ? (byte)0xFF : (byte)0xFD); }
                            while (reader.NextResult());
                            count = Math.Max(reader.RecordsAffected, 0);
                        }
                    }
                }
            }
            catch (SqliteException e)
            {
                Error(e);
                status = 0x02;                               // DONE_ERROR
            }
            if (rpc) { _w.Write((byte)0x79); _w.Write(status == 0x02 ? 1 : 0); }   // RETURNSTATUS
            Done(rpc ? (byte)0xFE : (byte)0xFD, status, count);
        }

        // One result set: INT columns as int, the rest as nvarchar(max), NULLs kept.
        private void Rows(SqliteDataReader reader, byte done)
        {
            int n = reader.FieldCount;
            bool[] isInt = new bool[n];
            _w.Write((byte)0x81);                            // COLMETADATA
            _w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                isInt[i] = reader.GetDataTypeName(i).ToUpperInvariant().Contains("INT");
                _w.Write(0u);
                _w.Write((ushort)0x0001);                    // nullable
                if (isInt[i]) _w.Write(new byte[] { 0x26, 4 });
                else { _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(Collation); }
                BVarChar(_w, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                _w.Write((byte)0xD1);                        // ROW
                for (int i = 0; i < n; i++)
                {
                    if (isInt[i]) { if (reader.IsDBNull(i)) _w.Write((byte)0); else { _w.Write((byte)4); _w.Write(reader.GetInt32(i)); } continue; }
                    if (reader.IsDBNull(i)) { _w.Write(ulong.MaxValue); continue; }
                    byte[] text = Encoding.Unicode.GetBytes(reader.GetString(i));
                    _w.Write((ulong)text.Length);
                    if (text.Length > 0) { _w.Write(text.Length); _w.Write(text); }
                    _w.Write(0);
                }
            }
            Done(done, 0x11, rows);                          // DONE_MORE | DONE_COUNT
        }

        private SqliteConnection Open(string catalog)
        {
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(_dataDir, catalog + ".db"), Mode = SqliteOpenMode.ReadWrite }.ToString());
            db.Open();
            return db;
        }

        // ------------------------------------------------------------ tokens
        private void Token(byte token, Action<BinaryWriter> body)   // a token with a USHORT length
        {
            var m = new MemoryStream();
            body(new BinaryWriter(m));
            _w.Write(token);
            _w.Write((ushort)m.Length);
            _w.Write(m.ToArray());
        }

        private void Done(byte token, ushort status, long count)
        {
            _w.Write(token);
            _w.Write(status);
            _w.Write((ushort)0);                             // CurCmd
            _w.Write(count);
        }

        private void Error(Exception e)
        {
            // Every failure is sent as error number 50000 with state 1 and class 16, with
            // SqlServerStandIn as the server name, so SqlException.Number is always 50000 here.
            // SQL Server instead sends the number, state and severity of the actual error.
            Token(0xAA, w => { w.Write(50000); w.Write((byte)1); w.Write((byte)16); w.Write((ushort)e.Message.Length); w.Write(Encoding.Unicode.GetBytes(e.Message)); BVarChar(w, "SqlServerStandIn"); BVarChar(w, ""); w.Write(1); });
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
