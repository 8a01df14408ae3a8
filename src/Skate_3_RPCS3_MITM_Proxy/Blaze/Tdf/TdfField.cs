/*
 * Models Blaze TDF values as tagged fields and writes them out as bytes. A TdfField pairs a tag
 * and a TdfType with a boxed value. Serialize switches on the type to build the content, then puts
 * the encoded tag and a header byte in front of it; the header's high nibble is the type and its
 * low nibble is a length. Struct, array and union values sit in the three small wrapper types, and
 * Serialize recurses into their child fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skate_3_RPCS3_MITM_Proxy.Blaze.Tdf
{
    public class TdfStructType
    {
        public string tag;
        /// <summary>
        /// Child fields in write order. Serialize follows them with a single 0 byte, so an empty
        /// list produces only that terminator.
        /// </summary>
        public List<TdfField> tdfFields = new List<TdfField>();
    }

    public class TdfArrayType
    {
        public TdfType arrayType;
        public List<TdfField> fields = new List<TdfField>();
    }

    public class TdfUnionType
    {
        public TdfField structField;
    }

    public class TdfField
    {
        public string Tag { get; }
        TdfType type;
        object value;

        public TdfField(string tag, TdfType type, object value)
        {
            Tag = tag;
            this.type = type;
            this.value = value;
        }

        // Writes the field as TdfStruct's decoder reads it; inside an array a field has no tag.
        public byte[] Serialize(bool inArray = false)
        {
            List<byte> content = new List<byte>();
            // A value of -1 means the length is the content byte count. Struct, array and union
            // set 0 instead, and map sets its entry count.
            int length = -1;
            // A TdfType with no case here leaves the content empty, which gives length 0.
            switch (type)
            {
                case TdfType.Struct:
                    foreach (TdfField field in ((TdfStructType)value).tdfFields)
                    {
                        content.AddRange(field.Serialize());
                    }
                    content.Add(0);
                    length = 0;
                    break;
                case TdfType.String:
                    content.AddRange(Encoding.ASCII.GetBytes((string)value));
                    break;
                case TdfType.Int8:
                case TdfType.UInt8:
                    // Each case unboxes the exact CLR type. An Int8 value must therefore be a
                    // boxed byte and an Int16 value a boxed short; a boxed int in either case
                    // throws InvalidCastException.
                    content.Add((byte)value);
                    break;
                case TdfType.Int16:
                    // BitConverter writes in the host's byte order, which puts the low byte first
                    // on little-endian machines.
                    content.AddRange(BitConverter.GetBytes((short)value));
                    break;
                case TdfType.UInt16:
                    content.AddRange(BitConverter.GetBytes((ushort)value));
                    break;
                case TdfType.Int32:
                    content.AddRange(BitConverter.GetBytes((int)value));
                    break;
                case TdfType.UInt32:
                    content.AddRange(BitConverter.GetBytes((uint)value));
                    break;
                case TdfType.Int64:
                    content.AddRange(BitConverter.GetBytes((long)value));
                    break;
                case TdfType.UInt64:
                    content.AddRange(BitConverter.GetBytes((ulong)value));
                    break;
                case TdfType.Blob:
                    content.AddRange((byte[])value);
                    break;
                case TdfType.Array:
                    TdfArrayType array = (TdfArrayType)value;
                    content.Add((byte)((byte)array.arrayType << 4 | array.fields.Count));
                    // Elements are written with inArray set, so they carry no tag. Every element
                    // after the first drops the first byte of its own output, which is its
                    // type-and-length byte.
                    for (int i = 0; i < array.fields.Count; i++)
                    {
                        // each element starts on the last byte of the one before
                        content.AddRange(array.fields[i].Serialize(true).Skip(i == 0 ? 0 : 1));
                    }
                    length = 0;
                    break;
                case TdfType.Map:
                    // Every value must be a byte array. The key and value type bytes are written
                    // only before the first entry, and each key and each value gets a one-byte
                    // length prefix.
                    Dictionary<string, object> map = (Dictionary<string, object>)value;
                    foreach (var entry in map)
                    {
                        byte[] key = Encoding.ASCII.GetBytes(entry.Key);
                        byte[] mapValue = (byte[])entry.Value;
                        bool first = content.Count == 0;
                        if (first)
                        {
                            content.Add((byte)TdfType.String);
                        }
                        content.Add((byte)key.Length);
                        content.AddRange(key);
                        if (first)
                        {
                            content.Add((byte)TdfType.Blob);
                        }
                        content.Add((byte)mapValue.Length);
                        content.AddRange(mapValue);
                    }
                    length = map.Count;
                    break;
                case TdfType.Union:
                    // Four zero bytes come before the inner field, and that field keeps its own
                    // tag.
                    content.AddRange(new byte[4]);
                    content.AddRange(((TdfUnionType)value).structField.Serialize());
                    length = 0;
                    break;
            }

            if (length < 0)
            {
                length = content.Count;
            }

            List<byte> serialized = new List<byte>();
            if (!inArray)
            {
                serialized.AddRange(TdfUtils.EncodeTdfTag(Tag));
            }
            // For example, an 18-character string has length 18, so the low nibble is 15 and a
            // second byte holds 18. A 3-byte blob gets nibble 3 and no extra byte. For a length
            // over 255, the extra byte keeps only the low eight bits.
            serialized.Add((byte)((byte)type << 4 | Math.Min(length, 15)));
            if (length >= 15)
            {
                serialized.Add((byte)length);
            }
            serialized.AddRange(content);
            return serialized.ToArray();
        }
    }
}
