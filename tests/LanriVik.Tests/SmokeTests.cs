using LanriVik.Services;
using Xunit;

namespace LanriVik.Tests;

public class SmokeTests
{
    [Fact]
    public void IndexStartsEmpty() => Assert.Equal(0, new CompactFileIndex().TotalFiles);
}
