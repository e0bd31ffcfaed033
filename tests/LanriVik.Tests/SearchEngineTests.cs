/*
 * Tests SimpleSearchEngine on a small fixture built by Engine(): one folder and five files across
 * drives C and D, marked built. The tests cover the query syntax, regex mode, the file-type
 * filter, relative dates, and adding to a CompactFileIndex after OptimizeMemory. They also cover
 * files added after building, rescanning a single drive, batch keywords, and a binary cache round
 * trip through the IndexCacheService singleton.
 */
using LanriVik.Models;
using LanriVik.Services;
using Xunit;

namespace LanriVik.Tests;

public class SearchEngineTests
{
    private static FileItem F(string path, FileType type, long size = 100, string date = "2024-03-01", bool dir = false) =>
        new() { Path = path, FileType = type, Size = size, ModifiedTime = DateTime.Parse(date), IsDirectory = dir };

    /// <summary>
    /// Internal, so other test classes in the assembly can reuse the same fixture.
    /// </summary>
    internal static SimpleSearchEngine Engine()
    {
        var engine = new SimpleSearchEngine();
        engine.AddFiles(new[]
        {
            F(@"C:/docs", FileType.Folder, 0, dir: true),
            F(@"C:/docs/report 2024.pdf", FileType.Pdf, 2_000_000),
            F(@"C:/docs/report draft.docx", FileType.Document, 10_000, "2023-01-05"),
            F(@"C:/photos/holiday.jpg", FileType.Image, 3_000_000),
            F(@"D:/backup/archive.zip", FileType.Archive, 50_000_000),
            F(@"D:/backup/notes.txt", FileType.Document, 100),
        });
        engine.MarkBuilt();
        return engine;
    }

    private static string[] Names(SimpleSearchEngine e, string q, FileType type = FileType.All) =>
        e.Search(q, fileType: type).Select(f => f.Name).OrderBy(n => n).ToArray();

    [Theory]
    [InlineData("report", "report 2024.pdf|report draft.docx")]
    [InlineData("report 2024", "report 2024.pdf")]
    [InlineData("holiday|notes", "holiday.jpg|notes.txt")]
    [InlineData("report !draft", "report 2024.pdf")]
    [InlineData("!report", "archive.zip|docs|holiday.jpg|notes.txt")]
    [InlineData("\"notes.txt\"", "notes.txt")]
    [InlineData("regex:^h.*y\\.jpg$", "holiday.jpg")]
    [InlineData("*.zip", "archive.zip")]
    [InlineData("note?.txt", "notes.txt")]
    [InlineData("size:>1mb", "archive.zip|holiday.jpg|report 2024.pdf")]
    [InlineData("ext:txt;docx", "notes.txt|report draft.docx")]
    [InlineData("dm:<2024-01-01", "report draft.docx")]
    [InlineData("len:9", "notes.txt")]
    [InlineData("path:backup", "archive.zip|notes.txt")]
    [InlineData("D:", "archive.zip|notes.txt")]
    [InlineData("t d:", "notes.txt")]
    [InlineData("t d:\\", "notes.txt")]
    [InlineData("dm:>2024-02-29", "archive.zip|docs|holiday.jpg|notes.txt|report 2024.pdf")]
    public void QuerySyntax(string query, string expected) =>
        Assert.Equal(expected.Split('|').OrderBy(n => n), Names(Engine(), query));

