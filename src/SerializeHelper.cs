using System;
using System.IO;

/// <summary>
/// Serializes values with the registered serializers, each value led by its serializer's index
/// </summary>
internal static class SerializeHelper
{
    /// <summary>
    /// Serialize value to bytes
    /// </summary>
    public static byte[] Serialize(object value)
    {
        BaseSerializer ser = (value == null) ? BaseSerializer.NullSerializer : BaseSerializer.GetSerializer(value.GetType());
        if (ser == null) ser = BaseSerializer.SS;

        MemoryStream ms = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(ms);
        writer.Write(ser.Index);
        ser.Serialize(writer, value);
        writer.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Deserialize value from bytes
    /// </summary>
    public static object Deserialize(byte[] data)
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(data));
        int index = reader.ReadInt32();
        BaseSerializer ser;
        if (!BaseSerializer.TryGetSerializer(index, out ser)) throw new InvalidDataException("Unknown serializer index : " + index);
        return ser.Deserialize(reader);
    }
}
