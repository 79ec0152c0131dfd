/*
 * Serves strings by integer key from a compressed embedded resource. The strings are read once
 * into a dictionary when the nested singleton Table is first used. Get forwards each call to that
 * single instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
namespace RalviVo.Extensions
{
    internal sealed class StringTable
    {
        public static string Get(int key)
        {
            return Table.Instance.Lookup(key);
        }
        public static string DecodeResourceName(int key)
        {
            char[] chars = "".ToCharArray();
            int index = chars.Length;
            while ((index = index - 1) >= 0)
            {
                chars[index] = (char)(chars[index] ^ 114 ^ key);
            }
            return new string(chars);
        }
        public StringTable()
        {
        }
        private sealed class Table
        {
            /// <summary>
            /// This static field is declared before Instance, and static initializers run in
            /// textual order, so the decoder already exists when Instance's constructor runs.
            /// </summary>
            private static readonly NameDecoder resourceNameDecoder = new NameDecoder(DecodeResourceName);
            public static readonly Table Instance = new Table();
            private Dictionary<int, string> strings;
            private Table()
            {
                MemoryStream stream = Compression.Decompress(typeof(Table).GetTypeInfo().Assembly.GetManifestResourceStream(resourceNameDecoder(0)));
                long length = stream.Length;
                BinaryReader reader = new BinaryReader(stream);
                strings = new Dictionary<int, string>();
                while (stream.Position < length)
                {
                    // Each key comes from the string's byte position before it is read, plus 50
                    // and XOR 31445; the first string, at position 0, gets key (0 + 50) ^ 31445.
                    strings.Add(((int)stream.Position + 50) ^ 31445, reader.ReadString());
                }
            }
            public string Lookup(int key)
            {
                // A key that is not in the table throws KeyNotFoundException.
                return strings[key];
            }
        }
        private delegate string NameDecoder(int key);
    }
}
