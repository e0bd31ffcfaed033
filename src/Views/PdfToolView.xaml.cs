/*
 * A WPF control drives two tabs: compressing one PDF through a PdfViewModel, and merging several
 * PDFs while leaving out pages marked as deleted. In the merge tab, _mergeFiles and
 * ListMergeFiles.Items are kept at matching indices, and _removedPages maps each path to the
 * zero-based pages to skip. Selecting a file fills the page list, points the shared preview at
 * that file and renders its first page. The zoom and pan fields then place that bitmap inside a
 * canvas. Compression and merging run awaited with their button disabled, and both report through
 * Log, which switches to the UI thread so the background merge can call it.
 */
using Microsoft.Win32;
using LanriVik.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace LanriVik.Views
{
    public partial class PdfToolView : UserControl
    {
        /// <summary>
        /// Instance used for CompressPdf and its log callback; page info and rendering come from
        /// static members of the same type.
        /// </summary>
        private PdfViewModel _vm = new();
        /// <summary>
        /// A new source is created at the start of each compress or merge, and its token is handed
        /// to that operation.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Paths in merge order; every add, remove and move changes this list and
        /// ListMergeFiles.Items together so an index means the same file in both.
        /// </summary>
        private List<string> _mergeFiles = new();
        /// <summary>
        /// File whose pages fill ListPages; set when a file is selected and cleared when that file
        /// is removed.
        /// </summary>
        private string? _currentMergeFile;
        /// <summary>
        /// Info for _currentMergeFile; its PageCount sets how many rows the page list gets.
        /// </summary>
        private PdfInfo? _currentMergeInfo;
        /// <summary>
        /// Zero-based page in the preview, written by page-list selection, prev/next and file
        /// changes.
        /// </summary>
        private int _currentPageIndex = 0;
        /// <summary>
        /// Per path, zero-based page indices to skip when merging; a file with no entry keeps every
        /// page, and removing the file or restoring its pages drops the entry.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _removedPages = new();

        // 预览状态
        private string? _previewFile;
        /// <summary>
        /// Its PageCount bounds ShowPagePreview and the wrap-around of prev/next.
        /// </summary>
        private PdfInfo? _previewInfo;
        /// <summary>
        /// Kept between 0.25 and 5.0 by the zoom handlers; at or below 1.02 the image is fitted to
        /// the area instead of scaled.
        /// </summary>
        private double _previewZoom = 1.0;
        /// <summary>
        /// Offset added to the centered canvas position, used only while zoom is above 1.02.
        /// </summary>
        private double _panX = 0;
        private double _panY = 0;
        /// <summary>
        /// Set by a mouse down while zoomed in and cleared on mouse up; mouse moves pan only while
        /// it is set.
        /// </summary>
        private bool _isPanning;
        /// <summary>
        /// Pointer and pan at drag start; each move computes pan from these, so the image follows
        /// the pointer's total travel since the press.
        /// </summary>
        private Point _panStart;
        private double _panStartX;
        private double _panStartY;

        public PdfToolView()
        {
            InitializeComponent();
            // View model messages go into the same log boxes as this view's own.
            _vm.LogCallback = msg => Log(msg);
        }

        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Returns while the panels are not yet assigned, as when a tab's Checked event fires
            // during InitializeComponent.
            if (PanelCompress == null) return;
            PanelCompress.Visibility = TabCompress.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelMerge.Visibility = TabMerge.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Log(string msg)
        {
            // Invoke runs the update on the UI thread and blocks the caller until it is done,
            // which lets the background merge log safely.
            Dispatcher.Invoke(() =>
            {
                // Newest entries go on top; a box over 6000 characters is cut to its first 3000,
                // keeping the newest lines and dropping the oldest.
                var text = $"[{DateTime.Now:HH:mm:ss}] {msg}\n";
                if (TxtLog != null) { TxtLog.Text = text + TxtLog.Text; if (TxtLog.Text.Length > 6000) TxtLog.Text = TxtLog.Text[..3000]; }
                if (TxtLogMerge != null) { TxtLogMerge.Text = text + TxtLogMerge.Text; if (TxtLogMerge.Text.Length > 6000) TxtLogMerge.Text = TxtLogMerge.Text[..3000]; }
            });
        }

        // ==================== 压缩 ====================

        private void BrowseCompressFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf" };
            if (dialog.ShowDialog() == true)
            {
                TxtCompressFile.Text = dialog.FileName;
                // The default output sits beside the input with _compressed added, e.g. docs\a.pdf
                // gives docs\a_compressed.pdf.
                var dir = System.IO.Path.GetDirectoryName(dialog.FileName)!;
                var name = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
                TxtCompressOutput.Text = System.IO.Path.Combine(dir, $"{name}_compressed.pdf");
                // The chosen input also becomes the preview, starting at page one with zoom reset.
                SetPreviewFile(dialog.FileName);
                ShowPagePreview(0);
            }
        }

        private void BrowseCompressOutput_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf", FileName = "compressed.pdf" };
            if (dialog.ShowDialog() == true) TxtCompressOutput.Text = dialog.FileName;
        }

        private async void Compress_Click(object sender, RoutedEventArgs e)
        {
            // Only emptiness is checked here; whether the paths exist is left to the compression
            // call.
            if (string.IsNullOrEmpty(TxtCompressFile.Text) || string.IsNullOrEmpty(TxtCompressOutput.Text))
            { MessageBox.Show("请选择输入和输出文件", "提示"); return; }

            // Low is used when neither High nor Medium is checked.
            var quality = QualityHigh.IsChecked == true ? CompressQuality.High :
                          QualityMedium.IsChecked == true ? CompressQuality.Medium : CompressQuality.Low;

            BtnCompress.IsEnabled = false;
            TxtCompressStatus.Text = "压缩中...";
            _cts = new CancellationTokenSource();

            // The await resumes on the UI thread, so the button and status text below can be set
            // directly.
            var result = await _vm.CompressPdf(TxtCompressFile.Text, TxtCompressOutput.Text, quality, _cts.Token);
            BtnCompress.IsEnabled = true;

            if (result.Success)
            {
                // Ratio shows one decimal, size is divided by 1024 to read as kilobytes.
                TxtCompressStatus.Text = $"完成: {result.CompressionRatio:F1}% 压缩率 ({result.CompressedSize / 1024L}KB)";
                TxtCompressStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }
            else
            {
                TxtCompressStatus.Text = "失败: " + result.ErrorMessage;
                TxtCompressStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            }
        }

        // ==================== 合并 ====================

        private void MergeAdd_Click(object sender, RoutedEventArgs e)
        {
            // Several files can be added at once, in the order the dialog returns them.
            var dialog = new OpenFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf", Multiselect = true };
            if (dialog.ShowDialog() == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    // Paths already listed are skipped, so each file appears once and the index
                    // pairing stays one-to-one.
                    if (!_mergeFiles.Contains(file))
                    {
                        _mergeFiles.Add(file);
                        // Page count is read only for the label; a file whose info can't be read
                        // still gets added, shown with 0 pages.
                        var info = PdfViewModel.GetPdfInfo(file);
                        ListMergeFiles.Items.Add($"{System.IO.Path.GetFileName(file)} ({info?.PageCount ?? 0}页)");
                    }
                }
                // Reopens every listed file to log the running page total.
                UpdateMergeInfo();
                // 自动选中第一个文件并预览
                if (ListMergeFiles.Items.Count > 0 && ListMergeFiles.SelectedIndex < 0)
                    ListMergeFiles.SelectedIndex = 0;
            }
        }

        private void MergeRemove_Click(object sender, RoutedEventArgs e)
        {
            // With no selection (-1) there is nothing to remove.
            if (ListMergeFiles.SelectedIndex < 0) return;
            var idx = ListMergeFiles.SelectedIndex;
            var file = _mergeFiles[idx];
            _mergeFiles.RemoveAt(idx);
            // The file's deleted-page marks go with it, so adding it again starts with all pages
            // kept.
            _removedPages.Remove(file);
            ListMergeFiles.Items.RemoveAt(idx);

            // If the removed file was the one listed, the page list, removed text and image are
            // blanked; _previewFile and _previewInfo are left as they were.
            if (_currentMergeFile == file)
            {
                _currentMergeFile = null;
                _currentMergeInfo = null;
                ListPages.Items.Clear();
                TxtRemovedInfo.Text = "已删除页面: 无";
                PagePreviewImage.Source = null;
                TxtPageNav.Text = "未选择页面";
            }
            UpdateMergeInfo();
        }

        private void MergeUp_Click(object sender, RoutedEventArgs e)
        {
            var idx = ListMergeFiles.SelectedIndex;
            // The top item or no selection (-1) can't move up.
            if (idx <= 0) return;
            (_mergeFiles[idx], _mergeFiles[idx - 1]) = (_mergeFiles[idx - 1], _mergeFiles[idx]);
            // The display item moves the same way as the swapped paths so both lists stay in step.
            var item = ListMergeFiles.Items[idx];
            ListMergeFiles.Items.RemoveAt(idx);
            ListMergeFiles.Items.Insert(idx - 1, item);
            // The reselected item is the same file, so SelectionChanged stops at its
            // _currentMergeFile check and the page list is kept.
            ListMergeFiles.SelectedIndex = idx - 1;
        }

        private void MergeDown_Click(object sender, RoutedEventArgs e)
        {
            var idx = ListMergeFiles.SelectedIndex;
            // No selection or the last item can't move down.
            if (idx < 0 || idx >= _mergeFiles.Count - 1) return;
            (_mergeFiles[idx], _mergeFiles[idx + 1]) = (_mergeFiles[idx + 1], _mergeFiles[idx]);
            var item = ListMergeFiles.Items[idx];
            ListMergeFiles.Items.RemoveAt(idx);
            ListMergeFiles.Items.Insert(idx + 1, item);
            ListMergeFiles.SelectedIndex = idx + 1;
        }

        private void BrowseMergeOutput_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf", FileName = "merged.pdf" };
            if (dialog.ShowDialog() == true) TxtMergeOutput.Text = dialog.FileName;
        }

        // ==================== 页面列表 ====================

        private void ListMergeFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips -1 when the selection clears and any index the path list no longer has.
            if (ListMergeFiles.SelectedIndex < 0 || ListMergeFiles.SelectedIndex >= _mergeFiles.Count) return;
            var file = _mergeFiles[ListMergeFiles.SelectedIndex];
            // Reselecting the listed file changes nothing, keeping page selection and preview.
            if (file == _currentMergeFile) return;

            _currentMergeFile = file;
            // Info is read fresh here rather than reused from when the file was added.
            _currentMergeInfo = PdfViewModel.GetPdfInfo(file);
            _currentPageIndex = 0;

            ListPages.Items.Clear();
            if (_currentMergeInfo != null)
                for (int i = 0; i < _currentMergeInfo.PageCount; i++)
                {
                    // Removed pages stay listed with a marker so they can still be previewed and
                    // restored.
                    bool removed = _removedPages.TryGetValue(file, out var removedSet) && removedSet.Contains(i);
                    ListPages.Items.Add($"第 {i + 1} 页{(removed ? "  🗑已删除" : "")}");
                }

            UpdateRemovedInfo();
            // SetPreviewFile resets page and zoom, then the first page is drawn.
            SetPreviewFile(file);
            ShowPagePreview(0);
        }

        private void ListPages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the list sets selection to -1, which is ignored here.
            if (ListPages.SelectedIndex >= 0)
            {
                _currentPageIndex = ListPages.SelectedIndex;
                ShowPagePreview(_currentPageIndex);
            }
        }

        private void MergeRemovePages_Click(object sender, RoutedEventArgs e)
        {
            if (_currentMergeFile == null || ListPages.SelectedItems.Count == 0)
            { MessageBox.Show("请先选择文件并选中要删除的页面", "提示"); return; }

            // A file's set is created the first time a page of it is marked.
            if (!_removedPages.TryGetValue(_currentMergeFile, out var removed))
            { removed = new HashSet<int>(); _removedPages[_currentMergeFile] = removed; }

            // Page numbers are read back from row text: "第 12 页" with or without the marker strips
            // to 12, giving index 11, so this depends on the row format built when listing pages.
            // Marking a page twice changes nothing since the set ignores duplicates.
            var pagesToRemove = ListPages.SelectedItems.Cast<string>()
                .Select(s => int.Parse(s.Replace("第 ", "").Replace(" 页", "").Replace("  🗑已删除", "")) - 1).ToList();
            foreach (var p in pagesToRemove) removed.Add(p);

            RefreshPageList();
            UpdateRemovedInfo();
            Log($"已标记删除 {pagesToRemove.Count} 页（文件: {System.IO.Path.GetFileName(_currentMergeFile)}）");
        }

        private void MergeRestorePages_Click(object sender, RoutedEventArgs e)
        {
            if (_currentMergeFile == null) return;
            // Dropping the entry marks every page of this file as kept again.
            _removedPages.Remove(_currentMergeFile);
            RefreshPageList();
            UpdateRemovedInfo();
            Log("已恢复全部页面");
        }

        private void RefreshPageList()
        {
            // Only SelectedIndex is restored after the rebuild, not the rest of a multi-selection.
            var selIdx = ListPages.SelectedIndex;
            ListPages.Items.Clear();
            if (_currentMergeInfo != null)
                for (int i = 0; i < _currentMergeInfo.PageCount; i++)
                {
                    // Both callers return early when _currentMergeFile is null, so it is set here.
                    bool removed = _removedPages.TryGetValue(_currentMergeFile!, out var r) && r.Contains(i);
                    ListPages.Items.Add($"第 {i + 1} 页{(removed ? "  🗑已删除" : "")}");
                }
            if (selIdx >= 0 && selIdx < ListPages.Items.Count) ListPages.SelectedIndex = selIdx;
        }

        private void UpdateRemovedInfo()
        {
            // Shown one-based and ascending, e.g. stored {4, 0, 2} reads "1, 3, 5".
            if (_currentMergeFile != null && _removedPages.TryGetValue(_currentMergeFile, out var removed) && removed.Count > 0)
                TxtRemovedInfo.Text = "已删除页面: " + string.Join(", ", removed.OrderBy(x => x).Select(x => (x + 1)));
            else
                TxtRemovedInfo.Text = "已删除页面: 无";
        }

        // ==================== 合并操作 ====================

        private async void Merge_Click(object sender, RoutedEventArgs e)
        {
            if (_mergeFiles.Count < 1)
            { MessageBox.Show("请至少添加 1 个 PDF 文件", "提示"); return; }
            if (string.IsNullOrEmpty(TxtMergeOutput.Text))
            { MessageBox.Show("请选择输出位置", "提示"); return; }

            // This total is only for the log line; each file is opened again and its removed count
            // subtracted, never below zero.
            var totalKeep = 0;
            foreach (var f in _mergeFiles)
            {
                var info = PdfViewModel.GetPdfInfo(f);
                if (info == null) continue;
                var removedCount = _removedPages.TryGetValue(f, out var rs) ? rs.Count : 0;
                totalKeep += Math.Max(0, info.PageCount - removedCount);
            }
            Log($"开始合并: {_mergeFiles.Count} 个文件，保留 {totalKeep} 页");

            BtnMerge.IsEnabled = false;
            TxtMergeStatus.Text = "合并中...";
            _cts = new CancellationTokenSource();

            // Runs on copies of the file list and removed pages; the result is shown once it
            // completes.
            var result = await MergeWithRemovedAsync(TxtMergeOutput.Text, _cts.Token);
            BtnMerge.IsEnabled = true;

            if (result.Success)
            {
                TxtMergeStatus.Text = $"完成: {result.TotalPages} 页已合并";
                TxtMergeStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }
            else
            {
                TxtMergeStatus.Text = "失败: " + result.ErrorMessage;
                TxtMergeStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            }
        }

        /// <summary>
        /// Builds one PDF from every listed file in order, skipping the pages marked for each, and
        /// returns a MergeResult instead of throwing for errors inside the work.
        /// </summary>
        private async Task<MergeResult> MergeWithRemovedAsync(string outputPath, CancellationToken ct)
        {
            // The merge works on copies, so files and deleted pages edited while it runs do not
            // change the lists under it.
            var mergeFiles = _mergeFiles.ToList();
            // Each set is copied as well, not only the dictionary that holds them.
            var removedPages = _removedPages.ToDictionary(p => p.Key, p => p.Value.ToHashSet());
            // The PdfSharp work runs off the UI thread; cancellation is checked before each file
            // is opened.
            return await Task.Run(() =>
            {
                try
                {
                    // Pages go into one new document that is saved once after the loop, so a
                    // failing file means no output is written.
                    using var output = new PdfSharp.Pdf.PdfDocument();
                    int totalCopied = 0;

                    foreach (var file in mergeFiles)
                    {
                        ct.ThrowIfCancellationRequested();
                        Log($"处理: {System.IO.Path.GetFileName(file)}");

                        // PdfSharp allows copying pages into another document only from a source
                        // opened in Import mode.
                        using var input = PdfSharp.Pdf.IO.PdfReader.Open(file, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                        // A file without an entry uses an empty set, so all its pages are copied.
                        var removed = removedPages.TryGetValue(file, out var r) ? r : new HashSet<int>();

                        for (int i = 0; i < input.PageCount; i++)
                        {
                            if (removed.Contains(i)) continue;
                            output.AddPage(input.Pages[i]);
                            totalCopied++;
                        }
                    }

                    // Any exception from opening, copying or saving ends in the catch blocks below
                    // and becomes a failed result with its message.
                    output.Save(outputPath);
                    Log($"合并完成: {totalCopied} 页");
                    return new MergeResult { Success = true, TotalPages = totalCopied, OutputPath = outputPath };
                }
                catch (OperationCanceledException) { Log("合并已取消"); return new MergeResult { Success = false, ErrorMessage = "已取消" }; }
                catch (Exception ex) { Log("合并失败: " + ex.Message); return new MergeResult { Success = false, ErrorMessage = ex.Message }; }
            }, ct);
        }

        // ==================== 预览 ====================

        /// <summary>设置预览文件</summary>
        private void SetPreviewFile(string filePath)
        {
            // Opening a file always starts at page one and 100% zoom; ApplyZoom also clears the
            // pan because 1.0 is fit mode.
            _previewFile = filePath;
            _previewInfo = PdfViewModel.GetPdfInfo(filePath);
            _currentPageIndex = 0;
            _previewZoom = 1.0;
            ApplyZoom();
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Each step multiplies by 1.25 up to 5.0: from 1.0 it goes 1.25, 1.5625, 1.953125.
            _previewZoom = Math.Min(5.0, _previewZoom * 1.25);
            ApplyZoom();
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Divides by 1.25 down to 0.25; every zoom at or below 1.02 draws the same fitted
            // image, with only the percentage label differing.
            _previewZoom = Math.Max(0.25, _previewZoom / 1.25);
            ApplyZoom();
        }

        private void ZoomReset_Click(object sender, RoutedEventArgs e)
        {
            _previewZoom = 1.0;
            _panX = 0;
            _panY = 0;
            ApplyZoom();
        }

        private void Preview_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 鼠标滚轮缩放，步长1.25（和缩放按钮一致）
            _previewZoom = e.Delta > 0
                ? Math.Min(5.0, _previewZoom * 1.25)
                : Math.Max(0.25, _previewZoom / 1.25);
            ApplyZoom();
            // Marking it handled stops the wheel event from bubbling to parent controls.
            e.Handled = true;
        }

        private void ApplyZoom()
        {
            if (PagePreviewImage == null) return;
            // e.g. 1.5625 shows as 156%.
            TxtZoomLevel.Text = $"{_previewZoom * 100:F0}%";
            // Pan is cleared whenever fit mode applies, so zooming back in starts centered.
            if (_previewZoom <= 1.02) { _panX = 0; _panY = 0; }
            ApplyPreviewTransform();
        }

        /// <summary>根据缩放与平移重新定位画布内的图片</summary>
        private void ApplyPreviewTransform()
        {
            if (PagePreviewImage == null || PreviewCanvas == null) return;
            // Usable area is the host less 16 on each axis, never under 50.
            double cw = Math.Max(50, PreviewHost.ActualWidth - 16);
            double ch = Math.Max(50, PreviewHost.ActualHeight - 16);
            // Nothing to lay out until a rendered page is set.
            if (PagePreviewImage.Source is not System.Windows.Media.Imaging.BitmapImage src) return;

            double iw = src.PixelWidth;
            double ih = src.PixelHeight;

            if (_previewZoom <= 1.02)
            {
                // 适应窗口
                double fit = Math.Min(cw / iw, ch / ih);
                PagePreviewImage.Stretch = System.Windows.Media.Stretch.Uniform;
                PagePreviewImage.Width = iw * fit;
                PagePreviewImage.Height = ih * fit;
                PagePreviewImage.RenderTransform = null;
                Canvas.SetLeft(PagePreviewImage, (cw - PagePreviewImage.Width) / 2);
                Canvas.SetTop(PagePreviewImage, (ch - PagePreviewImage.Height) / 2);
            }
            else
            {
                // 真缩放：按实际像素尺寸放大，可平移
                PagePreviewImage.Stretch = System.Windows.Media.Stretch.None;
                // Layout size stays the unscaled pixel size, and a ScaleTransform about the
                // image's center does the enlarging, so growth is even in every direction.
                PagePreviewImage.Width = iw;
                PagePreviewImage.Height = ih;
                PagePreviewImage.RenderTransform = new System.Windows.Media.ScaleTransform(
                    _previewZoom, _previewZoom, iw / 2, ih / 2);
                // The unscaled image is centered in the area and then shifted by the pan.
                Canvas.SetLeft(PagePreviewImage, (cw - iw) / 2 + _panX);
                Canvas.SetTop(PagePreviewImage, (ch - ih) / 2 + _panY);
            }
        }

        // 拖动平移
        private void Preview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only when zoomed in, since fit mode ignores pan.
            if (_previewZoom <= 1.02) return;
            _isPanning = true;
            _panStart = e.GetPosition(PreviewHost);
            _panStartX = _panX;
            _panStartY = _panY;
            PreviewHost.Cursor = System.Windows.Input.Cursors.SizeAll;
            e.Handled = true;
        }

        private void Preview_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning) return;
            var p = e.GetPosition(PreviewHost);
            // e.g. a drag begun with pan 20 at x = 100 gives pan 50 when the pointer reaches x =
            // 130.
            _panX = _panStartX + (p.X - _panStart.X);
            _panY = _panStartY + (p.Y - _panStart.Y);
            ApplyPreviewTransform();
        }

        private void Preview_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Mouse ups without a drag are left for other handlers.
            if (!_isPanning) return;
            _isPanning = false;
            PreviewHost.Cursor = System.Windows.Input.Cursors.Arrow;
            e.Handled = true;
        }

        /// <summary>上一页</summary>
        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_previewInfo == null || _previewInfo.PageCount == 0) return;
            // Adding PageCount keeps the value non-negative: from page 0 of 10, (0 - 1 + 10) % 10
            // = 9, the last page.
            _currentPageIndex = (_currentPageIndex - 1 + _previewInfo.PageCount) % _previewInfo.PageCount;
            ShowPagePreview(_currentPageIndex);
        }

        /// <summary>下一页</summary>
        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_previewInfo == null || _previewInfo.PageCount == 0) return;
            // From the last page this wraps to index 0.
            _currentPageIndex = (_currentPageIndex + 1) % _previewInfo.PageCount;
            ShowPagePreview(_currentPageIndex);
        }

        /// <summary>显示指定页预览</summary>
        private void ShowPagePreview(int pageIndex)
        {
            // With no file or unreadable info the image is cleared.
            if (_previewFile == null || _previewInfo == null)
            {
                PagePreviewImage.Source = null;
                TxtPageNav.Text = "未选择文件";
                return;
            }
            // An out-of-range index leaves the current image as it is.
            if (pageIndex < 0 || pageIndex >= _previewInfo.PageCount) return;

            try
            {
                // The view model renders into a System.Drawing bitmap, which goes through a PNG in
                // memory to become a WPF image.
                var bmp = PdfViewModel.RenderPage(_previewFile, pageIndex, 150);
                if (bmp == null) { PagePreviewImage.Source = null; TxtPageNav.Text = "预览失败"; return; }

                using var ms = new System.IO.MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image survives the stream's
                // disposal, and Freeze makes it read-only.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                PagePreviewImage.Source = bi;
                bmp.Dispose();

                // Each new page starts centered but keeps the current zoom.
                _panX = 0; _panY = 0;
                ApplyPreviewTransform();

                // The removed marker shows only when the previewed file is also the one listed in
                // the page list.
                bool isRemoved = _currentMergeFile == _previewFile &&
                    _removedPages.TryGetValue(_currentMergeFile!, out var removedSet) &&
                    removedSet.Contains(pageIndex);
                TxtPageNav.Text = $"{pageIndex + 1} / {_previewInfo.PageCount}{(isRemoved ? "  🗑已删除" : "")}";
            }
            catch (Exception ex) { Log("预览失败: " + ex.Message); }
        }

        private void UpdateMergeInfo()
        {
            var total = 0;
            // Files whose info can't be read add nothing to the total.
            foreach (var f in _mergeFiles) { var info = PdfViewModel.GetPdfInfo(f); if (info != null) total += info.PageCount; }
            Log($"文件列表: {_mergeFiles.Count} 个文件，共 {total} 页");
        }
    }
}
