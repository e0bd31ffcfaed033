/*
 * Runs PDF jobs on the thread pool: compressing by rasterizing pages, merging files, extracting,
 * removing and reordering pages, plus static helpers that read file info and render a preview
 * page. Each async job wraps its work in Task.Run, reports progress through the optional log
 * callback, and turns cancellation or any exception into a result object with Success false rather
 * than throwing. The page jobs open their sources in import mode and copy pages into a new
 * PdfDocument, which is saved once at the end. Compression renders each page with
 * PDFtoImage/SkiaSharp to a JPEG and rebuilds the document with PDFsharp.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFtoImage;
using SkiaSharp;
using LanriVik.Models;

namespace LanriVik.ViewModels;

/// <summary>
/// PDF 处理 ViewModel - 提供 PDF 压缩、合并、页面管理等功能
/// </summary>
public class PdfViewModel
{
    /// <summary>
    /// Runs once before the class is first used, including calls to the static GetPdfInfo and
    /// RenderPage, so the provider is registered before any PDF is read.
    /// </summary>
    static PdfViewModel()
    {
        // 确保支持 GB2312 等旧编码
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// 日志回调 - 供 View 订阅
    /// </summary>
    public Action<string>? LogCallback { get; set; }

    /// <summary>
    /// Does nothing when no one has subscribed. The async jobs call it from inside Task.Run, so a
    /// subscriber runs on a pool thread and must marshal any UI updates itself.
    /// </summary>
    private void Log(string msg) => LogCallback?.Invoke(msg);

    #region PDF 压缩

    /// <summary>
    /// 压缩 PDF 文件（将所有页面渲染为图片并重新打包）
    /// </summary>
    public async Task<CompressResult> CompressPdf(
        string inputPath, string outputPath, CompressQuality quality,
        CancellationToken ct = default)
    {
        // If the token is already cancelled when Task.Run is called, the delegate never runs and
        // awaiting throws, so the catch blocks below only see cancellation that happens during the
        // work.
        return await Task.Run(() =>
        {
            try
            {
                var originalSize = new FileInfo(inputPath).Length;
                Log($"正在压缩: {Path.GetFileName(inputPath)} ({originalSize / 1024}KB)");

                // Unknown enum values fall back to the Medium settings; for example Low gives 96
                // DPI here and JPEG quality 40 below.
                var targetDpi = quality switch
                {
                    CompressQuality.High => 150,
                    CompressQuality.Medium => 120,
                    CompressQuality.Low => 96,
                    _ => 120
                };
                Log($"目标 DPI: {targetDpi}");

                int pageCount;
                // The page count comes from its own stream, which is closed before any page is
                // rendered.
                using (var fs = File.OpenRead(inputPath))
                {
                    pageCount = Conversion.GetPageCount(fs);
                }
                Log($"总页数: {pageCount}");

                using var outputDoc = new PdfDocument();

                for (int i = 0; i < pageCount; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    // Each page opens a fresh stream on the input file, and the stream is disposed
                    // at the end of the iteration.
                    using var inputStream = File.OpenRead(inputPath);
                    // The pixel size scales with DPI: an A4 page of 595x842 points at 120 DPI
                    // renders to about 992x1403 pixels.
                    using var bitmap = Conversion.ToImage(inputStream, page: i, options: new RenderOptions(Dpi: targetDpi));
                    var w = bitmap.Width;
                    var h = bitmap.Height;
                    Log($"页面 {i + 1}: {w}x{h}");

                    // A fresh .jpg name in the temp folder; nothing is created until it is written,
                    // and it is deleted below.
                    var tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");
                    try
                    {
                        // The JPEG quality is paired with the DPI tier, so a lower quality setting
                        // cuts both resolution and encoding fidelity.
                        var jpegQuality = quality switch
                        {
                            CompressQuality.High => 80,
                            CompressQuality.Medium => 60,
                            CompressQuality.Low => 40,
                            _ => 60
                        };
                        using (var fs = File.Create(tempFile))
                        {
                            bitmap.Encode(fs, SKEncodedImageFormat.Jpeg, jpegQuality);
                        }
                        Log($"JPEG 文件大小: {new FileInfo(tempFile).Length / 1024}KB");

                        // The page keeps the source page's size in points (pixels * 72 / DPI),
                        // and the image is drawn over the whole page.
                        var page = outputDoc.AddPage();
                        // Worked example: 992 px * 72 / 120 DPI = 595.2 points, so the output page
                        // matches the source page size.
                        page.Width = XUnit.FromPoint(w * 72.0 / targetDpi);
                        page.Height = XUnit.FromPoint(h * 72.0 / targetDpi);

                        // These using declarations end with the try block, before the finally
                        // runs, so the image file is released by the time it is deleted.
                        using var xImage = PdfSharp.Drawing.XImage.FromFile(tempFile);
                        using var gfx = XGraphics.FromPdfPage(page);
                        gfx.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);
                    }
                    finally
                    {
                        // A failed delete is swallowed so that a leftover temp file never turns a
                        // finished page into a failed compression.
                        try { if (System.IO.File.Exists(tempFile)) System.IO.File.Delete(tempFile); } catch { }
                    }

                    Log($"处理页面 {i + 1}/{pageCount}");
                }

                // Nothing is written to outputPath until every page is done, so cancellation or an
                // error partway through leaves no output from this method.
                outputDoc.Save(outputPath);

                var compressedSize = new FileInfo(outputPath).Length;
                // The ratio is the percentage of size saved: 1000KB reduced to 400KB gives (1 -
                // 0.4) * 100 = 60; an output larger than the input gives a negative ratio.
                var ratio = (1 - (double)compressedSize / originalSize) * 100;
                Log($"压缩完成: {compressedSize / 1024}KB (压缩率 {ratio:F1}%)");
                return new CompressResult { Success = true, OriginalSize = originalSize, CompressedSize = compressedSize, CompressionRatio = ratio };
            }
            catch (OperationCanceledException)
            {
                // Raised by ThrowIfCancellationRequested inside the page loop; it is caught before
                // the general handler so the result reads as cancelled, not failed.
                Log("压缩已取消");
                return new CompressResult { Success = false, ErrorMessage = "已取消" };
            }
            catch (Exception ex)
            {
                Log("压缩失败: " + ex.Message);
                return new CompressResult { Success = false, ErrorMessage = ex.Message };
            }
        }, ct);
    }

    private void CompressPageImages(PdfPage page, int targetDpi, int jpegQuality)
    {
    }

    #endregion

    #region PDF 合并

    /// <summary>
    /// 合并多个 PDF 文件
    /// </summary>
    public async Task<MergeResult> MergePdfs(List<string> inputPaths, string outputPath,
        CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Pages are appended in the order of inputPaths, and each file's pages keep their
                // own order.
                Log($"开始合并 {inputPaths.Count} 个 PDF 文件");
                using var outputDoc = new PdfDocument();
                int totalPages = 0;

                foreach (var path in inputPaths)
                {
                    // Cancellation is checked once per file, so a large file is copied in full
                    // before the next check.
                    ct.ThrowIfCancellationRequested();
                    Log($"处理: {Path.GetFileName(path)}");

                    // Import mode is what allows these pages to be added to another document. Each
                    // source is disposed at the end of its iteration, before the next file is
                    // opened.
                    using var inputDoc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                    for (int i = 0; i < inputDoc.PageCount; i++)
                    {
                        outputDoc.AddPage(inputDoc.Pages[i]);
                        totalPages++;
                    }
                }

                outputDoc.Save(outputPath);
                Log($"合并完成: {totalPages} 页 -> {Path.GetFileName(outputPath)}");
                return new MergeResult { Success = true, TotalPages = totalPages, OutputPath = outputPath };
            }
            catch (OperationCanceledException)
            {
                Log("合并已取消");
                return new MergeResult { Success = false, ErrorMessage = "已取消" };
            }
            catch (Exception ex)
            {
                Log("合并失败: " + ex.Message);
                return new MergeResult { Success = false, ErrorMessage = ex.Message };
            }
        }, ct);
    }

    #endregion

    #region PDF 页面管理

    /// <summary>
    /// 提取 PDF 中的指定页面
    /// </summary>
    public async Task<PageManageResult> ExtractPages(string inputPath, string outputPath,
        List<int> pageIndices, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            try
            {
                Log($"提取页面: {Path.GetFileName(inputPath)} -> {pageIndices.Count} 页");
                using var inputDoc = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
                using var outputDoc = new PdfDocument();

                // Indices are 0-based and used in the given order. Duplicates add the page again
                // and out-of-range values are skipped without error: [2, 0, 2] on a 3-page file
                // writes pages 3, 1 and 3.
                foreach (var idx in pageIndices)
                {
                    ct.ThrowIfCancellationRequested();
                    if (idx >= 0 && idx < inputDoc.PageCount)
                        outputDoc.AddPage(inputDoc.Pages[idx]);
                }

                // Skipped indices are not counted; the count is read before Save, which locks the
                // document.
                var written = outputDoc.PageCount;
                outputDoc.Save(outputPath);
                Log($"提取完成: {written} 页");
                return new PageManageResult { Success = true, ProcessedPages = written };
            }
            catch (OperationCanceledException)
            {
                Log("提取已取消");
                return new PageManageResult { Success = false, ErrorMessage = "已取消" };
            }
            catch (Exception ex)
            {
                Log("提取失败: " + ex.Message);
                return new PageManageResult { Success = false, ErrorMessage = ex.Message };
            }
        }, ct);
    }

    /// <summary>
    /// 删除 PDF 中的指定页面
    /// </summary>
    public async Task<PageManageResult> RemovePages(string inputPath, string outputPath,
        List<int> pagesToRemove, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            try
            {
                Log($"删除页面: {Path.GetFileName(inputPath)}");
                using var inputDoc = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
                using var outputDoc = new PdfDocument();

                var totalPages = inputDoc.PageCount;
                var removedCount = 0;

                // The loop runs over the source pages, not over the list, so duplicate or
                // out-of-range entries in pagesToRemove never add to removedCount.
                for (int i = 0; i < totalPages; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // List.Contains is a linear scan for each page. Example: on 5 pages, removing
                    // [1, 1, 9] removes one page and keeps four.
                    if (!pagesToRemove.Contains(i))
                        outputDoc.AddPage(inputDoc.Pages[i]);
                    else
                        removedCount++;
                }

                outputDoc.Save(outputPath);
                Log($"删除完成: 移除 {removedCount} 页，保留 {totalPages - removedCount} 页");
                // Unlike ExtractPages and ReorderPages, ProcessedPages here is the number of pages
                // removed, not the number written.
                return new PageManageResult { Success = true, ProcessedPages = removedCount };
            }
            catch (OperationCanceledException)
            {
                Log("删除已取消");
                return new PageManageResult { Success = false, ErrorMessage = "已取消" };
            }
            catch (Exception ex)
            {
                Log("删除失败: " + ex.Message);
                return new PageManageResult { Success = false, ErrorMessage = ex.Message };
            }
        }, ct);
    }

    /// <summary>
    /// 重排 PDF 页面顺序
    /// </summary>
    public async Task<PageManageResult> ReorderPages(string inputPath, string outputPath,
        List<int> newOrder, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            try
            {
                Log($"重排页面: {Path.GetFileName(inputPath)}");
                using var inputDoc = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
                using var outputDoc = new PdfDocument();

                // newOrder is not required to be a permutation: pages left out are dropped,
                // repeated indices duplicate pages, and invalid indices are skipped.
                foreach (var idx in newOrder)
                {
                    ct.ThrowIfCancellationRequested();
                    if (idx >= 0 && idx < inputDoc.PageCount)
                        outputDoc.AddPage(inputDoc.Pages[idx]);
                }

                // Skipped indices are not counted; the count is read before Save, which locks the
                // document.
                var written = outputDoc.PageCount;
                outputDoc.Save(outputPath);
                Log($"重排完成: {written} 页");
                return new PageManageResult { Success = true, ProcessedPages = written };
            }
            catch (OperationCanceledException)
            {
                Log("重排已取消");
                return new PageManageResult { Success = false, ErrorMessage = "已取消" };
            }
            catch (Exception ex)
            {
                Log("重排失败: " + ex.Message);
                return new PageManageResult { Success = false, ErrorMessage = ex.Message };
            }
        }, ct);
    }

    #endregion

    #region PDF 信息

    /// <summary>
    /// 获取 PDF 文件信息
    /// </summary>
    public static PdfInfo? GetPdfInfo(string filePath)
    {
        // Opens the file only to read its page count and metadata. Any failure, such as a missing
        // or unreadable file, returns null instead of throwing, so callers must check for null.
        try
        {
            var fileInfo = new FileInfo(filePath);
            using var doc = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            return new PdfInfo
            {
                FilePath = filePath,
                FileName = fileInfo.Name,
                FileSize = fileInfo.Length,
                PageCount = doc.PageCount,
                Title = doc.Info.Title ?? "",
                Author = doc.Info.Author ?? ""
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 将 PDF 页面渲染为图片（供预览用）
    /// </summary>
    /// <param name="filePath">PDF 文件路径</param>
    /// <param name="pageIndex">页面索引 (0-based)</param>
    /// <param name="dpi">渲染分辨率</param>
    /// <returns>渲染后的位图</returns>
    public static Bitmap? RenderPage(string filePath, int pageIndex, int dpi = 150)
    {
        // Converts the SkiaSharp render into a System.Drawing Bitmap through a PNG round trip in
        // memory. pageIndex is 0-based, and any failure, including a bad index, returns null.
        try
        {
            using var fs = File.OpenRead(filePath);
            using var bitmap = Conversion.ToImage(fs, page: pageIndex, options: new RenderOptions(Dpi: dpi));
            if (bitmap == null) return null;
            using var ms = new MemoryStream();
            bitmap.Encode(ms, SKEncodedImageFormat.Png, 100);
            // Rewind is needed because Encode leaves the position at the end, and Bitmap reads
            // from the current position. A Bitmap read from a stream needs that stream for its
            // whole life, so a copy that owns its pixels is returned and the stream can close.
            ms.Position = 0;
            using var decoded = new Bitmap(ms);
            // The caller owns the returned Bitmap and is responsible for disposing it.
            return new Bitmap(decoded);
        }
        catch
        {
            return null;
        }
    }

    #endregion
}

/// <summary>压缩结果</summary>
public class CompressResult
{
    /// <summary>
    /// On failure only ErrorMessage is set, and the size fields keep their default of 0.
    /// </summary>
    public bool Success { get; set; }
    public long OriginalSize { get; set; }
    public long CompressedSize { get; set; }
    /// <summary>
    /// A percentage in which positive means the output is smaller; it is computed before
    /// formatting, so it is not rounded.
    /// </summary>
    public double CompressionRatio { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>合并结果</summary>
public class MergeResult
{
    public bool Success { get; set; }
    public int TotalPages { get; set; }
    /// <summary>
    /// Echoes the path passed to MergePdfs, and is set only on success.
    /// </summary>
    public string? OutputPath { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>页面管理结果</summary>
public class PageManageResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Holds pages written for extract and reorder, but pages removed for remove.
    /// </summary>
    public int ProcessedPages { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>PDF 信息</summary>
public class PdfInfo
{
    /// <summary>
    /// Filled by GetPdfInfo; FileName is the name without its directory, and FileSize is in bytes.
    /// </summary>
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public long FileSize { get; set; }
    public int PageCount { get; set; }
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
}
