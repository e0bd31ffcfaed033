/*
 * A WPF control that runs two workflows on a Leaflet map hosted in WebView2. The first turns an
 * imported Excel sheet of coordinates into map markers and a KML file; the second matches each
 * query point from one sheet to its nearest points in a second sheet. Imported rows are kept in
 * fields as lists of column-to-text dictionaries. KmlViewModel does the actual work, and the KML
 * generation and nearest search run on the thread pool. All map drawing goes through CallJs, which
 * first waits for the page's first navigation to finish, and every log line, from the view or the
 * view model, is prepended to both tabs' log boxes.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.Web.WebView2.Core;
using LanriVik.ViewModels;

namespace LanriVik.Views;

public partial class KmlToolView : UserControl
{
    /// <summary>
    /// Owned by this view; its LogCallback is wired in the constructor so view-model messages reach
    /// the log boxes.
    /// </summary>
    private readonly KmlViewModel _vm = new();
    /// <summary>
    /// Replaced with a new source at the start of each KML generation or nearest search, and its
    /// token is handed to the view model.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set once the map page has finished navigating; CallJs checks it before running any script.
    /// </summary>
    private bool _mapReady;
    /// <summary>
    /// Lets CallJs await readiness without polling; RunContinuationsAsynchronously keeps waiting
    /// continuations from running inline inside the NavigationCompleted handler's TrySetResult
    /// call.
    /// </summary>
    private TaskCompletionSource<bool> _mapReadyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Remembered so that LoadIconData can apply the last icon choice once the page has loaded,
    /// even if the user picked it before the map was ready.
    /// </summary>
    private string _currentIconType = "shape_marker";
    /// <summary>
    /// Rows of the KML tab's first sheet, each keyed by header text; null until a file is imported.
    /// </summary>
    private List<Dictionary<string, string>>? _kmlData;
    /// <summary>
    /// Rows from sheet index 0 of the nearest-match workbook (query points).
    /// </summary>
    private List<Dictionary<string, string>>? _queryData;
    /// <summary>
    /// Rows from sheet index 1 of the nearest-match workbook (data source).
    /// </summary>
    private List<Dictionary<string, string>>? _sourceData;
    /// <summary>
    /// Last search result, used by the map preview and both exports; null until the first
    /// calculation.
    /// </summary>
    private NearestResult? _nearestResult;

    public KmlToolView()
    {
        InitializeComponent();
        // GenerateKml runs inside Task.Run and may log from a worker thread, so the callback
        // marshals onto the UI thread before Log touches the text boxes.
        _vm.LogCallback = msg => Dispatcher.Invoke(() => Log(msg));
        // Loaded comes again each time the tab is shown; a map that is already up is kept.
        Loaded += (_, _) => { if (!_mapReady) InitMap(); };
    }

    /// <summary>
    /// async void event-style method: every failure is caught and logged here, because nothing
    /// awaits it.
    /// </summary>
    private async void InitMap()
    {
        try
        {
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "map", "leaflet_map.html");
            // If the page file is missing the map never becomes ready, so each later CallJs waits
            // out its ten-second limit and returns an empty string.
            if (!File.Exists(htmlPath)) { Log($"地图文件不存在: {htmlPath}"); return; }

            // CoreWebView2 is null until this completes, so the handler and host mapping below
            // must come after it.
            await MapWebView.EnsureCoreWebView2Async();
            // Attached before Navigate so the first completion is not missed; it then pushes icons
            // to the freshly loaded page.
            MapWebView.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                _mapReady = true;
                _mapReadyTcs.TrySetResult(true);
                await LoadIconData();
            };
            // The map folder is served under an invented https host name, not as a file:// page,
            // so the tile requests carry a Referer (OSM refuses tiles without one).
            MapWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("lanrivik-map.example",
                Path.GetDirectoryName(htmlPath)!, CoreWebView2HostResourceAccessKind.Allow);
            MapWebView.CoreWebView2.Navigate("https://lanrivik-map.example/leaflet_map.html");
        }
        catch (Exception ex) { Log($"地图初始化失败: {ex.Message}"); }
    }

    /// <summary>
    /// Reads every shape_*.png in the icon folder into a name-to-data-URI map. For example,
    /// shape_marker.png becomes key "shape_marker". The map is sent to the page, and then the
    /// current icon is selected and redrawn.
    /// </summary>
    private async Task LoadIconData()
    {
        try
        {
            // 图标在程序目录下的 Assets/icons/maki
            var iconDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "icons", "maki");
            Log($"加载图标目录: {iconDir}");
            if (!Directory.Exists(iconDir)) { Log($"图标目录不存在!"); return; }

            var iconData = new Dictionary<string, string>();
            foreach (var file in Directory.GetFiles(iconDir, "shape_*.png"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var bytes = await File.ReadAllBytesAsync(file);
                iconData[name] = "data:image/png;base64," + Convert.ToBase64String(bytes);
            }

            if (iconData.Count == 0) { Log("没有找到 shape_*.png 图标文件!"); return; }
            Log($"加载了 {iconData.Count} 个图标: {string.Join(", ", iconData.Keys)}");

            // The serialized dictionary is a valid JavaScript object literal, so it is spliced
            // straight into the setIcons call.
            var json = JsonSerializer.Serialize(iconData);
            await CallJs($"setIcons({json})");
            await CallJs($"setCurrentIcon('{_currentIconType}')");
            await CallJs($"updateIcons()");
            Log("图标已传给地图");
        }
        catch (Exception ex) { Log($"加载图标失败: {ex.Message}"); }
    }

    /// <summary>
    /// Returns the JSON-encoded result string from ExecuteScriptAsync, or an empty string when the
    /// map is not ready in time or the call throws.
    /// </summary>
    private async Task<string> CallJs(string code)
    {
        // 等地图初始化完成（最多等10秒）
        if (!_mapReady)
        {
            // Waits for whichever comes first, readiness or 10000 ms, and then re-reads the flag
            // to decide whether to give up.
            try { await Task.WhenAny(_mapReadyTcs.Task, Task.Delay(10000)); }
            catch { }
            if (!_mapReady) return "";
        }
        try
        {
            var result = await MapWebView.CoreWebView2.ExecuteScriptAsync(code);
            // Only the first 120 characters of the script are logged, to keep long marker calls
            // from flooding the log.
            if (result.StartsWith("\"Error") || result.StartsWith("Error"))
                Log($"JS错误: {code.Substring(0, Math.Min(code.Length, 120))} => {result}");
            return result;
        }
        catch (Exception ex) { Log($"JS调用失败: {ex.Message}"); return ""; }
    }

    // ========== Tab ==========
    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run while InitializeComponent is still building the tree, before
        // PanelKml exists; the null check skips that call.
        if (PanelKml == null) return;
        PanelKml.Visibility = TabKml.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelNearest.Visibility = TabNearest.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // ========== 图标选择 ==========
    private async void Icon_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The item's Tag holds the icon key sent to the page; items without a string Tag are
        // ignored.
        if (CmbIcon.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            _currentIconType = tag;
            // Before the map is ready, the choice is only stored; LoadIconData applies it after
            // navigation.
            if (_mapReady)
            {
                await CallJs($"setCurrentIcon('{tag}')");
                await CallJs("updateIcons()");
            }
        }
    }

    // ========== 日志 ==========
    private void Log(string msg)
    {
        // Each entry is prepended, so the newest line sits at the top.
        var text = $"[{DateTime.Now:HH:mm:ss}] {msg}\n";
        // Once the text passes 8000 characters it is cut to its first 4000, which keeps the newest
        // entries; the cut may land mid-line.
        if (TxtKmlLog != null) { TxtKmlLog.Text = text + TxtKmlLog.Text; if (TxtKmlLog.Text.Length > 8000) TxtKmlLog.Text = TxtKmlLog.Text[..4000]; }
        if (TxtNearestLog != null) { TxtNearestLog.Text = text + TxtNearestLog.Text; if (TxtNearestLog.Text.Length > 8000) TxtNearestLog.Text = TxtNearestLog.Text[..4000]; }
    }

    // ========== KML 地标 ==========
    private void KmlBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls" };
        if (dlg.ShowDialog() == true)
        {
            TxtKmlFile.Text = dlg.FileName;
            try
            {
                // Sheet index 0 is the only sheet read for the KML workflow.
                var (headers, data) = KmlViewModel.ReadExcel(dlg.FileName, 0);
                _kmlData = data;
                Log($"已导入 {data.Count} 行, 列: {string.Join(", ", headers)}");

                // The first entry's empty Tag means no grouping; KmlGenerate_Click turns it into a
                // null GroupByColumn.
                CmbGroup.Items.Clear();
                CmbGroup.Items.Add(new ComboBoxItem { Content = "不分组", Tag = "" });
                foreach (var h in headers) CmbGroup.Items.Add(new ComboBoxItem { Content = h, Tag = h });
                CmbGroup.SelectedIndex = 0;

                // Detection here is only logged; KmlPreview_Click repeats it on the stored rows.
                var nameCol = KmlViewModel.FindColumn(headers, "name", "名称", "名字", "地址");
                var lonCol = KmlViewModel.FindColumn(headers, "longitude", "经度", "lng", "lon");
                var latCol = KmlViewModel.FindColumn(headers, "latitude", "纬度", "lat");
                Log($"识别: 名称={nameCol ?? "无"} 经度={lonCol ?? "无"} 纬度={latCol ?? "无"}");
            }
            catch (Exception ex) { Log($"导入失败: {ex.Message}"); }
        }
    }

    private void KmlTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "GPS数据模板.xlsx" };
        if (dlg.ShowDialog() == true)
        {
            // Writes a header row and two sample rows so users see the column names that
            // FindColumn recognises.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("数据");
            ws.Cell(1, 1).Value = "名称"; ws.Cell(1, 2).Value = "经度"; ws.Cell(1, 3).Value = "纬度"; ws.Cell(1, 4).Value = "海拔"; ws.Cell(1, 5).Value = "照片(链接地址)"; ws.Cell(1, 6).Value = "备注";
            ws.Range(1, 1, 1, 6).Style.Font.SetBold();
            ws.Cell(2, 1).Value = "测点001"; ws.Cell(2, 2).Value = "111.71995"; ws.Cell(2, 3).Value = "29.01645"; ws.Cell(2, 4).Value = "156"; ws.Cell(2, 5).Value = "https://xxx.com/photo.jpg"; ws.Cell(2, 6).Value = "可自由添加列";
            ws.Cell(3, 1).Value = "测点002"; ws.Cell(3, 2).Value = "111.72500"; ws.Cell(3, 3).Value = "29.02000";
            ws.Columns().AdjustToContents();
            wb.SaveAs(dlg.FileName);
            Log($"模板已保存: {dlg.FileName}");
        }
    }

    /// <summary>在地图上预览导入的数据</summary>
    private async void KmlPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_kmlData == null || _kmlData.Count == 0) { MessageBox.Show("请先导入数据", "提示"); return; }
        Log($"正在预览... 共 {_kmlData.Count} 行数据");
        await CallJs("clearAll()");

        // Headers come from the first row's keys; GetValueOrDefault below covers rows that lack a
        // key.
        var headers = _kmlData[0].Keys.ToList();
        var nameCol = KmlViewModel.FindColumn(headers, "name", "名称", "名字", "地址");
        var lonCol = KmlViewModel.FindColumn(headers, "longitude", "经度", "lng", "lon");
        var latCol = KmlViewModel.FindColumn(headers, "latitude", "纬度", "lat");
        if (lonCol == null || latCol == null) { MessageBox.Show("找不到经度/纬度列"); return; }

        Log($"识别列: 名称={nameCol ?? "无"} 经度={lonCol} 纬度={latCol}");
        var shown = 0;

        foreach (var row in _kmlData)
        {
            var latText = row.GetValueOrDefault(latCol, "");
            var lonText = row.GetValueOrDefault(lonCol, "");
            var lat = KmlViewModel.ParseCoordinate(latText);
            var lon = KmlViewModel.ParseCoordinate(lonText);
            // Rows whose coordinates do not parse are logged and left out of the shown count.
            if (!lat.HasValue || !lon.HasValue)
            { Log($"跳过: lat=[{latText}] lon=[{lonText}]"); continue; }

            // Without a detected name column, every marker gets the same fixed label.
            var name = nameCol != null ? row.GetValueOrDefault(nameCol, "") : "点";
            var desc = $"<b>{EscapeHtml(name)}</b><br/>经度: {lon:F5}<br/>纬度: {lat:F5}";
            // Every other non-blank column is appended to the popup, with header and value
            // HTML-escaped.
            foreach (var h in headers) { if (h == nameCol || h == lonCol || h == latCol) continue; var v = row.GetValueOrDefault(h, ""); if (!string.IsNullOrWhiteSpace(v)) desc += $"<br/><b>{EscapeHtml(h)}:</b> {EscapeHtml(v)}"; }

            // Passing the arguments as a JSON array through apply lets the serializer quote the
            // strings and write the numbers, instead of building the literal by hand.
            var args = JsonSerializer.Serialize(new object[] { name, lat.Value, lon.Value, "source", desc });
            await CallJs($"addMarker.apply(null, {args})");
            shown++;
        }

        await CallJs("fitBounds()");
        // shown counts only the rows that actually produced a marker.
        await CallJs($"setInfoBadge('已加载 {shown} 个标记点')");
        Log($"预览完成: 显示 {shown} 个点");
    }

    private async void KmlGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (_kmlData == null || _kmlData.Count == 0)
        {
            MessageBox.Show("请先导入数据");
            return;
        }

        // The default file name is the layer name plus .kml.
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "KML 文件 (*.kml)|*.kml", FileName = TxtLayerName.Text + ".kml" };
        if (dlg.ShowDialog() != true)
            return;

        // Disabled for the duration of the background run and re-enabled when the result comes
        // back.
        BtnKmlGenerate.IsEnabled = false;
        _cts = new CancellationTokenSource();

        var iconItem = CmbIcon.SelectedItem as ComboBoxItem;
        // Falls back to "red" when no icon item or tag is selected.
        var icon = iconItem?.Tag?.ToString() ?? "red";
        var groupItem = CmbGroup.SelectedItem as ComboBoxItem;
        var group = groupItem?.Tag?.ToString() ?? "";

        var options = new KmlGenerateOptions
        {
            LayerName = TxtLayerName.Text,
            OutputDir = Path.GetDirectoryName(dlg.FileName)!,
            OutputFileName = Path.GetFileName(dlg.FileName),
            IconName = icon,
            GroupByColumn = string.IsNullOrEmpty(group) ? null : group,
            ShowPath = ChkShowPath.IsChecked == true,
        };

        // Runs on the thread pool; the UI stays responsive while the view model writes the file.
        var result = await Task.Run(() => _vm.GenerateKml(_kmlData, options, _cts.Token));

        BtnKmlGenerate.IsEnabled = true;
        if (result.Success)
        {
            TxtKmlStatus.Text = $"完成: {result.PlacemarkCount} 个地标";
            TxtKmlStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(16, 185, 129));
            Log($"KML: {result.OutputPath}");
            Log("图标已内嵌到 KML 文件（单文件自包含），直接发送 KML 即可，任何电脑的 Google Earth 都能显示图标和名字。");

            // 直接在地图上显示生成的点位
            await CallJs("clearAll()");

            // After a successful run, the map is redrawn from the generated placemarks rather than
            // from the raw rows.
            if (result.Placemarks != null)
            {
                foreach (var pm in result.Placemarks)
                {
                    var desc = $"<b>{EscapeHtml(pm.Name)}</b><br/>经度: {pm.Longitude:F5}<br/>纬度: {pm.Latitude:F5}";
                    // Coordinates use InvariantCulture so the decimal separator is always a dot; a
                    // comma would split the JavaScript argument list.
                    await CallJs($"addMarker('{EscapeJs(pm.Name)}', {pm.Latitude.ToString(CultureInfo.InvariantCulture)}, {pm.Longitude.ToString(CultureInfo.InvariantCulture)}, 'source', '{EscapeJs(desc)}')");
                }

                await CallJs("fitBounds()");
            }
        }
        else
        {
            TxtKmlStatus.Text = $"失败: {result.ErrorMessage}";
            TxtKmlStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(239, 68, 68));
        }
    }

    // ========== 距离匹配 ==========
    private void NearestBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls" };
        if (dlg.ShowDialog() != true) return;
        TxtNearestFile.Text = dlg.FileName;

        try
        {
            // 自动识别 Sheet 数量
            var sheetNames = KmlViewModel.GetSheetNames(dlg.FileName);
            // The first sheet holds the query points and the second holds the data source; a
            // workbook with fewer than two sheets is rejected before anything is read.
            if (sheetNames.Count < 2) { MessageBox.Show("Excel 需要至少两个 Sheet（第一个=查询点，第二个=数据源）", "提示"); return; }

            var (headers1, data1) = KmlViewModel.ReadExcel(dlg.FileName, 0);
            _queryData = data1;
            Log($"Sheet1「{sheetNames[0]}」: {data1.Count} 行（查询点）, 列: {string.Join(", ", headers1)}");

            var (headers2, data2) = KmlViewModel.ReadExcel(dlg.FileName, 1);
            _sourceData = data2;
            Log($"Sheet2「{sheetNames[1]}」: {data2.Count} 行（数据源）, 列: {string.Join(", ", headers2)}");
        }
        catch (Exception ex) { Log($"导入失败: {ex.Message}"); }
    }

    private void NearestTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "距离匹配模板.xlsx" };
        if (dlg.ShowDialog() == true)
        {
            // Template layout is left entirely to the view model.
            KmlViewModel.GenerateTemplate(dlg.FileName);
            Log($"模板已保存: {dlg.FileName}");
        }
    }

    private async void NearestCalc_Click(object sender, RoutedEventArgs e)
    {
        if (_queryData == null || _sourceData == null)
        {
            MessageBox.Show("请先导入数据（需要两个 Sheet）");
            return;
        }
        BtnNearestCalc.IsEnabled = false;
        TxtNearestStatus.Text = "计算中...";
        _cts = new CancellationTokenSource();
        // The unit is read when the search starts, and the page badge later reads it back from the
        // result.
        var unit = UnitKm.IsChecked == true ? DistanceUnit.Kilometers : DistanceUnit.Meters;

        _nearestResult = await Task.Run(() => _vm.FindNearest(_queryData, _sourceData, unit, _cts.Token));
        BtnNearestCalc.IsEnabled = true;

        // A successful search immediately draws the result on the map.
        if (_nearestResult.Success)
        {
            TxtNearestStatus.Text = $"完成: {_nearestResult.Matches.Count} 个查询点, 每个最近3个位置";
            TxtNearestStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(16, 185, 129));
            // 自动加载地图预览
            await NearestPreviewToMap();
        }
        else
        {
            TxtNearestStatus.Text = $"失败: {_nearestResult.ErrorMessage}";
            TxtNearestStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(239, 68, 68));
        }
    }

    private async void NearestPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_nearestResult == null || !_nearestResult.Success)
        {
            MessageBox.Show("请先点击「开始计算」", "提示");
            return;
        }
        await NearestPreviewToMap();
    }

    /// <summary>将匹配结果在地图上展示 — 红旗=查询点，蓝旗=源点，点击红旗查看连线</summary>
    private async Task NearestPreviewToMap()
    {
        // Each match pairs one QueryPoint with its NearestPoints, and each of those carries a
        // formatted distance.
        if (_nearestResult == null) return;
        Log("正在加载地图预览...");
        await CallJs("clearAll()");

        // 为每个查询点，先画线，再加查询点和源点
        foreach (var m in _nearestResult.Matches)
        {
            // 收集该查询点的所有连线
            var lineData = m.NearestPoints.Select(np => new {
                name = np.Point.Name,
                lat = np.Point.Latitude,
                lng = np.Point.Longitude,
                distance = np.DistanceFormatted
            }).ToArray();

            // The array of {name, lat, lng, distance} objects is spliced in as a JavaScript
            // literal for addQueryWithLines.
            var linesJson = System.Text.Json.JsonSerializer.Serialize(lineData);

            // 先画线 + 加红色查询点（popup 含连线信息）
            await CallJs($"addQueryWithLines('{EscapeJs(m.QueryPoint.Name)}', {m.QueryPoint.Latitude.ToString(CultureInfo.InvariantCulture)}, {m.QueryPoint.Longitude.ToString(CultureInfo.InvariantCulture)}, {linesJson})");

            // 再加蓝色源点
            foreach (var np in m.NearestPoints)
            {
                // A page-global window._srcAdded set, keyed by "lat,lng", ensures a source point
                // shared by several query points gets only one marker. The popup text is
                // HTML-escaped first, then JS-escaped for the single-quoted literal.
                await CallJs($"(function(){{ if(!window._srcAdded) window._srcAdded={{}}; var k='{np.Point.Latitude},{np.Point.Longitude}'; if(!window._srcAdded[k]){{ window._srcAdded[k]=true; addMarker('{EscapeJs(np.Point.Name)}', {np.Point.Latitude.ToString(CultureInfo.InvariantCulture)}, {np.Point.Longitude.ToString(CultureInfo.InvariantCulture)}, 'source', '{EscapeJs(EscapeHtml(np.Point.Name))}'); }} }})()");
            }
        }

        await CallJs("fitBounds()");
        // The badge names the unit stored in the result, not the current radio button.
        await CallJs($"setInfoBadge('{_nearestResult.Matches.Count} 个查询点, 点击查看连线 | 距离: {(_nearestResult.Unit == DistanceUnit.Kilometers ? "公里" : "米")}')");
        Log("地图预览加载完成，点击红色标记查看连线");
    }

    private void NearestExport_Click(object sender, RoutedEventArgs e)
    {
        if (_nearestResult == null || !_nearestResult.Success)
        {
            MessageBox.Show("请先计算", "提示");
            return;
        }
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "距离匹配结果.xlsx" };
        if (dlg.ShowDialog() != true) return;
        // The unit here is read from the radio buttons at export time, not taken from
        // _nearestResult.Unit.
        var unit = UnitKm.IsChecked == true ? DistanceUnit.Kilometers : DistanceUnit.Meters;
        if (_vm.ExportNearestResult(_nearestResult, dlg.FileName, unit))
            TxtNearestStatus.Text = $"已导出: {dlg.FileName}";
    }

    private void NearestKmlExport_Click(object sender, RoutedEventArgs e)
    {
        if (_nearestResult == null || !_nearestResult.Success)
        {
            MessageBox.Show("请先计算", "提示");
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "KML 文件 (*.kml)|*.kml",
            FileName = "距离分析.kml",
        };
        if (dlg.ShowDialog() != true) return;

        var unit = UnitKm.IsChecked == true ? DistanceUnit.Kilometers : DistanceUnit.Meters;

        var kmlOutPath = Path.Combine(Path.GetDirectoryName(dlg.FileName)!,
                                       Path.GetFileName(dlg.FileName));
        try
        {
            // Any exception from KML writing is caught below and shown in the status line instead
            // of the success dialog.
            _vm.GenerateNearestKml(_nearestResult, kmlOutPath, unit);
            TxtNearestStatus.Text = $"KML 已导出: {kmlOutPath}";
            TxtNearestStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(16, 185, 129));

            MessageBox.Show(
                $"KML 已生成:\n{kmlOutPath}\n\n" +
                $"导入 Google Earth 后：\n" +
                $"• 红色 = 查询点，蓝色 = 数据源\n" +
                $"• 点击查询点可查看连线\n" +
                $"• 左侧面板勾选 Folder 显示连线",
                "导出成功");
        }
        catch (Exception ex)
        {
            TxtNearestStatus.Text = $"导出失败: {ex.Message}";
            TxtNearestStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(239, 68, 68));
        }
    }

    /// <summary>
    /// Prepares text for a single-quoted JavaScript literal. Backslashes are doubled first so the
    /// escapes added afterwards are not doubled again, and carriage returns are dropped. For
    /// example, O'Brien\x becomes O\'Brien\\x.
    /// </summary>
    private static string EscapeJs(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "");

    /// <summary>
    /// Ampersands are replaced first so the entities produced by the later replacements are not
    /// escaped twice; for example, a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c.
    /// </summary>
    private static string EscapeHtml(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
