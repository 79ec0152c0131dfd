/*
 * Resolves numeric ids to strings held in an embedded resource. On first use, the nested
 * StringTable singleton opens the resource named by ttjrll(0), reads length-prefixed strings one
 * after another, and keys each one by its byte offset. ttjrlk returns the string stored for an id.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RalviVo.Extensions
{
    internal sealed class nmwsyk
    {
        private const int NameKey = 120;

        private sealed class StringTable
        {
            private const int PositionOffset = 56;

            private const int IdMask = 19961;

            private static readonly nmwsyk.StringDecoder decoder;

            public static readonly nmwsyk.StringTable Instance;

            private readonly Dictionary<int, string> strings;

            static StringTable()
            {
                decoder = new nmwsyk.StringDecoder(nmwsyk.ttjrll);
                Instance = new nmwsyk.StringTable();
            }

            private StringTable()
            {
                // The resource name itself comes from ttjrll, so the table can be loaded without
                // calling ttjrlk.
                MemoryStream stream = nmwsyu.ttjron(typeof(nmwsyk.StringTable).GetTypeInfo().Assembly.GetManifestResourceStream(decoder(0)));
                long length = stream.Length;
                this.strings = new Dictionary<int, string>();
                BinaryReader binaryReader = new BinaryReader(stream);
                // Each id is the string's start offset plus 56, XORed with 19961. A string at
                // offset 0 gets id 19905. Offsets only increase and the XOR is reversible, so Add
                // never sees a duplicate id.
                while (stream.Position < length)
                    this.strings.Add(((int)stream.Position + PositionOffset) ^ IdMask, binaryReader.ReadString());
            }

            internal string Get(int id)
            {
                // An id that does not match a string start throws KeyNotFoundException.
                return this.strings[id];
            }
        }

        private delegate string StringDecoder(int id);

        public nmwsyk()
        {
        }

        public static string ttjrlk(int id)
        {
            return StringTable.Instance.Get(id);
        }

        public static string ttjrll(int id)
        {
            // Each character of the literal is XORed with 120 and with id, walking from the last
            // index to the first. The result always has the literal's length.
            char[] array = ",':$&".ToCharArray();
            int index = array.Length;
            while (--index >= 0)
            {
                array[index] = (char)(array[index] ^ NameKey ^ id);
            }
            return new string(array);
        }
    }
}
