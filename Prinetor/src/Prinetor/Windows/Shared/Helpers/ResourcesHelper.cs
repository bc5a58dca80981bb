/*
 * Finds an embedded resource by name and copies its whole stream into memory, returning it as
 * bytes or, through ExtractStringFromAssembly, as text.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace Prinetor.Windows.Shared.Helpers
{
    /// <summary>
    /// Reads files embedded in an assembly, by their path in the project ("certs/public-prod.xml")
    /// or their manifest name.
    /// </summary>
    public class ResourcesHelper
    {
        public static byte[] ExtractFileFromAssembly(Assembly assembly, string fileName)
        {
            // Manifest names join folders with dots, so "certs/public-prod.xml" becomes
            // "certs.public-prod.xml", which matches a name ending in ".certs.public-prod.xml"
            // after the assembly's prefix.
            var dotted = fileName.Replace('/', '.').Replace('\\', '.');
            // If two resources share the same dotted tail, only the first name
            // GetManifestResourceNames lists is used.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == fileName || n == dotted || n.EndsWith("." + dotted));
            if (resourceName == null)
            {
                throw new FileNotFoundException($"Resource not found: {fileName}");
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        public static string ExtractStringFromAssembly(Assembly assembly, string fileName)
        {
            // StreamReader honours a byte order mark and otherwise decodes as UTF-8.
            using (var reader = new StreamReader(new MemoryStream(ExtractFileFromAssembly(assembly, fileName))))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
