// Remplaçant du paquet fNbt, que le registre d'ici ne sert pas : code propre, seuls les membres
// que src/ServerList.cs appelle. NBT non compressé, gros-boutiste ; les autres balises restent brutes.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace fNbt;

/// <summary>
/// Reads and writes uncompressed big-endian NBT, but only Byte, String, Compound and List become
/// typed tags; numbers and arrays are kept as raw payload bytes, unlike fNbt, which gives typed
/// tags such as NbtInt. NbtCompression offers only None, where fNbt also has GZip, ZLib and
/// AutoDetect.
/// </summary>
public enum NbtCompression
{
    None
}

public enum NbtTagType : byte
{
    End, Byte, Short, Int, Long, Float, Double, ByteArray, String, List, Compound, IntArray, LongArray
}

public abstract class NbtTag(string? name, NbtTagType tagType)
{
    internal string? Name { get; } = name;
    internal NbtTagType TagType { get; } = tagType;

    internal abstract void WritePayload(BinaryWriter w);

    internal void WriteNamed(BinaryWriter w)
    {
        w.Write((byte)TagType);
        WriteString(w, Name ?? "");
        WritePayload(w);
    }

    internal static void WriteString(BinaryWriter w, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        w.Write(BigEndian(BitConverter.GetBytes((ushort)bytes.Length)));
        w.Write(bytes);
    }

    internal static byte[] BigEndian(byte[] bytes)
    {
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        return bytes;
    }

    internal static string ReadString(BinaryReader r)
    {
        return Encoding.UTF8.GetString(r.ReadBytes(BinaryPrimitives.ReadUInt16BigEndian(r.ReadBytes(2))));
    }

    internal static NbtTag Read(BinaryReader r, NbtTagType type, string? name)
    {
        switch (type)
        {
            case NbtTagType.Byte:
                return new NbtByte(name, r.ReadByte());
            case NbtTagType.String:
                return new NbtString(name, ReadString(r));
            case NbtTagType.Compound:
                var compound = new NbtCompound(name);
                NbtTagType child;
                while ((child = (NbtTagType)r.ReadByte()) != NbtTagType.End)
                    compound.Add(Read(r, child, ReadString(r)));
                return compound;
            case NbtTagType.List:
                var list = new NbtList(name, (NbtTagType)r.ReadByte());
                for (var count = BinaryPrimitives.ReadInt32BigEndian(r.ReadBytes(4)); count > 0; count--)
                    list.Add(Read(r, list.ElementType, null));
                return list;
        }

        // Nombres et tableaux : charge utile gardée brute, compte compris
        var (size, unit) = type switch
        {
            NbtTagType.Short => (2, 0),
            NbtTagType.Int or NbtTagType.Float => (4, 0),
            NbtTagType.Long or NbtTagType.Double => (8, 0),
            NbtTagType.ByteArray => (4, 1),
            NbtTagType.IntArray => (4, 4),
            NbtTagType.LongArray => (4, 8),
            _ => throw new InvalidDataException($"Type de balise NBT inconnu : {(byte)type}.")
        };
        var payload = r.ReadBytes(size);
        if (unit > 0) payload = [.. payload, .. r.ReadBytes(BinaryPrimitives.ReadInt32BigEndian(payload) * unit)];
        return new NbtRaw(name, type, payload);
    }
}

internal class NbtRaw(string? name, NbtTagType tagType, byte[] payload) : NbtTag(name, tagType)
{
    internal override void WritePayload(BinaryWriter w) => w.Write(payload);
}

public class NbtByte(string? name, byte value) : NbtTag(name, NbtTagType.Byte)
{
    internal override void WritePayload(BinaryWriter w) => w.Write(value);
}

public class NbtString(string? name, string value) : NbtTag(name, NbtTagType.String)
{
    public string Value { get; set; } = value;

    internal override void WritePayload(BinaryWriter w) => WriteString(w, Value);
}

public class NbtCompound(string? name) : NbtTag(name, NbtTagType.Compound)
{
    private readonly List<NbtTag> _tags = new List<NbtTag>();

    public NbtCompound() : this(null)
    {
    }

    public T? Get<T>(string name) where T : NbtTag => _tags.Find(t => t.Name == name) as T;

    /// <summary>
    /// Duplicate or missing names are accepted here, unlike fNbt, which throws ArgumentException
    /// for them.
    /// </summary>
    public void Add(NbtTag tag) => _tags.Add(tag);

    internal override void WritePayload(BinaryWriter w)
    {
        foreach (var tag in _tags) tag.WriteNamed(w);
        w.Write((byte)NbtTagType.End);
    }
}

public class NbtList(string? name, NbtTagType elementType) : NbtTag(name, NbtTagType.List), IEnumerable<NbtTag>
{
    private readonly List<NbtTag> _tags = new List<NbtTag>();

    internal NbtTagType ElementType { get; private set; } = elementType;

    /// <summary>
    /// No check that the tag matches ElementType, unlike fNbt, which throws ArgumentException on a
    /// mismatched type.
    /// </summary>
    public void Add(NbtTag tag)
    {
        // Une liste que Minecraft a laissée vide est de type End : elle prend le type de sa première balise
        if (ElementType == NbtTagType.End) ElementType = tag.TagType;
        _tags.Add(tag);
    }

    internal override void WritePayload(BinaryWriter w)
    {
        w.Write((byte)ElementType);
        w.Write(BigEndian(BitConverter.GetBytes(_tags.Count)));
        foreach (var tag in _tags) tag.WritePayload(w);
    }

    public IEnumerator<NbtTag> GetEnumerator() => _tags.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class NbtFile(NbtCompound rootTag)
{
    public NbtFile() : this(new NbtCompound(""))
    {
    }

    public NbtCompound RootTag { get; private set; } = rootTag;

    // Seul le NBT non compressé est lu et écrit ; le sélecteur n'est pas pris en charge (l'appelant passe null)
    public void LoadFromFile(string fileName, NbtCompression compression, Func<NbtTag, bool>? selector)
    {
        using var r = new BinaryReader(File.OpenRead(fileName));
        if ((NbtTagType)r.ReadByte() != NbtTagType.Compound)
            throw new InvalidDataException("La racine NBT doit être un compound.");
        RootTag = (NbtCompound)NbtTag.Read(r, NbtTagType.Compound, NbtTag.ReadString(r));
    }

    public void SaveToFile(string fileName, NbtCompression compression)
    {
        using var w = new BinaryWriter(File.Create(fileName));
        RootTag.WriteNamed(w);
    }
}
