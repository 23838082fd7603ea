// Stand-in for SQL Server: a TDS listener on loopback that accepts the one login named on its command
// line and answers every SQL batch and RPC call with DONE. It executes no SQL: it appends each batch,
// and each RPC call with its parameters, to the record file, under the database of the connection.
// Usage: SqlServer.exe <port, 0 for any> <login> <password> <record file>; it prints the port it listens on.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class Program
    {
        private static string login, password, record;

        private readonly NetworkStream stream;
        private string database;
        private uint tdsVersion;

        private Program(TcpClient client)
        {
            stream = client.GetStream();
        }

        public static void Main(string[] args)
        {
            login = args[1];
            password = args[2];
            record = args[3];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    using (client)
                    {
                        new Program(client).Serve();
                    }
                }) { IsBackground = true }.Start();
            }
        }

        private void Serve()
        {
            byte type;
            byte[] message;
            while ((message = Read(out type)) != null)
            {
                switch (type)
                {
                    case 0x12: // PRELOGIN: version 15.0, encryption not supported, no instance, no MARS
                        Send(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                          15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
                        break;
                    case 0x10: // LOGIN7
                        if (!Login(message)) return;
                        break;
                    case 0x01: // SQL batch
                        int at = Headers(message);
                        Record("batch", Encoding.Unicode.GetString(message, at, message.Length - at));
                        Send(Tokens(w => Done(w, 0xFD, 0)));
                        break;
                    case 0x03: // RPC
                        Record("rpc", Rpc(message));
                        Send(Tokens(w =>
                        {
                            w.Write((byte)0x79); // RETURNSTATUS
                            w.Write(0);
                            Done(w, 0xFE, 0);
                        }));
                        break;
                }
            }
        }

        private bool Login(byte[] message)
        {
            tdsVersion = BitConverter.ToUInt32(message, 4);
            string user = Field(message, 40);
            database = Field(message, 68);
            if (database == "") database = "master";
            // The password's obfuscation: each byte's halves swapped, then XOR 0xA5.
            byte[] secret = new byte[BitConverter.ToUInt16(message, 46) * 2];
            for (int i = 0; i < secret.Length; i++)
            {
                int b = message[BitConverter.ToUInt16(message, 44) + i] ^ 0xA5;
                secret[i] = (byte)((b << 4) | (b >> 4));
            }
            if (user != login || Encoding.Unicode.GetString(secret) != password)
            {
                Send(Tokens(w =>
                {
                    Token(w, 0xAA, e => // ERROR
                    {
                        e.Write(18456);
                        e.Write((byte)1); // state
                        e.Write((byte)14); // class
                        string text = "Login failed for user '" + user + "'.";
                        e.Write((ushort)text.Length);
                        e.Write(Encoding.Unicode.GetBytes(text));
                        BVarChar(e, "");
                        BVarChar(e, "");
                        e.Write(1); // line
                    });
                    Done(w, 0xFD, 2);
                }));
                return false;
            }
            Send(Tokens(w =>
            {
                Token(w, 0xE3, e => // ENVCHANGE database
                {
                    e.Write((byte)1);
                    BVarChar(e, database);
                    BVarChar(e, "master");
                });
                Token(w, 0xE3, e => // ENVCHANGE collation: SQL_Latin1_General_CP1_CI_AS
                {
                    e.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                });
                Token(w, 0xAD, e => // LOGINACK with the client's own TDS version, high byte first
                {
                    e.Write((byte)1);
                    e.Write(new[] { (byte)(tdsVersion >> 24), (byte)(tdsVersion >> 16), (byte)(tdsVersion >> 8), (byte)tdsVersion });
                    BVarChar(e, "Microsoft SQL Server");
                    e.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                });
                Done(w, 0xFD, 0);
            }));
            return true;
        }

        // The procedure (by name, or by ID: 10 is sp_executesql), then each parameter as name=value, or its value alone.
        private string Rpc(byte[] message)
        {
            int at = Headers(message);
            int nameLength = BitConverter.ToUInt16(message, at);
            int id = BitConverter.ToUInt16(message, at + 2);
            StringBuilder text = new StringBuilder(nameLength != 0xFFFF ? Encoding.Unicode.GetString(message, at + 2, nameLength * 2)
                : id == 10 ? "sp_executesql" : "procedure " + id);
            at += nameLength == 0xFFFF ? 4 : 2 + nameLength * 2;
            at += 2; // option flags
            while (at < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                at += 1 + message[at] * 2 + 1; // name, status
                // nvarchar up to 4000 characters: type, maximum length, collation, then the value's length
                if (message[at] != 0xE7 || BitConverter.ToUInt16(message, at + 1) == 0xFFFF)
                    throw new NotSupportedException("parameter type " + message[at]);
                int length = BitConverter.ToUInt16(message, at + 8);
                at += 1 + 2 + 5 + 2;
                string value = length == 0xFFFF ? "NULL" : Encoding.Unicode.GetString(message, at, length);
                at += length == 0xFFFF ? 0 : length;
                text.AppendLine().Append(name == "" ? "" : name + "=").Append(value);
            }
            return text.ToString();
        }

        private void Record(string kind, string text)
        {
            lock (record)
            {
                File.AppendAllText(record, "-- " + kind + " in " + database + Environment.NewLine + text + Environment.NewLine);
            }
        }

        // Both clients here speak TDS 7.4, which puts ALL_HEADERS before a batch or RPC.
        private static int Headers(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static string Field(byte[] login7, int at)
        {
            return Encoding.Unicode.GetString(login7, BitConverter.ToUInt16(login7, at), BitConverter.ToUInt16(login7, at + 2) * 2);
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter w, byte token, ushort status)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(0L);
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            byte[] data = Tokens(body);
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data);
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            MemoryStream data = new MemoryStream();
            write(new BinaryWriter(data));
            return data.ToArray();
        }

        // One message: the packets up to the one marked end of message; null once the client has gone.
        private byte[] Read(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!Fill(header))
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!Fill(body))
                {
                    type = 0;
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private bool Fill(byte[] buffer)
        {
            for (int at = 0, n; at < buffer.Length; at += n)
            {
                try
                {
                    n = stream.Read(buffer, at, buffer.Length - at);
                }
                catch (IOException)
                {
                    n = 0;
                }
                if (n == 0) return false;
            }
            return true;
        }

        // A reply in one tabular-result packet, marked end of message.
        private void Send(byte[] data)
        {
            stream.Write(new byte[] { 0x04, 1, (byte)((data.Length + 8) >> 8), (byte)(data.Length + 8), 0, 0, 1, 0 }, 0, 8);
            stream.Write(data, 0, data.Length);
        }
    }
}
