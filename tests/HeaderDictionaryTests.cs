using TinyFox.OwinEngine;
using Xunit;

namespace TinyFox.Tests
{
    public sealed class HeaderDictionaryTests
    {
        [Fact]
        public void ValuesHoldEveryValueOfEachHeader()
        {
            HeaderDictionary headers = HttpRequestHead.Parse("GET / HTTP/1.1\r\nAccept: a\r\nAccept: b").Headers;
            headers["X-None"] = new string[0];

            // Values keeps insertion order and includes the empty array.
            Assert.Equal(new[] { new[] { "a", "b" }, new string[0] }, headers.Values);
        }
    }
}
