using System;
using System.Security.Cryptography;
using System.Text;

namespace Valridor.Windows.Shared.Helpers
{
    /// <summary>
    /// Provides low-level protection for sensitive data. The protection is bound to the
    /// current Windows user context.
    /// </summary>
    public class EncryptionHelper
    {
        /// <summary>
        /// Protects string data for the currently logged in user.
        /// </summary>
        /// <param name="stringToEncrypt">Plain text string.</param>
        /// <returns>Encrypted base 64 encoded string.</returns>
        public static string Protect(string stringToEncrypt)
        {
            // Null and empty input both give null, so an empty string does not round-trip back as
            // empty.
            if (string.IsNullOrEmpty(stringToEncrypt))
            {
                return null;
            }

            // No entropy is used, so Unprotect must also pass null; only the same Windows user can
            // decrypt the result.
            return Protect(stringToEncrypt, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Unprotects previously encrypted string data for the currently logged in user.
        /// </summary>
        /// <param name="encryptedString">Base 64 encoded previously encrypted string.</param>
        /// <returns>Plain text decrypted string.</returns>
        public static string Unprotect(string encryptedString)
        {
            if (string.IsNullOrEmpty(encryptedString))
            {
                return null;
            }

            return Unprotect(encryptedString, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        private static string Protect(string stringToEncrypt, string optionalEntropy, DataProtectionScope scope)
        {
            // Base64 makes the encrypted bytes storable as text.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(stringToEncrypt),
                optionalEntropy != null
                    ? Encoding.UTF8.GetBytes(optionalEntropy)
                    : null,
                scope));
        }

        private static string Unprotect(string encryptedString, string optionalEntropy, DataProtectionScope scope)
        {
            // Throws FormatException for text that is not Base64, and CryptographicException when
            // another user or altered data is decrypted.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encryptedString),
                optionalEntropy != null
                    ? Encoding.UTF8.GetBytes(optionalEntropy)
                    : null,
                scope));
        }
    }
}
