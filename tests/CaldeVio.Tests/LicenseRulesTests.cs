/*
 * Checks that a key typed with spaces and lower case comes back in dashed upper-case form, and
 * that keys with a foreign character, a wrong prefix or an extra character are refused.
 */
using Xunit;

namespace CaldeVio.Tests;

public class LicenseRulesTests
{
    [Fact]
    public void KeyIsNormalisedFromLooseInput()
    {
        Assert.True(LicensePolicy.TryNormalizeKey("rps abcde-fghjk lmnpq rstuv", out var key));
        Assert.Equal("RPS-ABCDE-FGHJK-LMNPQ-RSTUV", key);
    }

    [Theory]
    [InlineData("RPS-ABCDE-FGHJK-LMNPQ-RSTU0")] // 0 is not in the key alphabet
    [InlineData("XYZ-ABCDE-FGHJK-LMNPQ-RSTUV")] // wrong prefix
    [InlineData("RPS-ABCDE-FGHJK-LMNPQ-RSTUVW")] // too long
    public void MalformedKeysAreRefused(string value) => Assert.False(LicensePolicy.TryNormalizeKey(value, out _));
}