    [Theory]
    [InlineData(@"^site.*B\.dwg$", false, "site_plan_B.dwg")]
    [InlineData(@"\.dwg$", false, "Roof.dwg|site_plan_A.dwg|site_plan_B.dwg")]
    [InlineData("photo|roof", false, "photo.jpg|Roof.dwg")]
    [InlineData(@"^\D+\.jpg$", false, "photo.jpg")]
    [InlineData("^Roof", true, "Roof.dwg")]
    [InlineData("^roof", true, "")]
    public void RegexModeMatchesThePatternAsTyped(string pattern, bool matchCase, string expected)
    {
        var e = new SimpleSearchEngine();
        e.AddFiles(new[] { "site_plan_A.dwg", "site_plan_B.dwg", "Roof.dwg", "photo.jpg", "123.jpg" }
            .Select(n => F("C:/p/" + n, SimpleSearchEngine.GetFileType(n))));
        e.MarkBuilt();
        // Regex mode uses the pattern unchanged and ignores case unless matchCase is set. So
        // "photo|roof" finds Roof.dwg, "^\D+\.jpg$" rejects 123.jpg, and "^roof" with matchCase
        // finds nothing, which RemoveEmptyEntries turns into an empty expected list.
        var names = e.Search(pattern, SearchMode.Regex, matchCase: matchCase).Select(f => f.Name).Order();
        Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries).Order(), names);
    }

    [Fact]
    public void FileTypeFilterKeepsEveryType()
    {
        var e = Engine();
        // The type filter narrows the text match: "a" under Archive keeps only archive.zip, Folder
        // covers the directory entry, and Document covers both .txt and .docx.
        Assert.Equal(new[] { "archive.zip" }, Names(e, "a", FileType.Archive));
        Assert.Equal(new[] { "docs" }, Names(e, "o", FileType.Folder));
        Assert.Equal(new[] { "notes.txt", "report draft.docx" }, Names(e, "t", FileType.Document));
    }

    [Fact]
    public void DateAfterRelativeValueKeepsTheDayAfterIt()
    {
        var e = Engine();
        e.AddFiles(new[] { new FileItem { Path = "E:/new/recent.txt", FileType = FileType.Document, ModifiedTime = DateTime.Now.AddDays(-2) } });
        // The new file is two days old, so "3daysago" as a lower bound keeps it and drops every
        // 2024 fixture file.
        Assert.Equal(new[] { "recent.txt" }, Names(e, "dm:>3daysago"));
    }

    [Fact]
    public void OptimizedEmptyIndexTakesNewFiles()
    {
        var index = new CompactFileIndex();
        // OptimizeMemory on an empty index must still allow AddFile afterwards. The first file
        // added sits at position 0.
        index.OptimizeMemory();
        index.AddFile("C:/a/b.txt", 1, DateTime.UtcNow, false, FileType.Document);
        Assert.Equal("b.txt", index.GetFileItem(0).Name);
    }

    [Fact]
    public void SearchSeesFilesAddedLater()
    {
        var e = Engine();
        Assert.Equal(2, e.Search("report").Count);
        Assert.Single(e.Search("holiday", SearchMode.Exact));
        // Files added after MarkBuilt are found by both default and Exact searches without
        // rebuilding, and their drive E joins ScannedVolumes.
        e.AddFiles(new[] { F(@"E:/more/report 2025.pdf", FileType.Pdf), F(@"E:/more/holiday2.jpg", FileType.Image) });
        Assert.Equal(3, e.Search("report").Count);
        Assert.Equal(2, e.Search("holiday", SearchMode.Exact).Count);
        Assert.Contains("E", e.ScannedVolumes);
    }

    [Fact]
    public async Task RescanReplacesOnlyThatDrivesRecords()
    {
        var e = Engine();
        // The lower-case "c" still replaces the four C: entries. Only the two D: files remain, and
        // each reports Volume "D".
        await e.ScanVolumeAsync("c", null, CancellationToken.None); // nothing found under C:\ here
        Assert.Equal(2, e.TotalFiles);
        Assert.All(e.GetAllFilesSnapshot(), f => Assert.Equal("D", f.Volume));
        Assert.Single(e.Search("notes"));
    }

    [Fact]
    public void BatchSearchRunsEachDistinctKeyword()
    {
        // The repeated "report" and the whitespace-only entry are dropped, and the keys keep
        // first-seen order.
        var result = Engine().BatchSearch(new[] { "report", "zip", "report", " " });
        Assert.Equal(new[] { "report", "zip" }, result.Keys);
        Assert.Equal(2, result["report"].Count);
    }

    [Fact]
    public void CacheRoundTripKeepsRecordsAndVolumes()
    {
        var e = Engine();
        // Saves the fixture's CompactIndex and loads it into a new engine, which is then marked
        // built. The file count, the volumes C and D, and the zip's size and modified time must
        // survive the round trip.
        Assert.True(IndexCacheService.Instance.SaveBinaryCache(e.CompactIndex));
        var loaded = new SimpleSearchEngine();
        Assert.True(IndexCacheService.Instance.LoadBinaryCache(loaded.CompactIndex));
        loaded.MarkBuilt();
        Assert.Equal(e.TotalFiles, loaded.TotalFiles);
        Assert.Equal(new[] { "C", "D" }, loaded.ScannedVolumes.OrderBy(v => v));
        var zip = Assert.Single(loaded.Search("archive", fileType: FileType.Archive));
        Assert.Equal(50_000_000, zip.Size);
        Assert.Equal(DateTime.Parse("2024-03-01"), zip.ModifiedTime);
        // The cache is cleared once the checks pass.
        IndexCacheService.Instance.ClearCache();
    }
}
