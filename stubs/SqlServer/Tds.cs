// Stand-in for SQL Server: one client connection speaking TDS 7.2+ (pre-login, login7, SQL batches,
// RPCs, attention) and the tokens written back to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServer
{
    class Tok : BinaryWriter
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Coll = { 9, 4, 0xD0, 0, 0x34 };

        public Tok() : base(new MemoryStream())
        {
        }

        public byte[] ToArray()
        {
            return ((MemoryStream)BaseStream).ToArray();
        }

        public void BStr(string s)
        {
            Write((byte)s.Length);
            Write(Encoding.Unicode.GetBytes(s));
        }

        public void Token(byte type, Tok body)
        {
            var b = body.ToArray();
            Write(type);
            Write((ushort)b.Length);
            Write(b);
        }

        public void Env(byte type, string value, string old)
        {
            var e = new Tok();
            e.Write(type);
            e.BStr(value);
            e.BStr(old);
            Token(0xE3, e);
        }

        public void Done(ushort status, ulong rows)
        {
            Write((byte)0xFD);
            Write(status);
            Write((ushort)(rows > 0 ? 0xC1 : 0));
            Write(rows);
        }

        public void Error(int number, string msg, byte cls)
        {
            var e = new Tok();
            e.Write(number);
            e.Write((byte)1);
            e.Write(cls);
            e.Write((ushort)msg.Length);
            e.Write(Encoding.Unicode.GetBytes(msg));
            e.BStr("SqlServer");
            e.BStr("");
            e.Write(1);
            Token(0xAA, e);
        }

        // Metadata of a one-column result: 0x26 int, 0xE7 nvarchar (max 0xFFFF: nvarchar(max)).
        public void Meta(byte type, ushort max, string name)
        {
            Write((byte)0x81);
            Write((ushort)1);
            Write(0);
            Write((ushort)1);
            Write(type);
            if (type == 0x26)
            {
                Write((byte)max);
            }
            else
            {
                Write(max);
                Write(Coll);
            }
            BStr(name);
        }

        public void Int(int v)
        {
            Meta(0x26, 4, "");
            Write(new byte[] { 0xD1, 4 });
            Write(v);
            Done(0x10, 1);
        }

        public void Str(params string[] rows)
        {
            Meta(0xE7, 8000, "");
            foreach (var r in rows)
            {
                var b = Encoding.Unicode.GetBytes(r);
                Write((byte)0xD1);
                Write((ushort)b.Length);
                Write(b);
            }
            Done(0x10, (ulong)rows.Length);
        }

        public void PlpRow(string s)
        {
            var b = Encoding.Unicode.GetBytes(s);
            Write((byte)0xD1);
            Write((ulong)b.Length);
            Write(b.Length);
            Write(b);
            Write(0);
        }
    }

    class Conn
    {
        static readonly Dictionary<byte, int> Fixed = new Dictionary<byte, int>
        {
            { 0x1F, 0 }, { 0x30, 1 }, { 0x32, 1 }, { 0x34, 2 }, { 0x38, 4 }, { 0x7F, 8 },
            { 0x3B, 4 }, { 0x3E, 8 }, { 0x3A, 4 }, { 0x3D, 8 }, { 0x7A, 4 }, { 0x3C, 8 }
        };

        public ushort Id;
        public uint Pid;
        public string Login = "", App = "", Host = "", Db = "master";
        public Session Streaming;
        public ulong Cpu;
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        readonly TcpClient tcp;
        readonly Stream ns;
        int packetSize = 4096;
        byte packetId;

        public Conn(TcpClient client)
        {
            tcp = client;
            tcp.NoDelay = true;
            ns = client.GetStream();
        }

        public object Action(string name)
        {
            switch (name)
            {
                case "client_app_name": return App;
                case "client_hostname": return Host;
                case "client_pid": return Pid;
                case "database_name": return Db;
                case "nt_username": return "";
                case "server_principal_name":
                case "username": return Login;
                case "session_id": return Id;
            }
            return null;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] p;
                while ((p = Read(out type)) != null)
                {
                    if (type == 0x12)
                    {
                        PreLogin();
                    }
                    else if (type == 0x10)
                    {
                        if (!LogIn(p))
                        {
                            break;
                        }
                    }
                    else if (type == 1)
                    {
                        int o = BitConverter.ToInt32(p, 0);
                        Server.Exec(this, Encoding.Unicode.GetString(p, o, p.Length - o), null, null);
                    }
                    else if (type == 3)
                    {
                        Rpc(p);
                    }
                    else
                    {
                        Server.Attention(this, (ushort)(type == 6 ? 0x20 : 0));
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException))
                {
                    Console.Error.WriteLine(e);
                }
            }
            finally
            {
                Server.Closed(this);
                tcp.Close();
            }
        }

        public void Send(Tok t, bool eom)
        {
            var d = t.ToArray();
            lock (this)
            {
                int o = 0;
                do
                {
                    int n = Math.Min(packetSize - 8, d.Length - o);
                    var b = new byte[n + 8];
                    b[0] = 4;
                    b[1] = (byte)(eom && o + n == d.Length ? 1 : 0);
                    b[2] = (byte)((n + 8) >> 8);
                    b[3] = (byte)(n + 8);
                    b[4] = (byte)(Id >> 8);
                    b[5] = (byte)Id;
                    b[6] = ++packetId;
                    Buffer.BlockCopy(d, o, b, 8, n);
                    ns.Write(b, 0, b.Length);
                    o += n;
                } while (o < d.Length);
            }
        }

        byte[] Read(out byte type)
        {
            var m = new MemoryStream();
            var h = new byte[8];
            type = 0;
            while (Fill(h))
            {
                type = h[0];
                var b = new byte[(h[2] << 8 | h[3]) - 8];
                if (!Fill(b))
                {
                    break;
                }
                m.Write(b, 0, b.Length);
                if ((h[1] & 1) != 0)
                {
                    return m.ToArray();
                }
            }
            return null;
        }

        bool Fill(byte[] b)
        {
            for (int o = 0, n; o < b.Length; o += n)
            {
                if ((n = ns.Read(b, o, b.Length - o)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        void PreLogin()
        {
            var v = Server.Version;
            var t = new Tok();
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
            t.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                (byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2], 0, 0, 2, 0, 0 });
            Send(t, true);
        }

        static string Field(byte[] p, int at)
        {
            return Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
        }

        bool LogIn(byte[] p)
        {
            uint tds = BitConverter.ToUInt32(p, 4);
            int size = BitConverter.ToInt32(p, 8);
            Pid = BitConverter.ToUInt32(p, 16);
            Host = Field(p, 36);
            Login = Field(p, 40);
            App = Field(p, 48);
            string db = Field(p, 68);
            var pw = new byte[BitConverter.ToUInt16(p, 46) * 2];
            for (int i = 0; i < pw.Length; i++)
            {
                int x = p[BitConverter.ToUInt16(p, 44) + i] ^ 0xA5;
                pw[i] = (byte)(x << 4 | x >> 4);
            }
            var t = new Tok();
            if (!Login.Equals(Server.Login, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pw) != Server.Password)
            {
                t.Error(18456, "Login failed for user '" + Login + "'.", 14);
                t.Done(2, 0);
                Send(t, true);
                return false;
            }
            if (db != "")
            {
                Db = db;
            }
            if (size >= 512 && size <= 32767)
            {
                packetSize = size;
            }
            var v = Server.Version;
            t.Env(1, Db, "master");
            t.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            t.Write(Tok.Coll);
            t.Write((byte)0);
            var a = new Tok();
            a.Write((byte)1);
            a.Write(new[] { (byte)(tds >> 24), (byte)(tds >> 16), (byte)(tds >> 8), (byte)tds });
            a.BStr("SqlServer");
            a.Write(new[] { (byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2] });
            t.Token(0xAD, a);
            t.Env(4, packetSize.ToString(), "4096");
            t.Done(0, 0);
            Server.LoggedIn(this, t);
            return true;
        }

        void Rpc(byte[] p)
        {
            int o = BitConverter.ToInt32(p, 0);
            int n = U16(p, ref o);
            string proc = n == 0xFFFF ? (U16(p, ref o) == 10 ? "sp_executesql" : "procid") : Encoding.Unicode.GetString(p, o, n * 2);
            o += (n == 0xFFFF ? 0 : n * 2) + 2;
            var prm = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            object first = null;
            while (o < p.Length)
            {
                n = p[o++] * 2;
                string name = Encoding.Unicode.GetString(p, o, n);
                o += n + 1;
                object v = Value(p, ref o);
                first = prm.Count == 0 ? v : first;
                prm[name == "" ? "#" + prm.Count : name] = v;
            }
            Server.Exec(this, proc == "sp_executesql" ? Convert.ToString(first) : proc, prm, proc);
        }

        static int U16(byte[] p, ref int o)
        {
            o += 2;
            return BitConverter.ToUInt16(p, o - 2);
        }

        // Reads one parameter's TYPE_INFO and value; returns the text of character types, else null.
        static object Value(byte[] p, ref int o)
        {
            byte t = p[o++];
            int n;
            if (t == 0xE7 || t == 0xEF || t == 0xA7 || t == 0xAF || t == 0xA5 || t == 0xAD)
            {
                bool bin = t == 0xA5 || t == 0xAD;
                int max = U16(p, ref o);
                o += bin ? 0 : 5;
                var m = new MemoryStream();
                if (max == 0xFFFF)
                {
                    ulong len = BitConverter.ToUInt64(p, o);
                    o += 8;
                    if (len == ulong.MaxValue)
                    {
                        return null;
                    }
                    while ((n = BitConverter.ToInt32(p, o)) != 0)
                    {
                        m.Write(p, o + 4, n);
                        o += n + 4;
                    }
                    o += 4;
                }
                else if ((n = U16(p, ref o)) != 0xFFFF)
                {
                    m.Write(p, o, n);
                    o += n;
                }
                else
                {
                    return null;
                }
                return bin ? null : (t > 0xD0 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(m.ToArray());
            }
            if (Fixed.TryGetValue(t, out n))
            {
                o += n;
                return null;
            }
            // DECIMALN/NUMERICN: length, precision, scale; TIMEN etc.: scale; DATEN: nothing; others: length.
            o += t == 0x6A || t == 0x6C ? 3 : t == 0x28 ? 0 : 1;
            o += p[o] + 1;
            return null;
        }
    }
}
