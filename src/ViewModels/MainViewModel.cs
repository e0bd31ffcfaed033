/*
 * Defines plain data shapes for geographic points, KML export options and results, and
 * nearest-point matching results, plus the main window view model. The view model keeps its
 * bindable state in CommunityToolkit-generated properties, which raise change notifications when
 * assigned. Its two commands only change that state: Search writes a status message that echoes
 * the search text, and SwitchTab sets the selected tab index.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanriVik.ViewModels;

/// <summary>经纬度点（WGS84）</summary>
public class GeoPoint
{
    public double Latitude  { get; set; }
    public double Longitude { get; set; }
    public string Name      { get; set; } = "";
}

/// <summary>KML 导出用数据点（扩展字段）</summary>
public class KmlPlacemark : GeoPoint
{
    /// <summary>
    /// Nullable so that a missing altitude is kept apart from an altitude of zero.
    /// </summary>
    public double? Altitude  { get; set; }
    public string Description { get; set; } = "";
    public string Photo       { get; set; } = "";
    public string Time        { get; set; } = "";
    public string Group       { get; set; } = "";
}

/// <summary>KML 导出选项</summary>
public class KmlGenerateOptions
{
    public string LayerName    { get; set; } = "图层";
    public string OutputDir    { get; set; } = "";
    /// <summary>The file name chosen in the save dialog; null names the file after the layer.</summary>
    public string? OutputFileName { get; set; }
    public string? GroupByColumn { get; set; }
    public bool   ShowPath     { get; set; } = false;
    public string IconName     { get; set; } = "red";
}

/// <summary>KML 导出结果</summary>
public class KmlGenerateResult
{
    public bool   Success     { get; set; }
    public string? OutputPath { get; set; }
    public int    PlacemarkCount { get; set; }
    public string? ErrorMessage { get; set; }
    public List<KmlPlacemark> Placemarks { get; set; } = [];
}

/// <summary>单个查询点的匹配结果</summary>
public class NearestMatch
{
    public GeoPoint QueryPoint { get; set; } = new();
    public List<NearestPoint> NearestPoints { get; set; } = [];
}

/// <summary>最近距离匹配结果的单个邻近点</summary>
public class NearestPoint
{
    public int    Rank              { get; set; }
    public double DistanceMeters    { get; set; }
    public string DistanceFormatted { get; set; } = "";
    public GeoPoint Point           { get; set; } = new();
}

/// <summary>最近距离计算完整结果</summary>
public class NearestResult
{
    public bool   Success     { get; set; }
    public DistanceUnit Unit  { get; set; }
    public List<NearestMatch> Matches { get; set; } = [];
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// 主窗口 ViewModel — MVVM 数据绑定中枢 (骨架)
/// 所有 UI 状态通过此类管理，XAML 只做绑定，零业务逻辑。
/// </summary>
public partial class MainViewModel : ObservableObject
{
    // ---- 窗口标题 ----
    public string WindowTitle => "LanriVik — LanriVik";

    // ---- 绑定属性 ----
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// The attribute generates a public StatusText property from this field. Code must assign the
    /// property, not the field, or bound controls are not notified.
    /// </summary>
    [ObservableProperty]
    private string _statusText = "就绪";

    [ObservableProperty]
    private string _selectionInfo = string.Empty;

    [ObservableProperty]
    private int _resultCount;

    [ObservableProperty]
    private bool _isIndexReady;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private int _selectedTab;

    // ---- 命令 ----
    [RelayCommand]
    private void Search()
    {
        // Goes through the generated StatusText setter so the bound status text refreshes. An
        // empty SearchText leaves nothing after the colon.
        StatusText = $"搜索: {SearchText}（功能开发中...）";
    }

    [RelayCommand]
    private void SwitchTab(int tabIndex)
    {
        SelectedTab = tabIndex;
    }
}
