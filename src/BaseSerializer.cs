/*
 * Maps each supported CLR type to a serializer that writes it to a BinaryWriter and reads it back
 * from a BinaryReader. The static constructor registers the serializers in a fixed order, and each
 * one's Index is its position in that order. A writer can look a serializer up by type with
 * GetSerializer and record its Index, and a reader can pass that Index to TryGetSerializer to get
 * the same serializer back. Types with no registered serializer of their own can go through SS,
 * which uses BinaryFormatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Each subclass handles exactly one TargetType. Serialize writes only the value's bytes and
/// Deserialize reads them back, so any type tag must be written and read by the caller.
/// </summary>
internal abstract class BaseSerializer
{
    internal static readonly NullSerializer NullSerializer = new NullSerializer();

    /// <summary>
    /// Position in this list equals the serializer's Index, so TryGetSerializer is a plain list
    /// lookup.
    /// </summary>
    private static List<BaseSerializer> serlist = new List<BaseSerializer>();
    /// <summary>
    /// Keyed by TargetType.FullName, so lookups match exact types only, never base types or
    /// interfaces.
    /// </summary>
    private static Dictionary<string, BaseSerializer> serdict = new Dictionary<string, BaseSerializer>();
    private static SerializableSerializer _ss = new SerializableSerializer();

    private int _index;

    /// <summary>
    /// Registration order fixes the indices: Null 0, SS 1, String 2, Bytes 3, Boolean 4, Int32 5,
    /// Int64 6, Single 7, Double 8, Decimal 9, Guid 10, TimeSpan 11, DateTime 12. Inserting or
    /// reordering entries shifts every later index, so data written with the old order would be
    /// read by the wrong serializer.
    /// </summary>
    static BaseSerializer()
    {
        Add(NullSerializer);
        Add(_ss);
        Add(new StringSerializer());
        Add(new BytesSerializer());

        Add(new BooleanSerializer());
        Add(new Int32Serializer());
        Add(new Int64Serializer());
        Add(new SingleSerializer());
        Add(new DoubleSerializer());
        Add(new DecimalSerializer());

        Add(new GuidSerializer());
        Add(new TimeSpanSerializer());
        Add(new DateTimeSerializer());
    }

    /// <summary>
    /// Gets Serializable Class Serializer
    /// </summary>
    public static SerializableSerializer SS
    {
        get { return _ss; }
    }

    /// <summary>
    /// Add serializer to dictionary
    /// </summary>
    /// <param name="ser"></param>
    private static void Add(BaseSerializer ser)
    {
        // Index is taken before the list grows, so it equals the slot the serializer lands in.
        ser.Index = serlist.Count;
        serlist.Add(ser);
        // A second serializer with the same full name would replace the first here but keep its
        // own slot in serlist.
        serdict[ser.TargetType.FullName] = ser;
    }

    /// <summary>
    /// Get Serializer with Type
    /// </summary>
    /// <remarks>Can be obtain null value when unsupported type</remarks>
    public static BaseSerializer GetSerializer(Type type)
    {
        BaseSerializer val;
        // Exact match on full name: typeof(int) gives the Int32 serializer and typeof(object)
        // gives SS, while enums, nullable types and subclasses give null.
        if (serdict.TryGetValue(type.FullName, out val)) return val;
        return null;
    }

    /// <summary>
    /// Get Serializer with Index
    /// </summary>
    public static bool TryGetSerializer(int index, out BaseSerializer ser)
    {
        // With 13 registered serializers, indices 0 to 12 succeed, and negative or larger values
        // give false with ser set to null.
        if (index >= 0 && index < serlist.Count)
        {
            ser = serlist[index];
            return true;
        }
        ser = null;
        return false;
    }

    /// <summary>
    /// Gets or Sets Serialization Index
    /// </summary>
    public int Index
    {
        get { return _index; }
        set { _index = value; }
    }

    /// <summary>
    /// Gets Target Type
    /// </summary>
    public abstract Type TargetType { get; }

    /// <summary>
    /// Serialize/Deserialize
    /// </summary>
    public abstract void Serialize(BinaryWriter writer, object value);
    public abstract object Deserialize(BinaryReader reader);
}

internal class NullSerializer : BaseSerializer
{
    /// <summary>
    /// Writes no bytes, and Deserialize returns null without reading, so a null value takes up only
    /// whatever tag the caller writes.
    /// </summary>
    public override Type TargetType { get { return typeof(void); } }
    public override void Serialize(BinaryWriter writer, object value) { }
    public override object Deserialize(BinaryReader reader) { return null; }
}

internal class SerializableSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(object); } }
    /// <summary>
    /// BinaryFormatter works straight on the underlying stream and throws SerializationException
    /// for an object graph that is not marked [Serializable].
    /// </summary>
    public override void Serialize(BinaryWriter writer, object value) { new BinaryFormatter().Serialize(writer.BaseStream, value); }
    public override object Deserialize(BinaryReader reader) { return new BinaryFormatter().Deserialize(reader.BaseStream); }
}

internal class StringSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(string); } }
    /// <summary>
    /// BinaryWriter writes strings with a length prefix, which ReadString uses to know how many
    /// bytes to read.
    /// </summary>
    public override void Serialize(BinaryWriter writer, object value) { writer.Write((string)value); }
    public override object Deserialize(BinaryReader reader) { return reader.ReadString(); }
}

internal class BytesSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(byte[]); } }

    public override void Serialize(BinaryWriter writer, object value)
    {
        byte[] bytes = (byte[])value;
        // A 4-byte length prefix comes before the data, so a 3-byte array takes 7 bytes in the
        // stream.
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    public override object Deserialize(BinaryReader reader)
    {
        // The length prefix decides how many bytes to read. ReadBytes returns a shorter array if
        // the stream ends first.
        return reader.ReadBytes(reader.ReadInt32());
    }
}

internal class BooleanSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(bool); } }
    public override void Serialize(BinaryWriter writer, object value) { writer.Write((bool)value); }
    public override object Deserialize(BinaryReader reader) { return reader.ReadBoolean(); }
}

internal class Int32Serializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(int); } }
    public override void Serialize(BinaryWriter writer, object value) { writer.Write((int)value); }
    public override object Deserialize(BinaryReader reader) { return reader.ReadInt32(); }
}

internal class Int64Serializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(long); } }
    public override void Serialize(BinaryWriter writer, object value) { writer.Write((long)value); }
    public override object Deserialize(BinaryReader reader) { return reader.ReadInt64(); }
}

internal class SingleSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(float); } }
    public override void Serialize(BinaryWriter writer, object value) { writer.Write((float)value); }
    public override object Deserialize(BinaryReader reader) { return reader.ReadSingle(); }
}

internal class DoubleSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(double); } }
    public override void Serialize(BinaryWriter writer, object value) { writer.Write((double)value); }
    public override object Deserialize(BinaryReader reader) { return reader.ReadDouble(); }
}

internal class DecimalSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(decimal); } }
    public override void Serialize(BinaryWriter writer, object value) { writer.Write((decimal)value); }
    public override object Deserialize(BinaryReader reader) { return reader.ReadDecimal(); }
}

internal class GuidSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(Guid); } }

    public override void Serialize(BinaryWriter writer, object value)
    {
        Guid guid = (Guid)value;
        // ToByteArray always gives 16 bytes, which matches the fixed ReadBytes(16) in Deserialize.
        writer.Write(guid.ToByteArray());
    }

    public override object Deserialize(BinaryReader reader)
    {
        return new Guid(reader.ReadBytes(16));
    }
}

internal class TimeSpanSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(TimeSpan); } }
    /// <summary>
    /// Stored as Int64 ticks, so the round trip is exact.
    /// </summary>
    public override void Serialize(BinaryWriter writer, object value) { writer.Write(((TimeSpan)value).Ticks); }
    public override object Deserialize(BinaryReader reader) { return new TimeSpan(reader.ReadInt64()); }
}

internal class DateTimeSerializer : BaseSerializer
{
    public override Type TargetType { get { return typeof(DateTime); } }
    /// <summary>
    /// ToBinary packs the ticks and the DateTimeKind into one Int64, so FromBinary restores the
    /// Kind along with the value.
    /// </summary>
    public override void Serialize(BinaryWriter writer, object value) { writer.Write(((DateTime)value).ToBinary()); }
    public override object Deserialize(BinaryReader reader) { return DateTime.FromBinary(reader.ReadInt64()); }
}
