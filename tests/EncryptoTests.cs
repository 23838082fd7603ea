/*
 * Checks that Encrypto gives the same Base64 text for the same input, different text for a
 * one-second-later timestamp, a non-empty decoded result, and an empty string for empty input.
 */
using Xunit;

namespace Tests
{
    public class EncryptoTests
    {
        [Fact]
        public void SameTextGivesSameBase64AndEmptyStaysEmpty()
        {
            // Encrypto's key and service are set by the constructor only.
            new DraleDor.DraleDor();
            string first = DraleDor.DraleDor.Encrypto("2026/12/13 10:00:00");
            Assert.Equal(first, DraleDor.DraleDor.Encrypto("2026/12/13 10:00:00"));
            Assert.NotEqual(first, DraleDor.DraleDor.Encrypto("2026/12/13 10:00:01"));
            Assert.NotEmpty(System.Convert.FromBase64String(first));
            Assert.Equal("", DraleDor.DraleDor.Encrypto(""));
        }
    }
}
