/*
 * Multi-value binding converter that turns a path and a directory flag into a small shell icon.
 * Icons are keyed by lowercased extension, or by one shared folder key, in a static concurrent
 * cache. Convert checks the inputs and picks the key; on a miss, GetSystemIcon queries shell32 by
 * attributes only, converts the icon handle to a frozen BitmapSource and releases the handle.
 * ConvertBack is not supported.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace LanriVik.Converters;

/// <summary>
/// 使用 Windows Shell32 API 获取系统文件图标
/// 输入：文件路径（string）+ isDirectory（bool）
/// 输出：BitmapSource 图标
/// </summary>
public class FileIconConverter : IMultiValueConverter
{
    /// <summary>
    /// The layout follows the native structure; its marshalled size is passed as the buffer size on
    /// each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        ref SHFILEINFO psfi,
        uint cbFileInfo,
        uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    /// <summary>
    /// Makes the shell choose the icon from the name and attributes without touching the file
    /// system.
    /// </summary>
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    // 图标缓存：按扩展名 / "__folder__"
    private static readonly ConcurrentDictionary<string, BitmapSource> IconCache = new();

    /// <summary>
    /// values[0] = string path, values[1] = bool isDirectory
    /// </summary>
    public object? Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Too few values, or a non-string or empty path, yield UnsetValue, which makes the binding
        // use its FallbackValue or default.
        if (values.Length < 2 || values[0] is not string path || string.IsNullOrEmpty(path))
            return DependencyProperty.UnsetValue;

        // Only a boxed true counts as a directory; null, false or any non-bool value is treated as
        // a file.
        bool isDir = values[1] is true;

        // Example: "a/B.JPG" gives ".jpg", and every directory gives "__folder__". Files without
        // an extension share the "" key and reuse the icon of the first such file looked up.
        var key = isDir ? "__folder__" : (Path.GetExtension(path)?.ToLowerInvariant() ?? "__file__");
        // When threads race on a new key, GetOrAdd may run the factory more than once, but only
        // one result is stored.
        return IconCache.GetOrAdd(key, _ => GetSystemIcon(path, isDir)!);
    }

    private static BitmapSource? GetSystemIcon(string path, bool isDir)
    {
        try
        {
            var shinfo = new SHFILEINFO();
            uint flags = SHGFI_ICON | SHGFI_SMALLICON;

            if (isDir)
            {
                flags |= SHGFI_USEFILEATTRIBUTES;
                // Any directory gets the generic folder icon for a fixed name; the directory's own
                // path is not used.
                SHGetFileInfo("C:\\Windows", FILE_ATTRIBUTE_DIRECTORY,
                    ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
            }
            else
            {
                var ext = Path.GetExtension(path);
                // With no extension the real path is passed; the attribute flag still keeps the
                // shell from opening it.
                if (string.IsNullOrEmpty(ext))
                {
                    // 无扩展名文件 → 使用完整路径查找
                    flags |= SHGFI_USEFILEATTRIBUTES;
                    SHGetFileInfo(path, FILE_ATTRIBUTE_NORMAL,
                        ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
                }
                else
                {
                    flags |= SHGFI_USEFILEATTRIBUTES;
                    // A placeholder name carrying the real extension is enough for the shell to
                    // pick that type's icon.
                    SHGetFileInfo("dummy" + ext, FILE_ATTRIBUTE_NORMAL,
                        ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
                }

            }

            if (shinfo.hIcon != IntPtr.Zero)
            {
                var source = Imaging.CreateBitmapSourceFromHIcon(
                    shinfo.hIcon,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                // The caller owns the returned icon handle and releases it once the bitmap is
                // built.
                DestroyIcon(shinfo.hIcon);
                return source;
            }
        }
        catch
        {
            // 静默降级
        }
        return null;
    }

    /// <summary>
    /// Only one-way conversion is supported; converting back throws.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
