/*
 * Checks that validate_activecode accepts letters and digits of either case in groups of 5, 5, 5,
 * 5 and 6 joined by '-'. It must refuse any other group length, separator, symbol, trailing
 * newline, empty string or null.
 */
using dalnenix.lc.utils;
using Xunit;

namespace NorvaVio.Tests
{
    public class KeyManagementTests
    {
        [Fact]
        public void ValidateActivecode_AcceptsOnlyTheKeyShape()
        {
            Assert.True(KeyManagement.validate_activecode("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY1"));
            Assert.True(KeyManagement.validate_activecode("abcde-12345-KLMNO-PQRST-uvwxy1"));

            Assert.False(KeyManagement.validate_activecode("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY"));
            Assert.False(KeyManagement.validate_activecode("ABCDEF-GHIJ-KLMNO-PQRST-UVWXY1"));
            Assert.False(KeyManagement.validate_activecode("ABCDE_FGHIJ-KLMNO-PQRST-UVWXY1"));
            Assert.False(KeyManagement.validate_activecode("ABCDE-FGH!J-KLMNO-PQRST-UVWXY1"));
            // The pattern ends in \z rather than $, because $ would also match before a final
            // newline.
            Assert.False(KeyManagement.validate_activecode("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY1\n"));
            Assert.False(KeyManagement.validate_activecode(""));
            Assert.False(KeyManagement.validate_activecode(null));
        }
    }
}
