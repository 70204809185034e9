/*
 * Resolves assemblies the runtime cannot find by serving them from compressed resources embedded
 * in the executing assembly. Once Attach subscribes ResolveAssembly to the domain's
 * AssemblyResolve event, each request goes through three checks in order. It is checked against a
 * cache of names that previously failed, then against assemblies already loaded, and only then
 * looked up in a fixed table that maps lowercase, culture-qualified names to resource names. A
 * found resource is inflated into memory and loaded from bytes, together with a matching symbol
 * resource when one is listed. Misses are remembered in a lock-guarded cache, so later requests
 * for the same name return at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Zero until the first Attach call swaps it to 1. It is only touched through
        /// Interlocked.Exchange, so concurrent Attach calls agree on which one wins.
        /// </summary>
        private static int isAttached;

        private static string CultureToString(CultureInfo culture)
        {
            // A null culture maps to the empty string, which is also the invariant culture's name,
            // so a name with no culture and one with the invariant culture compare equal.
            if (culture == null) { return ""; }
            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name and culture both match the request,
        /// ignoring case. Version and public key token are not compared, so any loaded version
        /// satisfies the request.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        private static readonly object nullCacheLock = new object();
        /// <summary>
        /// Holds full requested names that had no embedded resource. Entries are only ever set to
        /// true and never removed. It is guarded by nullCacheLock because resolve events can arrive
        /// on several threads.
        /// </summary>
        private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Keys are the lowercase lookup names built by GetAssemblyResourceName. Values are
        /// manifest resource names, all ending in .compressed, so LoadStream inflates every one of
        /// them.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>()
        {
                {"ca-es.handycontrol.resources", "costura.ca-es.handycontrol.resources.dll.compressed"},
                {"es.handycontrol.resources", "costura.es.handycontrol.resources.dll.compressed"},
                {"fa.handycontrol.resources", "costura.fa.handycontrol.resources.dll.compressed"},
                {"fr.handycontrol.resources", "costura.fr.handycontrol.resources.dll.compressed"},
                {"handycontrol", "costura.handycontrol.dll.compressed"},
                {"ko-kr.handycontrol.resources", "costura.ko-kr.handycontrol.resources.dll.compressed"},
                {"pl.handycontrol.resources", "costura.pl.handycontrol.resources.dll.compressed"},
                {"pt-br.handycontrol.resources", "costura.pt-br.handycontrol.resources.dll.compressed"},
                {"ru.handycontrol.resources", "costura.ru.handycontrol.resources.dll.compressed"},
                {"tr.handycontrol.resources", "costura.tr.handycontrol.resources.dll.compressed"},
                {"xamlanimatedgif", "costura.xamlanimatedgif.dll.compressed"},
                {"zh-cn.handycontrol.resources", "costura.zh-cn.handycontrol.resources.dll.compressed"},
        };
        /// <summary>
        /// Only two neutral-culture names have symbol resources. Lookups use the same key as the
        /// assembly table, and a missing entry just means the assembly loads without symbols.
        /// </summary>
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>()
        {
                {"handycontrol", "costura.handycontrol.pdb.compressed"},
                {"xamlanimatedgif", "costura.xamlanimatedgif.pdb.compressed"},
        };

        /// <summary>
        /// Example: a request for "HandyControl.resources" with culture "fr" yields
        /// "fr.handycontrol.resources", which matches the table entry for
        /// "costura.fr.handycontrol.resources.dll.compressed". A request for "HandyControl" with no
        /// culture yields "handycontrol".
        /// </summary>
        private static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            var resourceName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                resourceName = (CultureToString(requestedAssemblyName.CultureInfo) + "." + resourceName).ToLowerInvariant();
            }
            return resourceName;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            // Copies in 81920-byte chunks and stops when Read returns 0, which marks the end of
            // the stream.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // A name ending in .compressed is inflated with raw deflate into a MemoryStream,
            // rewound to position 0 so the caller reads from the start. The resource stream and
            // the decompressor are disposed here, leaving the caller owning only the memory
            // stream. Any other name returns the resource stream directly.
            if (fullName.EndsWith(".compressed"))
            {
                using (var gzipStream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(gzipStream, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            // A key absent from the table returns null, which callers treat as not embedded.
            if (resourceNames.TryGetValue(name, out string resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from stream.Length, so it relies on a stream that reports its
            // length, such as the MemoryStream LoadStream returns for compressed resources.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Builds the lookup key and reads the assembly bytes, returning null before touching
        /// symbols when no assembly resource is listed. When a symbol resource exists under the
        /// same key, both byte arrays go to Assembly.Load; otherwise only the assembly bytes do.
        /// </summary>
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyResourceName = GetAssemblyResourceName(requestedAssemblyName);

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyResourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, assemblyResourceName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Handler for AppDomain.AssemblyResolve. The order matters. The failure cache cuts off
        /// repeated misses, and already loaded assemblies win over embedded copies so the same
        /// assembly is not loaded twice. Only after both checks are resources read.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var name = e.Name;
            var requestedAssemblyName = new AssemblyName(name);

            lock (nullCacheLock)
            {
                // The cache is keyed by the full requested name string, so two requests that
                // differ only in version are cached separately.
                if (nullCache.ContainsKey(name))
                {
                    return null;
                }
            }

            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                // After a miss the name is cached first. A request flagged Retargetable then gets
                // one more attempt through the normal Assembly.Load path; any other miss returns
                // null to the runtime.
                lock (nullCacheLock)
                {
                    nullCache[name] = true;
                }

                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        public static void Attach(
            bool subscribe)
        {
            // Exchange returns the previous value, so only the first call ever reaches the
            // subscription. A first call with subscribe false still marks the loader attached, and
            // no later call subscribes.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                var currentDomain = AppDomain.CurrentDomain;
                currentDomain.AssemblyResolve += ResolveAssembly;
            }
        }
    }
}
