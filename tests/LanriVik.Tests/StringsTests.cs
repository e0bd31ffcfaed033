/*
 * Checks that Strings resolves a key against Strings.CurrentCulture and that Format fills
 * placeholders. Each key is read under zh-CN and then under en-US. The two results must differ,
 * and neither may be the key name or keep an unfilled placeholder.
 */
using System.Globalization;
using LanriVik.Resources;
using Xunit;

namespace LanriVik.Tests;

// Switches the process-wide culture, so no other test may run beside it.
[CollectionDefinition(nameof(StringsTests), DisableParallelization = true)]
[Collection(nameof(StringsTests))]
public class StringsTests
{
    [Fact]
    public void EachLanguageResolvesItsOwnTextAndFillsPlaceholders()
    {
        var saved = Strings.CurrentCulture;
        // The finally block restores DefaultThreadCurrentUICulture as well as
        // Strings.CurrentCulture. Setting the culture may also change that default, and later
        // tests would otherwise inherit zh-CN or en-US.
        var savedDefault = CultureInfo.DefaultThreadCurrentUICulture;
        try
        {
            Strings.CurrentCulture = new CultureInfo("zh-CN");
            var zh = Strings.Get("Status.Ready");
            var zhCopied = Strings.Format("Status.Copied", "a.txt");

            Strings.CurrentCulture = new CultureInfo("en-US");
            var en = Strings.Get("Status.Ready");
            var enCopied = Strings.Format("Status.Copied", "a.txt");

            // A result equal to the key name would mean no translation was found for that culture.
            Assert.NotEqual("Status.Ready", zh);
            Assert.NotEqual("Status.Ready", en);
            Assert.NotEqual(zh, en);
            Assert.All(new[] { zhCopied, enCopied }, s => { Assert.Contains("a.txt", s); Assert.DoesNotContain("{0}", s); });
            Assert.NotEqual(zhCopied, enCopied);
        }
        finally
        {
            Strings.CurrentCulture = saved;
            CultureInfo.DefaultThreadCurrentUICulture = savedDefault;
        }
    }
}
