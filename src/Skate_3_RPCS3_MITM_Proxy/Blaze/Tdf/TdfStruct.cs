/*
 * Decodes and re-encodes packets made of a 12-byte header and a run of TDF fields. The byte-array
 * constructor reads the header, then calls DeserializeTdfValue repeatedly; each call decodes one
 * field, recursing into structs, arrays and unions, and returns the bytes it consumed so the
 * caller can move its cursor. Serialize rebuilds the header from the public fields and appends
 * each field's own encoding in list order. The header's 16-bit values pass through
 * TdfUtils.SwapEndianess in both directions.
 */
using Newtonsoft.Json;
using Skate_3_RPCS3_MITM_Proxy.Blaze.Components;
using Skate_3_RPCS3_Proxy.Blaze.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace Skate_3_RPCS3_MITM_Proxy.Blaze.Tdf
{
    /// <summary>
    /// Field type codes, read from the upper half of each field's type/length byte.
    /// </summary>
    public enum TdfType : byte
    {
        Struct = 0x0,
        String = 0x1,
        Int8 = 0x2,
        UInt8 = 0x3,
        Int16 = 0x4,
        UInt16 = 0x5,
        Int32 = 0x6,
        UInt32 = 0x7,
        Int64 = 0x8,
        UInt64 = 0x9,
        Array = 0xA,
        Blob = 0xB,
        Map = 0xC,
        Union = 0xD
    }

    public enum MessageType : byte
    {
        Request = 0x0,
        Response = 0x10
    }

    public enum TokenType : byte
    {
        UNKNOWN = 0x0,
        AUTHTOKEN = 0x1,
        PCLOGINTOKEN = 0x2,
        HANDOFFTOKEN = 0x3
    }

    public class TdfStruct
    {
        public ushort component;
        public ushort command;
        public ushort errorCode;
        public byte messageType;
        public ushort messageId;

        /// <summary>
        /// Top-level fields in decode or Add order; Serialize writes them in this order, and
        /// duplicate tags are kept.
        /// </summary>
        List<TdfField> fields = new List<TdfField>();

        public TdfStruct()
        {
        }

        public void Add(string tag, TdfType type, object value)
        {
            fields.Add(new TdfField(tag, type, value));
        }

        /// <summary>
        /// Decodes the field starting at index and returns the bytes consumed from index, including
        /// any tag. When inArray is true, no 3-byte tag precedes the type byte and the tag stays
        /// empty.
        /// </summary>
        private (int packetLength, TdfField field) DeserializeTdfValue(byte[] packetBytes, int index, bool inArray = false)
        {
            // Nested structs and unions recurse, so a deeply nested packet throws
            // InsufficientExecutionStackException instead of overflowing the stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            if (index < 0 || index >= packetBytes.Length)
            {
                throw new IndexOutOfRangeException("TDF field offset is outside the packet.");
            }

            string tag = "";
            int tdfLength = index;
            if (!inArray)
            {
                tag = TdfUtils.DecodeTdfTag(packetBytes.Skip(index).Take(3).ToArray());
                tdfLength = tdfLength + 3;
            }

            var typeAndLength = TdfUtils.SplitByte(packetBytes[tdfLength]);
            // A lower half of 15 means the length does not fit in four bits, so the next byte
            // holds it (0–255). For example, 0x1F 0x20 is a String with 32 content bytes.
            if (typeAndLength.lower == 15)
            {
                tdfLength++;
                typeAndLength.lower = packetBytes[tdfLength];
            }

            tdfLength++;
            byte[] tdfContent = packetBytes.Skip(tdfLength).Take(typeAndLength.lower).ToArray();

            object decVal;
            // Scalar types skip their content through this value; composite types set it to 0
            // because they move tdfLength themselves.
            int incrementLength = typeAndLength.lower;
            TdfType type = (TdfType)typeAndLength.upper;
            MessageBox.Show(tag);

            switch (type)
            {
                case TdfType.Struct:
                {
                    TdfStructType decodedStruct = new TdfStructType();
                    decodedStruct.tag = tag;
                    
                    MessageBox.Show(tag);

                    // Children start after the type byte, either directly (array element) or after
                    // the 3-byte tag (4 bytes on). The length half is not used here: children are
                    // read until a zero byte, which is then consumed.
                    var terminator = inArray ? 1 : 4;
                    tdfLength = index + terminator;
                    while (packetBytes[tdfLength] != 0)
                    {
                        var child = DeserializeTdfValue(packetBytes, tdfLength);
                        decodedStruct.tdfFields.Add(child.field);

                        tdfLength = tdfLength + child.packetLength;
                    }

                    tdfLength++;

                    incrementLength = 0;
                    decVal = decodedStruct;
                    break;
                }
                case TdfType.String:
                    decVal = System.Text.ASCIIEncoding.ASCII.GetString(tdfContent);
                    break;
                // BitConverter reads the raw content in host byte order and throws if the content
                // is shorter than the type's width.
                case TdfType.UInt32:
                    decVal = BitConverter.ToUInt32(tdfContent, 0);
                    break;
                case TdfType.Int16:
                    decVal = BitConverter.ToInt16(tdfContent, 0);
                    break;
                case TdfType.Int32:
                    decVal = BitConverter.ToInt32(tdfContent, 0);
                    break;
                case TdfType.UInt16:
                    decVal = BitConverter.ToUInt16(tdfContent, 0);
                    break;
                // Both Int8 and UInt8 yield a byte without sign conversion; empty content throws.
                case TdfType.Int8:
                    decVal = tdfContent[0];
                    break;
                case TdfType.UInt8:
                    decVal = tdfContent[0];
                    break;
                case TdfType.UInt64:
                    decVal = BitConverter.ToUInt64(tdfContent, 0);
                    break;
                case TdfType.Int64:
                    decVal = BitConverter.ToInt64(tdfContent, 0);
                    break;
                case TdfType.Blob:
                    decVal = tdfContent.Clone();
                    break;
                case TdfType.Array:
                    // The content's first byte holds the element type in its upper half and the
                    // element count (at most 15) in its lower half. Elements are parsed with no
                    // tag, the cursor moves one byte less than each element reports, and one byte
                    // is added after the loop.
                    TdfArrayType decodedArray = new TdfArrayType();
                    var arrayMeta = TdfUtils.SplitByte(packetBytes[tdfLength]);
                    decodedArray.arrayType = (TdfType)arrayMeta.upper;
                    tdfLength++;
                    for (int i = 0; i < arrayMeta.lower; i++)
                    {
                        var element = DeserializeTdfValue(packetBytes, tdfLength, true);
                        decodedArray.fields.Add(element.field);
                        tdfLength = tdfLength + (element.packetLength - 1);
                    }
                    tdfLength = tdfLength + 1;
                    decVal = decodedArray;
                    incrementLength = 0;
                    break;
                case TdfType.Map:
                    // The entry count comes from the length half or the extended length byte. Each
                    // entry is a length-prefixed ASCII key and a length-prefixed raw value, and an
                    // extra byte is skipped only before the first key and the first value. A
                    // repeated key throws from Dictionary.Add, and a count of 0 consumes nothing
                    // beyond the header.
                    Dictionary<string, object> tdfMapReturn = new Dictionary<string, object>();
                    for (int i = 0; i < incrementLength; i++)
                    {
                        if(i == 0)
                        {
                            tdfLength++;
                        }
                        byte mapKeyLength = packetBytes[tdfLength];
                        tdfLength++;

                        string key = System.Text.ASCIIEncoding.ASCII.GetString(packetBytes.Skip(tdfLength).Take(mapKeyLength).ToArray());
                        tdfLength += mapKeyLength;
                        if (i == 0)
                        {
                            tdfLength++;
                        }
                        byte mapValueLength = packetBytes[tdfLength];
                        tdfLength++;
                        byte[] value = packetBytes.Skip(tdfLength).Take(mapValueLength).ToArray();
                        tdfLength += mapValueLength;
                        tdfMapReturn.Add(key, value);
                    }

                    decVal = tdfMapReturn;
                    incrementLength = 0;
                    break;
                case TdfType.Union:
                    // Four bytes past the content start are skipped, then one tagged member is
                    // decoded.
                    tdfLength += 4;
                    TdfUnionType decodedUnion = new TdfUnionType();
                    var unionMember = DeserializeTdfValue(packetBytes, tdfLength);
                    decodedUnion.structField = unionMember.field;
                    MessageBox.Show(unionMember.field.Tag);
                    tdfLength += unionMember.packetLength;
                    decVal = decodedUnion;
                    incrementLength = 0;
                    break;
                default:
                    System.IO.File.WriteAllBytes("asdf.bin", packetBytes);
                    System.IO.File.WriteAllBytes("asdfg.bin", BitConverter.GetBytes(tdfLength));
                    throw new NotImplementedException("TDF type not supported.");
            }

            // Worked example: tag at index 12, type byte 0x13 (String, length 3). The cursor
            // reaches 16 after the type byte and 19 after the content, so 7 bytes are reported.
            tdfLength += incrementLength;
            return ((tdfLength - index), new TdfField(tag, (TdfType)typeAndLength.upper, decVal));
        }

        /// <summary>
        /// Header layout: payload length, component, command and error code at offsets 0/2/4/6,
        /// message type at offset 8 (offset 9 is not read), and message id at offset 10.
        /// </summary>
        public TdfStruct(byte[] packetBytes)
        {
            ushort tdfLength = BitConverter.ToUInt16(TdfUtils.SwapEndianess(packetBytes.Take(2).ToArray()), 0);
            component = BitConverter.ToUInt16(TdfUtils.SwapEndianess(packetBytes.Skip(2).Take(2).ToArray()), 0);
            command = BitConverter.ToUInt16(TdfUtils.SwapEndianess(packetBytes.Skip(4).Take(2).ToArray()), 0);
            errorCode = BitConverter.ToUInt16(TdfUtils.SwapEndianess(packetBytes.Skip(6).Take(2).ToArray()), 0);
            messageType = packetBytes[8];
            messageId = BitConverter.ToUInt16(TdfUtils.SwapEndianess(packetBytes.Skip(10).Take(2).ToArray()), 0);

            int i = 12;
            // Fields start at offset 12 and are decoded until the cursor reaches 12 plus the
            // payload length. A length of 0 yields no fields.
            while (i < 12 + tdfLength)
            {
                var decoded = DeserializeTdfValue(packetBytes, i);
                i += decoded.packetLength;
                fields.Add(decoded.field);
            }
        }

        public byte[] Serialize()
        {
            List<byte> serializedFields = new List<byte>();
            foreach (TdfField field in fields)
            {
                var serializedField = field.Serialize();
                serializedFields.AddRange(serializedField);
            }

            List<byte> metadata = new List<byte>();
            // The length counts only the field bytes, which matches what the constructor expects
            // at offset 0.
            metadata.AddRange(TdfUtils.SwapEndianess((ushort)serializedFields.Count));
            metadata.AddRange(TdfUtils.SwapEndianess(component));
            metadata.AddRange(TdfUtils.SwapEndianess(command));
            metadata.AddRange(TdfUtils.SwapEndianess(errorCode));
            // Shifting into the high byte of a 16-bit word puts messageType at offset 8 and a zero
            // at offset 9, mirroring the constructor's single-byte read.
            metadata.AddRange(TdfUtils.SwapEndianess((short)(messageType << 8)));
            metadata.AddRange(TdfUtils.SwapEndianess(messageId));

            List<byte> serialized = new List<byte>();
            serialized.AddRange(metadata);
            serialized.AddRange(serializedFields);

            return serialized.ToArray();
        }
    }
}
