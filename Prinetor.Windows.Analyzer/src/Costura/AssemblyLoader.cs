/*
 * Serves assemblies that the runtime cannot find by loading copies embedded as manifest resources
 * in the executing assembly. Attach hooks ResolveAssembly into the domain's AssemblyResolve event.
 * For each request, ResolveAssembly checks a cache of earlier misses, then looks for an already
 * loaded assembly, then looks the name up in a resource table, inflating ".zip" resources before
 * loading them together with any matching symbols. All three static tables are shared by every
 * call, and the static constructor fills them before any member runs.
 */
namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;

    static class AssemblyLoader
    {
        /// <summary>
        /// Keys are full display names exactly as passed to ResolveAssembly, and the value is never
        /// read; a key being present means the embedded lookup already failed for that name.
        /// </summary>
        private static readonly Dictionary<string, bool> nullCache;
        /// <summary>
        /// Maps a lowercase simple name, prefixed with "culture." for satellite requests, to the
        /// name of a manifest resource.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames;
        /// <summary>
        /// Uses the same keys as assemblyNames but points to symbol resources; only some assemblies
        /// have an entry.
        /// </summary>
        private static readonly Dictionary<string, string> symbolNames;

        /// <summary>
        /// A null culture becomes "", which is also the invariant culture's Name, so neutral
        /// requests match neutral assemblies.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Version and public key token are ignored, so a request for version 2 is satisfied by a
        /// loaded version 1 with the same name and culture; the first match in load order wins.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();

                if (!string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                return assembly;
            }
            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0 at the end of the stream.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }
        /// <summary>
        /// ".zip" resources hold deflate data and are inflated fully into memory; rewinding to 0
        /// lets the caller read from the start and use Length. The using blocks close the resource
        /// and deflate streams but not the returned copy. Other names return the raw resource
        /// stream, or null when there is no such resource.
        /// </summary>
        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// A missing key yields null, which the caller treats as "not embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        /// <summary>
        /// The buffer is sized from Length, so the stream must report its length.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = String.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }

            byte[] assemblyData;
            // A null stream means there is no table entry or no resource. A using block accepts
            // null, and returning null lets ResolveAssembly cache the miss.
            using (var assemblyStream = LoadStream(assemblyNames, assemblyName))
            {
                if (assemblyStream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(assemblyStream);
            }
            // Symbols are optional; when present, they are passed as raw symbol-store bytes
            // alongside the image.
            using (var symbolsStream = LoadStream(symbolNames, assemblyName))
            {
                if (symbolsStream != null)
                {
                    var symbolData = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyData, symbolData);
                }
                return Assembly.Load(assemblyData);
            }
        }

        /// <summary>
        /// The order matters: cached misses return at once, loaded assemblies take precedence over
        /// embedded copies, and embedded resources come last. For example, a first request for a
        /// name that is neither loaded nor in the table is added to nullCache, so a second request
        /// returns null without scanning.
        /// </summary>
        public static Assembly ResolveAssembly(string assemblyName)
        {
            if (nullCache.ContainsKey(assemblyName))
            {
                return null;
            }

            // The constructor parses the display name and throws on a malformed one.
            var requestedAssemblyName = new AssemblyName(assemblyName);

            var assembly = ReadExistingAssembly(requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                // The key is the full display name, so the same simple name with another version
                // or token is cached separately.
                nullCache.Add(assemblyName, true);
                // The fallback to the runtime's normal load by name runs only when the request's
                // flags are exactly Retargetable and there is no embedded copy.
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }
        /// <summary>
        /// Keys are lowercase to match the ToLowerInvariant keys built in
        /// ReadFromEmbeddedResources, and every resource name ends in ".zip", so LoadStream
        /// inflates each of them.
        /// </summary>
        static AssemblyLoader()
        {
            nullCache = new Dictionary<string, bool>();
            assemblyNames = new Dictionary<string, string>();
            symbolNames = new Dictionary<string, string>();
            
            assemblyNames.Add("caliburn.micro", "costura.caliburn.micro.dll.zip");
            assemblyNames.Add("caliburn.micro.platform.core", "costura.caliburn.micro.platform.core.dll.zip");
            assemblyNames.Add("caliburn.micro.platform", "costura.caliburn.micro.platform.dll.zip");
            
            assemblyNames.Add("valridor.windows.shared", "costura.valridor.windows.shared.dll.zip");
            symbolNames.Add("valridor.windows.shared", "costura.valridor.windows.shared.pdb.zip");
            
            assemblyNames.Add("icsharpcode.sharpziplib", "costura.icsharpcode.sharpziplib.dll.zip");
            assemblyNames.Add("imageresizer", "costura.imageresizer.dll.zip");
            assemblyNames.Add("log4net", "costura.log4net.dll.zip");
            assemblyNames.Add("mindscape.raygun4net", "costura.mindscape.raygun4net.dll.zip");
            symbolNames.Add("mindscape.raygun4net", "costura.mindscape.raygun4net.pdb.zip");
            assemblyNames.Add("mindscape.raygun4net4", "costura.mindscape.raygun4net4.dll.zip");
            symbolNames.Add("mindscape.raygun4net4", "costura.mindscape.raygun4net4.pdb.zip");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");
            assemblyNames.Add("newtonsoft.json.schema", "costura.newtonsoft.json.schema.dll.zip");
            assemblyNames.Add("presentationframework", "costura.presentationframework.dll.zip");
            assemblyNames.Add("rabbitmq.client", "costura.rabbitmq.client.dll.zip");
            assemblyNames.Add("restsharp", "costura.restsharp.dll.zip");
            assemblyNames.Add("system.windows.interactivity", "costura.system.windows.interactivity.dll.zip");
            assemblyNames.Add("xamlspy", "costura.xamlspy.dll.zip");
        }

        public static void Attach()
        {
            // Each call adds another handler. Returning null from the handler lets the runtime's
            // load fail as it would without the handler.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                                                           {
                                                               return ResolveAssembly(e.Name);
                                                           };
        }
    }
}
