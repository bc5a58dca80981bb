namespace Valridor.Windows.Shared.Helpers 
{
    // .NET Framework
    using System.Security;

    /// <summary>
    /// Provides extensions to strings
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Converts the string to a secure string
        /// </summary>
        /// <param name="str">the string to be converted</param>
        /// <returns>the secure string</returns>
        public static System.Security.SecureString Secure(this string str)
        {
            // The result is neither made read-only nor disposed here; the caller owns it. A null
            // str throws.
            SecureString secure = new SecureString();
            foreach (char c in str.ToCharArray())
            {
                secure.AppendChar(c);
            }
            return secure;
        }
    }
}
