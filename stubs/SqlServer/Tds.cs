// 替身：SQL Server 的小型可用替代（本机没有 SQL Server）。在回环地址上讲 TDS 7.4（不加密），
// 供 Mono 的 System.Data.SqlClient 连接：预登录、登录、SQL 批、RPC、事务请求、批量导入；SQL 由 Session 在 SQLite 上执行。
// 用法：mono SqlServer.exe [端口 1433] [数据库文件 retail.db] [schema.sql [其他 SQL 文件...]]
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

namespace SqlServer {

    /// <summary>
    /// Login accepts any user, because the password in the login record is never read here, while
    /// SQL Server authenticates the credentials before it answers.
    /// </summary>
    public static class Program {
        public static void Main(string[] args) {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            Start(port, args.Length > 1 ? args[1] : "retail.db", args.Length > 2 ? args.Skip(2).ToArray() : new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql") });
            Console.WriteLine("SQL Server 替身：127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port, string dbFile, params string[] sqlFiles) {
            Session.Create(dbFile, sqlFiles);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(new Connection(client).Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>列的 TDS 类型</summary>
    internal class Column {
        public byte Type, Scale;
        public int Length;

        public static Column Of(string sqlType) {
            string t = (sqlType ?? "").ToUpperInvariant();
            Match m = Regex.Match(t, @",\s*(\d+)");
            if (t.Contains("UNIQUEIDENTIFIER")) return new Column { Type = 0x24, Length = 16 };
            if (t.StartsWith("BIT")) return new Column { Type = 0x68, Length = 1 };
            if (t.Contains("DATE")) return new Column { Type = 0x6F, Length = 8 };
            if (t.Contains("DEC") || t.Contains("NUMERIC") || t.Contains("MONEY"))
                return new Column { Type = 0x6A, Length = 17, Scale = (byte)(m.Success ? int.Parse(m.Groups[1].Value) : t.Contains("MONEY") ? 4 : 0) };
            if (t.Contains("FLOA") || t.Contains("REAL") || t.Contains("DOUB")) return new Column { Type = 0x6D, Length = 8 };
            if (t.Contains("INT")) return new Column { Type = 0x26, Length = t.Contains("BIGINT") ? 8 : 4 };
            Match n = Regex.Match(t, @"CHAR\((\d+)\)");
            // Every character type is sent as NVARCHAR, every date type as an 8-byte DATETIME, and
            // smaller integer types as a 4-byte INT. SQL Server instead describes each column with
            // its declared type, for example VARCHAR or SMALLINT.
            return new Column { Type = 0xE7, Length = n.Success ? Math.Min(int.Parse(n.Groups[1].Value) * 2, 8000) : 8000 };
        }
    }

    internal class Connection {
        //Chinese_PRC_CI_AS：LCID 0x0804，不区分大小写、假名、全半角
        private static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        private static readonly Encoding Gbk = Encoding.GetEncoding(936);
        private readonly TcpClient client;
        private readonly Stream stream;
        private Session session;
        private int packetSize = 4096, nextPacketSize = 4096;
        private long tranId;

        public Connection(TcpClient client) {
            this.client = client;
            stream = client.GetStream();
        }

        public void Run() {
            try {
                while (true) {
                    byte type, status;
                    byte[] msg = Read(out type, out status);
                    if (msg == null)
                        break;
                    //连接池重置连接时回滚未结束的事务
                    if ((status & 0x18) != 0 && session != null)
                        session.Rollback();
                    var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    Handle(type, new BinaryReader(new MemoryStream(msg), Encoding.Unicode), w);
                    Send(((MemoryStream)w.BaseStream).ToArray());
                    packetSize = nextPacketSize;
                }
            }
            catch (IOException) {
            }
            finally {
                if (session != null)
                    session.Dispose();
                client.Close();
            }
        }

        #region 包
        private byte[] Read(out byte type, out byte status) {
            var ms = new MemoryStream();
            type = status = 0;
            while (true) {
                byte[] h = ReadExact(8);
                if (h == null)
                    return null;
                type = h[0];
                if (ms.Length == 0)
                    status = h[1];
                byte[] body = ReadExact((h[2] << 8 | h[3]) - 8);
                ms.Write(body, 0, body.Length);
                if ((h[1] & 1) != 0)
                    return ms.ToArray();
            }
        }

        private byte[] ReadExact(int n) {
            var b = new byte[n];
            for (int got = 0, k; got < n; got += k) {
                k = stream.Read(b, got, n - got);
                if (k == 0)
                    return null;
            }
            return b;
        }

        private void Send(byte[] data) {
            int spid = session == null ? 0 : session.Spid;
            int off = 0;
            byte id = 1;
            do {
                int n = Math.Min(packetSize - 8, data.Length - off);
                byte[] h = { 4, (byte)(off + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, id++, 0 };
                stream.Write(h, 0, 8);
                stream.Write(data, off, n);
                off += n;
            } while (off < data.Length);
        }
        #endregion

        private void Handle(byte type, BinaryReader r, BinaryWriter w) {
            var output = new List<Result>();
            Exception error = null;
            bool rpc = type == 3;
            if (type == 0x12) {
                //预登录：版本、不支持加密、实例、MARS
                w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 14, 0, 0x0F, 0xA0, 0, 0, 2, 0, 0 });
                return;
            }
            if (type == 0x10) {
                Login(r, w);
                return;
            }
            if (type == 6) {
                Done(w, 0xFD, 0x20, 0, 0);
                return;
            }
            try {
                if (type == 7)
                    output.Add(new Result { Count = BulkLoad(r) });
                else {
                    r.ReadBytes(r.ReadInt32() - 4);   //ALL_HEADERS
                    if (type == 1) {
                        session.LastSql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
                        session.Run(session.LastSql, new Dictionary<string, object>(), output);
                    }
                    else if (type == 3)
                        Rpc(r, output);
                    else if (type == 14)
                        Transaction(r.ReadUInt16(), w);
                }
            }
            catch (Exception e) {
                error = e;
            }
            foreach (Result res in output) {
                if (res.Names != null) {
                    Column[] cols = res.Types.Select(Column.Of).ToArray();
                    Metadata(w, cols, res.Names);
                    foreach (object[] row in res.Rows) {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < cols.Length; i++)
                            Value(w, cols[i], row[i]);
                    }
                    Done(w, rpc ? 0xFF : 0xFD, 0x11, 0xC1, res.Rows.Count);
                }
                else if (res.Count >= 0)
                    Done(w, rpc ? 0xFF : 0xFD, 0x11, 0, res.Count);
            }
            if (error != null) {
                string msg = error.Message;
                long start = w.BaseStream.Position;
                w.Write((byte)0xAA);
                w.Write((ushort)0);
                // Every failure is reported as error number 50000 at severity 16, with the
                // exception message as its text. SQL Server sends each error's own number and
                // severity, for example for an unknown object.
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)msg.Length);
                w.Write(msg.ToCharArray());
                BVarChar(w, "SqlServer");
                BVarChar(w, "");
                w.Write(1);
                Patch(w, start);
            }
            Done(w, rpc ? 0xFE : 0xFD, error == null ? 0 : 2, 0, 0);
        }

        private void Login(BinaryReader r, BinaryWriter w) {
            byte[] m = ((MemoryStream)r.BaseStream).ToArray();
            Func<int, string> field = at => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            int size = BitConverter.ToInt32(m, 8);
            string database = field(68);
            session = new Session(field(40));
            // The database named in the login is reported as current even if it does not exist.
            // SQL Server would refuse such a login.
            EnvChange(w, 1, new[] { (byte)(database.Length) }.Concat(Encoding.Unicode.GetBytes(database)).Concat(new byte[] { 6 }).Concat(Encoding.Unicode.GetBytes("master")).ToArray());
            EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).Concat(new byte[] { 0 }).ToArray());
            string ps = (size > 0 ? size : 4096).ToString();
            EnvChange(w, 4, new[] { (byte)ps.Length }.Concat(Encoding.Unicode.GetBytes(ps)).Concat(new byte[] { 4 }).Concat(Encoding.Unicode.GetBytes("4096")).ToArray());
            long start = w.BaseStream.Position;
            w.Write((byte)0xAD);
            w.Write((ushort)0);
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(w, "Microsoft SQL Server");
            w.Write(new byte[] { 14, 0, 0x0F, 0xA0 });
            Patch(w, start);
            Done(w, 0xFD, 0, 0, 0);
            nextPacketSize = size > 0 ? size : 4096;
        }

