/*
 * Checks that EncryptStringAES gives a text back under its own key, but not under a key that
 * differs by one letter.
 */
using MUC.Common;
using Xunit;

namespace Belverex.Dialer.Tests
{
    public class EncryptStringAESTests
    {
        [Fact]
        public void A_text_comes_back_only_with_its_own_key_and_is_never_encrypted_the_same_way_twice()
        {
            var first = EncryptStringAES.EncryptString("12345678", "nøgle");
            var second = EncryptStringAES.EncryptString("12345678", "nøgle");

            // Two encryptions of the same text with the same key must give different outputs.
            Assert.NotEqual(first, second);
            Assert.Equal("12345678", EncryptStringAES.DecryptString(first, "nøgle"));
            Assert.Equal("12345678", EncryptStringAES.DecryptString(second, "nøgle"));
            Assert.NotEqual("12345678", EncryptStringAES.DecryptString(first, "nægle"));
        }
    }
}
