// Stand-in for Valheim's assembly_valheim: the network data types (StringExtensionMethods,
// Vector2i, ZDOID, ZPackage).
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit hash (FNV-1a over UTF-16 code units), the same in every process.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The result differs from Valheim's GetStableHashCode, which uses a djb2-style string
            // hash, so hashes taken from the game, such as prefab hashes, do not match those made
            // here.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i v && v == this;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>Id of a network object: the session that created it plus a running number.</summary>
public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id * 486187739;
    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>A byte buffer written and read in order (BinaryWriter/BinaryReader over one stream).</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(Vector2i v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException("Paquete incompleto: faltan bytes.");
        return data;
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    /// <summary>The whole buffer, whatever the read position.</summary>
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }
}
