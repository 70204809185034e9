/*
 * Resolves assemblies the runtime cannot find by loading them from resources embedded in the
 * executing assembly. Attach hooks ResolveAssembly onto AppDomain.AssemblyResolve, and the static
 * constructor fills two maps from lowercase resource keys to manifest resource names, one for
 * assemblies and one for symbols. Each request first checks a cache of names that already failed,
 * then the assemblies already loaded in the domain, then the embedded resources. Resources ending
 * in ".compressed" are inflated with Deflate into memory before loading. Names that cannot be
 * found are cached, so later requests for them return null at once.
 */
using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task", Justification = "<Pending>", Scope = "namespaceanddescendants", Target = "~N:GateKeeper.CredentialProvider.Windows")]

internal class GateKeeperCredentialProviderWindows_ProcessedByFody
{
	internal const string FodyVersion = "6.8.2.0";
	internal const string Costura = "6.0.0";
}
namespace Costura
{
	internal static class AssemblyLoader
	{
		/// <summary>
		/// ResolveAssembly touches nullCache only while holding this lock.
		/// </summary>
		private static object nullCacheLock;

		/// <summary>
		/// Full requested names, as given in ResolveEventArgs.Name, that failed to resolve; only
		/// the presence of a key matters, since the value stored is always true.
		/// </summary>
		private static System.Collections.Generic.Dictionary<string, bool> nullCache;

		/// <summary>
		/// Keys come from GetAssemblyResourceName (lowercase, culture-prefixed); values are
		/// manifest resource names in this assembly.
		/// </summary>
		private static System.Collections.Generic.Dictionary<string, string> assemblyNames;

		/// <summary>
		/// Uses the same keys as assemblyNames, and is consulted only after an assembly resource
		/// was found.
		/// </summary>
		private static System.Collections.Generic.Dictionary<string, string> symbolNames;

		/// <summary>
		/// Stays 0 until Attach first runs, then becomes 1; the atomic swap means the handler is
		/// added at most once.
		/// </summary>
		private static int isAttached;

		/// <summary>
		/// A null culture maps to an empty string, which equals the invariant culture's Name, so
		/// the two compare as the same culture.
		/// </summary>
		private static string CultureToString(System.Globalization.CultureInfo culture)
		{
			if (culture == null)
			{
				return string.Empty;
			}
			return culture.Name;
		}

		/// <summary>
		/// Matches on simple name and culture name, ignoring case; version and public key token are
		/// not compared, so any loaded version satisfies the request.
		/// </summary>
		private static System.Reflection.Assembly ReadExistingAssembly(System.Reflection.AssemblyName name)
		{
			System.AppDomain currentDomain = System.AppDomain.CurrentDomain;
			global::System.Reflection.Assembly[] assemblies = currentDomain.GetAssemblies();
			global::System.Reflection.Assembly[] array = assemblies;
			foreach (global::System.Reflection.Assembly assembly in array)
			{
				global::System.Reflection.AssemblyName name2 = assembly.GetName();
				if (string.Equals(name2.Name, name.Name, System.StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(name2.CultureInfo), CultureToString(name.CultureInfo), System.StringComparison.InvariantCultureIgnoreCase))
				{
					return assembly;
				}
			}
			return null;
		}

		/// <summary>
		/// Example: simple name "Lib.resources" with culture "pt-BR" gives "pt-br.lib.resources"; a
		/// neutral culture gives just "lib".
		/// </summary>
		private static string GetAssemblyResourceName(System.Reflection.AssemblyName requestedAssemblyName)
		{
			string text = requestedAssemblyName.Name.ToLowerInvariant();
			if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
			{
				text = (CultureToString(requestedAssemblyName.CultureInfo) + "." + text).ToLowerInvariant();
			}
			return text;
		}

		/// <summary>
		/// Reads in 81920-byte chunks until Read returns 0, so the size of the decompressed data
		/// need not be known in advance.
		/// </summary>
		private static void CopyTo(System.IO.Stream source, System.IO.Stream destination)
		{
			byte[] array = new byte[81920];
			int count;
			while ((count = source.Read(array, 0, array.Length)) != 0)
			{
				destination.Write(array, 0, count);
			}
		}

		/// <summary>
		/// Compressed resources are inflated into a MemoryStream rewound to 0, so callers can read
		/// its Length once the source streams are disposed. Other resources come back as the raw
		/// manifest stream, or as null when the name is absent.
		/// </summary>
		private static System.IO.Stream LoadStream(string fullName)
		{
			System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			if (fullName.EndsWith(".compressed"))
			{
				using (global::System.IO.Stream stream = executingAssembly.GetManifestResourceStream(fullName))
				{
					using (global::System.IO.Compression.DeflateStream source = new global::System.IO.Compression.DeflateStream(stream, global::System.IO.Compression.CompressionMode.Decompress))
					{
						System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
						CopyTo(source, memoryStream);
						memoryStream.Position = 0L;
						return memoryStream;
					}
				}
			}
			return executingAssembly.GetManifestResourceStream(fullName);
		}

