// SQL Server's stand-in, since SQL Server can't be had here: a small TDS server on 127.0.0.1:1433
// that accepts any login and runs each stored-procedure call on PostgreSQL (db/DateAging.sql).
namespace SqlServerStandIn;

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

/// <summary>
/// Listens on loopback port 1433 and gives each accepted connection its own Session thread. That
/// thread opens a PostgreSQL connection, then loops: it reads one TDS message, writes reply tokens
/// into the m_Out buffer, and sends that buffer as response packets sized by the packet size taken
/// from the login. Prelogin and login get fixed replies. An RPC call becomes a SELECT on the
/// PostgreSQL function of that name, and its result comes back as output parameters or as rows.
/// PostgreSQL notices and errors become INFO and ERROR tokens, and any exception ends the session.
/// </summary>
class Session
{
    #region members

    NetworkStream m_Stream;
    NpgsqlConnection m_Postgres = new NpgsqlConnection("Host=/var/run/postgresql;Database=dateaging");
    MemoryStream m_Out = new MemoryStream();
    BinaryWriter m_Writer;
    int m_PacketSize = 4096;

    #endregion

    static void Main()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        while (true)
        {
            new Thread(new Session(listener.AcceptTcpClient().GetStream()).Run).Start();
        }
    }

    Session(NetworkStream stream)
    {
        m_Stream = stream;
        m_Writer = new BinaryWriter(m_Out);
    }

    void Run()
    {
        try
        {
            m_Postgres.Notice += (sender, e) => Message(0xAB, 0, e.Notice.MessageText, e.Notice.Where);
            m_Postgres.Open();
            while (true)
            {
                byte[] request = Read(out byte type);
                if (type == 0x12)
                {
                    // PRELOGIN: VERSION, then ENCRYPTION not supported.
                    m_Writer.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
                }
                else if (type == 0x10)
                {
                    m_PacketSize = BitConverter.ToInt32(request, 8);
                    // ENVCHANGE of the collation, which the client needs for varchar and char parameters.
                    m_Writer.Write([0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0]);
                    // LOGINACK of TDS 7.4.
                    m_Writer.Write([0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0]);
                    Done(0xFD, 0, 0);
                }
                else if (type == 3)
                {
                    Rpc(request);
                }
                Send();
            }
        }
        catch (Exception)
        {
            m_Postgres.Dispose();
            m_Stream.Close();
        }
    }

    #region packets

    byte[] Read(out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            m_Stream.ReadExactly(header);
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            m_Stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    void Send()
    {
        byte[] data = m_Out.ToArray();
        m_Out.SetLength(0);
        int offset = 0;
        byte packet = 1;
        do
        {
            int length = Math.Min(m_PacketSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            m_Stream.Write([4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0]);
            m_Stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    #endregion

    #region tokens

    void Rpc(byte[] request)
    {
        int position = BitConverter.ToInt32(request, 0);
        int length = BitConverter.ToUInt16(request, position) * 2;
        string procedure = Encoding.Unicode.GetString(request, position + 2, length);
        position += length + 4;
        List<(string Name, byte[] TypeInfo)> outputs = new();
        NpgsqlCommand command = new NpgsqlCommand("", m_Postgres);
        while (position < request.Length)
        {
            length = request[position++] * 2;
            string name = Encoding.Unicode.GetString(request, position, length);
            position += length;
            bool output = (request[position++] & 1) == 1;
            bool text = request[position] == 0xA7 || request[position] == 0xAF;
            byte[] typeInfo = request[position..(position += text ? 8 : 2)];
            length = text ? BitConverter.ToUInt16(request, position) : request[position];
            position += text ? 2 : 1;
            if (output)
            {
                outputs.Add((name, typeInfo));
            }
            else
            {
                command.Parameters.Add(new NpgsqlParameter
                {
                    Value = text ? Encoding.Latin1.GetString(request, position, length)
                        : typeInfo[0] == 0x26 ? BitConverter.ToInt32(request, position)
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(request, position)).AddMinutes(BitConverter.ToUInt16(request, position + 2))
                });
                position += length;
            }
        }
        command.CommandText = "SELECT * FROM \"" + procedure + "\"(" + string.Join(", ", command.Parameters.Select((p, i) => "$" + (i + 1))) + ")";
        try
        {
            using NpgsqlDataReader reader = command.ExecuteReader();
            reader.Read();
            foreach ((string name, byte[] typeInfo) in outputs)
            {
                m_Writer.Write((byte)0xAC);
                m_Writer.Write((ushort)0);
                Name(name);
                m_Writer.Write([1, 0, 0, 0, 0, 0, 0]);
                m_Writer.Write(typeInfo);
                Value(typeInfo[0], reader[name.TrimStart('@')]);
            }
            if (outputs.Count == 0 && reader.GetDataTypeName(0) != "void")
            {
                Rows(reader);
            }
            Done(0xFE, 0, 0);
        }
        catch (PostgresException e)
        {
            Message(0xAA, 16, e.MessageText, e.Where);
            Done(0xFE, 2, 0);
        }
    }

    void Rows(NpgsqlDataReader reader)
    {
        byte[][] types = new byte[reader.FieldCount][];
        m_Writer.Write((byte)0x81);
        m_Writer.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            // Every column that is not int is described as nvarchar(4000) with the fixed
            // collation, unlike SQL Server, which describes each column by its real type.
            types[i] = reader.GetFieldType(i) == typeof(int) ? new byte[] { 0x26, 4 } : [0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34];
            m_Writer.Write([0, 0, 0, 0, 1, 0]);
            m_Writer.Write(types[i]);
            Name(reader.GetName(i));
        }
        int rows = 0;
        // The first row, if any, is read already.
        for (bool more = reader.HasRows; more; more = reader.Read(), rows++)
        {
            m_Writer.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                Value(types[i][0], reader.GetValue(i));
            }
        }
        Done(0xFF, 0x11, rows);
    }

    void Value(byte type, object value)
    {
        if (type == 0x26)
        {
            m_Writer.Write((byte)4);
            m_Writer.Write(Convert.ToInt32(value));
            return;
        }
        byte[] bytes = (type == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetBytes(Convert.ToString(value));
        m_Writer.Write((ushort)bytes.Length);
        m_Writer.Write(bytes);
    }

    // INFO (0xAB) or ERROR (0xAA), named after the innermost function of the notice's context.
    void Message(byte token, byte severity, string text, string where)
    {
        string procedure = Regex.Match(where ?? "", "function \"?(\\w+)").Groups[1].Value;
        m_Writer.Write(token);
        m_Writer.Write((ushort)(14 + 2 * text.Length + 2 * procedure.Length));
        m_Writer.Write([0, 0, 0, 0, 1, severity]);
        m_Writer.Write((ushort)text.Length);
        m_Writer.Write(Encoding.Unicode.GetBytes(text));
        Name("");
        Name(procedure);
        m_Writer.Write(0);
    }

    void Name(string name)
    {
        m_Writer.Write((byte)name.Length);
        m_Writer.Write(Encoding.Unicode.GetBytes(name));
    }

    void Done(byte token, ushort status, long count)
    {
        m_Writer.Write(token);
        m_Writer.Write(status);
        m_Writer.Write((ushort)0);
        m_Writer.Write(count);
    }

    #endregion
}
