/*
 * Feeds ScaleDataParser sample scale lines and checks the weight, unit and stable flag it
 * extracts, and when a caller's regex is used or ignored.
 */
using SteelPipeWeighingSystem.Services;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

public class ScaleDataParserTests
{
    [Fact]
    public void Parse_ReadsWeightUnitAndStableFlag()
    {
        Assert.Equal(123.5m, ScaleDataParser.Parse("ST,GS,+00123.5kg", null, out var unit, out var stable));
        Assert.Equal("kg", unit);
        Assert.True(stable);

        Assert.Equal(1.25m, ScaleDataParser.Parse("US,GS,1.25t", null, out unit, out stable));
        Assert.Equal("t", unit);
        Assert.False(stable);

        Assert.Equal(-500m, ScaleDataParser.Parse(" 稳定 -500 g ", null, out unit, out stable));
        Assert.Equal("g", unit);
        Assert.True(stable);
    }

    [Fact]
    public void Parse_CustomPatternWinsAndBadPatternFallsBack()
    {
        Assert.Equal(42m, ScaleDataParser.Parse("N 7 W=42", @"W=(\d+)", out _, out _));
        // "W=(" is not a valid regex and "W=\d+" has no group, so both fall back to default
        // parsing, which takes the first number, 7; text without any number gives 0.
        Assert.Equal(7m, ScaleDataParser.Parse("N 7 W=42", @"W=(", out _, out _));
        Assert.Equal(7m, ScaleDataParser.Parse("N 7 W=42", @"W=\d+", out _, out _));
        Assert.Equal(0m, ScaleDataParser.Parse("no number", null, out _, out _));
    }
}