		/// <summary>
		/// A key missing from the map yields null, which callers treat as "not embedded".
		/// </summary>
		private static System.IO.Stream LoadStream(System.Collections.Generic.Dictionary<string, string> resourceNames, string name)
		{
			string fullName;
			if (resourceNames.TryGetValue(name, out fullName))
			{
				return LoadStream(fullName);
			}
			return null;
		}

		/// <summary>
		/// The buffer is sized from Length, which both MemoryStream and manifest resource streams
		/// report.
		/// </summary>
		private static byte[] ReadStream(System.IO.Stream stream)
		{
			byte[] buffer = new byte[stream.Length];
			stream.Read(buffer, 0, buffer.Length);
			return buffer;
		}

		/// <summary>
		/// Returns null only when no assembly resource exists. When a symbol resource shares the
		/// key, both are loaded together.
		/// </summary>
		private static System.Reflection.Assembly ReadFromEmbeddedResources(System.Collections.Generic.Dictionary<string, string> assemblyNames, System.Collections.Generic.Dictionary<string, string> symbolNames, System.Reflection.AssemblyName requestedAssemblyName)
		{
			string assemblyResourceName = GetAssemblyResourceName(requestedAssemblyName);
			byte[] rawAssembly;
			using (global::System.IO.Stream stream = LoadStream(assemblyNames, assemblyResourceName))
			{
				if (stream == null)
				{
					return null;
				}
				rawAssembly = ReadStream(stream);
			}
			using (global::System.IO.Stream stream = LoadStream(symbolNames, assemblyResourceName))
			{
				if (stream != null)
				{
					byte[] rawSymbolStore = ReadStream(stream);
					return System.Reflection.Assembly.Load(rawAssembly, rawSymbolStore);
				}
			}
			return System.Reflection.Assembly.Load(rawAssembly);
		}

		/// <summary>
		/// The order of checks is failure cache, loaded assemblies, embedded resources; a hit at
		/// any step ends the search.
		/// </summary>
		public static System.Reflection.Assembly ResolveAssembly(object sender, System.ResolveEventArgs e)
		{
			string name = e.Name;
			global::System.Reflection.AssemblyName assemblyName = new global::System.Reflection.AssemblyName(name);
			lock (nullCacheLock)
			{
				if (nullCache.ContainsKey(name))
				{
					return null;
				}
			}
			System.Reflection.Assembly assembly = ReadExistingAssembly(assemblyName);
			if (assembly != null)
			{
				return assembly;
			}
			assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, assemblyName);
			if (assembly == null)
			{
				lock (nullCacheLock)
				{
					nullCache[name] = true;
				}
				// A retargetable reference still gets a normal load by name after its miss is
				// cached. A repeat request is then answered null by the cache check without trying
				// again.
				if ((assemblyName.Flags & global::System.Reflection.AssemblyNameFlags.Retargetable) != 0)
				{
					assembly = System.Reflection.Assembly.Load(assemblyName);
				}
			}
			return assembly;
		}

		/// <summary>
		/// Only one assembly has a symbol entry; the culture-specific resource assemblies have
		/// none.
		/// </summary>
		static AssemblyLoader()
		{
			nullCacheLock = new object();
			nullCache = new System.Collections.Generic.Dictionary<string, bool>();
			assemblyNames = new System.Collections.Generic.Dictionary<string, string>();
			symbolNames = new System.Collections.Generic.Dictionary<string, string>();
			assemblyNames.Add("ca-es.handycontrol.resources", "costura.ca-es.handycontrol.resources.dll.compressed");
			assemblyNames.Add("es.handycontrol.resources", "costura.es.handycontrol.resources.dll.compressed");
			assemblyNames.Add("fa.handycontrol.resources", "costura.fa.handycontrol.resources.dll.compressed");
			assemblyNames.Add("fr.handycontrol.resources", "costura.fr.handycontrol.resources.dll.compressed");
			assemblyNames.Add("handycontrol", "costura.handycontrol.dll.compressed");
			symbolNames.Add("handycontrol", "costura.handycontrol.pdb.compressed");
			assemblyNames.Add("ko-kr.handycontrol.resources", "costura.ko-kr.handycontrol.resources.dll.compressed");
			assemblyNames.Add("pl.handycontrol.resources", "costura.pl.handycontrol.resources.dll.compressed");
			assemblyNames.Add("pt-br.handycontrol.resources", "costura.pt-br.handycontrol.resources.dll.compressed");
			assemblyNames.Add("ru.handycontrol.resources", "costura.ru.handycontrol.resources.dll.compressed");
			assemblyNames.Add("tr.handycontrol.resources", "costura.tr.handycontrol.resources.dll.compressed");
			assemblyNames.Add("zh-cn.handycontrol.resources", "costura.zh-cn.handycontrol.resources.dll.compressed");
		}

		/// <summary>
		/// Passing false still marks the loader as attached, so a later call with true cannot add
		/// the handler.
		/// </summary>
		public static void Attach(bool subscribe)
		{
			if (System.Threading.Interlocked.Exchange(ref isAttached, 1) == 1)
			{
				return;
			}

			if (subscribe)
			{
				System.AppDomain currentDomain = System.AppDomain.CurrentDomain;
				currentDomain.AssemblyResolve += new System.ResolveEventHandler(ResolveAssembly);
			}
		}
	}
}
