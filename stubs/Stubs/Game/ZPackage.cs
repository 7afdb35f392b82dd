// Stand-in for the game's ZPackage: a byte buffer with typed writes and reads (7-bit length-prefixed strings,
// Int32 length-prefixed arrays, little-endian numbers), and ZRpc.Serialize/Deserialize of RPC argument lists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data ?? new byte[0]);
        m_stream.Position = 0;
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? string.Empty); }
    public void Write(byte[] array) { array = array ?? new byte[0]; m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return ReadByteArray(m_reader.ReadInt32()); }
    public byte[] ReadByteArray(int num) { var b = m_reader.ReadBytes(num); if (b.Length != num) throw new EndOfStreamException(); return b; }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32()); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
}

public partial class ZRpc
{
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case uint u: pkg.Write(u); break;
                case long l: pkg.Write(l); break;
                case ulong ul: pkg.Write(ul); break;
                case float f: pkg.Write(f); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case byte by: pkg.Write(by); break;
                case string s: pkg.Write(s); break;
                case byte[] arr: pkg.Write(arr); break;
                case ZPackage z: pkg.Write(z); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion q: pkg.Write(q); break;
                case ZDOID id: pkg.Write(id); break;
                case UserInfo ui: ui.Serialize(ref pkg); break;
                case List<string> list: pkg.Write(list.Count); foreach (var s in list) pkg.Write(s); break;
                default: throw new ArgumentException("ZRpc cannot serialize " + (p == null ? "null" : p.GetType().Name));
            }
        }
    }

    public static List<object> Deserialize(Type[] types, ZPackage pkg)
    {
        var result = new List<object>();
        foreach (var t in types)
        {
            if (t == typeof(int)) result.Add(pkg.ReadInt());
            else if (t == typeof(uint)) result.Add(pkg.ReadUInt());
            else if (t == typeof(long)) result.Add(pkg.ReadLong());
            else if (t == typeof(ulong)) result.Add(pkg.ReadULong());
            else if (t == typeof(float)) result.Add(pkg.ReadSingle());
            else if (t == typeof(double)) result.Add(pkg.ReadDouble());
            else if (t == typeof(bool)) result.Add(pkg.ReadBool());
            else if (t == typeof(byte)) result.Add(pkg.ReadByte());
            else if (t == typeof(string)) result.Add(pkg.ReadString());
            else if (t == typeof(byte[])) result.Add(pkg.ReadByteArray());
            else if (t == typeof(ZPackage)) result.Add(pkg.ReadPackage());
            else if (t == typeof(Vector3)) result.Add(pkg.ReadVector3());
            else if (t == typeof(Quaternion)) result.Add(pkg.ReadQuaternion());
            else if (t == typeof(ZDOID)) result.Add(pkg.ReadZDOID());
            else if (t == typeof(UserInfo)) { var ui = new UserInfo(); ui.Deserialize(ref pkg); result.Add(ui); }
            else if (t == typeof(List<string>)) { int n = pkg.ReadInt(); var l = new List<string>(); for (int i = 0; i < n; i++) l.Add(pkg.ReadString()); result.Add(l); }
            else throw new ArgumentException("ZRpc cannot deserialize " + t.Name);
        }
        return result;
    }
}

/// <summary>The chat sender's display info, as the chat RPC carries it.</summary>
public partial class UserInfo
{
    public string Name;
    public string UserId = string.Empty;

    public string GetDisplayName() { return Name; }
    public void Serialize(ref ZPackage pkg) { pkg.Write(Name ?? string.Empty); pkg.Write(UserId ?? string.Empty); }
    public void Deserialize(ref ZPackage pkg) { Name = pkg.ReadString(); UserId = pkg.ReadString(); }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID o && Equals(o); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static partial class StringExtensionMethods
{
    /// <summary>The game's string hash that is the same in every process (unlike string.GetHashCode).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + (h2 * 1566083941);
        }
    }
}

namespace Splatform
{
    /// <summary>A platform user id, "Platform_id" (e.g. Steam_76561198000000001).</summary>
    public partial struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, ulong id, bool isValid = true) { m_platform = platform; m_userID = id.ToString(); }
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }

        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID) && m_userID != "0";

        public static bool TryParse(string text, out PlatformUserID id)
        {
            id = default(PlatformUserID);
            if (string.IsNullOrEmpty(text)) return false;
            int sep = text.IndexOf('_');
            if (sep <= 0 || sep == text.Length - 1) return false;
            id = new PlatformUserID(text.Substring(0, sep), text.Substring(sep + 1));
            return true;
        }

        public override string ToString() { return m_platform + "_" + m_userID; }
    }
}
