/*
 * Tests WatermarkViewModel and TemplateReader against real files under a temporary folder. In
 * station mode, ScanFolder turns subfolders into dated stations. Template rows are then matched to
 * a station by name, and their columns fill the watermark tokens. In flat mode, the photos of one
 * folder are exported to a workbook with their text lines and loaded back. ProcessBatch must
 * return early, writing nothing, when there is nothing to process or it is already cancelled.
 */
using ClosedXML.Excel;
using LanriVik.ViewModels;
using Xunit;

namespace LanriVik.Tests;

public class WatermarkTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("wm").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Each station folder holds one jpg and one txt file, and a loose top.jpg sits beside the
    /// folders. This lets tests check that only subfolders become stations and only images count as
    /// photos.
    /// </summary>
    private string MakeStations(params string[] names)
    {
        var main = Path.Combine(_root, "main");
        foreach (var name in names)
        {
            Directory.CreateDirectory(Path.Combine(main, name));
            File.WriteAllText(Path.Combine(main, name, "1.jpg"), "x");
            File.WriteAllText(Path.Combine(main, name, "notes.txt"), "x");
        }
        File.WriteAllText(Path.Combine(main, "top.jpg"), "x");
        return main;
    }

    [Fact]
    public void ScanFolder_OrdersStationsAndAddsADayPerGroup()
    {
        var vm = new WatermarkViewModel
        {
            FolderPath = MakeStations("C", "A", "B"),
            StartDate = new DateTime(2024, 5, 1),
            DaysPerStation = 2
        };
        vm.ScanFolder();

        Assert.Equal(new[] { "A", "B", "C" }, vm.Stations.Select(s => s.FolderName));
        // With DaysPerStation 2 the date advances once per two stations: A and B (index 0, 1) get
        // May 1, and C (index 2) gets May 2.
        Assert.Equal(new[] { 1, 1, 2 }, vm.Stations.Select(s => s.Date.Day));

        vm.LoadStationImages(vm.Stations[0]);
        Assert.Equal(new[] { "1.jpg" }, vm.Stations[0].Images.Select(Path.GetFileName));

        // Called before any folder is chosen
        var empty = new WatermarkViewModel();
        empty.ScanFolder();
        Assert.Empty(empty.Stations);
    }

    [Fact]
    public void TemplateReader_ReadsXlsxAndCsv_MissingFileIsEmpty()
    {
        var xlsx = Path.Combine(_root, "t.xlsx");
        using (var wb = new XLWorkbook())
        {
            // The expected headers come from the second sheet, so the first sheet's content must
            // not be read.
            wb.Worksheets.Add("说明").Cell(1, 1).Value = "ignored";
            var ws = wb.Worksheets.Add("水印数据");
            ws.Cell(1, 1).Value = "站名"; ws.Cell(1, 2).Value = "经度"; ws.Cell(1, 3).Value = "纬度";
            // The numeric longitude and the text latitude must both come back as the strings
            // "116.5" and "39.9". Row B has only a station name.
            ws.Cell(2, 1).Value = "A"; ws.Cell(2, 2).Value = 116.5; ws.Cell(2, 3).Value = "39.9";
            ws.Cell(3, 1).Value = "B";
            wb.SaveAs(xlsx);
        }
        var csv = Path.Combine(_root, "t.csv");
        // The blank CSV line is skipped, so both formats yield two rows.
        File.WriteAllText(csv, "站名,经度,纬度\nA,116.5,39.9\n\nB,,\n");

        foreach (var path in new[] { xlsx, csv })
        {
            var t = TemplateReader.Read(path);
            Assert.Equal(new[] { "站名", "经度", "纬度" }, t.Headers);
            Assert.Equal(2, t.Count);
            Assert.Equal(new[] { "A", "116.5", "39.9" }, t.Rows[0]);
        }

        // A missing file and a file that is not a workbook both give an empty template rather than
        // an exception.
        Assert.Equal(0, TemplateReader.Read(Path.Combine(_root, "none.xlsx")).Count);
        File.WriteAllText(Path.Combine(_root, "bad.xlsx"), "not a workbook");
        Assert.Equal(0, TemplateReader.Read(Path.Combine(_root, "bad.xlsx")).Count);
    }

    [Fact]
    public void BuildWatermarkText_FillsTokens_UnmatchedStationLeavesColumnsEmpty()
    {
        var vm = new WatermarkViewModel
        {
            Template = new TemplateData
            {
                Headers = { "站名", "经度", "纬度" },
                Rows = { new[] { "A", "116.5", "39.9" } }
            },
            WatermarkTemplate = "{1}\n经度:{2} 纬度:{3} {4}\n{date:yyyy/MM/dd} {date} {folder}"
        };
        var a = new StationInfo { FolderName = "A", Date = new DateTime(2024, 5, 3) };
        var b = new StationInfo { FolderName = "B", Date = new DateTime(2024, 5, 4) };

        Assert.Equal("A\n经度:116.5 纬度:39.9 \n2024/05/03 2024-05-03 A",
            vm.BuildWatermarkText(a, vm.GetRowData(a)));

        // B has no row, so GetRowData returns null. BuildWatermarkText still accepts it, fills
        // every column token with empty text and keeps the date and folder tokens.
        Assert.Null(vm.GetRowData(b));
        Assert.Equal("\n经度: 纬度: \n2024/05/04 2024-05-04 B", vm.BuildWatermarkText(b, vm.GetRowData(b)));
    }

    [Fact]
    public void FlatTemplate_ExportThenLoad_RebuildsPhotosAndLines()
    {
        var folder = Path.Combine(_root, "flat");
        Directory.CreateDirectory(folder);
        foreach (var f in new[] { "b.png", "a.jpg", "readme.txt" })
            File.WriteAllText(Path.Combine(folder, f), "x");

        var vm = new WatermarkViewModel { FolderPath = folder };
        vm.ScanFlatFolder();
        // Photos are sorted by file name, and readme.txt is left out.
        Assert.Equal(new[] { "a.jpg", "b.png" }, vm.FlatPhotos.Select(p => p.FileName));
        vm.FlatPhotos[0].Lines = new() { "第一行", "第二行" };

        var xlsx = Path.Combine(_root, "flat.xlsx");
        vm.ExportFlatTemplate(xlsx);

        var loaded = new WatermarkViewModel { FolderPath = folder };
        loaded.LoadFlatTemplate(xlsx);
        Assert.Equal(new[] { "a.jpg", "b.png" }, loaded.FlatPhotos.Select(p => p.FileName));
        // FilePath is rebuilt from the loading model's FolderPath plus the stored file name.
        Assert.Equal(Path.Combine(folder, "a.jpg"), loaded.FlatPhotos[0].FilePath);
        Assert.Equal(new[] { "第一行", "第二行" }, loaded.FlatPhotos[0].Lines);
        Assert.Empty(loaded.FlatPhotos[1].Lines);

        // Loading a missing workbook clears the photos loaded before.
        loaded.LoadFlatTemplate(Path.Combine(_root, "missing.xlsx"));
        Assert.Empty(loaded.FlatPhotos);
    }

    [Fact]
    public async Task ProcessBatch_NothingToDoOrCancelled_ReturnsWithoutWriting()
    {
        var output = Path.Combine(_root, "out");
        var idle = await new WatermarkViewModel { OutputPath = output }
            .ProcessBatch(null, CancellationToken.None);
        // No folder was scanned, so the call reports zero counts and is not marked as cancelled.
        Assert.Equal((0, 0, false), (idle.Success, idle.Failed, idle.Cancelled));

        var vm = new WatermarkViewModel { FolderPath = MakeStations("A", "B"), OutputPath = output };
        vm.ScanFolder();
        var result = await vm.ProcessBatch(null, new CancellationToken(true));
        Assert.True(result.Cancelled);
        Assert.Equal(0, result.Success + result.Failed);
        // An already cancelled token stops the batch before the output folder is even created.
        Assert.False(Directory.Exists(output));
    }
}
