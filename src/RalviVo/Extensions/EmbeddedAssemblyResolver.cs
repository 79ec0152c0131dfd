using System.Reflection;
using System.IO;
using System.Threading;
using System.Collections;
using System;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Resolves libraries packed into this assembly's resources. Every read and load runs under
    /// syncRoot, so each entry's library is loaded at most once.
    /// </summary>
    internal class EmbeddedAssemblyResolver
    {
        private static object syncRoot;
        private static int installed;
        private static Hashtable entries;
        private static NameDecoder resourceNameDecoder;

        static EmbeddedAssemblyResolver()
        {
            syncRoot = new object();
            resourceNameDecoder = new NameDecoder(DecodeName);
        }

        public static void Install()
        {
            // Double-checked so the handler is attached only once, even when several threads call
            // Install together.
            if (installed == 0)
            {
                try
                {
                    Monitor.Enter(syncRoot);
                    if (installed == 0)
                    {
                        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                        installed = 1;
                    }
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        /// <summary>
        /// Derives the resource name by XORing each character with 126 and with the key. The same
        /// key always gives the same name.
        /// </summary>
        public static string DecodeName(int key)
        {
            char[] array = "yMei".ToCharArray();
            int num = array.Length;
            while (--num >= 0)
            {
                array[num] = (char)(array[num] ^ 126 ^ key);
            }
            return new string(array);
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            return Resolve(args.Name);
        }

        private static Assembly Resolve(string assemblyName)
        {
            byte[] array = null;
            // Held across the whole lookup because the index and the shared resource stream
            // position are used by every call.
            Monitor.Enter(syncRoot);
            try
            {
                using Stream manifestResourceStream = typeof(EmbeddedAssemblyResolver).Assembly.GetManifestResourceStream(resourceNameDecoder(86));
                if (manifestResourceStream != null)
                {
                    // The index is read on the first resolve only. Later calls reuse the entries
                    // table.
                    if (entries == null)
                    {
                        LoadIndex(manifestResourceStream);
                    }
                    if (TryFindEntry(assemblyName, out var entry))
                    {
                        if (entry.Assembly == null)
                        {
                            // The entry offset is absolute within the resource. It points at a
                            // masked Int32 length followed by the packed bytes.
                            manifestResourceStream.Seek(entry.Offset, SeekOrigin.Begin);
                            BinaryReader binaryReader = new BinaryReader(manifestResourceStream);
                            array = new byte[binaryReader.ReadInt32() ^ 0x602E9BB3];
                            binaryReader.Read(array, 0, array.Length);
                            // The packed bytes are unpacked before loading. Only the unpacked
                            // result is passed to Assembly.Load.
                            array = nmwsyu.ttjron(new MemoryStream(array)).ToArray();
                            entry.Assembly = Assembly.Load(array);
                        }
                        // Returns the cached assembly on later requests for the same entry.
                        return (Assembly)entry.Assembly;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(syncRoot);
            }
            return null;
        }

        private static bool TryFindEntry(string assemblyName, out Entry entry)
        {
            entry = null;
            if (entries.ContainsKey(assemblyName))
            {
                entry = (Entry)entries[assemblyName];
                return true;
            }
            // If there is no exact full-name match, falls back to comparing only the simple name,
            // ignoring case. This ignores version, culture and key.
            string[] array = new AssemblyName(assemblyName).FullName.Split(',');
            foreach (string item in entries.Keys)
            {
                if (string.Equals(item.Split(',')[0], array[0], StringComparison.OrdinalIgnoreCase))
                {
                    entry = (Entry)entries[item];
                    return true;
                }
            }
            return false;
        }

        private static void LoadIndex(Stream stream)
        {
            BinaryReader binaryReader = new BinaryReader(stream);
            // The first Int64, once unmasked, is the absolute position of the index.
            long indexOffset = binaryReader.ReadInt64() ^ 0x5438BC9BL;
            stream.Seek(indexOffset, SeekOrigin.Begin);
            int num = binaryReader.ReadInt32();
            entries = new Hashtable();
            for (int i = 0; i < num; i++)
            {
                string text = binaryReader.ReadString();
                char[] array = new char[text.Length];
                for (int j = 0; j < array.Length; j++)
                {
                    // Each key character is unmasked with 0xF3A to get the assembly name used for
                    // lookup.
                    array[j] = (char)(text[j] ^ 0xF3A);
                }
                long fileOffset = binaryReader.ReadInt64();
                entries[new string(array)] = new Entry(fileOffset);
            }
        }

        private class Entry
        {
            public long Offset;
            /// <summary>
            /// Stays null until first load, and holds the loaded Assembly after that.
            /// </summary>
            public object Assembly;

            public Entry(long offset)
            {
                Offset = offset;
            }
        }

        private delegate string NameDecoder(int key);
    }
}
