/*
 * Exposes files embedded in the executing assembly through static properties. Each property
 * extracts its file again on every read, so a caller that needs a value repeatedly should keep it.
 * The schema and public key bytes are decoded as UTF-8 text, the EULA is returned as raw bytes,
 * and the report template and script are returned through the base helper's string extraction.
 */
using System.Reflection;
using System.Text;
using Prinetor.Windows.Shared.Helpers;

namespace Prinetor.Windows.Analyzer.Helpers
{
    class Resources : ResourcesHelper
    {
        public static string AdUserSchema
        {
            get { return Encoding.UTF8.GetString(ExtractFileFromAssembly(Assembly.GetExecutingAssembly(), "UserSchemaAD.json")); }
        }

        public static string PublicKey
        {
            get { return Encoding.UTF8.GetString(ExtractFileFromAssembly(Assembly.GetExecutingAssembly(), "certs/public-prod.xml")); }
        }

        public static byte[] EulaDocument
        {
            get { return ExtractFileFromAssembly(Assembly.GetExecutingAssembly(), "Assets/EULA.rtf"); }
        }

        public static string ReportTemplate
        {
            get { return ExtractStringFromAssembly(Assembly.GetExecutingAssembly(), "Assets/ReportTemplate.html"); }
        }

        public static string ReportScript
        {
            get { return ExtractStringFromAssembly(Assembly.GetExecutingAssembly(), "Assets/offline.js"); }
        }
    }
}
