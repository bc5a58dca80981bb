/*
 * Checks an address by letting MailAddress parse it and then tightening its result.
 */
using System;
using System.Net.Mail;

namespace Prinetor.Windows.Shared.Helpers
{
    public static class EmailHelper
    {
        /// <summary>
        /// True for a single plain address such as "name@example.com".
        /// </summary>
        public static bool IsValid(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress)) return false;
            try
            {
                var address = new MailAddress(emailAddress);
                // MailAddress accepts forms such as a display name with the address in angle
                // brackets. Requiring the parsed address to equal the trimmed input rejects those,
                // and the dot test rejects hosts like "localhost".
                return address.Address == emailAddress.Trim() && address.Host.Contains(".");
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
