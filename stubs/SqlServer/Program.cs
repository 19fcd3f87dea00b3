// Stand-in for SQL Server: speaks enough TDS 7.4 on 127.0.0.1 (no encryption, any login) for
// System.Data.SqlClient to call the two MES procedures, which it runs itself. Port: first argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    var reply = new MemoryStream();
                    var writer = new BinaryWriter(reply);
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: VERSION 12.0, ENCRYPTION not supported
                            writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 12, 0, 0, 0, 0, 0, 2 });
                            break;
                        case 0x10: // LOGIN7: collation, LOGINACK, DONE
                            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                            writer.Write((byte)0xAD);
                            writer.Write((ushort)28);
                            writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            WriteBVarChar(writer, "SqlServer");
                            writer.Write(new byte[] { 12, 0, 0, 0 });
                            WriteDone(writer, 0xFD, 0, 0);
                            break;
                        case 0x03:
                            Execute(message, writer);
                            break;
                        case 0x06: // ATTENTION
                            WriteDone(writer, 0xFD, 0x20, 0);
                            break;
                        default:
                            WriteDone(writer, 0xFD, 0, 0);
                            break;
                    }

                    var body = reply.ToArray();
                    // Replies are cut into packets of at most 4096 bytes whatever packet size the
                    // login asked for, whereas SQL Server uses the size agreed at login.
                    for (int offset = 0; offset < body.Length || offset == 0; offset += 4088)
                    {
                        int length = Math.Min(4088, body.Length - offset);
                        byte last = (byte)(offset + length >= body.Length ? 1 : 0);
                        var header = new byte[] { 4, last, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 };
                        stream.Write(header, 0, 8);
                        stream.Write(body, offset, length);
                    }
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadFully(stream, header, 8))
                {
                    type = 0;
                    return null;
                }

                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                {
                    type = 0;
                    return null;
                }

                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            try
            {
                for (int read = 0, n; read < count; read += n)
                {
                    if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads an RPC request (ALL_HEADERS, procedure name, flags, parameters) and runs it.
        /// </summary>
        private static void Execute(byte[] message, BinaryWriter writer)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = reader.ReadInt32();
            int nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : ReadUnicode(reader, nameLength);
            // The schema part of the name is dropped, so the procedure is found under any schema,
            // unlike SQL Server, which resolves the name within its schema.
            string shortName = procedure.Substring(procedure.LastIndexOf('.') + 1);
            reader.ReadUInt16();

            var names = new List<string>();
            var values = new List<object>();
            string missing = null;
            while (reader.BaseStream.Position < message.Length)
            {
                names.Add(ReadUnicode(reader, reader.ReadByte()));
                // A parameter sent with the default-value flag is reported as not supplied, as if
                // no procedure parameter had a default; SQL Server uses a declared default where
                // one exists.
                if ((reader.ReadByte() & 0x02) != 0 && missing == null)
                {
                    missing = names[names.Count - 1];
                }

                values.Add(ReadValue(reader));
            }

            if (missing != null)
            {
                WriteError(writer, 201, 16, string.Format(
                    "Procedure or function '{0}' expects parameter '{1}', which was not supplied.", shortName, missing), shortName);
            }
            else if (shortName == "usp_SmartApp_GetDateTime")
            {
                var now = DateTime.UtcNow.AddMinutes(Convert.ToInt32(values[names.IndexOf("@pUtcOffset")]));
                writer.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0x6F, 8 });
                WriteBVarChar(writer, "Now");
                writer.Write(new byte[] { 0xD1, 8 });
                writer.Write((int)(now.Date - BaseDate).TotalDays);
                writer.Write((uint)(now.TimeOfDay.Ticks * 3 / 100000));
                WriteDone(writer, 0xFF, 0x11, 1);
                writer.Write((byte)0x79);
                writer.Write(0);
                WriteDone(writer, 0xFE, 0, 0);
            }
            else if (shortName == "usp_SmartApp_DoMakeMeasureData")
            {
                if (string.IsNullOrEmpty(values[names.IndexOf("@pData")] as string))
                {
                    WriteError(writer, 50000, 15, "@pData is empty.", shortName);
                    return;
                }

                var line = new StringBuilder(procedure);
                for (int i = 0; i < names.Count; i++)
                {
                    var value = values[i] is DateTime ? ((DateTime)values[i]).ToString("yyyy-MM-dd HH:mm:ss.fff") : values[i];
                    line.AppendFormat("\t{0}={1}", names[i], value);
                }

                Console.WriteLine(line);
                writer.Write((byte)0x79);
                writer.Write(0);
                WriteDone(writer, 0xFE, 0x10, 1);
            }
            else
            {
                WriteError(writer, 2812, 16, string.Format("Could not find stored procedure '{0}'.", procedure), "");
            }
        }

        /// <summary>
        /// Reads TYPE_INFO and the value of the types SqlClient sends here: INTN, DATETIMN and
        /// (N)VARCHAR, short or PLP.
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x26 || type == 0x6F)
            {
                reader.ReadByte();
                int length = reader.ReadByte();
                if (length == 0)
                {
                    return null;
                }

                if (type == 0x6F)
                {
                    return BaseDate.AddDays(reader.ReadInt32()).AddTicks(reader.ReadUInt32() * 100000L / 3);
                }

                return length == 8 ? reader.ReadInt64() : length == 4 ? reader.ReadInt32() : length == 2 ? reader.ReadInt16() : (long)reader.ReadByte();
            }

            // Any other data type throws here, where SQL Server accepts every TDS data type.
            if (type != 0xE7 && type != 0xA7)
            {
                throw new NotSupportedException(string.Format("TDS type 0x{0:X2}", type));
            }

            int maxLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            var bytes = new MemoryStream();
            if (maxLength == 0xFFFF)
            {
                if (reader.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }

                for (int chunk; (chunk = reader.ReadInt32()) > 0; )
                {
                    bytes.Write(reader.ReadBytes(chunk), 0, chunk);
                }
            }
            else
            {
                int length = reader.ReadUInt16();
                if (length == 0xFFFF)
                {
                    return null;
                }

                bytes.Write(reader.ReadBytes(length), 0, length);
            }

            return (type == 0xE7 ? Encoding.Unicode : Encoding.UTF8).GetString(bytes.ToArray());
        }

        private static string ReadUnicode(BinaryReader reader, int length)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long rowCount)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        /// <summary>
        /// ERROR token and the DONEPROC that ends the failed call; class 11 and up reaches the
        /// client as a SqlException.
        /// </summary>
        private static void WriteError(BinaryWriter writer, int number, byte errorClass, string message, string procedure)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 18 + 1 + procedure.Length * 2 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(errorClass);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(writer, "SqlServer");
            WriteBVarChar(writer, procedure);
            writer.Write(1);
            WriteDone(writer, 0xFE, 0x02, 0);
        }
    }
}
