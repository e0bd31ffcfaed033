/*
 * Supplies small shell icons as frozen WPF bitmaps for file-list rows. It keeps one bitmap per
 * lowercased extension and one per folder key, in two concurrent dictionaries. GetIcon picks the
 * cache and the key; on a miss, LoadSystemIcon asks shell32 for the icon by attributes alone,
 * converts the native handle to a BitmapSource and destroys the handle. When the shell returns no
 * icon, a 1×1 transparent bitmap is cached in its place, so that key is not looked up again.
 */
using System.Collections.Concurrent;
using System.IO;

namespace LanriVik.Controls;

/// <summary>
/// 图标缓存服务（按扩展名 / 文件夹路径缓存），支持真实文件图标
/// </summary>
public static class IconCacheService
{
    // Shell32 结构体与常量
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private struct SHFILEINFO
    {
        /// <summary>
        /// Field order and the fixed 260/80 character buffers follow the native layout, because
        /// Marshal.SizeOf of this struct is passed to the shell as the buffer size.
        /// </summary>
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        ref SHFILEINFO psfi,
        uint cbFileInfo,
        uint uFlags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// With SHGFI_USEFILEATTRIBUTES set, the shell chooses an icon from the given name and
    /// attribute flags without opening the path, which is why made-up names work below.
    /// </summary>
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    // 缓存：扩展名 → BitmapSource；文件夹 → key
    private static readonly ConcurrentDictionary<string, System.Windows.Media.Imaging.BitmapSource> ExtensionIcons = new();
    /// <summary>
    /// Folder icons are keyed by the caller's folderKey, or by one shared key when none is given.
    /// </summary>
    private static readonly ConcurrentDictionary<string, System.Windows.Media.Imaging.BitmapSource> FolderIcons = new();

    /// <summary>
    /// Returns null only for a non-directory with a null or empty path. Directories never read
    /// path, so they get an icon even when it is empty. Every other call returns a cached bitmap,
    /// which may be the transparent placeholder.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource? GetIcon(string path, bool isDirectory, string? folderKey = null)
    {
        if (isDirectory)
        {
            var key = folderKey ?? "__folder__";
            // Every folder key loads the same generic directory icon; different keys only hold
            // separate cache entries.
            return FolderIcons.GetOrAdd(key, _ => LoadSystemIcon(null!, isDirectory: true) ?? EmptyBitmap());
        }

        if (string.IsNullOrEmpty(path))
            return null;

        // Example: "Report.PDF" gives the key ".pdf", so all PDFs share one bitmap. Names without
        // an extension share the "" key and reuse the icon loaded for the first such path.
        var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "__file__";
        return ExtensionIcons.GetOrAdd(ext, _ => LoadSystemIcon(path, isDirectory: false) ?? EmptyBitmap());
    }

    private static System.Windows.Media.Imaging.BitmapSource EmptyBitmap()
    {
        // Bgra32 with a stride of 4 (one pixel × 4 bytes) and zeroed bytes gives one fully
        // transparent pixel. Freezing lets the static cache share it across threads.
        var bmp = System.Windows.Media.Imaging.BitmapSource.Create(
            1, 1, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null,
            new byte[] { 0, 0, 0, 0 }, 4);
        bmp.Freeze();
        return bmp;
    }

    private static System.Windows.Media.Imaging.BitmapSource? LoadSystemIcon(string path, bool isDirectory)
    {
        try
        {
            var shinfo = new SHFILEINFO();
            // Asks for the small icon size; the handle comes back in shinfo.hIcon.
            uint flags = SHGFI_ICON | SHGFI_SMALLICON;

            if (isDirectory)
            {
                flags |= SHGFI_USEFILEATTRIBUTES;
                // A fixed folder name with the directory attribute yields the generic folder icon,
                // so no real folder is inspected.
                SHGetFileInfo("C:\\Windows", FILE_ATTRIBUTE_DIRECTORY,
                    ref shinfo, (uint)System.Runtime.InteropServices.Marshal.SizeOf(shinfo), flags);
            }
            else
            {
                flags |= SHGFI_USEFILEATTRIBUTES;
                var ext = Path.GetExtension(path);
                // A placeholder name plus the real extension selects the icon for that file type.
                // With no extension the actual path is passed, and it is still resolved by
                // attributes only.
                SHGetFileInfo(string.IsNullOrEmpty(ext) ? path : "dummy" + ext, FILE_ATTRIBUTE_NORMAL,
                    ref shinfo, (uint)System.Runtime.InteropServices.Marshal.SizeOf(shinfo), flags);
            }

            // A zero handle means the shell gave no icon, and the method falls through to return
            // null.
            if (shinfo.hIcon != IntPtr.Zero)
            {
                var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    shinfo.hIcon,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the bitmap immutable, so it can sit in the static cache and be
                // used from any thread.
                source.Freeze();
                // The caller owns the handle returned by SHGetFileInfo, so it is released here
                // once the bitmap has been built.
                DestroyIcon(shinfo.hIcon);
                return source;
            }
        }
        catch
        {
            // 静默降级
        }
        // Reached when no handle came back or any step threw; GetIcon then caches the transparent
        // placeholder.
        return null;
    }
}
