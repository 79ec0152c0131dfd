/*
 * Converts between byte arrays and text in a base-2^n alphabet. The characters, the bits per
 * character and the reverse lookup map are all built once, in the static constructor, from one
 * alphabet string. Encode packs bytes into an int bit buffer and emits one character per shift
 * bits, zero-filling the last group. Decode reverses this: it first drops separators and any
 * characters matched by a pattern, then rejects any character outside the alphabet. Both
 * directions share alphabet, mask and shift, so the alphabet length must be a power of two for
 * mask and shift to describe the same width.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RalviVo.Extensions
{
    internal static class Base32Encoding
    {
        /// <summary>
        /// Decode throws this when the input holds a character absent from charMap, and appends
        /// that character to the message.
        /// </summary>
        public class DecodingException : Exception
        {
            internal DecodingException(string message) : base(message) { }
        }

        private static readonly char[] alphabet;
        private static readonly int mask;
        private static readonly int shift;
        /// <summary>
        /// Reverse lookup from an alphabet character to its index. If the alphabet repeated a
        /// character, the later index would overwrite the earlier one.
        /// </summary>
        private static readonly Dictionary<char, int> charMap = new Dictionary<char, int>();
        private const string Separator = "-";

        static Base32Encoding()
        {
            alphabet = gasguifsx.vzgctysgki.ToCharArray();
            // For a power-of-two length, length - 1 is an all-ones mask of shift bits. For
            // example, a length of 32 gives mask 31 and shift 5.
            mask = alphabet.Length - 1;
            shift = CountTrailingZeros(alphabet.Length);

            for (int i = 0; i < alphabet.Length; i++)
            {
                charMap[alphabet[i]] = i;
            }
        }

        /// <summary>
        /// Counts the low zero bits by shifting left in halving steps; each step whose result stays
        /// nonzero proves the set bits fit in fewer positions. Tracing 32: the 16, 8 and 2 steps
        /// survive and the 4 step does not, leaving 31 - 26 = 5, and the final top-bit test
        /// subtracts 0. Zero returns 32.
        /// </summary>
        private static int CountTrailingZeros(int value)
        {
            if (value == 0)
                return 32;
            
            int shifted;
            int count = 31;
            shifted = value << 16;
            if (shifted != 0) { count -= 16; value = shifted; }
            shifted = value << 8;
            if (shifted != 0) { count -= 8; value = shifted; }
            shifted = value << 4;
            if (shifted != 0) { count -= 4; value = shifted; }
            shifted = value << 2;
            if (shifted != 0) { count -= 2; value = shifted; }
            return count - ((value << 1) >>> 31);
        }

        public static byte[] Decode(string encoded)
        {
            encoded = encoded.Trim().Replace(gasguifsx.vzgctysgkx, "");

            encoded = Regex.Replace(encoded, gasguifsx.vzgctysgky, "");

            // upper case it
            encoded = encoded.ToUpper();

            if (encoded.Length == 0)
            {
                return new byte[0];
            }
            else
            {
                int pad = encoded.Length;

                // Output length is floor(chars * shift / 8). With shift 5, eight characters give
                // 40 bits and 5 bytes, while seven give 35 bits and 4 bytes, and the 3 leftover
                // bits are discarded.
                int bits = pad * shift;

                int totalBytes = bits / 8;

                byte[] buffer = new byte[totalBytes];
                int currentByte = 0;

                int buffer2 = 0;
                int next = 0;
                foreach (char c in encoded.ToCharArray())
                {
                    if (!charMap.ContainsKey(c))
                    {
                        throw new DecodingException(gasguifsx.vzgctysbkx + c);
                    }

                    // Each character adds shift bits at the bottom of the buffer. Once 8 or more
                    // bits are pending, the top 8 of them become the next byte. The byte cast
                    // keeps only those 8 bits, so older consumed bits left above them have no
                    // effect.
                    buffer2 = buffer2 << shift;
                    buffer2 = buffer2 | (charMap[c] & mask);
                    next = next + shift;
                    if (next >= 8)
                    {
                        buffer[currentByte++] = (byte)(buffer2 >> (next - 8));
                        next = next - 8;
                    }
                }
                return buffer;
            }
        }

        public static string Encode(byte[] data, bool padOutput = false)
        {
            if (data.Length == 0)
            {
                return "";
            }
            else
            {
                // Keeps data.Length * 8 on the next line within int: 0x10000000 bytes would be
                // 0x80000000 bits, one past int.MaxValue.
                if (data.Length >= 0x10000000)
                {
                    throw new ArgumentOutOfRangeException(gasguifsx.vzgctysgmq);
                }

                // Character count rounded up, used only as the builder's initial capacity. For
                // example, one byte with shift 5 needs ceil(8/5) = 2.
                int chars = (data.Length * 8 + shift - 1) / shift;
                var builder = new StringBuilder(chars);

                int buffer = data[0];
                int next = 1;
                int bitsLeft = 8;

                // Runs until every input byte is loaded and every buffered bit is emitted. Tracing
                // one byte with shift 5: the top 5 bits are emitted, leaving 3. No byte remains,
                // so 2 zero bits are shifted in. The final 5 bits are emitted and bitsLeft reaches
                // 0.
                while (bitsLeft > 0 || next < data.Length)
                {
                    if (bitsLeft < shift)
                    {
                        if (next < data.Length)
                        {
                            buffer <<= 8;
                            buffer |= data[next++] & 0xff;
                            bitsLeft += 8;
                        }
                        else
                        {
                            int pad = shift - bitsLeft;
                            buffer <<= pad;
                            bitsLeft += pad;
                        }
                    }
                    int index = mask & (buffer >> (bitsLeft - shift));
                    bitsLeft -= shift;
                    builder.Append(alphabet[index]);
                }
                if (padOutput)
                {
                    // Pads to a multiple of 8 characters with '='. When the length is already a
                    // multiple, pad is 8 and zero characters are appended.
                    int pad = 8 - builder.Length % 8;
                    if (pad > 0)
                    {
                        builder.Append(new string('=', pad == 8 ? 0 : pad));
                    }
                }
                return builder.ToString();
            }
        }
    }
}
