/*
 * Tests two view models. PdfViewModel's merge, extract, remove, reorder, compress and info calls
 * run on tiny PDFs made with PdfSharp, whose pages differ only in width, so page order can be read
 * back as a list of widths. KmlViewModel is tested on KML generation, nearest-point search,
 * coordinate parsing and Excel reading, using row dictionaries keyed by the column headers 名称
 * (name), 经度 (longitude), 纬度 (latitude) and 海拔 (altitude).
 */
using System.Globalization;
using ClosedXML.Excel;
using LanriVik.ViewModels;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace LanriVik.Tests;

public class PdfKmlTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanrivik-pdfkml-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Writes a PDF whose pages are told apart by their widths (no text, so no fonts).</summary>
    private string MakePdf(string name, params int[] widths)
    {
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        // Widths are in points and height keeps PdfSharp's default, which the compress test
        // expects to be 842 pt.
        foreach (var w in widths) doc.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(w);
        doc.Save(path);
        return path;
    }

    private static int[] Widths(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // Widths are rounded to whole points, so small floating-point differences after a round
        // trip don't break the comparisons.
        return doc.Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point)).ToArray();
    }

    [Fact]
    public async Task MergePdfs_AppendsAllPagesInListOrder()
    {
        var a = MakePdf("a.pdf", 100, 110);
        var b = MakePdf("b.pdf", 200, 210, 220);
        var output = Path.Combine(_dir, "merged.pdf");

        // The list passes b before a, and the output must follow list order: b's three pages, then
        // a's two.
        var result = await new PdfViewModel().MergePdfs(new List<string> { b, a }, output);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(5, result.TotalPages);
        Assert.Equal(new[] { 200, 210, 220, 100, 110 }, Widths(output));
    }

    [Theory]
    [InlineData("extract", new[] { 3, 0, 9 }, new[] { 130, 100 })]
    [InlineData("remove", new[] { 1, 2 }, new[] { 100, 130 })]
    [InlineData("reorder", new[] { 3, 2, 1, 0 }, new[] { 130, 120, 110, 100 })]
    public async Task PageOperations_KeepRequestedPagesInOrder(string op, int[] pages, int[] expected)
    {
        var input = MakePdf("in.pdf", 100, 110, 120, 130);
        var output = Path.Combine(_dir, "out.pdf");
        var vm = new PdfViewModel();

        var result = op switch
        {
            "extract" => await vm.ExtractPages(input, output, pages.ToList()),
            "remove" => await vm.RemovePages(input, output, pages.ToList()),
            _ => await vm.ReorderPages(input, output, pages.ToList()),
        };

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(expected, Widths(output));
    }

    [Fact]
    public async Task CompressPdf_KeepsPageSizeAndLeavesNoTempFile()
    {
        var input = MakePdf("a4.pdf", 595); // A4: 595 x 842 pt
        var output = Path.Combine(_dir, "small.pdf");
        // Snapshots the .tmp and .jpg files in the system temp folder, so the check after
        // compression catches any new file left behind.
        string[] TempFiles() => Directory.GetFiles(Path.GetTempPath(), "*.tmp").Concat(Directory.GetFiles(Path.GetTempPath(), "*.jpg")).ToArray();
        var before = TempFiles();

        var result = await new PdfViewModel().CompressPdf(input, output, CompressQuality.Medium);

        Assert.True(result.Success, result.ErrorMessage);
        using (var doc = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            Assert.Equal((595, 842), ((int)Math.Round(doc.Pages[0].Width.Point), (int)Math.Round(doc.Pages[0].Height.Point)));
        Assert.Empty(TempFiles().Except(before));
    }

    [Fact]
    public async Task ExtractPages_RangeOutsideDocument_IsRefused()
    {
        var input = MakePdf("in.pdf", 100, 110);
        var output = Path.Combine(_dir, "out.pdf");

        // Unlike the extract case with index 9, no requested index exists here, so the call fails
        // and carries a message.
        var result = await new PdfViewModel().ExtractPages(input, output, new List<int> { 5, 6 });

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
    }

    [Fact]
    public void GetPdfInfo_ReadsPageCountAndFile_NullForNonPdf()
    {
        var path = MakePdf("info.pdf", 100, 110, 120);
        // The page count, file name and byte size must match the file on disk. A file named .pdf
        // that holds plain text must give null.
        var info = PdfViewModel.GetPdfInfo(path);

        Assert.NotNull(info);
        Assert.Equal(3, info!.PageCount);
        Assert.Equal("info.pdf", info.FileName);
        Assert.Equal(new FileInfo(path).Length, info.FileSize);

        var notPdf = Path.Combine(_dir, "note.pdf");
        File.WriteAllText(notPdf, "not a pdf");
        Assert.Null(PdfViewModel.GetPdfInfo(notPdf));
    }

    private static Dictionary<string, string> Row(string name, string lon, string lat) =>
        new() { ["名称"] = name, ["经度"] = lon, ["纬度"] = lat };

    [Fact]
    public void GenerateKml_WritesPlacemarksAndSkipsBadCoordinates()
    {
        // Trace: A is plain decimal, and C uses degree-minute-second longitude and degree-minute
        // latitude, so both are kept. B has non-numeric text and D has longitude 200, which is out
        // of range, so both are skipped. That leaves 2 placemarks.
        var rows = new List<Dictionary<string, string>>
        {
            Row("A", "111.71995", "29.01645"),
            Row("B", "abc", "29.0"),
            Row("C", "112°37'48.69\"E", "29°0.987'N"),
            Row("D", "200", "29.0"),
        };
        var options = new KmlGenerateOptions { LayerName = "测试", OutputDir = _dir, IconName = "shape_marker" };

        var result = new KmlViewModel().GenerateKml(rows, options);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(2, result.PlacemarkCount);
        // With no OutputFileName, the file is named LayerName plus ".kml" inside OutputDir.
        Assert.Equal(Path.Combine(_dir, "测试.kml"), result.OutputPath);
        var kml = File.ReadAllText(result.OutputPath!);
        // Splitting on the tag and subtracting one counts how many times it occurs.
        Assert.Equal(2, kml.Split("<Placemark>").Length - 1);
        // Coordinates are written as longitude,latitude,altitude, with altitude 0 when the row has
        // none.
        Assert.Contains("<coordinates>111.71995,29.01645,0</coordinates>", kml);
        Assert.Contains("<name>C</name>", kml);
        Assert.DoesNotContain("<name>B</name>", kml);
    }

    [Fact]
    public void GenerateKml_WritesAltitudeAsPlainNumber()
    {
        var row = Row("A", "111.71995", "29.01645");
        row["海拔"] = "1520";
        var options = new KmlGenerateOptions { LayerName = "alt", OutputDir = _dir, IconName = "shape_marker" };

        var result = new KmlViewModel().GenerateKml(new() { row }, options);

        Assert.Contains("<coordinates>111.71995,29.01645,1520</coordinates>", File.ReadAllText(result.OutputPath!));
    }

    [Fact]
    public void GenerateKml_WritesUnderTheChosenFileName()
    {
        // OutputFileName sets the file name, while LayerName is still written as the document's
        // <name>.
        var options = new KmlGenerateOptions { LayerName = "图层", OutputDir = _dir, OutputFileName = "站点.kml", IconName = "shape_marker" };

        var result = new KmlViewModel().GenerateKml(new() { Row("A", "111.71995", "29.01645") }, options);

        Assert.Equal(Path.Combine(_dir, "站点.kml"), result.OutputPath);
        Assert.Contains("<name>图层</name>", File.ReadAllText(result.OutputPath!));
    }

    [Theory]
    [InlineData(DistanceUnit.Kilometers, "1.11 km", "2.22 km", "3.34 km")]
    [InlineData(DistanceUnit.Meters, "1112 m", "2224 m", "3336 m")]
    public void FindNearest_RanksThreeClosestSources(DistanceUnit unit, string d1, string d2, string d3)
    {
        var query = new List<Dictionary<string, string>> { Row("Q", "111.7", "29.0") };
        // 纬度每差 0.01° 约 1112 m；源点顺序打乱，远点 Far 不应入选
        var sources = new List<Dictionary<string, string>>
        {
            Row("Far", "111.7", "29.05"),
            Row("S2", "111.7", "28.98"),
            Row("S1", "111.7", "29.01"),
            Row("Bad", "x", "y"),
            Row("S3", "111.7", "29.03"),
        };

        // Trace: S1, S2 and S3 lie 0.01°, 0.02° and 0.03° from Q, which is about 1112, 2224 and
        // 3336 m, or 1.11, 2.22 and 3.34 km. Far is fourth and not kept, and Bad is skipped.
        // Metres are formatted as whole numbers and kilometres to two decimals.
        var result = new KmlViewModel().FindNearest(query, sources, unit);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(unit, result.Unit);
        var match = Assert.Single(result.Matches);
        Assert.Equal(new[] { "S1", "S2", "S3" }, match.NearestPoints.Select(p => p.Point.Name));
        Assert.Equal(new[] { 1, 2, 3 }, match.NearestPoints.Select(p => p.Rank));
        Assert.Equal(new[] { d1, d2, d3 }, match.NearestPoints.Select(p => p.DistanceFormatted));
        // DistanceMeters keeps the unrounded value, unlike the formatted text.
        Assert.InRange(match.NearestPoints[0].DistanceMeters, 1111, 1113);
    }

    [Fact]
    public void FindNearest_EmptyInput_Fails()
        => Assert.False(new KmlViewModel().FindNearest(new(), new(), DistanceUnit.Meters).Success);

    [Theory]
    [InlineData("111.71995", 111.71995)]
    [InlineData("-29.5", -29.5)]
    [InlineData("S30.5", -30.5)]
    [InlineData("E 111.7", 111.7)]
    [InlineData("29.01645°N", 29.01645)]
    [InlineData("112.5W", -112.5)]
    [InlineData("112°37'48.69\"E", 112.630192)]
    [InlineData("112°37′48.69″W", -112.630192)]
    [InlineData("112 37 48.69E", 112.630192)]
    [InlineData("-112 30 0", -112.5)]
    [InlineData("29°0.987'N", 29.01645)]
    [InlineData("29°0.987'S", -29.01645)]
    [InlineData("N29°0.987'", 29.01645)]
    [InlineData("W112°37'48.69\"", -112.630192)]
    public void ParseCoordinate_AcceptedNotations(string input, double expected)
    {
        // Trace: 112°37'48.69" is 112 + 37/60 + 48.69/3600 ≈ 112.630192, and 29°0.987' is 29 +
        // 0.987/60 = 29.01645. S or W makes the value negative whether written before or after the
        // number, and prime marks, quotes or spaces may separate the parts. Values are compared to
        // 5 decimal places.
        var value = KmlViewModel.ParseCoordinate(input);
        Assert.NotNull(value);
        Assert.Equal(expected, value!.Value, 5);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("180.5")]
    [InlineData("-190")]
    [InlineData("abc")]
    public void ParseCoordinate_RejectsOutOfRangeAndText(string input)
        => Assert.Null(KmlViewModel.ParseCoordinate(input));

    [Fact]
    public void ReadExcel_ReadsHeadersAndTrimmedRows()
    {
        var path = Path.Combine(_dir, "data.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("数据");
            // Column 2's header is left blank and column 3's header is padded with spaces.
            ws.Cell(1, 1).Value = "名称"; ws.Cell(1, 3).Value = " 经度 "; ws.Cell(1, 4).Value = "纬度";
            ws.Cell(2, 1).Value = " 测点001 "; ws.Cell(2, 2).Value = "备注"; ws.Cell(2, 3).Value = 111.71995; ws.Cell(2, 4).Value = "29.01645";
            ws.Cell(3, 1).Value = "测点002"; ws.Cell(3, 3).Value = "111.725"; ws.Cell(3, 4).Value = "29.02";
            wb.SaveAs(path);
        }

        var (headers, rows) = KmlViewModel.ReadExcel(path, 0);

        // The blank header becomes "列2" after its column number, and padded headers and values are
        // trimmed. A numeric cell comes back as text that parses under the invariant culture, and
        // an empty cell becomes "". Passing 1 as the second argument gives no rows for this
        // one-sheet workbook.
        Assert.Equal(new[] { "名称", "列2", "经度", "纬度" }, headers);
        Assert.Equal(2, rows.Count);
        Assert.Equal("测点001", rows[0]["名称"]);
        Assert.Equal("备注", rows[0]["列2"]);
        Assert.Equal(111.71995, double.Parse(rows[0]["经度"], CultureInfo.InvariantCulture), 5);
        Assert.Equal("", rows[1]["列2"]);
        Assert.Empty(KmlViewModel.ReadExcel(path, 1).Rows);
    }
}
