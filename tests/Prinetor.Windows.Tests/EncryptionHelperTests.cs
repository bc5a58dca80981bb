/*
 * Checks that EncryptionHelper.Protect hides a token string and Unprotect restores it, and that
 * null or empty input in either direction yields null.
 */
using Valridor.Windows.Shared.Helpers;
using Xunit;

namespace Prinetor.Windows.Tests
{
    /// <summary>
    /// DPAPI, which Mono provides for the current user.
    /// </summary>
    public class EncryptionHelperTests
    {
        [Fact]
        public void A_protected_token_comes_back_and_null_or_empty_give_null()
        {
            var protectedText = EncryptionHelper.Protect("refresh-token-text");
            // The protected form must not carry the plain text.
            Assert.DoesNotContain("refresh-token-text", protectedText);
            Assert.Equal("refresh-token-text", EncryptionHelper.Unprotect(protectedText));

            Assert.Null(EncryptionHelper.Protect(null));
            Assert.Null(EncryptionHelper.Protect(""));
            Assert.Null(EncryptionHelper.Unprotect(null));
            Assert.Null(EncryptionHelper.Unprotect(""));
        }
    }
}
