/*
 * Tests release version parsing and comparison. Parsing should accept two to four dot-separated
 * parts of ASCII digits, and Compare should order parts numerically, counting missing parts as
 * zero.
 */
using RalveRia.Shared;

namespace RalveRia.Tests;

public sealed class ReleaseVersionTests
{
    [Theory]
    [InlineData("1.2", true)]
    [InlineData("0.0.0.7", true)]
    [InlineData("1", false)]
    [InlineData("1.2.3.4.5", false)]
    [InlineData("1..2", false)]
    [InlineData("1.٢", false)]
    [InlineData("1.99999999999", false)]
    [InlineData(null, false)]
    public void TryParse_AcceptsTwoToFourPartsOfAsciiDigitsOnly(string? text, bool valid)
    {
        Assert.Equal(valid, ReleaseVersion.TryParse(text, out _));
        // Parse must throw FormatException for each non-null text TryParse refuses; null is
        // checked only through TryParse.
        if (!valid && text is not null)
        {
            Assert.Throws<FormatException>(() => ReleaseVersion.Parse(text));
        }
    }

    [Fact]
    public void Compare_CountsAMissingPartAsZero()
    {
        Assert.Equal(0, ReleaseVersion.Compare(ReleaseVersion.Parse("1.2"), ReleaseVersion.Parse("1.2.0.0")));
        Assert.True(ReleaseVersion.Compare(ReleaseVersion.Parse("1.2"), ReleaseVersion.Parse("1.2.0.1")) < 0);
        // Parts compare as numbers, so 10 beats 9 in the second part, though "1.10" sorts below
        // "1.9.9" as text.
        Assert.True(ReleaseVersion.Compare(ReleaseVersion.Parse("1.10"), ReleaseVersion.Parse("1.9.9")) > 0);
    }
}
