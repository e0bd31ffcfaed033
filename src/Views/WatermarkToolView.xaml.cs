/*
 * Runs a batch watermark tool in WPF with two modes. In station mode, each subfolder of a main
 * folder is a station, matched to rows of an imported spreadsheet. In flat mode, each photo in one
 * folder gets its own row. Handlers copy control values into a shared WatermarkViewModel, which
 * scans, builds text and renders, and results appear as a preview image and a newest-first log.
 * Control changes reach the preview through a debounce, and UpdateStyle copies the remaining
 * controls into the view model before every render or batch run. Batch runs pass license checks
 * first, then run under a cancellation source that the Stop button trips, with progress reported
 * back on the UI thread.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClosedXML.Excel;
using LanriVik.Services;
using LanriVik.ViewModels;

namespace LanriVik.Views
{
    public partial class WatermarkToolView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Shared state for every handler: folder, template, stations, flat photos, style and
        /// output settings. Clear_Click swaps in a fresh instance, so handlers read this field each
        /// time rather than keeping their own reference.
        /// </summary>
        private WatermarkViewModel _vm = new WatermarkViewModel();
        /// <summary>
        /// A new source is created at the start of each batch run, and Stop_Click cancels whichever
        /// one was created last; it is null until the first run.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Holds the latest debounce timer so the next control change can stop it before it fires.
        /// </summary>
        private DispatcherTimer? _previewDebounce;
        /// <summary>
        /// Preview position in the flat photo list, kept here because station mode uses the view
        /// model's own index; UpdateFlatPreview clamps it into range.
        /// </summary>
        private int _flatPreviewIndex;

        public WatermarkToolView()
        {
            // The controls must exist before fonts are added to the font list and before Log
            // writes to the status box.
            InitializeComponent();
            LoadSystemFonts();
            // Because Log puts each new line on top, the guide reads bottom-up in the box: the
            // closing separator ends up first and the heading last.
            Log("=== 批量水印使用指南 ===");
            Log("第1步: 选择主文件夹（包含多个子文件夹）");
            Log("第2步: 点「下载模板」获取 Excel 模板，填写经纬度");
            Log("第3步: 导入填好的表格，系统自动匹配站名");
            Log("第4步: 调整水印设置，右侧预览实时更新");
            Log("第5步: 选择输出目录，点「开始处理」");
            Log("========================");
        }

        /// <summary>
        /// Fills the font list from the fonts installed on the machine, in name order, so
        /// UpdateStyle can pass the selected name straight to the renderer.
        /// </summary>
        private void LoadSystemFonts()
        {
            // The installed-font collection is disposable, hence the using; only the family names
            // are kept.
            using var installed = new System.Drawing.Text.InstalledFontCollection();
            foreach (var f in installed.Families.OrderBy(f => f.Name))
                CmbFont.Items.Add(f.Name);
            // Default: select Microsoft YaHei if available
            int yaheiIdx = CmbFont.Items.IndexOf("Microsoft YaHei");
            // Falls back to the first name in sorted order when the preferred YaHei family is not
            // installed.
            CmbFont.SelectedIndex = yaheiIdx >= 0 ? yaheiIdx : 0;
        }

        /// <summary>
        /// Timestamps a message and keeps at most 100 lines in the status box.
        /// </summary>
        private void Log(string msg)
        {
            // Guards against calls made before the text box exists while the XAML is loading.
            if (TxtStatusLog == null) return;
            var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
            // Prepend so newest shows at top
            TxtStatusLog.Text = line + "\n" + TxtStatusLog.Text;
            // Trim if too long
            var lines = TxtStatusLog.Text.Split('\n');
            // With 100 lines already shown, a new message makes 101 after prepending, and
            // Take(100) drops the oldest line at the bottom.
            if (lines.Length > 100)
                TxtStatusLog.Text = string.Join('\n', lines.Take(100));
        }

        /// <summary>
        /// Picks the station-mode main folder, scans it, then rebuilds the watermark text and the
        /// preview from the new station list.
        /// </summary>
        private async void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "选择主文件夹（包含多个子文件夹）" };

            if (dialog.ShowDialog() != true) return;

            // The path is stored in the view model before the scan, which reads FolderPath.
            _vm.FolderPath = dialog.FolderName;
            TxtFolder.Text = dialog.FolderName;

            Log($"正在扫描文件夹: {dialog.FolderName}");

            // Scan in background to avoid UI freeze
            await Task.Run(() => _vm.ScanFolder());
            // Execution is back on the UI thread after the await, so the log and the controls can
            // be touched here.
            Log($"扫描完成: {_vm.Stations.Count} 个站");

            // Regenerates the watermark text for the new stations, replacing whatever the box
            // held.
            AutoFillWatermark();
            if (_vm.Stations.Count > 0) UpdatePreview();
        }

        /// <summary>
        /// Imports the spreadsheet whose rows feed the column placeholders, then regenerates the
        /// watermark text so it matches the new headers.
        /// </summary>
        private void BrowseTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Excel/CSV (*.xlsx;*.csv)|*.xlsx;*.csv"
            };

            if (dialog.ShowDialog() != true) return;

            // Read template (auto-detect headers)
            _vm.Template = TemplateReader.Read(dialog.FileName);
            // Only the file name is shown; the view does not keep the full path.
            TxtTemplate.Text = Path.GetFileName(dialog.FileName);

            Log($"已导入表格: {Path.GetFileName(dialog.FileName)} ({_vm.Template.Count} 行数据)");

            AutoFillWatermark();
            // There is no preview until a folder has produced stations, since the preview renders
            // a station's first image.
            if (_vm.Stations.Count > 0) UpdatePreview();
        }

        /// <summary>
        /// Writes a three-column workbook with one row per scanned station, for the user to fill in
        /// and import back through BrowseTemplate_Click.
        /// </summary>
        private void DownloadTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The station names come from the scan, so without stations there is nothing to
            // export.
            if (_vm.Stations.Count == 0)
            {
                MessageBox.Show("请先选择主文件夹", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Export mini template: only 站名, 经度, 纬度
            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "水印模板.xlsx"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                using var workbook = new XLWorkbook();
                var ws = workbook.Worksheets.Add("水印数据");

                ws.Cell(1, 1).Value = "站名";
                ws.Cell(1, 2).Value = "经度";
                ws.Cell(1, 3).Value = "纬度";

                // Only the header row is bold; data starts on row 2.
                ws.Range(1, 1, 1, 3).Style.Font.SetBold();

                // Row i + 2 holds station i. With three stations, the names land in rows 2, 3 and
                // 4, and the longitude and latitude cells stay blank for the user.
                for (int i = 0; i < _vm.Stations.Count; i++)
                {
                    ws.Cell(i + 2, 1).Value = _vm.Stations[i].FolderName;
                }

                // Widens the columns to fit the longest station name before saving.
                ws.Columns().AdjustToContents();
                workbook.SaveAs(dialog.FileName);

                Log($"模板已导出: {dialog.FileName} ({_vm.Stations.Count} 个站名)");
                MessageBox.Show($"模板已保存到:\n{dialog.FileName}\n\n请填写经纬度后导入。",
                    "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A failure while building or saving the workbook is only logged, with no dialog
                // shown.
                Log($"导出模板失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a default watermark text from placeholders, one part per line, and writes it to
        /// the template box, discarding any earlier edits.
        /// </summary>
        private void AutoFillWatermark()
        {
            if (_vm.Stations.Count == 0) return;

            var parts = new List<string>();

            // The template only counts when it has at least one data row; an empty import falls
            // back to the folder-name form.
            if (_vm.Template is { Count: > 0 })
            {
                // 有模板：数据是第一行，用 {1} 是安全的（避免日期冲突）
                parts.Add("{1}");
                // The coordinate line refers to columns 2 and 3, so it is added only when the
                // sheet has three or more headers, as the downloaded template does.
                if (_vm.Template.Headers.Count >= 3)
                    parts.Add("经度:{2} 纬度:{3}");
                parts.Add("日期:{date:yyyy-MM-dd}");
            }
            else
            {
                // 无模板：用文件夹名
                parts.Add("{folder}");
                parts.Add("日期:{date:yyyy-MM-dd}");
            }

            // Setting the box text also raises WatermarkTemplate_Changed, which schedules a
            // debounced preview.
            TxtWatermarkTemplate.Text = string.Join("\n", parts);
            _vm.WatermarkTemplate = TxtWatermarkTemplate.Text;
            Log($"水印模板已设置（{_vm.Stations.Count} 个站待处理）");
        }

        /// <summary>
        /// Only batch runs read the output path; cancelling the dialog keeps the previous one.
        /// </summary>
        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "选择输出目录" };
            if (dialog.ShowDialog() == true)
            {
                _vm.OutputPath = dialog.FolderName;
                TxtOutput.Text = dialog.FolderName;
                Log($"输出目录: {dialog.FolderName}");
            }
        }

        /// <summary>
        /// Edits reach the view model at once, but the preview renders only after typing pauses,
        /// through the debounce.
        /// </summary>
        private void WatermarkTemplate_Changed(object sender, TextChangedEventArgs e)
        {
            _vm.WatermarkTemplate = TxtWatermarkTemplate.Text;
            UpdatePreviewDebounced();
        }

        /// <summary>
        /// Passes the picked start date to the view model and rescans on the UI thread. It then
        /// rebuilds the watermark text and renders the preview right away, without the debounce.
        /// </summary>
        private void StartDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A cleared picker has no value, and the previous start date stays in place.
            if (DpStartDate.SelectedDate.HasValue)
            {
                _vm.StartDate = DpStartDate.SelectedDate.Value;
                _vm.ScanFolder();
                AutoFillWatermark();
                UpdatePreview();
                Log($"开始日期: {_vm.StartDate:yyyy-MM-dd}");
            }
        }

        /// <summary>
        /// Accepts only positive whole numbers. Empty, zero, negative or non-numeric text keeps the
        /// previous value, so a half-typed entry does not trigger a rescan.
        /// </summary>
        private void DaysPerStation_Changed(object sender, TextChangedEventArgs e)
        {
            if (int.TryParse(TxtDaysPerStation.Text, out int days) && days > 0)
            {
                _vm.DaysPerStation = days;
                _vm.ScanFolder();
                AutoFillWatermark();
                UpdatePreview();
                Log($"每 {days} 个站 +1天");
            }
        }

        /// <summary>
        /// The chosen font is not stored here; UpdateStyle reads it when the debounced preview
        /// renders.
        /// </summary>
        private void Font_Changed(object sender, SelectionChangedEventArgs e)
            => UpdatePreviewDebounced();

        /// <summary>
        /// Opacity is written straight to the style because UpdateStyle does not read the slider.
        /// </summary>
        private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _vm.Style.Opacity = (float)e.NewValue;
            UpdatePreviewDebounced();
        }

        /// <summary>
        /// Applies the picked size at once. The auto-size entry maps to 0, and an entry that does
        /// not parse as a number leaves the size unchanged; UpdateStyle repeats this mapping before
        /// each render.
        /// </summary>
        private void FontSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Only ComboBoxItem entries are handled; any other selection is ignored and no preview
            // is scheduled.
            if (CmbFontSize.SelectedItem is ComboBoxItem item)
            {
                // Check if auto size
                if (item.Content.ToString() == "自适应")
                    _vm.Style.FontSize = 0;
                else if (float.TryParse(item.Content.ToString(), out float size))
                    _vm.Style.FontSize = size;
                UpdatePreviewDebounced();
            }
        }

        private void Position_Changed(object sender, SelectionChangedEventArgs e)
            => UpdatePreviewDebounced();

        /// <summary>
        /// The clicked element becomes the popup's anchor, so the palette opens under the swatch.
        /// </summary>
        private void ColorPicker_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowColorPopup(sender as FrameworkElement);
        }

        /// <summary>
        /// Builds a new palette popup on every call, with 32 fixed swatches and a hex entry box.
        /// </summary>
        private void ShowColorPopup(FrameworkElement target)
        {
            if (target == null) return;

            // StaysOpen keeps the popup up when focus moves away, so only a swatch or the OK
            // button closes it.
            var popup = new Popup
            {
                PlacementTarget = target,
                Placement = PlacementMode.Bottom,
                AllowsTransparency = true,
                StaysOpen = true
            };

            var colors = new[]
            {
                "#000000", "#404040", "#606060", "#808080", "#A0A0A0", "#C0C0C0", "#E0E0E0", "#FFFFFF",
                "#FF0000", "#FF6600", "#FF9900", "#FFCC00", "#FFFF00", "#CCFF00", "#66FF00", "#00FF00",
                "#00FF66", "#00FFCC", "#00FFFF", "#00CCFF", "#0066FF", "#0000FF", "#6600FF", "#CC00FF",
                "#FF00FF", "#FF0099", "#FF0066", "#FF0033", "#CC0000", "#990000", "#660000", "#330000"
            };

            // Each swatch is 20 pixels plus 2 on each side, 24 in all, so the 200-pixel panel fits
            // eight per row (8 × 24 = 192), and the 32 colours form four rows.
            var panel = new WrapPanel { Width = 200, Margin = new Thickness(8) };
            foreach (var hex in colors)
            {
                var btn = new Button
                {
                    Width = 20, Height = 20,
                    MinWidth = 20, MinHeight = 20,
                    MaxWidth = 20, MaxHeight = 20,
                    Margin = new Thickness(2),
                    Padding = new Thickness(0),
                    Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204)),
                    BorderThickness = new Thickness(1),
                    Tag = hex,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // The lambda captures this iteration's hex and this popup, so each button applies
                // its own colour and closes the popup it sits in.
                btn.Click += (_, _) =>
                {
                    ApplyColor(hex);
                    popup.IsOpen = false;
                };
                panel.Children.Add(btn);
            }

            // Custom color button
            var customPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(8, 4, 0, 8) };
            // The entry box starts at black, not at the current colour.
            var txtBox = new System.Windows.Controls.TextBox { Width = 80, FontSize = 12, Text = "#000000" };
            var btnOk = new Button { Content = "确定", Padding = new Thickness(8, 2, 8, 2), FontSize = 12 };
            btnOk.Click += (_, _) =>
            {
                // Only text of the form '#' plus six characters is passed on, and anything else
                // just closes the popup. ApplyColor then drops text whose six characters are not
                // hex digits.
                if (!string.IsNullOrEmpty(txtBox.Text) && txtBox.Text.StartsWith('#') && txtBox.Text.Length == 7)
                    ApplyColor(txtBox.Text);
                popup.IsOpen = false;
            };
            customPanel.Children.Add(new TextBlock { Text = "自定义:", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            customPanel.Children.Add(txtBox);
            customPanel.Children.Add(btnOk);

            var outer = new StackPanel { Children = { panel, customPanel }, Background = System.Windows.Media.Brushes.White };
            var border = new System.Windows.Controls.Border
            {
                Child = outer,
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            popup.Child = border;
            popup.IsOpen = true;
        }

        /// <summary>
        /// Parses a '#RRGGBB' string into the style's text colour and the swatch on the page, then
        /// re-renders at once instead of through the debounce.
        /// </summary>
        private void ApplyColor(string hex)
        {
            // A bad pair makes Convert throw before anything is assigned, so the catch leaves both
            // the style colour and the swatch unchanged.
            try
            {
                // Each channel is a two-digit hex pair: '#336699' gives r = 51, g = 102, b = 153.
                var r = Convert.ToInt32(hex.Substring(1, 2), 16);
                var g = Convert.ToInt32(hex.Substring(3, 2), 16);
                var b = Convert.ToInt32(hex.Substring(5, 2), 16);
                _vm.Style.TextColor = System.Drawing.Color.FromArgb(r, g, b);
                // Clear_Click reads this swatch brush to carry the colour into a new view model.
                ColorPreview.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
                UpdatePreview();
            }
            catch { }
        }

        /// <summary>
        /// Flips the settings panel between shown and collapsed and switches the arrow glyph to
        /// match.
        /// </summary>
        private void ToggleSettings(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SettingsPanel.Visibility == Visibility.Collapsed)
            {
                SettingsPanel.Visibility = Visibility.Visible;
                SettingsToggleIcon.Text = "▼";
            }
            else
            {
                SettingsPanel.Visibility = Visibility.Collapsed;
                SettingsToggleIcon.Text = "▶";
            }
        }

        /// <summary>
        /// Each call stops the pending timer and starts a new 300 ms one, so only the last change
        /// in a burst renders. Changes at 0, 100 and 200 ms give one render at about 500 ms.
        /// </summary>
        private void UpdatePreviewDebounced()
        {
            _previewDebounce?.Stop();
            _previewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _previewDebounce.Tick += (_, _) =>
            {
                // Stopping after the first tick keeps the timer from re-rendering every 300 ms.
                _previewDebounce.Stop();
                UpdatePreview();
            };
            _previewDebounce.Start();
        }

        /// <summary>
        /// Renders the current station's first image with its watermark text into the preview pane
        /// and updates both captions.
        /// </summary>
        private void UpdatePreview()
        {
            if (_vm.Stations.Count == 0) return;
            // The index can be past the end after a rescan yields fewer stations; the preview then
            // restarts at the first station.
            if (_vm.CurrentStationIndex >= _vm.Stations.Count)
                _vm.CurrentStationIndex = 0;

            var station = _vm.Stations[_vm.CurrentStationIndex];
            // Fills the station's image list before it is read below.
            _vm.LoadStationImages(station);

            // A station without images, or one with blank watermark text, leaves the previous
            // preview and captions on screen.
            if (station.Images.Count == 0) return;

            var imagePath = station.Images[0];
            // The row data fetched for this station is passed with the station to
            // BuildWatermarkText to fill the placeholders.
            var rowData = _vm.GetRowData(station);
            var text = _vm.BuildWatermarkText(station, rowData);

            if (string.IsNullOrWhiteSpace(text)) return;

            // Copies the current controls into the view model so the preview uses the same
            // settings a batch run would.
            UpdateStyle();

            var preview = _vm.GenerateWatermarkedImage(imagePath, text);
            if (preview != null)
            {
                // The bitmap becomes a frozen WPF image that holds its own pixels, so the original
                // can be disposed right after.
                PreviewImage.Source = BitmapToImageSource(preview);
                preview.Dispose();
            }

            // The counter is one-based: index 0 of 12 stations shows as 1/12.
            TxtPreviewInfo.Text = $"{station.FolderName} ({_vm.CurrentStationIndex + 1}/{_vm.Stations.Count})";
            TxtStationInfo.Text = $"站名: {station.FolderName}  图片: {station.Images.Count}张  日期: {station.Date:yyyy-MM-dd}";
        }

        /// <summary>
        /// Steps back one item in whichever list the current mode uses. At the first item nothing
        /// changes, so there is no wrap-around.
        /// </summary>
        private void PrevStation_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.Mode == 1)
            {
                // Flat mode
                if (_flatPreviewIndex > 0)
                {
                    _flatPreviewIndex--;
                    UpdateFlatPreview();
                }
            }
            else
            {
                if (_vm.CurrentStationIndex > 0)
                {
                    _vm.CurrentStationIndex--;
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Steps forward one item. The last index is Count - 1, so with 10 photos it stops at index
        /// 9.
        /// </summary>
        private void NextStation_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.Mode == 1)
            {
                // Flat mode
                if (_flatPreviewIndex < _vm.FlatPhotos.Count - 1)
                {
                    _flatPreviewIndex++;
                    UpdateFlatPreview();
                }
            }
            else
            {
                if (_vm.CurrentStationIndex < _vm.Stations.Count - 1)
                {
                    _vm.CurrentStationIndex++;
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Copies every style control except colour and opacity into the view model; it runs before
        /// each render and each batch run.
        /// </summary>
        private void UpdateStyle()
        {
            // With nothing selected, the YaHei family name is used.
            _vm.Style.FontFamily = CmbFont.SelectedItem?.ToString() ?? "Microsoft YaHei";

            if (CmbFontSize.SelectedItem is ComboBoxItem sizeItem)
            {
                if (sizeItem.Content.ToString() == "自适应")
                    _vm.Style.FontSize = 0; // 0 means auto size
                else if (float.TryParse(sizeItem.Content.ToString(), out float size))
                    _vm.Style.FontSize = size; // Use preset value directly
            }

            // The two checkboxes combine as flags: both ticked gives Bold | Italic, and neither
            // gives Regular.
            _vm.Style.FontStyle = (ChkBold.IsChecked == true ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular)
                | (ChkItalic.IsChecked == true ? System.Drawing.FontStyle.Italic : System.Drawing.FontStyle.Regular);

            // Outline choice 1 gives a 2-pixel black outline and choice 2 a 2-pixel white one; any
            // other choice gives no outline.
            _vm.Style.OutlineWidth = CmbOutline.SelectedIndex switch { 1 => 2, 2 => 2, _ => 0 };
            _vm.Style.OutlineColor = CmbOutline.SelectedIndex == 2 ? System.Drawing.Color.White : System.Drawing.Color.Black;

            // The first position entry maps to 1. With no selection, SelectedIndex is -1 and the
            // position becomes 0.
            _vm.Position = CmbPosition.SelectedIndex + 1;

            // Non-numeric margin text keeps the last value, and negative values are raised to 0.
            if (int.TryParse(TxtMargin.Text, out int margin))
                _vm.Margin = Math.Max(0, margin);

            // Quality is held between 1 and 100, so 150 becomes 100 and 0 becomes 1. Unparsable
            // text keeps the last value.
            if (int.TryParse(TxtQuality.Text, out int quality))
                _vm.Quality = Math.Clamp(quality, 1, 100);
        }

        /// <summary>
        /// Shows the panel for the selected mode and sets the view model's mode, 0 for stations and
        /// 1 for flat. Clear_Click also calls it to copy the mode into a fresh view model.
        /// </summary>
        private void Mode_Changed(object sender, RoutedEventArgs e)
        {
            // The radio buttons can raise this while the XAML is still loading, before both panels
            // exist.
            if (StationModePanel == null || FlatModePanel == null) return;

            if (RbStationMode.IsChecked == true)
            {
                StationModePanel.Visibility = Visibility.Visible;
                FlatModePanel.Visibility = Visibility.Collapsed;
                _vm.Mode = 0;
            }
            else
            {
                StationModePanel.Visibility = Visibility.Collapsed;
                FlatModePanel.Visibility = Visibility.Visible;
                _vm.Mode = 1;
            }
        }

        /// <summary>
        /// Flat mode shares FolderPath with station mode, so a folder picked here also replaces the
        /// station folder path.
        /// </summary>
        private void FlatFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "选择照片文件夹" };
            if (dialog.ShowDialog() != true) return;

            _vm.FolderPath = dialog.FolderName;
            TxtFlatFolder.Text = dialog.FolderName;
            // The flat scan runs on the UI thread, unlike the station-mode scan.
            _vm.ScanFlatFolder();
            Log($"已扫描文件夹: {_vm.FlatPhotos.Count} 张照片");
        }

        /// <summary>
        /// Needs a scanned photo list; the view model builds the workbook itself.
        /// </summary>
        private void ExportFlatTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.FlatPhotos.Count == 0)
            {
                MessageBox.Show("请先选择照片文件夹", "提示");
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "水印模板.xlsx"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                _vm.ExportFlatTemplate(dialog.FileName);
                Log($"模板已导出: {dialog.FileName} ({_vm.FlatPhotos.Count} 张照片)");
                MessageBox.Show($"模板已保存到:\n{dialog.FileName}\n\n请填写水印信息后导入。", "成功");
            }
            catch (Exception ex)
            {
                Log($"导出失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Needs only a folder path, which either folder picker sets.
        /// </summary>
        private void ImportFlatTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_vm.FolderPath))
            {
                MessageBox.Show("请先选择照片文件夹", "提示");
                return;
            }

            var dialog = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog() != true) return;

            _vm.LoadFlatTemplate(dialog.FileName);
            TxtFlatTemplateInfo.Text = $"已导入: {_vm.FlatPhotos.Count} 张照片";
            Log($"模板已导入: {_vm.FlatPhotos.Count} 张照片的水印信息");

            // The preview opens at the last viewed index, clamped into the new list.
            if (_vm.FlatPhotos.Count > 0)
                UpdateFlatPreview();
        }

        /// <summary>
        /// Renders the selected flat photo with its own row's watermark into the preview pane.
        /// </summary>
        private void UpdateFlatPreview()
        {
            if (_vm.FlatPhotos.Count == 0) return;
            // Keeps the index valid after the list shrinks: index 7 with 5 photos becomes 4.
            _flatPreviewIndex = Math.Clamp(_flatPreviewIndex, 0, _vm.FlatPhotos.Count - 1);

            var photo = _vm.FlatPhotos[_flatPreviewIndex];

            // Check file exists
            if (!File.Exists(photo.FilePath))
            {
                // A missing file is logged, and the earlier preview stays on screen.
                Log($"文件不存在: {photo.FilePath}");
                return;
            }

            UpdateStyle();
            var preview = _vm.GenerateFlatWatermark(photo.FilePath, photo);
            if (preview != null)
            {
                PreviewImage.Source = BitmapToImageSource(preview);
                preview.Dispose();
            }

            TxtPreviewInfo.Text = $"{photo.FileName} ({_flatPreviewIndex + 1}/{_vm.FlatPhotos.Count})";
        }

        /// <summary>
        /// Entry point for both modes: reads the overwrite and format choices, then runs either the
        /// flat batch or the station batch.
        /// </summary>
        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            _vm.OverwriteMode = RbOverwrite.IsChecked == true;
            // The combo item's text is used as the format; with no item selected, the format is
            // empty.
            _vm.OutputFormat = (CmbFormat.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

            if (_vm.Mode == 1)
            {
                // Flat mode
                StartFlatMode();
                // StartFlatMode does its own checks and awaits its own work. Control returns here
                // once it reaches its first await or finishes.
                return;
            }

            // Copy mode needs an output folder; overwrite mode writes back over the source files
            // instead.
            if (!_vm.OverwriteMode && string.IsNullOrEmpty(_vm.OutputPath))
            {
                MessageBox.Show("请选择输出目录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The confirmation comes before the station check, so overwrite mode asks even when no
            // folder has been chosen yet.
            if (_vm.OverwriteMode && MessageBox.Show(
                "覆盖模式将直接修改原文件，无法撤销！确定继续吗？",
                "警告", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            if (_vm.Stations.Count == 0)
            {
                MessageBox.Show("请先选择主文件夹", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Free version limit: 50 stations (allow one full trial run)
            if (!LicenseService.Instance.IsPro)
            {
                // Without Pro, one trial run of at most 50 stations is allowed. Once the trial is
                // used, every later run is refused before any work starts.
                if (LicenseService.Instance.HasUsedFreeTrial)
                {
                    var msg = "免费版试用已结束，请升级 Pro 版继续使用批量水印功能。";
                    MessageBox.Show(msg, "需要 Pro 版", MessageBoxButton.OK, MessageBoxImage.Information);
                    Log(msg);
                    return;
                }
                else if (_vm.Stations.Count > 50)
                {
                    var msg = $"免费版限制: 每次最多处理 50 个站，升级 Pro 解锁无限量。";
                    MessageBox.Show(msg, "免费版限制", MessageBoxButton.OK, MessageBoxImage.Information);
                    Log(msg);
                    return;
                }
            }

            // Brings the view model in line with the controls just before the run.
            UpdateStyle();

            // Each run gets a new source, so a Stop aimed at an earlier run cannot cancel this
            // one.
            _cts = new CancellationTokenSource();
            // Start stays disabled until the finally block, so a second run cannot begin while
            // this one is awaited.
            BtnStart.IsEnabled = false;
            BtnStop.IsEnabled = true;

            Log($"开始批量处理: {_vm.Stations.Count} 个站");

            // A Progress<T> created on the UI thread posts its callback there, so the bar and
            // label can be set even when reports come from a worker.
            var progress = new Progress<WatermarkProgress>(p =>
            {
                ProgressBar.Maximum = p.Total;
                ProgressBar.Value = p.Current;
                TxtProgress.Text = $"正在处理: {p.CurrentStation}/{p.CurrentFile} ({p.Current}/{p.Total})";
            });

            try
            {
                var result = await _vm.ProcessBatch(progress, _cts.Token);
                TxtProgress.Text = $"完成: 成功 {result.Success}, 失败 {result.Failed}" +
                    (result.Cancelled ? " (已取消)" : "");
                // Once ProcessBatch returns, a non-Pro license has its trial marked used, even
                // when the result reports cancellation. If ProcessBatch throws, the trial stays
                // unused.
                Log($"批量处理完成: 成功 {result.Success}, 失败 {result.Failed}" +
                    (result.Cancelled ? " (已取消)" : ""));

                // 标记免费试用已使用
                if (!LicenseService.Instance.IsPro)
                    LicenseService.Instance.MarkFreeTrialUsed();
            }
            finally
            {
                // This runs on success and on any exception, so the buttons are restored either
                // way.
                BtnStart.IsEnabled = true;
                BtnStop.IsEnabled = false;
            }
        }

        /// <summary>
        /// Cancels the most recent run's token. Before any run, _cts is null and only the log line
        /// is written.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            Log("正在停止...");
        }

        /// <summary>
        /// Flat-mode version of the station run: checks, confirmation, then ProcessFlatBatch on a
        /// pool thread.
        /// </summary>
        private async void StartFlatMode()
        {
            if (_vm.FlatPhotos.Count == 0)
            {
                MessageBox.Show("请先导入模板", "提示");
                return;
            }

            // Free version limit: 50 files (allow one full trial run)
            if (!LicenseService.Instance.IsPro)
            {
                // The same trial rule as station mode, counted in photos: at most 50, in one run.
                if (LicenseService.Instance.HasUsedFreeTrial)
                {
                    var msg = "免费版试用已结束，请升级 Pro 版继续使用批量水印功能。";
                    MessageBox.Show(msg, "需要 Pro 版", MessageBoxButton.OK, MessageBoxImage.Information);
                    Log(msg);
                    return;
                }
                else if (_vm.FlatPhotos.Count > 50)
                {
                    var msg = $"免费版限制: 每次最多处理 50 张图片，升级 Pro 解锁无限量。";
                    MessageBox.Show(msg, "免费版限制", MessageBoxButton.OK, MessageBoxImage.Information);
                    Log(msg);
                    return;
                }
            }
            // Here the license checks come before the output-folder check and the overwrite
            // prompt, the reverse of station mode's order.
            if (!_vm.OverwriteMode && string.IsNullOrEmpty(_vm.OutputPath))
            {
                MessageBox.Show("请选择输出目录", "提示");
                return;
            }

            if (_vm.OverwriteMode && MessageBox.Show(
                "覆盖模式将直接修改原文件，无法撤销！确定继续吗？",
                "警告", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            UpdateStyle();

            _cts = new CancellationTokenSource();
            BtnStart.IsEnabled = false;
            BtnStop.IsEnabled = true;

            Log($"开始批量处理: {_vm.FlatPhotos.Count} 张照片");

            var progress = new Progress<WatermarkProgress>(p =>
            {
                ProgressBar.Maximum = p.Total;
                ProgressBar.Value = p.Current;
                TxtProgress.Text = $"正在处理: {p.CurrentFile} ({p.Current}/{p.Total})";
            });

            try
            {
                // ProcessFlatBatch runs on a pool thread and reads the view model from there; its
                // per-file reports reach the UI through progress.
                var result = await Task.Run(() => ProcessFlatBatch(progress, _cts.Token));
                TxtProgress.Text = $"完成: 成功 {result.Success}, 失败 {result.Failed}" +
                    (result.Cancelled ? " (已取消)" : "");
                Log($"批量处理完成: 成功 {result.Success}, 失败 {result.Failed}" +
                    (result.Cancelled ? " (已取消)" : ""));

                // 标记免费试用已使用
                if (!LicenseService.Instance.IsPro)
                    LicenseService.Instance.MarkFreeTrialUsed();
            }
            catch (OperationCanceledException)
            {
                // Cancellation throws out of ProcessFlatBatch, so no counts are shown and the
                // trial is not marked used.
                TxtProgress.Text = "已取消";
                Log("批量处理已取消");
            }
            finally
            {
                BtnStart.IsEnabled = true;
                BtnStop.IsEnabled = false;
            }
        }

        /// <summary>
        /// Watermarks and saves each flat photo in list order, counting successes and failures; it
        /// runs off the UI thread.
        /// </summary>
        private WatermarkResult ProcessFlatBatch(IProgress<WatermarkProgress>? progress, CancellationToken ct)
        {
            var result = new WatermarkResult();
            int total = _vm.FlatPhotos.Count;
            var errors = new List<string>();

            for (int i = 0; i < total; i++)
            {
                // Cancellation is checked once per photo before it starts, so a Stop takes effect
                // after the current file. The throw also skips the error summary below.
                ct.ThrowIfCancellationRequested();
                var photo = _vm.FlatPhotos[i];

                try
                {
                    if (!File.Exists(photo.FilePath))
                    {
                        errors.Add($"{photo.FileName}: 文件不存在");
                        result.Failed++;
                        continue;
                    }

                    // The rendered bitmap is disposed at the end of each iteration, whether the
                    // save succeeds or not.
                    using var bitmap = _vm.GenerateFlatWatermark(photo.FilePath, photo);
                    if (bitmap == null)
                    {
                        errors.Add($"{photo.FileName}: 图片加载失败");
                        result.Failed++;
                        continue;
                    }

                    string outputPath;
                    if (_vm.OverwriteMode)
                    {
                        // Overwrite mode saves back onto the source path.
                        outputPath = photo.FilePath;
                    }
                    else
                    {
                        // Copies get a suffix and an extension chosen by format. For example,
                        // 'a.png' with format 'jpg' becomes 'a_水印.jpg', and any format other than
                        // jpg or png keeps '.png'.
                        var outName = Path.GetFileNameWithoutExtension(photo.FileName) + "_水印";
                        var ext = _vm.OutputFormat == "jpg" ? ".jpg" :
                                  _vm.OutputFormat == "png" ? ".png" :
                                  Path.GetExtension(photo.FileName);
                        outputPath = Path.Combine(_vm.OutputPath, $"{outName}{ext}");
                    }

                    // A false return from SaveImage counts as a failure, just like a thrown
                    // exception.
                    if (!ImageProcessor.SaveImage(bitmap, outputPath, _vm.Quality))
                    {
                        errors.Add($"{photo.FileName}: 保存失败");
                        result.Failed++;
                    }
                    else
                    {
                        result.Success++;
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"{photo.FileName}: {ex.Message}");
                    result.Failed++;
                }
                finally
                {
                    // The finally block also runs after each continue, so every photo, failed or
                    // not, advances the count.
                    progress?.Report(new WatermarkProgress
                    {
                        Current = i + 1, Total = total,
                        CurrentFile = photo.FileName, CurrentStation = ""
                    });
                }
            }

            if (errors.Count > 0)
            {
                // At most 20 failures are listed; with 25 errors, the message shows 20 of them and
                // a line saying 5 more.
                var errorMsg = $"失败文件 ({errors.Count}):\n{string.Join("\n", errors.Take(20))}";
                if (errors.Count > 20) errorMsg += $"\n... 还有 {errors.Count - 20} 个";
                // Log writes to a WPF text box, so it has to run on the UI thread through the
                // dispatcher.
                Dispatcher.Invoke(() => Log(errorMsg));
            }

            return result;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // A new view model drops the folder, template, stations, flat photos and output path.
            // The styling controls keep their values: UpdateStyle copies the ones it reads back in
            // before the next render or run, and the mode, colour, opacity, start date and days
            // per station that the controls show are handed over here.
            _vm = new WatermarkViewModel();
            Mode_Changed(sender, e);
            if (ColorPreview.Background is SolidColorBrush colorBrush)
                _vm.Style.TextColor = System.Drawing.Color.FromArgb(colorBrush.Color.R, colorBrush.Color.G, colorBrush.Color.B);
            _vm.Style.Opacity = (float)SliderOpacity.Value;
            // These handlers read their controls, not their event args; with no folder, their
            // rescan finds no stations.
            StartDate_Changed(sender, null!);
            DaysPerStation_Changed(sender, null!);
            // Resets flat paging so the next import previews from the first photo.
            _flatPreviewIndex = 0;
            TxtFlatFolder.Text = "";
            TxtFlatTemplateInfo.Text = "";
            TxtFolder.Text = "";
            TxtTemplate.Text = "";
            TxtOutput.Text = "";
            TxtWatermarkTemplate.Text = "";
            // Only the display is cleared; the log keeps its history and gains one more line.
            PreviewImage.Source = null;
            TxtPreviewInfo.Text = "";
            TxtStationInfo.Text = "";
            TxtProgress.Text = "已清除";
            ProgressBar.Value = 0;
            Log("已清除所有数据");
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF image by encoding it as PNG in memory and decoding it
        /// back. It returns null on any failure, which leaves the preview empty.
        /// </summary>
        private static BitmapSource? BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            try
            {
                using var ms = new MemoryStream();
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;

                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the stream can be disposed
                // when the method exits.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                // Freezing makes the image read-only and usable from any thread.
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }
    }
}
