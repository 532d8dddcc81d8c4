// Stand-in for Microsoft SQL Server, for the tests and the example only: the TDS side of one
// client connection (PRELOGIN, LOGIN7, SQL batch, RPC and transaction manager requests).
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsConnection
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General CI_AS
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SqlSession _session;
        private readonly MemoryStream _out = new MemoryStream();
        private byte[] _in;
        private int _pos;

        public TdsConnection(TcpClient client, string connectionString)
        {
            _client = client;
            _stream = client.GetStream();
            _session = new SqlSession(connectionString);
        }

        public void Run()
        {
            using (_client)
            using (_session)
            {
                int type;
                while ((type = ReadMessage()) >= 0)
                {
                    try
                    {
                        Handle(type);
                    }
                    catch (Exception e)
                    {
                        // Anything already written for this request is discarded, so the client
                        // gets only the error, whereas SQL Server can send rows before an error.
                        _out.SetLength(0);
                        WriteError(e.Message);
                        WriteDone(0xFD, 0x02, 0, 0);
                    }
                    Send();
                }
            }
        }

        private void Handle(int type)
        {
            switch (type)
            {
                case 0x12: // PRELOGIN: version, then encryption not supported
                    Write(0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF);
                    Write(0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02);
                    break;
                case 0x10: // LOGIN7: any login is accepted
                    WriteEnvChange(1, Ucs2Bytes("master"), Ucs2Bytes("master"));
                    WriteEnvChange(7, Collation, new byte[0]);
                    // Announces 4096 whatever size the client asked for in LOGIN7, and Send always
                    // splits at that size; SQL Server grants the client's requested size.
                    WriteEnvChange(4, Ucs2Bytes(PacketSize.ToString()), Ucs2Bytes(PacketSize.ToString()));
                    var name = Ucs2Bytes("SQL Server stand-in");
                    WriteToken(0xAD, new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) }.Concat(name).Concat(new byte[] { 0x0F, 0x00, 0x07, 0xD0 }).ToArray());
                    WriteDone(0xFD, 0, 0, 0);
                    break;
                case 0x01: // SQL batch
                    SkipAllHeaders();
                    WriteResult(_session.Run(Encoding.Unicode.GetString(_in, _pos, _in.Length - _pos), null), 0xFD);
                    break;
                case 0x03: // RPC: a stored procedure, or sp_executesql for parameterised text
                    SkipAllHeaders();
                    int nameLength = UInt16();
                    // Of the procedures sent by number, only sp_executesql (10) is known; any
                    // other number gives an empty name that RunProcedure reports as not found,
                    // where SQL Server would run that system procedure.
                    var procedure = nameLength == 0xFFFF ? (UInt16() == 10 ? "sp_executesql" : "") : Ucs2(nameLength);
                    UInt16(); // option flags
                    var parameters = new List<KeyValuePair<string, object>>();
                    while (_pos < _in.Length)
                    {
                        var parameterName = Ucs2(_in[_pos++]);
                        _pos++; // status flags
                        parameters.Add(new KeyValuePair<string, object>(parameterName, ReadValue()));
                    }
                    // sp_executesql's second parameter, its declaration list, is skipped unread,
                    // and no output parameters or return status are sent back, unlike SQL Server.
                    WriteResult(procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)
                        ? _session.Run((string)parameters[0].Value, parameters.Skip(2).ToList())
                        : _session.RunProcedure(procedure, parameters), 0xFE);
                    break;
                case 0x0E: // transaction manager: begin (5), commit (7), rollback (8)
                    SkipAllHeaders();
                    var request = UInt16();
                    // Every transaction gets descriptor 1, where SQL Server hands out a distinct
                    // one each time.
                    var descriptor = BitConverter.GetBytes(1L);
                    if (request == 5)
                    {
                        _session.Begin();
                        WriteEnvChange(8, descriptor, new byte[0]);
                    }
                    else
                    {
                        // Any request other than begin and commit, including a save point, rolls
                        // back here.
                        _session.End(request == 7);
                        WriteEnvChange(request == 7 ? 9 : 10, new byte[0], descriptor);
                    }
                    WriteDone(0xFD, 0, 0, 0);
                    break;
                case 0x06: // attention
                    // Only acknowledges: each request is answered in full before the next is read,
                    // so unlike SQL Server there is never a running request to cancel.
                    WriteDone(0xFD, 0x20, 0, 0);
                    break;
                default:
                    throw new NotSupportedException("TDS packet type " + type + " is not supported.");
            }
        }

        private int ReadMessage()
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadFully(header)) return -1;
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body)) return -1;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            _in = message.ToArray();
            _pos = 0;
            return header[0];
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        private void SkipAllHeaders()
        {
            _pos += BitConverter.ToInt32(_in, _pos);
        }

        private int UInt16()
        {
            _pos += 2;
            return BitConverter.ToUInt16(_in, _pos - 2);
        }

        private string Ucs2(int characters)
        {
            _pos += characters * 2;
            return Encoding.Unicode.GetString(_in, _pos - characters * 2, characters * 2);
        }

        private byte[] Bytes(int count)
        {
            _pos += count;
            return _in.Skip(_pos - count).Take(count).ToArray();
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value, for the types SqlClient infers.
        /// </summary>
        private object ReadValue()
        {
            var type = _in[_pos++];
            switch (type)
            {
                case 0xE7: // NVARCHAR, or NVARCHAR(MAX) as PLP chunks
                    var maxLength = UInt16();
                    _pos += 5; // collation
                    if (maxLength != 0xFFFF)
                    {
                        var length = UInt16();
                        return length == 0xFFFF ? null : Ucs2(length / 2);
                    }
                    var totalLength = BitConverter.ToUInt64(_in, _pos);
                    _pos += 8;
                    if (totalLength == ulong.MaxValue) return null;
                    var text = new StringBuilder();
                    for (int chunk; (chunk = BitConverter.ToInt32(_in, _pos)) != 0;)
                    {
                        _pos += 4;
                        text.Append(Ucs2(chunk / 2));
                    }
                    _pos += 4;
                    return text.ToString();
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    _pos += 2; // max length, precision
                    var scale = _in[_pos++];
                    var size = _in[_pos++];
                    if (size == 0) return null;
                    var positive = _in[_pos] == 1;
                    var magnitude = Bytes(size).Skip(1).Concat(new byte[16]).ToArray();
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, scale);
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                    _pos++; // max length
                    var value = Bytes(_in[_pos++]);
                    if (value.Length == 0) return null;
                    if (type == 0x68) return value[0] != 0;
                    if (type == 0x6D) return value.Length == 8 ? BitConverter.ToDouble(value, 0) : BitConverter.ToSingle(value, 0);
                    if (type == 0x6F)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddTicks(BitConverter.ToUInt32(value, 4) * 100000L / 3);
                    return value.Length == 8 ? BitConverter.ToInt64(value, 0) : value.Length == 4 ? BitConverter.ToInt32(value, 0) : value.Length == 2 ? BitConverter.ToInt16(value, 0) : value[0];
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        /// <summary>
        /// Each result set goes out with column types taken from its values: INT (or BIGINT when a
        /// value needs it), FLOAT, or NVARCHAR(MAX) for text and for columns that are all NULL.
        /// </summary>
        private void WriteResult(Result result, byte doneToken)
        {
            foreach (var set in result.Sets)
            {
                var types = new byte[set.Names.Length];
                var metadata = new MemoryStream();
                metadata.Write(BitConverter.GetBytes((ushort)set.Names.Length), 0, 2);
                for (var i = 0; i < types.Length; i++)
                {
                    var values = set.Rows.Select(row => row[i]).Where(value => value != DBNull.Value).ToList();
                    // Types come from the values SQLite returns rather than from the table's
                    // columns, so a bit value comes back as an integer, where SQL Server sends
                    // each column's declared type.
                    types[i] = values.Count == 0 || values.Any(value => !(value is long || value is double)) ? (byte)0xE7
                        : values.Any(value => value is double) ? (byte)0x6D
                        : values.All(value => (long)value >= int.MinValue && (long)value <= int.MaxValue) ? (byte)4 : (byte)8;
                    metadata.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00 }, 0, 6); // user type, nullable
                    var typeInfo = types[i] == 0xE7 ? new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray()
                        : types[i] == 0x6D ? new byte[] { 0x6D, 8 } : new byte[] { 0x26, types[i] };
                    metadata.Write(typeInfo, 0, typeInfo.Length);
                    var name = Ucs2Bytes(set.Names[i]);
                    metadata.WriteByte((byte)(name.Length / 2));
                    metadata.Write(name, 0, name.Length);
                }
                Write(0x81);
                Write(metadata.ToArray());

                foreach (var row in set.Rows)
                {
                    Write(0xD1);
                    for (var i = 0; i < row.Length; i++) WriteValue(types[i], row[i]);
                }
                WriteDone(0xFF, 0x11, 0xC1, set.Rows.Count);
            }
            WriteDone(doneToken, result.RecordsAffected >= 0 ? 0x10 : 0, 0, Math.Max(result.RecordsAffected, 0));
        }

        private void WriteValue(byte type, object value)
        {
            if (type != 0xE7)
            {
                var size = value == DBNull.Value ? 0 : type == 0x6D ? 8 : type;
                Write((byte)size);
                if (size == 8) Write(type == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(value)) : BitConverter.GetBytes((long)value));
                if (size == 4) Write(BitConverter.GetBytes((int)(long)value));
                return;
            }
            if (value == DBNull.Value)
            {
                Write(BitConverter.GetBytes(ulong.MaxValue));
                return;
            }
            // Binary values go out as Base64 text, where SQL Server would send them as varbinary.
            var text = Ucs2Bytes(value is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            Write(BitConverter.GetBytes((ulong)text.Length));
            if (text.Length > 0)
            {
                Write(BitConverter.GetBytes(text.Length));
                Write(text);
            }
            Write(0, 0, 0, 0);
        }

        private void WriteError(string message)
        {
            var text = Ucs2Bytes(message);
            var server = Ucs2Bytes("127.0.0.1");
            var error = new MemoryStream();
            // Every error has number 50000 and class 16 whatever failed, unlike SQL Server, which
            // gives each error its own number and severity.
            error.Write(BitConverter.GetBytes(50000), 0, 4);
            error.Write(new byte[] { 1, 16 }, 0, 2); // state, class
            error.Write(BitConverter.GetBytes((ushort)(text.Length / 2)), 0, 2);
            error.Write(text, 0, text.Length);
            error.WriteByte((byte)(server.Length / 2));
            error.Write(server, 0, server.Length);
            error.Write(new byte[] { 0, 1, 0, 0, 0 }, 0, 5); // no procedure name, line 1
            WriteToken(0xAA, error.ToArray());
        }

        private void WriteEnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            var lengthDivisor = type == 1 || type == 4 ? 2 : 1; // B_VARCHAR counts characters
            WriteToken(0xE3, new[] { (byte)type, (byte)(newValue.Length / lengthDivisor) }.Concat(newValue)
                .Concat(new[] { (byte)(oldValue.Length / lengthDivisor) }).Concat(oldValue).ToArray());
        }

        private void WriteToken(byte token, byte[] data)
        {
            Write(token);
            Write(BitConverter.GetBytes((ushort)data.Length));
            Write(data);
        }

        private void WriteDone(byte token, int status, int command, long rowCount)
        {
            Write(token);
            Write(BitConverter.GetBytes((ushort)status));
            Write(BitConverter.GetBytes((ushort)command));
            Write(BitConverter.GetBytes(rowCount));
        }

        private void Write(params byte[] data)
        {
            _out.Write(data, 0, data.Length);
        }

        private static byte[] Ucs2Bytes(string text)
        {
            return Encoding.Unicode.GetBytes(text);
        }

        /// <summary>
        /// Sends what was written as one tabular-result message, in packets of PacketSize.
        /// </summary>
        private void Send()
        {
            var data = _out.ToArray();
            _out.SetLength(0);
            var offset = 0;
            byte packetId = 1;
            do
            {
                var length = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + length == data.Length;
                var packet = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                _stream.Write(packet, 0, 8);
                _stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }
    }
}
