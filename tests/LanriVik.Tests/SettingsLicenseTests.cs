/*
 * Tests two shared singleton services. The settings search history must be newest first, hold no
 * duplicates or blank entries, and keep at most 20 items. The licence service must refuse
 * malformed or wrongly signed codes. Both tests use the same Instance objects, so the history test
 * clears the history before it starts and again when it ends.
 */
using LanriVik.Services;
using Xunit;

namespace LanriVik.Tests;

public class SettingsLicenseTests
{
    [Fact]
    public void SearchHistoryIsNewestFirstUniqueAndCapped()
    {
        var settings = SettingsService.Instance;
        settings.ClearSearchHistory();
        // Adds q0 to q24 and then q10 again. The repeated q10 moves to the front instead of being
        // added twice, and the blank query is dropped. The 20 items kept therefore begin q10, q24,
        // q23.
        for (int i = 0; i < 25; i++) settings.AddSearchHistory("q" + i);
        settings.AddSearchHistory("q10");
        settings.AddSearchHistory("  ");
        var history = settings.Settings.SearchHistory;
        Assert.Equal(20, history.Count);
        Assert.Equal(new[] { "q10", "q24", "q23" }, history.Take(3));
        Assert.Single(history, h => h == "q10");
        settings.ClearSearchHistory();
        Assert.Empty(settings.Settings.SearchHistory);
    }

    [Theory]
    [InlineData("")]
    [InlineData("no-colon")]
    [InlineData("0:AAAA")]
    [InlineData("121:AAAA")]
    [InlineData("12:not base64!")]
    [InlineData("12:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("m30:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    public void LicenceRefusesMalformedOrWronglySignedCodes(string code)
    {
        // The cases cover an empty code, a code with no colon, the leading number at 0, at 121 and
        // with a letter prefix, a body that is not base64, and a well-formed body with a bad
        // signature. Each one must fail and must leave IsPro false.
        Assert.False(LicenseService.Instance.Activate(code));
        Assert.False(LicenseService.Instance.IsPro);
    }
}
