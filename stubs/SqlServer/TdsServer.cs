// Stand-in for SQL Server: a TDS server on 127.0.0.1:1433, written from the protocol's published
// description (MS-TDS), that System.Data.SqlClient talks to. PRELOGIN without encryption; LOGIN7
// with SQL logins; SQL batches and RPCs (sp_executesql) with their parameters; results, row counts
// and errors with SQL Server's numbers. What the statements mean, and the state they work on, is
// SqlState's. The msiexec stand-in runs it for the length of one action.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BelveTia.Stubs.SqlServer
{
    public class TdsServer : IDisposable
    {
        const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Login7 = 0x10, PreLogin = 0x12;

        readonly SqlState _State;
        readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 1433);
        readonly List<TcpClient> _Clients = new List<TcpClient>();

        public TdsServer(SqlState state)
        {
            _State = state;
            _Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _Listener.AcceptTcpClient();
                    lock (_Clients)
                        _Clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            _Listener.Stop();
            lock (_Clients)
                foreach (TcpClient client in _Clients)
                    client.Close();
        }

        /// <summary>One connection: its login, then its requests until it closes.</summary>
        void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                using (client)
                using (Stream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        TokenWriter reply = new TokenWriter();
                        // Any message type besides PRELOGIN, LOGIN7, batch and RPC, the attention
                        // signal among them, gets a plain DONE with status 0, whereas SQL Server
                        // acknowledges an attention with the DONE_ATTN bit set.
                        if (type == PreLogin)
                            WritePreLogin(reply);
                        else if (type == Login7)
                            session = Login(message, reply);
                        else if (session == null)
                            return;
                        else if (type == SqlBatch || type == Rpc)
                            Execute(session, type == Rpc ? ReadRpc(message) : new Request { Sql = ReadBatch(message) }, type == Rpc, reply);
                        else
                            reply.Done(0, 0, 0);
                        Send(stream, reply, session == null ? 4096 : session.PacketSize);
                        if (type == Login7 && session == null)
                            return;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (session != null)
                    _State.Logout(session.Database);
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, data, data.Length))
                    return null;
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return false;
            return true;
        }

        static void Send(Stream stream, TokenWriter reply, int packetSize)
        {
            byte[] data = reply.ToArray();
            byte packetId = 1;
            for (int offset = 0; offset < data.Length || offset == 0; packetId++)
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // Every packet carries SPID 51 for every connection, whereas SQL Server gives each
                // connection its own.
                packet[5] = 51;
                packet[6] = packetId;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
                if (length == 0)
                    break;
            }
            stream.Flush();
        }

        /// <summary>PRELOGIN: this server's version, no encryption, no MARS.</summary>
        static void WritePreLogin(TokenWriter reply)
        {
            // Encryption is answered with 2, not supported, so a client that requires encryption
            // cannot connect, whereas SQL Server can offer TLS.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte((byte)i);
                reply.UShortBigEndian(offset);
                reply.UShortBigEndian(options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options)
                reply.Bytes(option);
        }

        class Session
        {
            public string Login, Database;
            public int PacketSize;
        }

        Session Login(byte[] m, TokenWriter reply)
        {
            Func<int, string> field = at => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            uint tdsVersion = BitConverter.ToUInt32(m, 4);
            string user = field(40), database = field(68);
            byte[] password = new byte[BitConverter.ToUInt16(m, 46) * 2];
            Array.Copy(m, BitConverter.ToUInt16(m, 44), password, 0, password.Length);
            // The client scrambles the password: each byte's halves swapped, then XOR 0xA5.
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }

            // A login asking for integrated authentication always gets 18452, whereas SQL Server
            // can accept Windows logins.
            SqlError error = (m[25] & 0x80) != 0
                ? new SqlError(18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.")
                : _State.Login(user, Encoding.Unicode.GetString(password), ref database);
            if (error != null)
            {
                reply.Error(error);
                reply.Done(0x0002, 0, 0);
                return null;
            }

            Session session = new Session { Login = user, Database = database, PacketSize = Math.Max(512, Math.Min(32767, (int)BitConverter.ToUInt32(m, 8))) };
            reply.EnvChange(1, database, "master");
            reply.CollationChange();
            reply.EnvChange(4, session.PacketSize.ToString(), "4096");
            reply.LoginAck(tdsVersion);
            reply.Done(0, 0, 0);
            return session;
        }

        static string ReadBatch(byte[] m)
        {
            int start = (int)BitConverter.ToUInt32(m, 0);
            return Encoding.Unicode.GetString(m, start, m.Length - start);
        }

        /// <summary>An RPC of sp_executesql: its statement, with its parameters by name.</summary>
        static Request ReadRpc(byte[] m)
        {
            TdsReader r = new TdsReader(m, (int)BitConverter.ToUInt32(m, 0));
            int nameLength = r.UShort();
            // A procedure given by number is mapped only for 10, to sp_executesql; any other
            // number becomes "?". Any RPC other than sp_executesql reaches SqlState as the bare
            // text exec followed by its name, which none of SqlState's patterns match.
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
            r.UShort();
            Request request = new Request();
            List<object> positional = new List<object>();
            while (!r.End)
            {
                string name = r.Unicode(r.Byte());
                r.Byte();
                object value = r.Value();
                if (name.Length == 0 || positional.Count < 2 && procedure == "sp_executesql" && (name == "@stmt" || name == "@params"))
                    positional.Add(value);
                else
                    request.Parameters[name] = value;
            }
            request.Sql = procedure == "sp_executesql" ? (string)positional[0] : "exec " + procedure;
            return request;
        }

        void Execute(Session session, Request request, bool rpc, TokenWriter reply)
        {
            List<SqlResult> results;
            SqlError error = _State.Execute(session.Login, ref session.Database, request, out results);
            foreach (SqlResult result in results)
            {
                if (result.Columns != null)
                {
                    reply.Columns(result.Columns);
                    foreach (object[] row in result.Rows)
                        reply.Row(row);
                    reply.Done(0x0011, 0xC1, result.Rows.Count);
                }
                else
                    reply.Done(0x0011, 0xC3, result.RowCount);
            }
            if (error != null)
            {
                reply.Error(error);
                reply.Done(0x0002, 0, 0);
            }
            if (rpc)
            {
                reply.Byte(0x79);
                reply.Int(error == null ? 0 : 1);
                reply.Byte(0xFE);
                reply.UShort(error == null ? 0 : 2);
                reply.UShort(0xE0);
                reply.Long(0);
            }
            else
                reply.Done(error == null ? 0 : 2, 0, 0);
        }
    }

    /// <summary>Reads the parameter values of an RPC.</summary>
    class TdsReader
    {
        readonly byte[] _Data;
        int _At;

        public TdsReader(byte[] data, int at) { _Data = data; _At = at; }
        public bool End { get { return _At >= _Data.Length; } }
        public byte Byte() { return _Data[_At++]; }
        public int UShort() { _At += 2; return BitConverter.ToUInt16(_Data, _At - 2); }
        public string Unicode(int chars) { _At += chars * 2; return Encoding.Unicode.GetString(_Data, _At - chars * 2, chars * 2); }

        byte[] Take(int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(_Data, _At, bytes, 0, count);
            _At += count;
            return bytes;
        }

        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0)
                            return null;
                        byte[] v = Take(length);
                        long n = length == 1 ? v[0] : length == 2 ? BitConverter.ToInt16(v, 0) : length == 4 ? BitConverter.ToInt32(v, 0) : BitConverter.ToInt64(v, 0);
                        return type == 0x68 ? (object)(n != 0) : n;
                    }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                    {
                        int max = UShort();
                        Take(5);
                        byte[] bytes;
                        if (max == 0xFFFF)
                        {
                            ulong total = BitConverter.ToUInt64(Take(8), 0);
                            if (total == ulong.MaxValue)
                                return null;
                            MemoryStream plp = new MemoryStream();
                            for (int chunk; (chunk = BitConverter.ToInt32(Take(4), 0)) != 0;)
                                plp.Write(Take(chunk), 0, chunk);
                            bytes = plp.ToArray();
                        }
                        else
                        {
                            int length = UShort();
                            if (length == 0xFFFF)
                                return null;
                            bytes = Take(length);
                        }
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1252).GetString(bytes);
                    }
                default:
                    // Any other parameter type, such as datetime or uniqueidentifier, throws and
                    // so closes the connection, whereas SQL Server accepts it.
                    throw new IOException(string.Format("The SQL Server stand-in reads no parameters of type 0x{0:X2}", type));
            }
        }
    }

    /// <summary>Writes a TDS token stream.</summary>
    class TokenWriter
    {
        readonly MemoryStream _Stream = new MemoryStream();

        public byte[] ToArray() { return _Stream.ToArray(); }
        public void Byte(byte b) { _Stream.WriteByte(b); }
        public void Bytes(byte[] b) { _Stream.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void UShortBigEndian(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string value, string old)
        {
            Byte(0xE3);
            UShort(3 + 2 * (value.Length + old.Length));
            Byte(type);
            BVarChar(value);
            BVarChar(old);
        }

        /// <summary>The server's collation, SQL_Latin1_General_CP1_CI_AS.</summary>
        public void CollationChange()
        {
            Byte(0xE3);
            UShort(8);
            Byte(7);
            Byte(5);
            Bytes(Collation);
            Byte(0);
        }

        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public void LoginAck(uint tdsVersion)
        {
            const string program = "Microsoft SQL Server";
            Byte(0xAD);
            UShort(1 + 4 + 1 + program.Length * 2 + 4);
            Byte(1);
            Byte((byte)(tdsVersion >> 24)); Byte((byte)(tdsVersion >> 16)); Byte((byte)(tdsVersion >> 8)); Byte((byte)tdsVersion);
            BVarChar(program);
            Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        public void Error(SqlError error)
        {
            const string server = "BELVETIA-SQL";
            Byte(0xAA);
            // The state and line number are always 1, the procedure name is empty and the server
            // name is fixed, unlike the real values SQL Server sends.
            UShort(4 + 1 + 1 + 2 + error.Message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            Int(error.Number);
            Byte(1);
            Byte(error.Class);
            UShort(error.Message.Length);
            Bytes(Encoding.Unicode.GetBytes(error.Message));
            BVarChar(server);
            BVarChar("");
            Int(1);
        }

        public void Done(int status, int command, long rows)
        {
            Byte(0xFD);
            UShort(status);
            UShort(command);
            Long(rows);
        }

        /// <summary>COLMETADATA: a bool column is a bit, any other an nvarchar(128).</summary>
        public void Columns(SqlColumn[] columns)
        {
            Byte(0x81);
            UShort(columns.Length);
            foreach (SqlColumn column in columns)
            {
                Int(0);
                UShort(0x0001);
                if (column.IsBit)
                {
                    Byte(0x68);
                    Byte(1);
                }
                else
                {
                    Byte(0xE7);
                    UShort(256);
                    Bytes(Collation);
                }
                BVarChar(column.Name);
            }
        }

        public void Row(object[] values)
        {
            Byte(0xD1);
            foreach (object value in values)
            {
                if (value is bool)
                {
                    Byte(1);
                    Byte((byte)((bool)value ? 1 : 0));
                }
                else if (value == null)
                    UShort(0xFFFF);
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes((string)value);
                    UShort(text.Length);
                    Bytes(text);
                }
            }
        }
    }
}
