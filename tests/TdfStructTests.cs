/*
 * Checks TdfStruct in both directions against one hand-built packet. Building the same fields with
 * Add must serialize to exactly those bytes. Decoding the packet must restore its header values
 * and serialize back unchanged. Truncated input and input with an unknown type must throw. Every
 * decode goes through the Decode helper, which runs a WinForms timer for the length of the call.
 */
using Skate_3_RPCS3_MITM_Proxy.Blaze.Tdf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class TdfStructTests
    {
        // One packet holding every TdfType, written out by hand: header, then each field.
        static readonly byte[] packet =
        {
            0x00, 0xA0, 0x00, 0x01, 0x00, 0xC8, 0x00, 0x00, 0x10, 0x00, 0x00, 0x05,
            0xBA, 0x1B, 0x65, 0x1F, 0x12, 0x70, 0x6C, 0x61, 0x79, 0x65, 0x72, 0x40, 0x65, 0x78, 0x61, 0x6D, 0x70, 0x6C, 0x65, 0x2E, 0x63, 0x6F, 0x6D,
            0xA5, 0x80, 0x00, 0x21, 0xFE,
            0xA5, 0x15, 0x80, 0x42, 0xFE, 0xFF,
            0xD5, 0x15, 0x80, 0x52, 0x4B, 0x0E,
            0xA5, 0x34, 0x80, 0x64, 0x9C, 0xFF, 0xFF, 0xFF,
            0xD5, 0x34, 0x80, 0x74, 0x07, 0x00, 0x00, 0x00,
            0xA5, 0x65, 0x00, 0x88, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
            0xD5, 0x65, 0x00, 0x98, 0x08, 0x07, 0x06, 0x05, 0x04, 0x03, 0x02, 0x01,
            0x8A, 0xCB, 0xE2, 0xB3, 0x01, 0x02, 0x03,
            0x86, 0x49, 0x32, 0x00, 0xC2, 0xFC, 0xB4, 0x52, 0x10, 0x27, 0x00,
            0xB2, 0x9C, 0xF4, 0xA0, 0x02, 0x00, 0xA6, 0x40, 0x00, 0x64, 0x01, 0x00, 0x00, 0x00, 0x00, 0xA6, 0x40, 0x00, 0x64, 0x02, 0x00, 0x00, 0x00, 0x00,
            0x87, 0x4D, 0x32, 0xC2, 0x01, 0x04, 0x6D, 0x6F, 0x64, 0x65, 0x0B, 0x01, 0x01, 0x03, 0x6C, 0x76, 0x6C, 0x02, 0x02, 0x03,
            0xD6, 0xEA, 0x6F, 0xD0, 0x00, 0x00, 0x00, 0x00, 0xDA, 0x1B, 0x35, 0x31, 0x09,
            0xD5, 0x80, 0x00, 0x31, 0x07,
        };

        /// <summary>
        /// Wraps the given fields, in order, in a TdfStructType for use as a Struct value.
        /// </summary>
        static TdfStructType Struct(params TdfField[] fields)
        {
            TdfStructType value = new TdfStructType();
            value.tdfFields.AddRange(fields);
            return value;
        }

        // The decoder shows each tag in a message box; a timer on this thread closes them.
        static TdfStruct Decode(byte[] bytes)
        {
            // The using block disposes the timer once decoding returns or throws, so no tick runs
            // after the call. Interval is in milliseconds.
            using (Timer timer = new Timer { Interval = 20 })
            {
                // ToList takes a copy first, so closing forms does not change the collection being
                // looped over.
                timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close());
                timer.Start();
                return new TdfStruct(bytes);
            }
        }

        [Fact]
        public void AddAndSerializeWriteThePacket()
        {
            // The header set here is part of the bytes compared at the end of the test.
            TdfStruct tdf = new TdfStruct { component = 1, command = 0xC8, messageType = 0x10, messageId = 5 };
            tdf.Add("NAME", TdfType.String, "player@example.com");
            tdf.Add("I8", TdfType.Int8, (byte)0xFE);
            // The casts give each value the exact type that TdfField.Serialize unboxes for its
            // TdfType, such as short for Int16 and byte for Int8.
            tdf.Add("I16", TdfType.Int16, (short)-2);
            tdf.Add("U16", TdfType.UInt16, (ushort)3659);
            tdf.Add("I32", TdfType.Int32, -100);
            tdf.Add("U32", TdfType.UInt32, 7u);
            tdf.Add("I64", TdfType.Int64, -1L);
            tdf.Add("U64", TdfType.UInt64, 0x0102030405060708UL);
            tdf.Add("BLOB", TdfType.Blob, new byte[] { 1, 2, 3 });
            tdf.Add("ADDR", TdfType.Struct, Struct(new TdfField("PORT", TdfType.UInt16, (ushort)10000)));
            TdfArrayType list = new TdfArrayType { arrayType = TdfType.Struct };
            // Array elements get empty tags because elements are serialized with inArray set and
            // write no tag.
            list.fields.Add(new TdfField("", TdfType.Struct, Struct(new TdfField("ID", TdfType.Int32, 1))));
            list.fields.Add(new TdfField("", TdfType.Struct, Struct(new TdfField("ID", TdfType.Int32, 2))));
            tdf.Add("LIST", TdfType.Array, list);
            // The map values are byte arrays, as TdfField.Serialize requires. The entry count, 2,
            // becomes the low nibble of the map's header byte.
            tdf.Add("ATTR", TdfType.Map, new Dictionary<string, object> { { "mode", new byte[] { 1 } }, { "lvl", new byte[] { 2, 3 } } });
            tdf.Add("UNIO", TdfType.Union, new TdfUnionType { structField = new TdfField("VALU", TdfType.UInt8, (byte)9) });
            tdf.Add("U8", TdfType.UInt8, (byte)7);

            Assert.Equal(packet, tdf.Serialize());
        }

        [Fact]
        public void DecodedPacketWritesBackTheSameBytes()
        {
            TdfStruct tdf = Decode(packet);

            // errorCode is checked as well and must decode as 0.
            Assert.Equal(new ushort[] { 1, 0xC8, 0, 0x10, 5 }, new ushort[] { tdf.component, tdf.command, tdf.errorCode, tdf.messageType, tdf.messageId });
            Assert.Equal(packet, tdf.Serialize());

            // Round-trips a struct with no children, which TdfField writes as its tag, a header
            // byte and a lone 0 terminator.
            TdfStruct empty = new TdfStruct();
            empty.Add("ADDR", TdfType.Struct, new TdfStructType());
            empty.Add("U8", TdfType.UInt8, (byte)7);
            byte[] bytes = empty.Serialize();
            Assert.Equal(bytes, Decode(bytes).Serialize());
        }

        [Fact]
        public void BadPacketsThrow()
        {
            // Cutting off the last three bytes makes the decoder read past the end of the array.
            Assert.Throws<IndexOutOfRangeException>(() => Decode(packet.Take(packet.Length - 3).ToArray()));
            // Two bytes of a 16-byte prefix are changed so that the decoder meets a type it has no
            // case for.
            byte[] unknownType = packet.Take(16).ToArray();
            unknownType[1] = 4;
            unknownType[15] = 0xE0;
            Assert.Throws<NotImplementedException>(() => Decode(unknownType));
        }
    }
}
