/*
 * Helpers for the TDF wire format. They pack tags of up to four characters into three bytes and
 * unpack them again, split a byte into its two nibbles, and reverse byte order.
 */
using System;
using System.Linq;

namespace Skate_3_RPCS3_MITM_Proxy.Blaze.Tdf
{
    public static class TdfUtils
    {
        // A tag is up to four characters of six bits each (code less 0x20), packed big-endian into three bytes.
        public static string DecodeTdfTag(byte[] three)
        {
            int packed = three[0] << 16 | three[1] << 8 | three[2];
            string tag = "";
            for (int shift = 18; shift >= 0; shift -= 6)
            {
                int character = packed >> shift & 0x3F;
                // Zero groups are dropped wherever they fall, so a tag shorter than four
                // characters comes back without padding.
                if (character != 0)
                {
                    tag += (char)(character + 0x20);
                }
            }
            return tag;
        }

        public static byte[] EncodeTdfTag(string tag)
        {
            int packed = 0;
            for (int i = 0; i < 4; i++)
            {
                // Characters after the fourth are ignored, and each character must lie between
                // 0x20 and 0x5F to fit in six bits. For example, "AB" packs 0x21 and 0x22 into
                // 0x862000, which gives the bytes 86 20 00.
                packed = packed << 6 | (i < tag.Length ? tag[i] - 0x20 : 0);
            }
            return new byte[] { (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed };
        }

        public static (byte upper, byte lower) SplitByte(byte value)
        {
            // For example, 0xA5 becomes (0x0A, 0x05).
            return ((byte)(value >> 4), (byte)(value & 0x0F));
        }

        public static byte[] SwapEndianess(byte[] bytes)
        {
            return bytes.Reverse().ToArray();
        }

        public static byte[] SwapEndianess(ushort value)
        {
            // BitConverter returns bytes in host order, so on a little-endian machine this returns
            // the value big-endian.
            return SwapEndianess(BitConverter.GetBytes(value));
        }

        public static byte[] SwapEndianess(short value)
        {
            return SwapEndianess(BitConverter.GetBytes(value));
        }
    }
}
