/*
 * Checks that VersionComparer compares dot-separated segments as numbers: 1.10 sorts after 1.9, a
 * missing segment equals 0, 1.x.3 equals 1.0.3, and null equals the empty string.
 */
using ZenvaLix;
using Xunit;

namespace TortaBex.Tests
{
    public class VersionComparerTests
    {
        [Theory]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("1.2", "1.2.0", 0)]
        [InlineData("1.x.3", "1.0.3", 0)]
        [InlineData(null, "", 0)]
        public void ComparesSegmentsAsNumbers(string a, string b, int expected)
        {
            Assert.Equal(expected, VersionComparer.Instance.Compare(a, b));
        }
    }
}
