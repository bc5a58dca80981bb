// Stand-in for Newtonsoft.Json.Schema, written for this project (the real package may not be used).
// It implements only the members the project calls and hands validation to NJsonSchema.

namespace Newtonsoft.Json.Schema
{
    /// <summary>
    /// Kept only so callers compile. This stand-in has no licensing: it accepts no key, ever,
    /// and every call throws.
    /// </summary>
    public static class License
    {
        public static void RegisterLicense(string license)
        {
            throw new JSchemaException(
                "The licence key is not valid.");
        }
    }
}
