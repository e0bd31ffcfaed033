namespace LanriVik.ViewModels;

/// <summary>
/// GPS 水印模板：保存为 JSON 的校准结果。
/// </summary>
public class GpsTemplate
{
    public GpsTextRender TextRender { get; set; } = new();
}

/// <summary>
/// How the text lines are drawn on the photo. Positions are x,y in photo pixels. A template with
/// no TextLines (the older layout) is shown from LatPos/LonPos/ErrPos; a new template starts that
/// way with two visible lines.
/// </summary>
public class GpsTextRender
{
    public List<string> TextLines { get; set; } = new();
    public List<string> TextLabels { get; set; } = new();
    public List<int[]> TextPositions { get; set; } = new();
    public List<float> TextAngles { get; set; } = new();
    public float TextAngle { get; set; }
    public int[] LatPos { get; set; } = { 400, 300 };
    public int[] LonPos { get; set; } = { 400, 360 };
    public int[]? ErrPos { get; set; }
    public int FontSize { get; set; } = 40;
    public string FontFamily { get; set; } = "Consolas";
    public int FontWeight { get; set; } = 400;
    public bool Bold { get; set; }
    /// <summary>#RRGGBB</summary>
    public string TextColor { get; set; } = "#1A1A3E";
    public double Opacity { get; set; } = 1.0;
    public bool SubpixelEffect { get; set; }
    public bool BacklightEffect { get; set; }
    public bool NoiseEffect { get; set; }
    public bool BlendEffect { get; set; }
}
