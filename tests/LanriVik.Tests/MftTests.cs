/*
 * Tests SimpleSearchEngine.BuildPaths, which joins MFT records (reference, parent reference, name,
 * attributes) into full paths under a drive prefix. It also tests ScanVolumeAsync: for volume "Q"
 * it reports no MFT use and zero files, yet still records the volume in ScannedVolumes and in the
 * settings' VolumeLastScan.
 */
using LanriVik.Services;
using Xunit;

namespace LanriVik.Tests;

public class MftTests
{
    [Fact]
    public void BuildPaths_KeepsChainsThatReachTheRoot()
    {
        const ulong root = 5;
        var records = new List<MftRecord>
        {
            new(12, 11, "c.txt", FileAttributes.Archive),        // child listed before its parents
            new(11, 10, "B", FileAttributes.Directory),
            new(10, root, "A", FileAttributes.Directory),
            new(root, root, ".", FileAttributes.Directory),      // the root record itself
            new(20, 99, "orphan.txt", FileAttributes.Archive),   // parent never seen
            new(30, root, "Junction", FileAttributes.Directory | FileAttributes.ReparsePoint),
            new(31, 30, "below.txt", FileAttributes.Archive),
            new(40, 41, "loop1", FileAttributes.Directory),      // a loop never reaches the root
            new(41, 40, "loop2", FileAttributes.Directory),
        };

        // Only the chain 12→11→10 reaches root 5. The root record itself, the orphan whose parent
        // 99 is never listed, the reparse-point Junction and the file beneath it, and the 40↔41
        // loop are all left out. Because the child is listed before its parents, record order must
        // not matter.
        var paths = SimpleSearchEngine.BuildPaths(records, root, "C:\\")
            .ToDictionary(e => e.Record.Reference, e => e.Path);

        Assert.Equal(new Dictionary<ulong, string>
        {
            [12] = "C:\\A\\B\\c.txt",
            [11] = "C:\\A\\B",
            [10] = "C:\\A",
        }, paths);
    }

    [Fact]
    public async Task ScanVolume_FallsBackToTheWalkHere()
    {
        var engine = new SimpleSearchEngine();
        var (filesAdded, usedMft) = await engine.ScanVolumeAsync("Q", null, CancellationToken.None);

        Assert.False(usedMft);
        Assert.Equal(0, filesAdded);
        Assert.Contains("Q", engine.ScannedVolumes);
        Assert.Contains("Q", SettingsService.Instance.Settings.VolumeLastScan.Keys);
    }
}
