/*
 * Derives short check strings and one integer from a string and a product's seed array. Each
 * method uses its own multiply-and-add hash over the string's UTF-16 code units in 64-bit unsigned
 * arithmetic. String results are either Base32 text of the hash's eight bytes in machine byte
 * order or a formatted number. They are right-padded with '0' and cut to a fixed length, so each
 * has an exact length. Seed arrays need at least four entries, because index 3 is read.
 */
using System;

namespace RalviVo.Extensions
{
    internal static class KeyHashes
    {
        public static string Base32HashXorSeed(string input, int[] seeds)
        {
            // Only seeds[1] is used here, XORed into the finished hash rather than into the start
            // value.
            ulong hash = 3074457345618256791UL; for (int i = 0; i < input.Length; i++) { hash += (ulong)input[i]; hash *= 3074157345618258799UL; }  
            return (Base32Encoding.Encode(BitConverter.GetBytes(hash ^ (ulong)seeds[1])) + "00000000000").Substring(0, 6);
        }

        public static string Base32HashReversed(string input)
        {
            ulong hash = 3174357345628256791UL; for (int i = 0; i < input.Length; i++) { hash += input[(input.Length - 1) - i]; hash *= 3024457345618258799UL; } 
            return (Base32Encoding.Encode(BitConverter.GetBytes(hash)) + "0000000000").Substring(0, 6);
        }

        public static string NumericHash(string input)
        {
            ulong hash = 74457345628256192UL; for (int i = 0; i < input.Length; i++) { hash += input[i]; hash *= 3071457345618258899UL; } 
            return (hash.ToString(gasguifsx.NumericHashFormat) + "0000000000").Substring(0, 10);
        }

        public static string NumericHashWithSeed(string input, int[] seeds)
        {
            ulong hash = 3164457345128256791UL + (ulong)seeds[3]; for (int i = 0; i < input.Length; i++) { hash += input[i]; hash *= 3071457345628258791UL; } 
            return (hash.ToString(gasguifsx.ShortNumericHashFormat) + "00000000000000000").Substring(0, 8);
        }
        
        public static string Base32HashWithSeedPerChar(string input, int[] seeds)
        {
            // seeds[0] is added before every character, so the seed's effect grows with the input
            // length.
            ulong hash = 74457845628256192UL; for (int i = 0; i < input.Length; i++) { hash += (ulong)seeds[0]; hash += input[i]; hash *= 3017457345618258899UL; } 
            return (Base32Encoding.Encode(BitConverter.GetBytes(hash)) + "00000000000").Substring(0, 6);
        }

        public static string Base32HashWithSeedOffset(string input, int[] seeds)
        {
            ulong hash = 3164457345128256791UL + (ulong)seeds[3] - (ulong)seeds[0]; for (int i = 0; i < input.Length; i++) { hash += input[i]; hash *= 3071547345628258791UL; }
            return (Base32Encoding.Encode(BitConverter.GetBytes(hash)) + "00000000000").Substring(0, 6);
        }

        public static int IntegerHashSkipping(string input, int[] seeds)
        {
            // seeds[1] must be nonzero or the modulo throws. Because i is 0 on the first pass, it
            // is always bumped to 1, so the last character is never read. For a five-character
            // input with seeds[1] = 975, indices 3, 2, 1 and 0 are read.
            ulong hash = 3174857345628256791UL; for (int i = 0; i < input.Length; i++) { i += i % seeds[1] == 0 ? 1 : 0; hash += input[(input.Length - 1) - i]; hash *= 3024457345681258799UL; }
            return Math.Abs((int)hash);
        }
    }
}
