/*
 * Computes an MD5 digest in managed code. ComputeHash pads the input to whole 64-byte blocks,
 * LoadBlock reads each block into sixteen little-endian words, and ProcessBlock mixes them into
 * four running state words. Those words are finally written out as the 16-byte result. The state
 * words are set only when the instance is constructed and never reset, so a second ComputeHash on
 * the same instance continues from the previous state; use a new instance for each hash.
 */
using System;

namespace RalviVo.Extensions
{
    internal sealed class Md5Hasher
    {
        /// <summary>
        /// Per-step additive constants, one for each of the 64 steps.
        /// </summary>
        private readonly uint[] sineTable =
        {
            0xD76AA478, 0xE8C7B756, 0x242070DB, 0xC1BDCEEE,
            0xF57C0FAF, 0x4787C62A, 0xA8304613, 0xFD469501,
            0x698098D8, 0x8B44F7AF, 0xFFFF5BB1, 0x895CD7BE,
            0x6B901122, 0xFD987193, 0xA679438E, 0x49B40821,
            0xF61E2562, 0xC040B340, 0x265E5A51, 0xE9B6C7AA,
            0xD62F105D, 0x02441453, 0xD8A1E681, 0xE7D3FBC8,
            0x21E1CDE6, 0xC33707D6, 0xF4D50D87, 0x455A14ED,
            0xA9E3E905, 0xFCEFA3F8, 0x676F02D9, 0x8D2A4C8A,
            0xFFFA3942, 0x8771F681, 0x6D9D6122, 0xFDE5380C,
            0xA4BEEA44, 0x4BDECFA9, 0xF6BB4B60, 0xBEBFBC70,
            0x289B7EC6, 0xEAA127FA, 0xD4EF3085, 0x04881D05,
            0xD9D4D039, 0xE6DB99E5, 0x1FA27CF8, 0xC4AC5665,
            0xF4292244, 0x432AFF97, 0xAB9423A7, 0xFC93A039,
            0x655B59C3, 0x8F0CCC92, 0xFFEFF47D, 0x85845DD1,
            0x6FA87E4F, 0xFE2CE6E0, 0xA3014314, 0x4E0811A1,
            0xF7537E82, 0xBD3AF235, 0x2AD7D2BB, 0xEB86D391
        };
        

        /// <summary>
        /// Left-rotate amounts per step. Each 16-step round cycles through its own four values.
        /// </summary>
        private readonly int[] shiftAmounts =
        {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };

        /// <summary>
        /// The standard MD5 initial state words.
        /// </summary>
        private uint stateA = 0x67452301u;
        private uint stateB = 0xEFCDAB89u;
        private uint stateC = 0x98BADCFEu;
        private uint stateD = 0x10325476u;
        private readonly uint[] block = new uint[16];
        private byte[] message = Array.Empty<byte>();

        public byte[] ComputeHash(string text) =>ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));

        public byte[] ComputeHash(byte[] data)
        {
            message = data;
            var msg = PadMessage();
            // Words are bytes / 4 and blocks are words / 16, so a 64-byte padded message runs one
            // block and a 128-byte one runs two.
            var wordCount = (uint)(msg.Length * 8) / 32;
            for (uint i = 0; i < wordCount / 16; i++)
            {
                LoadBlock(msg, i);
                ProcessBlock();
            }

            var result = new byte[16];
            // BitConverter writes each word in machine byte order, which on little-endian hardware
            // gives the standard digest layout.
            Array.Copy(BitConverter.GetBytes(stateA), 0, result, 0, 4);
            Array.Copy(BitConverter.GetBytes(stateB), 0, result, 4, 4);
            Array.Copy(BitConverter.GetBytes(stateC), 0, result, 8, 4);
            Array.Copy(BitConverter.GetBytes(stateD), 0, result, 12, 4);
            return result;
        }

        private void ProcessBlock()
        {
            var a = stateA;
            var b = stateB;
            var c = stateC;
            var d = stateD;
            uint fFun = 0;
            int fun = 0;
            for (var i = 0; i < 64; i++)
            {
                // Each quarter of the steps uses its own boolean function and message-word order.
                // For example, step 17 reads word (5*17+1)%16 = 6, step 33 reads (3*33+5)%16 = 8,
                // and step 50 reads (7*50)%16 = 14.
                switch (i)
                {
                    case >= 0 and <= 15:
                        fFun = (b & c) | (~b & d);
                        fun = i;
                        break;
                    case >= 16 and <= 31:
                        fFun = (b & d) | (c & ~d);
                        fun = (5 * i + 1) % 16;
                        break;
                    case >= 32 and <= 47:
                        fFun = b ^ c ^ d;
                        fun = (3 * i + 5) % 16;
                        break;
                    case >= 48 and <= 63:
                        fFun = c ^ (b | ~d);
                        fun = (7 * i) % 16;
                        break;
                }
                // The four words rotate one place per step. Only b receives the newly mixed value,
                // and the old d becomes a.
                var tmp = d;
                d = c;
                c = b;
                var val = a + fFun + sineTable[i] + block[fun];
                // A 32-bit left rotation by the step's amount.
                val = (val << shiftAmounts[i]) | (val >> 32 - shiftAmounts[i]);
                b += val;
                a = tmp;
            }
            // Adding the block's result to the saved state chains the blocks, so each block's
            // output depends on all earlier ones.
            stateA += a;
            stateB += b;
            stateC += c;
            stateD += d;
        }

        private void LoadBlock(byte[] data, uint blockIndex)
        {
            // Turns the block number into a byte offset (times 64). j steps from 0 to 60 in fours,
            // filling block[0] through block[15].
            blockIndex <<= 6;
            for (uint j = 0; j < 61; j += 4)
            {
                block[j >> 2] = (uint)(
                    (data[blockIndex + (j + 3)] << 24) |
                    (data[blockIndex + (j + 2)] << 16) |
                    (data[blockIndex + (j + 1)] << 8) |
                    data[blockIndex + j]);
            }
        }

        private byte[] PadMessage()
        {
            // Pads so the data ends 56 bytes past a 64-byte boundary, and 8 length bytes complete
            // the block. A 3-byte input gets 424 bits (53 bytes) of padding, 64 bytes in total. A
            // 56-byte input hits padLength 0, which becomes a full 64-byte pad, 128 bytes in
            // total. An empty input totals 64.
            int padBits = 448 - message.Length * 8 % 512;
            uint padLength = (uint)((padBits + 512) % 512);
            if (padLength == 0U)
            {
                padLength = 512U;
            }
            ulong bitLength = (ulong)message.Length * 8UL;
            uint totalLength = (uint)message.Length + padLength / 8U + 8U;
            byte[] padded = new byte[(int)totalLength];
            for (int i = 0; i < message.Length; i++)
            {
                padded[i] = message[i];
            }
            int endIndex = message.Length;
            // The new array is zero-filled, so this sets the single 0x80 marker byte right after
            // the data.
            padded[endIndex] |= 128;
            // Writes the bit length little-endian into the last eight bytes. j = 8 stores the
            // lowest byte at totalLength - 8, and j = 1 stores the highest at the final index.
            for (int j = 8; j > 0; j--)
            {
                padded[totalLength - (uint)j] = (byte)(bitLength >> (8 - j) * 8 & 255UL);
            }
            return padded;
        }
    }

}
