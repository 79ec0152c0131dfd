using System;
using System.Collections;
using System.IO;
using System.Reflection;
namespace RalviVo.Extensions
{
    internal class AssemblyAutoLoader
    {
        /// <summary>
        /// A load tracker for the binary bundling
        /// </summary>
        private class LoadEntry
        {
            /// <summary>
            /// The location of the compressed binary bytes in the assembly.
            /// </summary>
            public long Offset;
            /// <summary>
            /// The in-memory location of the loaded assembly for short-circuiting.
            /// </summary>
            public object LoadedAssembly;
            /// <summary>
            ///  Construct a new memory item for a bundled dependency.
            /// </summary>
            /// <param name="offset">The location of the compressed binary bytes in the assembly.</param>
            public LoadEntry(long offset)
            {
                Offset = offset;
            }
        }

        private delegate string NameDecoder(int key);

        #region Private Members

        private static object syncRoot;
        private static int registered;
        private static Hashtable entries;
        private static NameDecoder resourceNameDecoder;

        #endregion

        #region Constructors

        /// <summary>
        /// Static constructor
        /// </summary>
        static AssemblyAutoLoader()
        {
            syncRoot = new object();
            resourceNameDecoder = new NameDecoder(DecodeResourceName);
        }

        public AssemblyAutoLoader()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers the resolver for bundled assemblies.
        /// </summary>
        public static void Register()
        {
            if (registered == 0)
            {
                try
                {
                    System.Threading.Monitor.Enter(syncRoot);

                    // Check again while in the lock
                    if (registered == 0)
                    {
                        // Add the event handler for handling non-local assemblies
                        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
                        registered = 1;
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(syncRoot);
                }
            }
        }

        public static string DecodeResourceName(int key)
        {
            char[] chars = "".ToCharArray();
            int index = chars.Length;
            while ((index = index - 1) >= 0)
            {
                chars[index] = (char)(chars[index] ^ 102 ^ key);
            }
            return new string(chars);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Backing method for the AssemblyResolve handler.
        /// </summary>
        /// <param name="sender">Unused event sender.</param>
        /// <param name="args">Event data</param>
        /// <returns>An assembly that could be loaded from the non-local stream.</returns>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            return LoadAssembly(args.Name);
        }

        /// <summary>
        /// Inner load method for reading the assembly from stream.
        /// </summary>
        /// <param name="name">Assembly name for loading.</param>
        /// <returns>The .NET assembly that was inside of the embedded stream.</returns>
        private static Assembly LoadAssembly(string name)
        {
            System.Threading.Monitor.Enter(syncRoot);
            try
            {
                // Get the stream with the compressed dependency bundle
                using Stream stream = typeof(AssemblyAutoLoader).Assembly.GetManifestResourceStream(resourceNameDecoder(141));

                // Only do any loading if we found an entry for it
                if (stream != null)
                {
                    // Load the header if not already loaded
                    if (entries == null)
                    {
                        ReadHeader(stream);
                    }

                    // Try to find the referenced dependency
                    if (TryFindEntry(name, out LoadEntry entry))
                    {
                        // Check if already in memory
                        if (entry.LoadedAssembly == null)
                        {
                            // Read our memory and decompress
                            byte[] data;
                            stream.Seek(entry.Offset, SeekOrigin.Begin);
                            BinaryReader reader = new BinaryReader(stream);
                            data = new byte[reader.ReadInt32() ^ 1768712250];
                            reader.Read(data, 0, data.Length);
                            data = Compression.Decompress(new MemoryStream(data)).ToArray();

                            // Load the assembly into memory
                            entry.LoadedAssembly = Assembly.Load(data);
                        }

                        // Give back the assembly
                        return (Assembly)entry.LoadedAssembly;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                System.Threading.Monitor.Exit(syncRoot);
            }

            // Not found or not loadable
            return null;
        }

        /// <summary>
        /// Handles finding the dependency in the load mapping
        /// </summary>
        /// <param name="name">Assembly name</param>
        /// <param name="entry">Output assembly memory object.</param>
        /// <returns>True if we found it for the load.</returns>
        private static bool TryFindEntry(string name, out LoadEntry entry)
        {
            entry = null;

            // Check if there is a matching map
            if (entries.ContainsKey(name))
            {
                entry = (LoadEntry)entries[name];
                return true;
            }
            else
            {
                string[] nameParts = new AssemblyName(name).FullName.Split(',');

                // Look through all dependencies for a match
                foreach (string key in entries.Keys)
                {
                    // Compare the simple names
                    if (string.Equals(key.Split(',')[0], nameParts[0], StringComparison.OrdinalIgnoreCase))
                    {
                        // We found our assembly
                        entry = (LoadEntry)entries[key];
                        return true;
                    }
                }
            }

            // Not found
            return false;
        }

        /// <summary>
        /// Method for reading the header information.
        /// </summary>
        /// <param name="stream">Input stream for reading.</param>
        private static void ReadHeader(Stream stream)
        {
            // Create a new reader
            BinaryReader reader = new BinaryReader(stream);

            // Load the pointer to the header
            long headerOffset = reader.ReadInt64() ^ 581773981L;
            stream.Seek(headerOffset, SeekOrigin.Begin);

            // Read the number of dependencies
            int count = reader.ReadInt32();

            // Create the table to lookup the dependencies
            entries = new Hashtable();
            int entryIndex = 0;
            while (entryIndex < count)
            {
                // Read the assembly name.
                string encodedName = reader.ReadString();
                char[] nameChars = new char[encodedName.Length];
                int charIndex = 0;
                while (charIndex < nameChars.Length)
                {
                    nameChars[charIndex] = (char)(encodedName[charIndex] ^ 3672);
                    charIndex++;
                }
                long offset = reader.ReadInt64();
                entries[new string(nameChars)] = new LoadEntry(offset);
                entryIndex++;
            }
        }


        #endregion

    }
}
