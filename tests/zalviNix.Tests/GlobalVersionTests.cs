/*
 * Checks that global compares versions by number and that IsUpdateRequired is true only for a
 * newer version that parses.
 */
using Xunit;

namespace zalviNix.Tests
{
    public class GlobalVersionTests
    {
        [Fact]
        public void Update_is_required_only_for_a_newer_parsable_server_version()
        {
            // 문자열이 아니라 숫자로 비교
            Assert.True(global.CompareVersions("1.10.0", "1.9.0") > 0);

            Assert.True(global.IsUpdateRequired("999.0.0"));
            Assert.False(global.IsUpdateRequired("0.0.1"));
            Assert.False(global.IsUpdateRequired("최신"));
        }
    }
}
