/*
 * Adds text watermarks to photos in two modes. In station mode, ScanFolder turns each subfolder
 * into a dated station. The imported table supplies a row per station by name, BuildWatermarkText
 * fills the placeholders, and ProcessBatch lists, draws and saves each station's images on a
 * worker task. In single-folder mode, the folder's images become FlatPhotos whose lines are
 * exported to a spreadsheet and read back, one photo per row. Both modes draw through DrawLines
 * with the shared Style, Position and Margin.
 */
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using LanriVik.Services;

namespace LanriVik.ViewModels;

/// <summary>
/// 批量水印 ViewModel - 按站（子文件夹）或单文件夹逐张加文字水印
/// </summary>
public class WatermarkViewModel
{
    /// <summary>
    /// Matched against the extension with its dot and ignoring case, so "IMG.JPG" is included.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff"
    };

    /// <summary>0 = 按站处理（子文件夹），1 = 单文件夹（逐张模板）</summary>
    public int Mode { get; set; }
    public string FolderPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    /// <summary>
    /// Rows are matched to stations by their first cell; when null, every {n} placeholder becomes
    /// empty.
    /// </summary>
    public TemplateData? Template { get; set; }
    /// <summary>水印内容，可含 {1} {2} … {date:格式} {folder}</summary>
    public string WatermarkTemplate { get; set; } = "";
    public DateTime StartDate { get; set; } = DateTime.Today;
    /// <summary>
    /// Used as an integer divisor in ScanFolder; 0 makes ScanFolder throw as soon as any subfolder
    /// exists.
    /// </summary>
    public int DaysPerStation { get; set; } = 1;

    public List<StationInfo> Stations { get; private set; } = new();
    public int CurrentStationIndex { get; set; }
    public List<FlatPhoto> FlatPhotos { get; private set; } = new();

    /// <summary>
    /// Opacity 1, white text and a black outline, as the view's slider, colour box and outline
    /// list show before they are touched.
    /// </summary>
    public WatermarkStyle Style { get; } = new()
    {
        Opacity = 1f,
        TextColor = Color.White,
        OutlineColor = Color.Black
    };
    /// <summary>位置 1-5：左上、右上、左下、右下、居中</summary>
    public int Position { get; set; } = 3;
    public int Margin { get; set; } = 20;
    public int Quality { get; set; } = 95;
    /// <summary>
    /// When true, the source file is the output path and OutputFormat is not applied.
    /// </summary>
    public bool OverwriteMode { get; set; }
    /// <summary>"jpg"、"png"，其他值保留原格式</summary>
    public string OutputFormat { get; set; } = "";

    // ==================== 按站模式 ====================

    /// <summary>
    /// 扫描主文件夹：每个子文件夹是一个站，按名称排序，每 DaysPerStation 个站日期 +1 天
    /// </summary>
    public void ScanFolder()
    {
        var stations = new List<StationInfo>();
        if (Directory.Exists(FolderPath))
        {
            // Ordinal sort ignoring case, so "St10" comes before "St2" and takes the earlier date.
            var dirs = Directory.GetDirectories(FolderPath)
                .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < dirs.Count; i++)
            {
                // Integer division groups the stations: with DaysPerStation 2 and StartDate the
                // 1st, stations 0 to 3 get the 1st, 1st, 2nd and 2nd.
                stations.Add(new StationInfo
                {
                    FolderPath = dirs[i],
                    FolderName = Path.GetFileName(dirs[i]),
                    Date = StartDate.Date.AddDays(i / DaysPerStation)
                });
            }
        }
        // The list is replaced whole; a missing folder yields an empty list.
        Stations = stations;
    }

    /// <summary>列出站文件夹里的图片</summary>
    public void LoadStationImages(StationInfo station)
    {
        // Re-lists the folder on every call, replacing any earlier list.
        station.Images = ListImages(station.FolderPath);
    }

    /// <summary>表格中第一列等于站名的行，没有则为 null</summary>
    public string[]? GetRowData(StationInfo station)
    {
        // An exact, case-sensitive match on the first cell; the first matching row wins.
        return Template?.Rows.FirstOrDefault(r => r.Length > 0 && r[0] == station.FolderName);
    }

    /// <summary>
    /// 填充水印内容：{n} 为该行第 n 列（从 1 起），{date:格式}/{date} 为站日期，{folder} 为站名
    /// </summary>
    public string BuildWatermarkText(StationInfo station, string[]? row)
    {
        // With row ["A01","x"] and a 5 March date, "{1} {date:MM-dd} {folder}" becomes "A01 03-05
        // " plus the station name; braces that fit none of the three forms stay as written.
        return Regex.Replace(WatermarkTemplate, @"\{(?:(\d+)|date(?::([^}]*))?|folder)\}", m =>
        {
            if (m.Groups[1].Success)
            {
                // A digit run beyond int range makes int.Parse throw, which ends
                // BuildWatermarkText with that exception.
                int col = int.Parse(m.Groups[1].Value);
                return row != null && col >= 1 && col <= row.Length ? row[col - 1] : "";
            }
            // Group 1 failed, so the match is either a date or {folder}; {date} without a format
            // uses yyyy-MM-dd.
            if (m.Value.StartsWith("{date"))
                return station.Date.ToString(m.Groups[2].Success ? m.Groups[2].Value : "yyyy-MM-dd");
            return station.FolderName;
        });
    }

    /// <summary>加载图片并绘制水印文字，图片加载失败返回 null</summary>
    public Bitmap? GenerateWatermarkedImage(string imagePath, string text)
    {
        // Splitting on \n and trimming \r handles both line endings; blank lines are dropped, so
        // empty text draws no lines.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        return DrawLines(imagePath, lines);
    }

    /// <summary>
    /// 批量处理所有站的图片。在后台线程运行，不抛异常：单张失败计入 Failed，取消时 Cancelled = true
    /// </summary>
    public Task<WatermarkResult> ProcessBatch(IProgress<WatermarkProgress>? progress, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var result = new WatermarkResult();
            try
            {
                // The reference is read once, so a ScanFolder during the batch, which assigns a
                // new list, does not change which stations are processed.
                var stations = Stations;
                // All stations are listed up front so the total is known before the first progress
                // report.
                foreach (var station in stations)
                    LoadStationImages(station);
                int total = stations.Sum(s => s.Images.Count);
                int current = 0;

                foreach (var station in stations)
                {
                    // The text depends only on the station, so it is built once for all its
                    // images.
                    var text = BuildWatermarkText(station, GetRowData(station));
                    foreach (var imagePath in station.Images)
                    {
                        // Checked before each image; a cancel returns the counts so far instead of
                        // throwing.
                        if (ct.IsCancellationRequested)
                        {
                            result.Cancelled = true;
                            return result;
                        }

                        var fileName = Path.GetFileName(imagePath);
                        try
                        {
                            // The using disposes the drawn bitmap after saving; null means the
                            // image could not be loaded.
                            using var bitmap = GenerateWatermarkedImage(imagePath, text);
                            // A false return from SaveImage is also counted as a failure.
                            if (bitmap != null && ImageProcessor.SaveImage(bitmap, GetOutputPath(station, imagePath), Quality))
                                result.Success++;
                            else
                                result.Failed++;
                        }
                        catch
                        {
                            result.Failed++;
                        }

                        // Counted for failed images too, so Current reaches Total when the batch
                        // is not cancelled.
                        current++;
                        progress?.Report(new WatermarkProgress
                        {
                            Current = current, Total = total,
                            CurrentStation = station.FolderName, CurrentFile = fileName
                        });
                    }
                }
            }
            catch
            {
                // 文件夹在处理中被删除等：返回已完成的计数
            }
            return result;
        });
    }

    /// <summary>覆盖模式写回原文件，否则写到 输出目录\站名\文件名</summary>
    private string GetOutputPath(StationInfo station, string imagePath)
    {
        if (OverwriteMode) return imagePath;
        // The comparison is exact, so "JPG" keeps the source extension. For example, with output
        // D:\out, station S1, a.png and "jpg", the result is D:\out\S1\a.jpg.
        var ext = OutputFormat == "jpg" ? ".jpg" :
                  OutputFormat == "png" ? ".png" :
                  Path.GetExtension(imagePath);
        return Path.Combine(OutputPath, station.FolderName, Path.GetFileNameWithoutExtension(imagePath) + ext);
    }

    // ==================== 单文件夹模式 ====================

    /// <summary>列出 FolderPath 中的图片（不含子文件夹）</summary>
    public void ScanFlatFolder()
    {
        FlatPhotos = ListImages(FolderPath)
            .Select(p => new FlatPhoto { FilePath = p, FileName = Path.GetFileName(p) }).ToList();
    }

    /// <summary>导出逐张模板：第一列文件名，之后每列一行水印</summary>
    public void ExportFlatTemplate(string path)
    {
        // At least three line columns; DefaultIfEmpty keeps Max from throwing when there are no
        // photos.
        int lineColumns = Math.Max(3, FlatPhotos.Select(p => p.Lines.Count).DefaultIfEmpty(0).Max());

        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("水印数据");
        ws.Cell(1, 1).Value = "文件名";
        for (int c = 1; c <= lineColumns; c++)
            ws.Cell(1, c + 1).Value = $"第{c}行";
        ws.Range(1, 1, 1, lineColumns + 1).Style.Font.SetBold();

        for (int i = 0; i < FlatPhotos.Count; i++)
        {
            // Data starts at row 2 below the header, with lines from column 2.
            ws.Cell(i + 2, 1).Value = FlatPhotos[i].FileName;
            for (int c = 0; c < FlatPhotos[i].Lines.Count; c++)
                ws.Cell(i + 2, c + 2).Value = FlatPhotos[i].Lines[c];
        }

        ws.Columns().AdjustToContents();
        workbook.SaveAs(path);
    }

    /// <summary>导入逐张模板，按行重建 FlatPhotos（文件位于 FolderPath）；读取失败时为空</summary>
    public void LoadFlatTemplate(string path)
    {
        // TemplateReader has already split off the header row. Rows with a blank file name are
        // dropped, and blank line cells are removed, so later lines move up. Paths use the current
        // FolderPath, so it must be set before loading.
        FlatPhotos = TemplateReader.Read(path).Rows
            .Where(r => r.Length > 0 && !string.IsNullOrWhiteSpace(r[0]))
            .Select(r => new FlatPhoto
            {
                FilePath = Path.Combine(FolderPath, r[0]),
                FileName = r[0],
                Lines = r.Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)).ToList()
            }).ToList();
    }

    /// <summary>加载图片并绘制该照片的水印行，图片加载失败返回 null</summary>
    public Bitmap? GenerateFlatWatermark(string imagePath, FlatPhoto photo)
    {
        return DrawLines(imagePath, photo.Lines.ToArray());
    }

    // ==================== 内部方法 ====================

    private Bitmap? DrawLines(string imagePath, string[] lines)
    {
        // The loaded image is disposed when this method returns, after AddTextWatermark has used
        // it.
        using var bmp = ImageProcessor.LoadImage(imagePath);
        if (bmp == null) return null;
        // 界面位置 1-5 对应九宫格 1、3、7、9、5
        int gridPosition = Position switch { 1 => 1, 2 => 3, 3 => 7, 4 => 9, _ => 5 };
        return ImageProcessor.AddTextWatermark(bmp, lines, Style, gridPosition, Margin);
    }

    private static List<string> ListImages(string folder)
    {
        if (!Directory.Exists(folder)) return new();
        // Only files directly in the folder are listed, sorted by name ignoring case.
        return Directory.GetFiles(folder)
            .Where(f => ImageExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>一个站（主文件夹下的一个子文件夹）</summary>
public class StationInfo
{
    public string FolderPath { get; set; } = "";
    public string FolderName { get; set; } = "";
    public DateTime Date { get; set; }
    /// <summary>
    /// Filled by LoadStationImages; empty until then.
    /// </summary>
    public List<string> Images { get; set; } = new();
}

/// <summary>单文件夹模式中的一张照片及其水印行</summary>
public class FlatPhoto
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public List<string> Lines { get; set; } = new();
}

/// <summary>导入的表格：表头与数据行（数据行从第 1 列起）</summary>
public class TemplateData
{
    public List<string> Headers { get; set; } = new();
    public List<string[]> Rows { get; set; } = new();
    public int Count => Rows.Count;
}

/// <summary>
/// 读取 .xlsx（优先“水印数据”工作表）或 .csv：第一行为表头，之后每行一条数据
/// </summary>
public static class TemplateReader
{
    /// <summary>读取失败或文件不存在时返回空表格</summary>
    public static TemplateData Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return new TemplateData();

            List<string[]> table;
            if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // Each line is cut at every comma, quoted or not, and spaces and quotes are
                // trimmed from each cell.
                table = File.ReadAllLines(path, Encoding.UTF8)
                    .Select(line => line.Split(',').Select(c => c.Trim().Trim('"')).ToArray()).ToList();
            }
            else
            {
                using var workbook = new XLWorkbook(path);
                // The sheet named in the exported template is preferred; otherwise the first sheet
                // is used.
                var ws = workbook.Worksheets.TryGetWorksheet("水印数据", out var named) ? named : workbook.Worksheet(1);
                var used = ws.RangeUsed();
                if (used == null) return new TemplateData();
                int lastRow = used.LastRow().RowNumber();
                int lastColumn = used.LastColumn().ColumnNumber();
                // Reading from A1 rather than from the used range's first cell keeps column
                // numbers fixed, so {1} always means column A.
                table = Enumerable.Range(1, lastRow)
                    .Select(r => Enumerable.Range(1, lastColumn).Select(c => ws.Cell(r, c).GetString().Trim()).ToArray())
                    .ToList();
            }

            // Empty rows are dropped before the header is picked, so blank rows at the top do not
            // become the header.
            table = table.Where(r => r.Any(c => c.Length > 0)).ToList();
            if (table.Count == 0) return new TemplateData();
            return new TemplateData { Headers = table[0].ToList(), Rows = table.Skip(1).ToList() };
        }
        catch
        {
            // Any error, such as a locked or malformed file, yields an empty table.
            return new TemplateData();
        }
    }
}

public class WatermarkProgress
{
    public int Current;
    public int Total;
    public string CurrentStation = "";
    public string CurrentFile = "";
}

/// <summary>
/// When the batch is cancelled or stopped early, Success plus Failed is less than the progress
/// total.
/// </summary>
public class WatermarkResult
{
    public int Success;
    public int Failed;
    public bool Cancelled;
}
