using System.IO;
using System.Drawing;
using System.Text;
using System.Text.Json;
using LanriVik.Services;

namespace LanriVik.ViewModels;

/// <summary>
/// GPS 文字校准：底图与模板。The photo and the template load separately, so the template can be
/// read and written without GDI+.
/// </summary>
public class GpsPhotoViewModel
{
    /// <summary>
    /// Kept while the calibration window is open: the eyedropper reads its pixels.
    /// </summary>
    public Bitmap? BasePhoto { get; private set; }

    public GpsTemplate Template { get; private set; } = new();

    /// <summary>
    /// Returns false when the file cannot be read as an image.
    /// </summary>
    public bool LoadPhoto(string path)
    {
        BasePhoto = ImageProcessor.LoadImage(path);
        return BasePhoto != null;
    }

    /// <summary>
    /// Reads the template at configPath, or starts a new one when the file does not exist.
    /// </summary>
    public void LoadTemplate(string configPath)
    {
        Template = File.Exists(configPath)
            ? JsonSerializer.Deserialize<GpsTemplate>(File.ReadAllText(configPath, Encoding.UTF8)) ?? new GpsTemplate()
            : new GpsTemplate();
    }

    public void SaveTemplate(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(Template, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
}
