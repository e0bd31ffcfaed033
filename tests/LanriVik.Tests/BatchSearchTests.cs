/*
 * Tests CSV-driven batch search over an in-memory index. Load adds FileItems to a
 * SimpleSearchEngine, marks it built, writes the CSV text as UTF-8 into a temporary folder, and
 * passes it to BatchSearchViewModel.LoadCsv, returning the row count through an out parameter.
 * SearchAsync then fills Results, tagging each hit with the keyword it came from. Each row's disk
 * and dedup settings shape the results.
 */
using System.Text;
using LanriVik.Models;
using LanriVik.Resources;
using LanriVik.Services;
using LanriVik.ViewModels;
using Xunit;

namespace LanriVik.Tests;

public class BatchSearchTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("batch").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Size is fixed at 100 and only the year of the modified time varies, which is what "Keep
    /// newest" compares. FileType comes from the extension.
    /// </summary>
    private static FileItem F(string path, int year) =>
        new() { Path = path, Size = 100, ModifiedTime = new DateTime(year, 1, 1), FileType = SimpleSearchEngine.GetFileType(path) };

    private BatchSearchViewModel Load(string csv, out int rows, IEnumerable<FileItem>? files = null)
    {
        var engine = new SimpleSearchEngine();
        // Forward slashes keep file names apart from folders on Linux as well.
        engine.AddFiles(files ?? new[]
        {
            F("C:/docs/Report_2023.docx", 2023), F("D:/work/Report_final.pdf", 2022),
            F("C:/law/Contract_a.pdf", 2020), F("C:/law/Contract_b.pdf", 2021),
            F("D:/law/Contract_c.docx", 2019), F("E:/Contract_e.pdf", 2025),
            F("C:/inv/Invoice.pdf", 2024), F("D:/inv/Invoice_march_2024.pdf", 2024), F("E:/Invoice_x.pdf", 2024),
        });
        engine.MarkBuilt();
        var path = Path.Combine(_dir, "k.csv");
        File.WriteAllText(path, csv, Encoding.UTF8);
        var vm = new BatchSearchViewModel(engine);
        // The count covers data rows only: three keyword lines give 3, and a header-only file
        // gives 0.
        rows = vm.LoadCsv(path);
        return vm;
    }

    // The rows BatchSearchView.DownloadTemplate_Click writes, and the same second row unquoted.
    [Theory]
    [InlineData("Contract,\"C,D\",Keep newest,\"Example: search C and D drives, keep newest per type\"")]
    [InlineData("Contract,C,D,Keep newest,Example: search C and D drives, keep newest per type")]
    public async Task TemplateCsvSearchesEachKeywordWithItsDisksAndDedup(string contractRow)
    {
        // The two InlineData rows differ only in quoting. Both must produce the same results, so
        // the unquoted "C,D" has to be read as the disk list.
        var vm = Load("Keyword,Disk,Dedup,Description\r\n" +
            "Report,,No dedup,Example: files containing 'Report'\r\n" +
            contractRow + "\r\n" +
            "Invoice,,Keep longest name,Example: keep file with longest name\r\n", out var rows);
        Assert.Equal(3, rows);

        await vm.SearchAsync();

        string Names(string keyword) => string.Join("|", vm.Results.Where(r => r.Keyword == keyword).Select(r => r.Name).Order());
        Assert.Equal("Report_2023.docx|Report_final.pdf", Names("Report"));
        // E: is outside the row's disks; the newest .pdf and the only .docx stay.
        Assert.Equal("Contract_b.pdf|Contract_c.docx", Names("Contract"));
        // The Invoice row has an empty disk cell, so every drive counts. Of Invoice.pdf,
        // Invoice_march_2024.pdf and Invoice_x.pdf, the longest name wins.
        Assert.Equal("Invoice_march_2024.pdf", Names("Invoice"));
        // Name must be the last segment of Path.
        Assert.All(vm.Results, r => Assert.EndsWith(r.Name, r.Path));
    }

    [Fact]
    public async Task RowDiskIsAppliedToEveryHitOfTheKeyword()
    {
        // 1,200 hits on C: come first in the index; the row keeps D: alone.
        var files = Enumerable.Range(0, 1200).Select(i => F($"C:/many/Report_{i}.txt", 2024)).Append(F("D:/one/Report_d.txt", 2024));
        var vm = Load("Keyword,Disk,Dedup,Description\r\nReport,D,No dedup,\r\n", out _, files);

        await vm.SearchAsync();

        Assert.Equal("Report_d.txt", Assert.Single(vm.Results).Name);
    }

    [Theory]
    [InlineData("")]
    [InlineData("Keyword,Disk,Dedup,Description\r\n")]
    public async Task CsvWithoutKeywordsFindsNothingAndSaysSo(string csv)
    {
        // An empty file and a header-only file both load zero rows. Searching then leaves Results
        // empty and shows the localized "Batch.NoKeywords" status.
        var vm = Load(csv, out var rows);
        Assert.Equal(0, rows);

        await vm.SearchAsync();

        Assert.Empty(vm.Results);
        Assert.Equal(Strings.Get("Batch.NoKeywords"), vm.StatusText);
    }
}
