// Stand-in for SQL Server: speaks the TDS subset that System.Data.SqlClient uses to log in and call
// stored procedures. Procedure P is the SQL text FOLDER/P.sql, run through SQLite on a database
// that FOLDER/schema.sql sets up. Usage: mono SqlServer.exe PORT FOLDER
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

public static class SqlServer
{
    static SqliteConnection db = new SqliteConnection("Data Source=:memory:");
    static string folder;

    public static void Main(string[] args)
    {
        folder = args[1];
        db.Open();
        new SqliteCommand(File.ReadAllText(Path.Combine(folder, "schema.sql")), db).ExecuteNonQuery();
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            Socket s = listener.AcceptSocket();
            new Thread(() => Serve(new NetworkStream(s, true))) { IsBackground = true }.Start();
        }
    }

    static void Serve(NetworkStream stream)
    {
        var r = new BinaryReader(stream);
        var msg = new MemoryStream();
        try
        {
            for (byte[] h; (h = r.ReadBytes(8)).Length == 8; )
            {
                byte[] b = r.ReadBytes((h[2] << 8 | h[3]) - 8);
                msg.Write(b, 0, b.Length);
                if ((h[1] & 1) == 0) continue;
                msg.Position = 0;
                Send(stream, Reply(h[0], msg));
                msg.SetLength(0);
            }
        }
        catch (Exception) { } // the connection closes
        stream.Close();
    }

    static byte[] Reply(int type, MemoryStream msg)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o, Encoding.Unicode);
        if (type == 0x12) // PRELOGIN: VERSION at 11 (6 bytes), ENCRYPTION at 17 = not supported
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 0, 0, 0, 0, 0, 0, 2 });
        else if (type == 0x10) // LOGIN7: LOGINACK, ENVCHANGE collation, DONE
        {
            // The LOGIN7 message is never read, so any user name and password are accepted,
            // whereas SQL Server checks them.
            w.Write(new byte[] { 0xAD, 16, 0, 1, 0x74, 0, 0, 4, 3, (byte)'S', 0, (byte)'Q', 0, (byte)'L', 0, 0, 0, 0, 0 });
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xFD, 0, 0, 0, 0 });
            w.Write(0L);
        }
        else if (type == 0x03)
            lock (db) Rpc(new BinaryReader(msg, Encoding.Unicode), w);
        else
            throw new NotSupportedException();
        return o.ToArray();
    }

    static void Send(Stream s, byte[] data)
    {
        for (int off = 0, len; off < data.Length; off += len)
        {
            len = Math.Min(4088, data.Length - off);
            s.Write(new byte[] { 4, (byte)(off + len == data.Length ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, 0, 0 }, 0, 8);
            s.Write(data, off, len);
        }
    }

    static string Chars(BinaryReader r, int n)
    {
        return new string(r.ReadChars(n));
    }

    static void Rpc(BinaryReader r, BinaryWriter w)
    {
        r.BaseStream.Position = r.ReadUInt32();
        var cmd = new SqliteCommand(File.ReadAllText(Path.Combine(folder, Chars(r, r.ReadUInt16()) + ".sql")), db);
        r.ReadUInt16();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Chars(r, r.ReadByte());
            r.ReadByte(); // status
            object value = DBNull.Value;
            // Only INTN parameters of 4 bytes keep their value, and every other type is parsed as
            // NVARCHAR, while SQL Server accepts many more parameter types.
            if (r.ReadByte() == 0x26) // INTN
            {
                r.ReadByte();
                if (r.ReadByte() == 4) value = r.ReadInt32();
            }
            else // NVARCHAR: max length, collation, byte length
            {
                r.ReadBytes(7);
                int len = r.ReadUInt16();
                if (len != 0xFFFF) value = Chars(r, len / 2);
            }
            cmd.Parameters.AddWithValue(name, value);
        }
        long rows = 0;
        using (cmd)
        using (var reader = cmd.ExecuteReader())
        {
            // Int32 is sent as int, Int64 as bigint, anything else as nvarchar (size 0)
            var size = new int[reader.FieldCount];
            if (size.Length > 0)
            {
                w.Write((byte)0x81); w.Write((short)size.Length);
                for (int i = 0; i < size.Length; i++)
                {
                    Type t = reader.GetFieldType(i);
                    size[i] = t == typeof(int) ? 4 : t == typeof(long) ? 8 : 0;
                    w.Write(0); w.Write((short)1);
                    w.Write(size[i] > 0 ? new byte[] { 0x26, (byte)size[i] } : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                    w.Write((byte)reader.GetName(i).Length); w.Write(reader.GetName(i).ToCharArray());
                }
            }
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < size.Length; i++)
                {
                    object v = reader.GetValue(i);
                    if (size[i] > 0 && v is DBNull) w.Write((byte)0);
                    else if (size[i] > 0) { w.Write((byte)size[i]); w.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, size[i]); }
                    else if (v is DBNull) w.Write((ushort)0xFFFF);
                    else { string t = Convert.ToString(v); w.Write((ushort)(2 * t.Length)); w.Write(t.ToCharArray()); }
                }
            }
        }
        w.Write(new byte[] { 0xFE, 0x10, 0, 0, 0 }); w.Write(rows);
    }
}
