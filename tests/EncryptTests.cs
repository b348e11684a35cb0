/*
 * Runs encrypt.exe with E and a plain string and takes the text after "Encoded String -> ". It
 * checks that this text is non-empty and hides the plain words, then feeds it back with D and
 * expects the original string.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Backend.Tests
{
    public class EncryptTests
    {
        [Fact]
        public void E1_EncryptThenDecryptGivesTheStringBack()
        {
            string encrypted = Repo.RunWithInput("encrypt.exe", "E\nroom 12 rate 140\n");
            string encoded = Regex.Match(encrypted, "Encoded String -> (.+)").Groups[1].Value.Trim();
            Assert.NotEqual("", encoded);
            Assert.DoesNotContain("room 12", encoded);

            string decrypted = Repo.RunWithInput("encrypt.exe", "D\n" + encoded + "\n");
            Assert.Contains("Decoded String -> room 12 rate 140", decrypted);
        }
    }
}
