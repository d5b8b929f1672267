using EVRIVIK.Web;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class WebTests
    {
        // Links are rebuilt with extra values: existing keys win unless overridden, null route values never clear a key.
        [Fact]
        public void MergeQueryString_keeps_existing_keys_unless_overridden_and_skips_null_route_values()
        {
            Assert.Equal("a.aspx?x=1&y=3", "a.aspx?x=1".MergeQueryString("x=2&y=3"));
            Assert.Equal("a.aspx?x=2&y=3", "a.aspx?x=1".MergeQueryString("x=2&y=3", true));
            Assert.Equal("a.aspx?x=1&y=3", "a.aspx?x=1".MergeQueryString(new { x = (string)null, y = 3 }, true));
            Assert.Equal("a.aspx", "a.aspx?".MergeQueryString(""));
        }
    }
}
