// Stand-in for SQL Server, which cannot be had here: a small TDS server on 127.0.0.1 that speaks enough
// of the protocol for Mono's managed SqlClient (PRELOGIN without encryption, LOGIN7, SQL batches, RPC
// calls, attention) and hands the real work on to PostgreSQL through Npgsql. The login's user, password
// and database open the PostgreSQL connection; a batch runs its text; a call of procedure name with
// @a, @b runs SELECT * FROM name(a => ..., b => ...), a PostgreSQL function returning a table.
// Usage: TdsServer PORT [PostgreSQL connection string without user, password and database]
namespace TdsServer
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Text;
  using System.Threading;
  using Npgsql;

  public class Program
  {
    public static void Main(string[] args)
    {
      string postgres = args.Length > 1 ? args[1] : "Host=127.0.0.1;Port=5432";
      TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
      listener.Start();
      Console.WriteLine("TDS stand-in listening on 127.0.0.1:" + args[0]);
      while (true)
      {
        Session session = new Session(listener.AcceptTcpClient(), postgres);
        new Thread(session.Run).Start();
      }
    }
  }

  public class Session
  {
    private const byte Prelogin = 18;
    private const byte Login7 = 16;
    private const byte SqlBatch = 1;
    private const byte Rpc = 3;
    private const byte Attention = 6;
    private const ushort DoneMore = 0x01;
    private const ushort DoneError = 0x02;
    private const ushort DoneCount = 0x10;
    private const ushort DoneAttn = 0x20;
    // Latin1_General_CI_AS
    private static readonly byte[] Collation = new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private TcpClient client;
    private NetworkStream stream;
    private string postgres;
    private NpgsqlConnection pg;
    private int packetSize = 4096;
    private byte packetId = 0;

    public Session(TcpClient client, string postgres)
    {
      this.client = client;
      this.stream = client.GetStream();
      this.postgres = postgres;
    }

    public void Run()
    {
      try
      {
        byte type;
        byte[] data;
        while ((data = ReadMessage(out type)) != null)
        {
          MemoryStream response = new MemoryStream();
          BinaryWriter w = new BinaryWriter(response, Encoding.Unicode);
          if (type == Prelogin)
          {
            WritePreloginResponse(w);
          }
          else if (type == Login7)
          {
            DoLogin(data, w);
          }
          else if (type == Attention)
          {
            // Attention is answered at once with a DONE carrying the attention flag. Messages are
            // handled one after another, so nothing is running to cancel, whereas SQL Server stops
            // the batch in progress.
            WriteDone(w, 0xFD, DoneAttn, 0);
          }
          else
          {
            try
            {
              if (type == SqlBatch)
              {
                string text = Encoding.Unicode.GetString(data, HeadersLength(data), data.Length - HeadersLength(data));
                // The batch text goes to PostgreSQL unchanged, so it has to be PostgreSQL SQL;
                // T-SQL is not translated.
                WriteResults(w, new NpgsqlCommand(text, pg), false);
              }
              else if (type == Rpc)
              {
                WriteResults(w, new NpgsqlCommand(ProcedureQuery(data), pg), true);
              }
            }
            catch (Exception e)
            {
              response.SetLength(0);
              // Every failure in a batch or call is reported as error 50000, severity 16, with the
              // PostgreSQL message, instead of SQL Server's own error numbers.
              WriteError(w, 50000, 16, e.Message);
              WriteDone(w, 0xFD, DoneError, 0);
            }
          }
          w.Flush();
          Send(response.ToArray());
        }
      }
      catch (IOException)
      {
      }
      finally
      {
        if (pg != null)
        {
          pg.Dispose();
        }
        client.Close();
      }
    }

    // one message: the payloads of its packets up to the one marked end of message
    private byte[] ReadMessage(out byte type)
    {
      MemoryStream message = new MemoryStream();
      byte[] header = new byte[8];
      type = 0;
      do
      {
        if (!ReadFully(header))
        {
          return null;
        }
        type = header[0];
        byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
        if (!ReadFully(payload))
        {
          return null;
        }
        message.Write(payload, 0, payload.Length);
      } while ((header[1] & 0x01) == 0);
      return message.ToArray();
    }

    private bool ReadFully(byte[] buffer)
    {
      int done = 0;
      while (done < buffer.Length)
      {
        int n = stream.Read(buffer, done, buffer.Length - done);
        if (n == 0)
        {
          return false;
        }
        done += n;
      }
      return true;
    }

    // a tabular result, cut into packets of the size the client asked for
    private void Send(byte[] data)
    {
      int chunk = packetSize - 8;
      int offset = 0;
      do
      {
        int n = Math.Min(chunk, data.Length - offset);
        byte[] packet = new byte[n + 8];
        packet[0] = 4;
        packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
        packet[2] = (byte)((n + 8) >> 8);
        packet[3] = (byte)(n + 8);
        packet[6] = packetId++;
        Array.Copy(data, offset, packet, 8, n);
        stream.Write(packet, 0, packet.Length);
        offset += n;
      } while (offset < data.Length);
    }

    private void WritePreloginResponse(BinaryWriter w)
    {
      // VERSION, ENCRYPTION (not supported), INSTOPT, MARS, then the terminator and their data
      byte[] options = new byte[] { 0, 1, 2, 4 };
      byte[] lengths = new byte[] { 6, 1, 1, 1 };
      int offset = options.Length * 5 + 1;
      for (int i = 0; i < options.Length; i++)
      {
        w.Write(options[i]);
        w.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, lengths[i] });
        offset += lengths[i];
      }
      w.Write((byte)0xFF);
      w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0 });
      // Encryption is answered as not supported and no TLS handshake ever follows, unlike SQL
      // Server, which can negotiate one.
      w.Write(new byte[] { 2, 0, 0 });
    }

    private void DoLogin(byte[] data, BinaryWriter w)
    {
      // The packet size the client asks for is taken as it is, with no range check, and echoed
      // back in the ENVCHANGE below.
      packetSize = BitConverter.ToInt32(data, 8);
      NpgsqlConnectionStringBuilder cs = new NpgsqlConnectionStringBuilder(postgres);
      cs.Username = LoginString(data, 40);
      cs.Password = LoginPassword(data);
      cs.Database = LoginString(data, 68);
      try
      {
        pg = new NpgsqlConnection(cs.ConnectionString);
        pg.Open();
      }
      catch (Exception e)
      {
        pg = null;
        WriteError(w, 18456, 14, "Login failed for user '" + cs.Username + "'. " + e.Message);
        WriteDone(w, 0xFD, DoneError, 0);
        return;
      }
      WriteEnvChange(w, 1, Unicode(cs.Database), new byte[] { 0 });
      WriteEnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
      WriteEnvChange(w, 4, Unicode(packetSize.ToString()), Unicode("4096"));
      byte[] name = Unicode("TdsServer");
      w.Write((byte)0xAD);
      w.Write((ushort)(1 + 4 + name.Length + 4));
      // The login acknowledgement always carries the same fixed TDS and server version, whatever
      // the client offered.
      w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
      w.Write(name);
      w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
      WriteDone(w, 0xFD, 0, 0);
    }

    private string LoginString(byte[] data, int at)
    {
      return Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
    }

    // the password is sent with its nibbles swapped and XORed with 0xA5
    private string LoginPassword(byte[] data)
    {
      byte[] password = new byte[BitConverter.ToUInt16(data, 46) * 2];
      Array.Copy(data, BitConverter.ToUInt16(data, 44), password, 0, password.Length);
      for (int i = 0; i < password.Length; i++)
      {
        byte b = (byte)(password[i] ^ 0xA5);
        password[i] = (byte)((b << 4) | (b >> 4));
      }
      return Encoding.Unicode.GetString(password);
    }

    private int HeadersLength(byte[] data)
    {
      return BitConverter.ToInt32(data, 0);
    }

    // procedure name and parameters of an RPC request, as a call of the PostgreSQL function
    private string ProcedureQuery(byte[] data)
    {
      int pos = HeadersLength(data);
      int nameLength = BitConverter.ToUInt16(data, pos);
      if (nameLength == 0xFFFF)
      {
        throw new NotSupportedException("Procedures called by id are not supported");
      }
      string name = Encoding.Unicode.GetString(data, pos + 2, nameLength * 2);
      pos += 2 + nameLength * 2 + 2;
      List<string> arguments = new List<string>();
      while (pos < data.Length)
      {
        string paraName = Encoding.Unicode.GetString(data, pos + 1, data[pos] * 2).TrimStart('@');
        // The status byte after each parameter name is skipped, so output parameters are treated
        // like input ones and never get a value back.
        pos += 1 + data[pos] * 2 + 1;
        string value = ParameterValue(data, ref pos);
        arguments.Add(paraName + " => " + (value == null ? "NULL" : "'" + value.Replace("'", "''") + "'"));
      }
      return "SELECT * FROM " + name + "(" + String.Join(", ", arguments) + ")";
    }

    private string ParameterValue(byte[] data, ref int pos)
    {
      // the part's parameters are strings: NVARCHAR, or NVARCHAR(MAX) when long
      if (data[pos] != 0xE7)
      {
        throw new NotSupportedException("Parameter type 0x" + data[pos].ToString("X2") + " is not supported");
      }
      bool plp = BitConverter.ToUInt16(data, pos + 1) == 0xFFFF;
      pos += 1 + 2 + 5;
      if (!plp)
      {
        int length = BitConverter.ToUInt16(data, pos);
        pos += 2;
        if (length == 0xFFFF)
        {
          return null;
        }
        pos += length;
        return Encoding.Unicode.GetString(data, pos - length, length);
      }
      ulong total = BitConverter.ToUInt64(data, pos);
      pos += 8;
      if (total == UInt64.MaxValue)
      {
        return null;
      }
      MemoryStream value = new MemoryStream();
      int chunk;
      while ((chunk = BitConverter.ToInt32(data, pos)) > 0)
      {
        value.Write(data, pos + 4, chunk);
        pos += 4 + chunk;
      }
      pos += 4;
      return Encoding.Unicode.GetString(value.ToArray());
    }

    private void WriteResults(BinaryWriter w, NpgsqlCommand command, bool procedure)
    {
      using (NpgsqlDataReader reader = command.ExecuteReader())
      {
        do
        {
          long rows = 0;
          if (reader.FieldCount > 0)
          {
            byte[] types = WriteColumns(w, reader);
            while (reader.Read())
            {
              WriteRow(w, reader, types);
              rows++;
            }
          }
          bool more = reader.NextResult();
          if (procedure)
          {
            WriteDone(w, 0xFF, (ushort)(DoneCount | DoneMore), rows);
          }
          else
          {
            WriteDone(w, 0xFD, (ushort)(DoneCount | (more ? DoneMore : 0)), rows);
          }
          if (!more)
          {
            break;
          }
        } while (true);
      }
      if (procedure)
      {
        // The return status is always 0, unlike SQL Server, which sends the procedure's own return
        // value.
        w.Write((byte)0x79);
        w.Write(0);
        WriteDone(w, 0xFE, 0, 0);
      }
    }

    // COLMETADATA: integers as INTN, floating and numeric as FLTN, boolean as BITN,
    // date/time as DATETIMEN, everything else as NVARCHAR
    private byte[] WriteColumns(BinaryWriter w, NpgsqlDataReader reader)
    {
      byte[] types = new byte[reader.FieldCount];
      w.Write((byte)0x81);
      w.Write((ushort)reader.FieldCount);
      for (int i = 0; i < reader.FieldCount; i++)
      {
        Type t = reader.GetFieldType(i);
        w.Write(0);
        w.Write((ushort)0x0001);
        if (t == typeof(short) || t == typeof(int) || t == typeof(long))
        {
          types[i] = 0x26;
          w.Write(new byte[] { 0x26, (byte)(t == typeof(short) ? 2 : (t == typeof(int) ? 4 : 8)) });
        }
        else if (t == typeof(float) || t == typeof(double) || t == typeof(decimal))
        {
          types[i] = 0x6D;
          // Numeric and decimal values are sent as 8-byte floats, so precision beyond a double is
          // lost, where SQL Server would send a DECIMAL column.
          w.Write(new byte[] { 0x6D, 8 });
        }
        else if (t == typeof(bool))
        {
          types[i] = 0x68;
          w.Write(new byte[] { 0x68, 1 });
        }
        else if (t == typeof(DateTime) || t == typeof(DateOnly))
        {
          types[i] = 0x6F;
          w.Write(new byte[] { 0x6F, 8 });
        }
        else
        {
          types[i] = 0xE7;
          w.Write((byte)0xE7);
          w.Write((ushort)8000);
          w.Write(Collation);
        }
        byte[] name = Encoding.Unicode.GetBytes(reader.GetName(i));
        w.Write((byte)(name.Length / 2));
        w.Write(name);
      }
      return types;
    }

    private void WriteRow(BinaryWriter w, NpgsqlDataReader reader, byte[] types)
    {
      w.Write((byte)0xD1);
      for (int i = 0; i < types.Length; i++)
      {
        if (reader.IsDBNull(i))
        {
          if (types[i] == 0xE7)
          {
            w.Write((ushort)0xFFFF);
          }
          else
          {
            w.Write((byte)0);
          }
          continue;
        }
        object value = reader.GetValue(i);
        if (types[i] == 0x26)
        {
          Type t = reader.GetFieldType(i);
          if (t == typeof(short))
          {
            w.Write((byte)2);
            w.Write((short)value);
          }
          else if (t == typeof(int))
          {
            w.Write((byte)4);
            w.Write((int)value);
          }
          else
          {
            w.Write((byte)8);
            w.Write((long)value);
          }
        }
        else if (types[i] == 0x6D)
        {
          w.Write((byte)8);
          w.Write(Convert.ToDouble(value));
        }
        else if (types[i] == 0x68)
        {
          w.Write((byte)1);
          w.Write((bool)value ? (byte)1 : (byte)0);
        }
        else if (types[i] == 0x6F)
        {
          DateTime d = value is DateOnly ? ((DateOnly)value).ToDateTime(TimeOnly.MinValue) : (DateTime)value;
          w.Write((byte)8);
          w.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
          w.Write((uint)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
        }
        else
        {
          string s = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
          // Text is declared as NVARCHAR(4000), so longer values are cut to 4000 characters
          // instead of being sent whole as NVARCHAR(MAX).
          if (s.Length > 4000)
          {
            s = s.Substring(0, 4000);
          }
          w.Write((ushort)(s.Length * 2));
          w.Write(Encoding.Unicode.GetBytes(s));
        }
      }
    }

    private void WriteDone(BinaryWriter w, byte token, ushort status, long rows)
    {
      w.Write(token);
      w.Write(status);
      w.Write((ushort)0);
      w.Write(rows);
    }

    private void WriteError(BinaryWriter w, int number, byte severity, string message)
    {
      byte[] text = Encoding.Unicode.GetBytes(message);
      byte[] server = Unicode("TdsServer");
      w.Write((byte)0xAA);
      w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
      w.Write(number);
      w.Write((byte)1);
      w.Write(severity);
      w.Write((ushort)(text.Length / 2));
      w.Write(text);
      w.Write(server);
      w.Write((byte)0);
      w.Write(0);
    }

    private void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
      w.Write((byte)0xE3);
      w.Write((ushort)(1 + newValue.Length + oldValue.Length));
      w.Write(type);
      w.Write(newValue);
      w.Write(oldValue);
    }

    // B_VARCHAR: length in characters, then UTF-16
    private byte[] Unicode(string s)
    {
      byte[] text = Encoding.Unicode.GetBytes(s);
      byte[] result = new byte[text.Length + 1];
      result[0] = (byte)s.Length;
      Array.Copy(text, 0, result, 1, text.Length);
      return result;
    }
  }
}
