/*
 * Loads the embedded LibUsbDotNet library when the runtime cannot find it on disk. Attach hooks
 * ResolveAssembly into the application domain's resolve event. Each failed lookup first reuses an
 * already loaded assembly with the same name and culture. Otherwise it looks the lowercased name
 * up in assemblyNames, decompresses the matching manifest resource and loads it from bytes. Names
 * that find no resource are remembered in nullCache, so later requests for them return null at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Holds names that found no embedded resource, and a cached name returns null without
        /// another search.
        /// </summary>
        static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Maps names to symbol resources. When a symbol stream is found, it is loaded alongside
        /// the assembly bytes.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            // Keys are lowercased simple names, matching how ReadFromEmbeddedResources builds its
            // lookup key.
            assemblyNames.Add("libusbdotnet", "costura.libusbdotnet.dll.zip");
        }

        public static System.Reflection.Assembly ResolveAssembly(string assemblyName)
        {
            if (nullCache.ContainsKey(assemblyName))
            {
                return null;
            }

            var name = new AssemblyName(assemblyName);

            var existing = ReadExistingAssembly(name);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                nullCache.Add(assemblyName, true);
                // Falls back to an ordinary load by name only when the flags are exactly
                // Retargetable.
                if (name.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(name);
                }
            }
            return assembly;
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Attach()
        {
            // Only resolutions that fail after this call reach the handler.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => ResolveAssembly(e.Name);
        }

        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            // Null maps to the same result as the neutral culture, so the two compare equal in
            // ReadExistingAssembly.
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();
                // Version and public key are ignored, so any loaded assembly whose name and
                // culture match case-insensitively is reused.
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            // Copies in 81920-byte chunks until Read returns 0 at the end of the stream.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                destination.Write(buffer, 0, read);
        }

        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // Resources ending in .zip are deflate-compressed. They are inflated fully into memory
            // because the resource and deflate streams are disposed when this block returns.
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    // Rewinds so the caller reads from the first byte.
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return executingAssembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // Reads the whole stream in a single call, into a buffer sized by its Length.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static System.Reflection.Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {

            // For a request named "LibUsbDotNet" with a neutral culture, the key is
            // "libusbdotnet", which maps to "costura.libusbdotnet.dll.zip". A request carrying a
            // culture gets that culture's name and a dot prefixed to the key.
            var name = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, name);
            }

            byte[] assemblyBytes;
            using (var stream = LoadStream(assemblyNames, name))
            {
                // With no resource for this name, null goes back and ResolveAssembly caches the
                // name as missing.
                if (stream == null)
                {
                    return null;
                }
                assemblyBytes = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, name))
            {
                if (stream != null)
                {
                    var symbolBytes = ReadStream(stream);
                    return System.Reflection.Assembly.Load(assemblyBytes, symbolBytes);
                }
            }

            // Loaded from a byte array, so the assembly has no file location on disk.
            return System.Reflection.Assembly.Load(assemblyBytes);
        }

    }
}
