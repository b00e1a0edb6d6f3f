/*
 * Checks three helpers against fixed values: the language id, a secure-string round trip, and
 * Uri.Combine's joining of path and query parts.
 */
using System;
using Xunit;

namespace Utils.Tests
{
    public class CommonTests
    {
        [Fact]
        public void LanguageIdComesFromResources()
        {
            Assert.Equal(1033, Common.GetCurrentLanguageId());
        }

        [Fact]
        public void SecureStringRoundTrips()
        {
            Assert.Equal("p@ss wörd", "p@ss wörd".ToSecureString().ToPlainString());
        }

        [Theory]
        [InlineData("http://host/api", "items", "http://host/api/items")]
        [InlineData("http://host/api/", "/items", "http://host/api/items")]
        [InlineData("http://host/api", "items?id=1", "http://host/api/items?id=1")]
        [InlineData("http://host/api/", "?id=1", "http://host/api/?id=1")]
        public void CombineJoinsPathAndQuery(string baseUri, string part, string expected)
        {
            Assert.Equal(expected, new Uri(baseUri).Combine(part).ToString());
        }
    }
}
