// Stand-in for the site's SQL Server: one client connection, spoken to in TDS 7.4 and served by its
// own SQLite connection.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

class TdsSession
{
    const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Reply = 0x04;
    const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly Dictionary<string, string> _settings;
    readonly string _connectionString;
    SqliteConnection? _database;
    int _packetSize = 4096;

    public TdsSession(TcpClient client, Dictionary<string, string> settings, string connectionString)
    {
        _client = client;
        _stream = client.GetStream();
        _settings = settings;
        _connectionString = connectionString;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type) is byte[] request)
            {
                var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                switch (type)
                {
                    // Encryption is always answered as not supported, so a client that insists on
                    // encryption cannot connect, where SQL Server can offer TLS.
                    case PreLogin: WritePreLogin(reply); break;
                    case Login7: Login(request, reply); break;
                    case SqlBatch: Batch(request, reply); break;
                    case Rpc: Procedure(request, reply); break;
                    // Nothing is cancelled here: each request runs to its end before the next
                    // message is read, and the attention is only acknowledged.
                    case Attention: WriteDone(reply, DoneToken, DoneAttention, 0); break;
                    default: throw new InvalidDataException("Unsupported TDS packet type " + type);
                }
                Send(((MemoryStream)reply.BaseStream).ToArray());
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            _database?.Dispose();
            _client.Dispose();
        }
    }

    /// <summary>Reads the packets of one message up to the one marked end of message.</summary>
    byte[]? ReadMessage(out byte type)
    {
        type = 0;
        var message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            if (!ReadFully(header))
            {
                return null;
            }
            type = header[0];
            byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadFully(body))
            {
                return null;
            }
            message.Write(body);
        }
        while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = _stream.Read(buffer, read, buffer.Length - read);
            if (count == 0)
            {
                return false;
            }
            read += count;
        }
        return true;
    }

    void Send(byte[] message)
    {
        int chunk = _packetSize - 8;
        byte packetId = 1;
        for (int offset = 0; offset == 0 || offset < message.Length; offset += chunk)
        {
            int length = Math.Min(chunk, message.Length - offset);
            byte[] packet = new byte[length + 8];
            packet[0] = Reply;
            packet[1] = (byte)(offset + length >= message.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            Array.Copy(message, offset, packet, 8, length);
            _stream.Write(packet);
        }
    }

    /// <summary>Version, no encryption (so the client goes on without TLS), default instance, no MARS.</summary>
    static void WritePreLogin(BinaryWriter reply)
    {
        byte[][] options = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            reply.Write(tokens[i]);
            reply.Write(BinaryPrimitives.ReverseEndianness((ushort)offset));
            reply.Write(BinaryPrimitives.ReverseEndianness((ushort)options[i].Length));
            offset += options[i].Length;
        }
        reply.Write((byte)0xFF);
        foreach (byte[] option in options)
        {
            reply.Write(option);
        }
    }

    void Login(byte[] request, BinaryWriter reply)
    {
        _packetSize = BitConverter.ToInt32(request, 8);
        string user = LoginField(request, 40);
        byte[] password = Encoding.Unicode.GetBytes(LoginField(request, 44));
        for (int i = 0; i < password.Length; i++)
        {
            int b = password[i] ^ 0xA5;
            password[i] = (byte)((b << 4 & 0xF0) | (b >> 4));
        }
        string database = LoginField(request, 68);

        if (!string.Equals(user, _settings["User"], StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(password) != _settings["Password"])
        {
            WriteError(reply, 18456, 14, "Login failed for user '" + user + "'.");
            WriteDone(reply, DoneToken, DoneError, 0);
            return;
        }
        // Only the one database named in the settings opens, where the real server serves any
        // database it hosts that the login may use.
        if (!string.Equals(database, _settings["Database"], StringComparison.OrdinalIgnoreCase))
        {
            WriteError(reply, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            WriteDone(reply, DoneToken, DoneError, 0);
            return;
        }
        _database = new SqliteConnection(_connectionString);
        _database.Open();

        WriteEnvChange(reply, 1, Encoding.Unicode.GetBytes(database), 2);
        WriteEnvChange(reply, 7, Collation, 1);
        WriteEnvChange(reply, 4, Encoding.Unicode.GetBytes(_packetSize.ToString()), 2);
        byte[] program = Encoding.Unicode.GetBytes("SQL Server stand-in");
        reply.Write((byte)0xAD);
        reply.Write((ushort)(10 + program.Length));
        reply.Write((byte)1);
        reply.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        reply.Write((byte)(program.Length / 2));
        reply.Write(program);
        reply.Write(new byte[] { 11, 0, 0x08, 0x34 });
        WriteDone(reply, DoneToken, 0, 0);
    }

    /// <summary>A LOGIN7 string: offset and length in characters at the given place of the fixed part.</summary>
    static string LoginField(byte[] request, int at)
    {
        return Encoding.Unicode.GetString(request, BitConverter.ToUInt16(request, at), BitConverter.ToUInt16(request, at + 2) * 2);
    }

    void Batch(byte[] request, BinaryWriter reply)
    {
        int headers = BitConverter.ToInt32(request, 0);
        using var command = _database!.CreateCommand();
        // The text goes to SQLite unchanged and only a row count comes back: a SELECT sends no
        // rows to the client, unlike SQL Server, and T-SQL that SQLite cannot parse fails.
        command.CommandText = Encoding.Unicode.GetString(request, headers, request.Length - headers);
        try
        {
            int count = command.ExecuteNonQuery();
            WriteDone(reply, DoneToken, count >= 0 ? DoneCount : (ushort)0, Math.Max(count, 0));
        }
        catch (Exception e)
        {
            // Every failure is error 50000 with SQLite's message, not the number SQL Server would
            // give.
            WriteError(reply, 50000, 16, e.Message);
            WriteDone(reply, DoneToken, DoneError, 0);
        }
    }

    /// <summary>Runs the procedure file of the request's name with its parameters bound by name.</summary>
    void Procedure(byte[] request, BinaryWriter reply)
    {
        var reader = new BinaryReader(new MemoryStream(request), Encoding.Unicode);
        reader.BaseStream.Position = reader.ReadInt32();
        string name = new string(reader.ReadChars(reader.ReadUInt16()));
        reader.ReadUInt16();
        // The procedure is read from a .sql file beside this program, not from the database.
        string file = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(name) + ".sql");
        if (!File.Exists(file))
        {
            WriteError(reply, 2812, 16, "Could not find stored procedure '" + name + "'.");
            WriteDone(reply, DoneProcToken, DoneError, 0);
            return;
        }
        using var command = _database!.CreateCommand();
        command.CommandText = File.ReadAllText(file);
        try
        {
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string parameter = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                command.Parameters.AddWithValue(parameter, ReadValue(reader));
            }
            long rows = 0;
            using (SqliteDataReader result = command.ExecuteReader())
            {
                if (result.FieldCount > 0)
                {
                    reply.Write((byte)0x81);
                    reply.Write((ushort)result.FieldCount);
                    for (int i = 0; i < result.FieldCount; i++)
                    {
                        // Every column is described as nvarchar and each value is sent as its
                        // text, whatever its SQLite type.
                        reply.Write(0);
                        reply.Write((ushort)0x0001);
                        reply.Write((byte)0xE7);
                        reply.Write((ushort)8000);
                        reply.Write(Collation);
                        WriteBVarChar(reply, result.GetName(i));
                    }
                    while (result.Read())
                    {
                        rows++;
                        reply.Write((byte)0xD1);
                        for (int i = 0; i < result.FieldCount; i++)
                        {
                            if (result.IsDBNull(i))
                            {
                                reply.Write((ushort)0xFFFF);
                            }
                            else
                            {
                                byte[] value = Encoding.Unicode.GetBytes(result.GetValue(i).ToString()!);
                                reply.Write((ushort)value.Length);
                                reply.Write(value);
                            }
                        }
                    }
                }
                else
                {
                    rows = Math.Max(result.RecordsAffected, 0);
                }
            }
            WriteDone(reply, DoneInProcToken, DoneMore | DoneCount, rows);
            reply.Write((byte)0x79);
            // The return status is always 0 here.
            reply.Write(0);
            WriteDone(reply, DoneProcToken, 0, 0);
        }
        catch (Exception e)
        {
            WriteError(reply, 50000, 16, e.Message);
            WriteDone(reply, DoneProcToken, DoneError, 0);
        }
    }

    /// <summary>An nvarchar parameter value, as System.Data.SqlClient sends strings of up to 4000 characters.</summary>
    static object ReadValue(BinaryReader reader)
    {
        byte type = reader.ReadByte();
        // Only nvarchar parameters are taken, where SQL Server accepts the other types too.
        if (type != 0xE7)
        {
            throw new NotSupportedException("The SQL Server stand-in takes only nvarchar parameters, not type 0x" + type.ToString("X2") + ".");
        }
        reader.ReadBytes(2 + 5);
        ushort length = reader.ReadUInt16();
        return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
    }

    static void WriteDone(BinaryWriter reply, byte token, ushort status, long count)
    {
        reply.Write(token);
        reply.Write(status);
        reply.Write((ushort)0);
        reply.Write(count);
    }

    static void WriteError(BinaryWriter reply, int number, byte severity, string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        byte[] server = Encoding.Unicode.GetBytes("localhost");
        reply.Write((byte)0xAA);
        reply.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        reply.Write(number);
        reply.Write((byte)1);
        reply.Write(severity);
        reply.Write((ushort)(text.Length / 2));
        reply.Write(text);
        reply.Write((byte)(server.Length / 2));
        reply.Write(server);
        reply.Write((byte)0);
        reply.Write(1);
    }

    /// <summary>An ENVCHANGE with a new value and an empty old one; unit is 2 for characters, 1 for bytes.</summary>
    static void WriteEnvChange(BinaryWriter reply, byte type, byte[] value, int unit)
    {
        reply.Write((byte)0xE3);
        reply.Write((ushort)(value.Length + 3));
        reply.Write(type);
        reply.Write((byte)(value.Length / unit));
        reply.Write(value);
        reply.Write((byte)0);
    }

    static void WriteBVarChar(BinaryWriter reply, string text)
    {
        reply.Write((byte)text.Length);
        reply.Write(Encoding.Unicode.GetBytes(text));
    }
}
