/*
 * Tests for BatchRenameViewModel covering four behaviours: turning imported paths into numbered
 * rows, live previews from presets and rules, extension-only presets, and per-folder conflict and
 * invalid-name flags. Each test instance makes its own temporary folder in the constructor and
 * deletes it recursively in Dispose. Touch fills that folder with real files, because the import
 * only keeps paths that exist.
 */
using LanriVik.Resources;
using LanriVik.ViewModels;
using Xunit;

namespace LanriVik.Tests;

public sealed class BatchRenameViewModelTests : IDisposable
{
    /// <summary>
    /// The "N" GUID format gives a bare 32-digit folder name, so each test instance works in a
    /// folder of its own.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanrivik-rename-" + Guid.NewGuid().ToString("N"));

    public BatchRenameViewModelTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Creates any missing parent folders first, so relative paths such as "d1/a1.txt" work, and
    /// returns the full path for the import.
    /// </summary>
    private string Touch(string relative)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void ImportFromBatchSearch_DropsMissingPathsAndNumbersTheRest()
    {
        var vm = new BatchRenameViewModel();
        var a = Touch("a.txt");
        var b = Touch("b.txt");

        // A missing file and a whitespace-only entry sit between the two real files. Only the real
        // files become rows, numbered from 1 in input order.
        vm.ImportFromBatchSearch(new[] { a, Path.Combine(_dir, "gone.txt"), " ", b });

        Assert.Equal(new[] { 1, 2 }, vm.Rows.Select(r => r.Index));
        Assert.Equal(new[] { "a.txt", "b.txt" }, vm.Rows.Select(r => r.OriginalName));
        Assert.Equal(b, vm.Rows[1].FullPath);
        Assert.True(vm.HasFiles);
    }

    [Fact]
    public void PresetAndRules_PreviewLiveAndKeepTheExtension()
    {
        var vm = new BatchRenameViewModel();
        vm.ImportFromBatchSearch(new[] { Touch("my plan.dwg"), Touch("dwg.dwg") });

        // Preset 2 replaces spaces with underscores.
        vm.ApplyPreset(vm.PresetTemplates[2]);
        // "dwg.dwg" has no space, so the preset leaves it as it is.
        Assert.Equal(new[] { "my_plan.dwg", "dwg.dwg" }, vm.Rows.Select(r => r.NewName));

        vm.Prefix = "A_";
        vm.SeqStart = 1;
        vm.SeqPadding = 3;
        // Trace for row 1: prefix "A_", then SeqStart 1 padded to SeqPadding 3 gives "001", then
        // stem "my_plan", then ".dwg". Changing these properties updates NewName at once, and
        // Status stays "Preview" until the rules are applied.
        Assert.Equal(new[] { "A_001my_plan.dwg", "A_002dwg.dwg" }, vm.Rows.Select(r => r.NewName));
        Assert.All(vm.Rows, r => Assert.Equal("Preview", r.Status));

        vm.FindText = "dwg";
        vm.ReplaceText = "pdf";
        // The expected "A_002pdf.pdf" shows that the find text "dwg" is replaced in the extension
        // as well as the stem.
        Assert.Equal("A_002pdf.pdf", vm.Rows[1].NewName);
    }

    [Theory]
    [InlineData("Rename.Preset.DwgToPdf", "plan.pdf|SITE.DWG|Scan.PDF|notes.txt")]
    [InlineData("Rename.Preset.LowerExt", "plan.dwg|SITE.dwg|Scan.PDF|notes.txt")]
    [InlineData("Rename.Preset.LowerExt2", "plan.dwg|SITE.DWG|Scan.pdf|notes.txt")]
    public void ExtensionPresets_ChangeOnlyTheMatchingExtensions(string preset, string expected)
    {
        var vm = new BatchRenameViewModel();
        vm.ImportFromBatchSearch(new[] { Touch("plan.dwg"), Touch("SITE.DWG"), Touch("Scan.PDF"), Touch("notes.txt") });

        // Strings.Get resolves the localized preset text. DwgToPdf maps both .dwg and .DWG to
        // .pdf, LowerExt lowercases only .DWG, and LowerExt2 lowercases only .PDF. notes.txt is
        // untouched in every case.
        vm.ApplyPreset(Strings.Get(preset));

        Assert.Equal(expected.Split('|'), vm.Rows.Select(r => r.NewName));
    }

    [Fact]
    public void ApplyRules_FlagsDuplicatesPerFolderAndInvalidNames_ClearNewNamesResets()
    {
        var vm = new BatchRenameViewModel();
        // Replacing "1" with "2" turns d1/a1.txt into a2.txt, which clashes with A2.txt when case
        // is ignored. d2/a1.txt also becomes a2.txt, but it is alone in its folder.
        vm.ImportFromBatchSearch(new[] { Touch("d1/a1.txt"), Touch("d1/A2.txt"), Touch("d2/a1.txt") });

        vm.FindText = "1";
        vm.ReplaceText = "2";
        vm.ApplyRulesCommand.Execute(null);

        // a2.txt and A2.txt clash in d1 (case-insensitive); the same name in d2 is allowed.
        Assert.Equal(new[] { "Conflict", "Conflict", "Ready" }, vm.Rows.Select(r => r.Status));
        Assert.True(vm.HasConflicts);
        Assert.Equal(2, vm.ConflictCount);

        // '/' is an invalid file name character on every platform; each row counts once.
        vm.Prefix = "x/";
        // '/' makes all three new names invalid. A ConflictCount of 3 shows that invalid rows
        // count toward the same total as clashes.
        vm.ApplyRulesCommand.Execute(null);
        Assert.All(vm.Rows, r => Assert.Equal("Invalid", r.Status));
        Assert.Equal(3, vm.ConflictCount);

        // ClearNewNames empties every NewName and returns each Status to "Ready", which also drops
        // HasConflicts and the count.
        vm.ClearNewNamesCommand.Execute(null);
        Assert.All(vm.Rows, r => Assert.Equal(("", "Ready"), (r.NewName, r.Status)));
        Assert.False(vm.HasConflicts);
        Assert.Equal(0, vm.ConflictCount);
    }
}
