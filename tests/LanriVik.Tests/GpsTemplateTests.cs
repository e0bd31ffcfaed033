/*
 * Tests GpsPhotoViewModel template persistence. SaveTemplate writes Template to a JSON file and
 * LoadTemplate reads it back into a fresh view model. Two edge cases are also covered: an older
 * layout that holds only positions, and a path with no file, which must give usable defaults.
 */
using LanriVik.ViewModels;
using Xunit;

namespace LanriVik.Tests;

public class GpsTemplateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gps").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SavedTemplateLoadsBackWithEveryMember()
    {
        var path = Path.Combine(_dir, "t.json");
        var vm = new GpsPhotoViewModel();
        // r is the template's live TextRender, so the assignments below change what SaveTemplate
        // writes.
        var r = vm.Template.TextRender;
        r.TextLines = new() { "N {lat}°", "新文字" };
        r.TextLabels = new() { "纬度", "自定义" };
        r.TextPositions = new() { new[] { 12, 34 }, new[] { 56, 78 } };
        r.TextAngles = new() { 1.5f, -2.25f };
        r.TextAngle = 1.5f;
        r.LatPos = new[] { 12, 34 };
        r.LonPos = new[] { 56, 78 };
        r.ErrPos = new[] { 9, 10 };
        r.FontSize = 33;
        r.FontFamily = "VT323";
        r.FontWeight = 700;
        r.Bold = true;
        r.TextColor = "#102030";
        r.Opacity = 0.65;
        // The chained assignment sets all four effect flags to true.
        r.SubpixelEffect = r.BacklightEffect = r.NoiseEffect = r.BlendEffect = true;
        vm.SaveTemplate(path);

        var loaded = new GpsPhotoViewModel();
        loaded.LoadTemplate(path);
        var l = loaded.Template.TextRender;
        Assert.Equal(r.TextLines, l.TextLines);
        Assert.Equal(r.TextLabels, l.TextLabels);
        Assert.Equal(r.TextPositions, l.TextPositions);
        Assert.Equal(r.TextAngles, l.TextAngles);
        // The scalars are compared as one tuple, so a mismatch shows every value side by side.
        Assert.Equal(
            (1.5f, 12, 34, 56, 78, 33, "VT323", 700, true, "#102030", 0.65, true, true, true, true),
            (l.TextAngle, l.LatPos[0], l.LatPos[1], l.LonPos[0], l.LonPos[1], l.FontSize, l.FontFamily, l.FontWeight,
             l.Bold, l.TextColor, l.Opacity, l.SubpixelEffect, l.BacklightEffect, l.NoiseEffect, l.BlendEffect));
        Assert.Equal(new[] { 9, 10 }, l.ErrPos);
        // A line break in the saved text shows the JSON is written across several lines rather
        // than on one.
        Assert.Contains("\n", File.ReadAllText(path));
    }

    [Fact]
    public void OldLayoutLoadsPositionsWithNoLines()
    {
        var path = Path.Combine(_dir, "old.json");
        // The raw string literal holds a TextRender with only the three position arrays, so
        // everything else must come from defaults.
        File.WriteAllText(path, """{ "TextRender": { "LatPos": [1, 2], "LonPos": [3, 4], "ErrPos": [5, 6] } }""");
        var vm = new GpsPhotoViewModel();
        vm.LoadTemplate(path);
        var r = vm.Template.TextRender;
        Assert.Empty(r.TextLines);
        Assert.Equal(new[] { 1, 2 }, r.LatPos);
        Assert.Equal(new[] { 3, 4 }, r.LonPos);
        Assert.Equal(new[] { 5, 6 }, r.ErrPos);
        // FontFamily is absent from the file but is still not null after loading.
        Assert.NotNull(r.FontFamily);
    }

    [Fact]
    public void MissingFileGivesNewTemplateWithVisibleDefaults()
    {
        var vm = new GpsPhotoViewModel();
        // Loading a missing path does not throw. It yields a template with two-element positions,
        // a positive FontSize and Opacity, and a color starting with '#'.
        vm.LoadTemplate(Path.Combine(_dir, "none.json"));
        var r = vm.Template.TextRender;
        Assert.Empty(r.TextLines);
        Assert.Equal(2, r.LatPos.Length);
        Assert.Equal(2, r.LonPos.Length);
        Assert.True(r.FontSize > 0 && r.Opacity > 0 && r.TextColor.StartsWith('#'));
        // Loading never creates the missing file.
        Assert.False(File.Exists(Path.Combine(_dir, "none.json")));
    }
}