        /// <summary>sp_executesql（ProcID 10）：第一个参数为语句，其后为参数值；其余为按名称调用的存储过程</summary>
        private void Rpc(BinaryReader r, List<Result> output) {
            int len = r.ReadUInt16();
            string proc = len == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(r.ReadChars(len));
            r.ReadUInt16();
            var args = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length) {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                args.Add(new KeyValuePair<string, object>(name, ReadValue(r, ReadType(r))));
            }
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) {
                session.LastSql = (string)args[0].Value;
                session.Run(session.LastSql, args.Skip(2).ToDictionary(a => a.Key.ToLowerInvariant(), a => a.Value ?? DBNull.Value), output);
            }
            else {
                session.LastSql = proc;
                session.Call(proc, args, output);
            }
        }

        /// <summary>事务请求：5 开始，7 提交，8 回滚</summary>
        private void Transaction(int request, BinaryWriter w) {
            byte[] id = BitConverter.GetBytes(request == 5 ? ++tranId : tranId);
            if (request == 5) {
                session.Begin();
                EnvChange(w, 8, new byte[] { 8 }.Concat(id).Concat(new byte[] { 0 }).ToArray());
            }
            else {
                if (request == 7)
                    session.Commit();
                else
                    session.Rollback();
                EnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[] { 0, 8 }.Concat(id).ToArray());
            }
        }

        /// <summary>批量导入：COLMETADATA，若干 ROW，DONE</summary>
        private int BulkLoad(BinaryReader r) {
            r.ReadByte();
            var cols = new Column[r.ReadUInt16()];
            var names = new string[cols.Length];
            for (int i = 0; i < cols.Length; i++) {
                r.ReadBytes(6);
                cols[i] = ReadType(r);
                names[i] = new string(r.ReadChars(r.ReadByte()));
            }
            var rows = new List<object[]>();
            while (r.ReadByte() == 0xD1)
                rows.Add(cols.Select(c => ReadValue(r, c)).ToArray());
            return session.Bulk(names, rows);
        }

        #region 读值
        private static Column ReadType(BinaryReader r) {
            var c = new Column { Type = r.ReadByte() };
            switch (c.Type) {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
                    c.Length = r.ReadByte();
                    break;
                case 0x6A: case 0x6C:
                    c.Length = r.ReadByte();
                    r.ReadByte();
                    c.Scale = r.ReadByte();
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    c.Length = r.ReadUInt16();
                    r.ReadBytes(5);
                    break;
                case 0xA5: case 0xAD:
                    c.Length = r.ReadUInt16();
                    break;
                default:
                    throw new NotSupportedException("TDS type 0x" + c.Type.ToString("X2"));
            }
            return c;
        }

        private static object ReadValue(BinaryReader r, Column c) {
            if (c.Type > 0xA0) {
                byte[] b;
                if (c.Length == 0xFFFF) {
                    var ms = new MemoryStream();
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return null;
                    for (int n; (n = r.ReadInt32()) > 0;)
                        ms.Write(r.ReadBytes(n), 0, n);
                    b = ms.ToArray();
                }
                else {
                    int n = r.ReadUInt16();
                    if (n == 0xFFFF)
                        return null;
                    b = r.ReadBytes(n);
                }
                return c.Type == 0xE7 || c.Type == 0xEF ? Encoding.Unicode.GetString(b) : c.Type == 0xA7 || c.Type == 0xAF ? Gbk.GetString(b) : (object)b;
            }
            int len = r.ReadByte();
            if (len == 0)
                return null;
            switch (c.Type) {
                case 0x26: return len == 1 ? r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : (object)r.ReadInt64();
                case 0x68: return r.ReadByte() != 0;
                case 0x6D: return len == 4 ? r.ReadSingle() : (object)r.ReadDouble();
                case 0x24: return new Guid(r.ReadBytes(16));
                case 0x6F: return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
                case 0x6E: return len == 4 ? r.ReadInt32() / 10000m : ((long)r.ReadInt32() << 32 | r.ReadUInt32()) / 10000m;
                default: {
                    bool positive = r.ReadByte() == 1;
                    byte[] m = r.ReadBytes(len - 1).Concat(new byte[16]).ToArray();
                    return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positive, c.Scale);
                }
            }
        }
        #endregion

        #region 写令牌
        private static void Metadata(BinaryWriter w, Column[] cols, string[] names) {
            w.Write((byte)0x81);
            w.Write((ushort)cols.Length);
            for (int i = 0; i < cols.Length; i++) {
                // Every column is described with user type 0 and the nullable flag, whatever its
                // real nullability. SQL Server reports the declared nullability of each column.
                w.Write(0);
                w.Write((ushort)1);
                w.Write(cols[i].Type);
                if (cols[i].Type == 0xE7) {
                    w.Write((ushort)cols[i].Length);
                    w.Write(Collation);
                }
                else {
                    w.Write((byte)cols[i].Length);
                    if (cols[i].Type == 0x6A)
                        w.Write(new byte[] { 38, cols[i].Scale });
                }
                BVarChar(w, names[i]);
            }
        }

        private static void Value(BinaryWriter w, Column c, object v) {
            if (v == null || v is DBNull) {
                if (c.Type == 0xE7)
                    w.Write((ushort)0xFFFF);
                else
                    w.Write((byte)0);
                return;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (c.Type) {
                case 0xE7: {
                    byte[] b = Encoding.Unicode.GetBytes(v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, inv));
                    w.Write((ushort)b.Length);
                    w.Write(b);
                    return;
                }
                case 0x26:
                    w.Write((byte)c.Length);
                    if (c.Length == 4) w.Write(Convert.ToInt32(v, inv)); else w.Write(Convert.ToInt64(v, inv));
                    return;
                case 0x68:
                    w.Write((byte)1);
                    w.Write(Convert.ToBoolean(v is string ? v : Convert.ToInt64(v, inv)));
                    return;
                case 0x6D:
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(v, inv));
                    return;
                case 0x24:
                    w.Write((byte)16);
                    w.Write((v is Guid ? (Guid)v : new Guid(v.ToString())).ToByteArray());
                    return;
                case 0x6F: {
                    DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(v.ToString(), inv);
                    w.Write((byte)8);
                    w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    return;
                }
                default: {
                    decimal d = Math.Round(Convert.ToDecimal(v, inv), c.Scale);
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, c.Scale)));
                    w.Write((byte)17);
                    w.Write((byte)(d < 0 ? 0 : 1));
                    w.Write(bits[0]);
                    w.Write(bits[1]);
                    w.Write(bits[2]);
                    w.Write(0);
                    return;
                }
            }
        }

        private static void Done(BinaryWriter w, int token, int status, int command, long count) {
            w.Write((byte)token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] values) {
            w.Write((byte)0xE3);
            w.Write((ushort)(values.Length + 1));
            w.Write(type);
            w.Write(values);
        }

        private static void BVarChar(BinaryWriter w, string s) {
            w.Write((byte)s.Length);
            w.Write(s.ToCharArray());
        }

        /// <summary>写回令牌的长度（USHORT，紧随令牌字节）</summary>
        private static void Patch(BinaryWriter w, long start) {
            long end = w.BaseStream.Position;
            w.BaseStream.Position = start + 1;
            w.Write((ushort)(end - start - 3));
            w.BaseStream.Position = end;
        }
        #endregion
    }
}
