/*
 * Holds one scanned file or folder entry with its full path, size, time and type, and derives
 * display strings from them. Name and ParentPath are computed from Path on first read and then
 * cached, so they keep the old value if Path changes later and they are not set again. The
 * extension is cached separately by ExtractExtension, which reads Name. Until that call, Extension
 * and the fallback type text are empty.
 */
namespace LanriVik.Models;

/// <summary>文件/文件夹条目</summary>
public class FileItem
{
    /// <summary>完整路径</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>是否为文件夹</summary>
    public bool IsDirectory { get; set; }

    /// <summary>文件大小（字节）</summary>
    public long Size { get; set; }

    /// <summary>修改时间</summary>
    public DateTime ModifiedTime { get; set; }

    /// <summary>文件类型分类</summary>
    public FileType FileType { get; set; }

    /// <summary>直接子文件数量（仅文件夹使用，0 表示未计算）</summary>
    public int FileCount { get; set; }

    // ===== 计算属性 =====

    /// <summary>文件名（不含目录路径）</summary>
    [NonSerialized]
    private string? _cachedName;
    public string Name
    {
        // Fills the cache on first read; assigning Name overrides it without changing Path.
        get => _cachedName ??= System.IO.Path.GetFileName(Path);
        set => _cachedName = value;
    }

    /// <summary>父目录路径</summary>
    [NonSerialized]
    private string? _cachedParentPath;
    public string ParentPath
    {
        // A root such as "D:\" has no parent, so GetDirectoryName returns null and an empty string
        // is cached.
        get => _cachedParentPath ??= System.IO.Path.GetDirectoryName(Path) ?? "";
        set => _cachedParentPath = value;
    }

    /// <summary>预缓存的扩展名（小写不含点）</summary>
    internal string _ext = "";

    /// <summary>卷标显示（如 "D"），取 Path 首字母</summary>
    public string Volume =>
        Path.Length >= 1
            ? Path[..1].ToUpperInvariant()
            : "";

    /// <summary>扩展名（小写，不含点）</summary>
    public string Extension => IsDirectory ? "" : _ext;

    /// <summary>大小显示文本</summary>
    public string SizeDisplay => FormatBytes(Size);

    /// <summary>修改时间显示文本</summary>
    public string ModifiedTimeDisplay =>
        ModifiedTime > DateTime.MinValue
            ? ModifiedTime.ToString("yyyy-MM-dd HH:mm")
            : "";

    /// <summary>文件数量显示文本（仅文件夹有效）</summary>
    public string FileCountDisplay =>
        IsDirectory && FileCount > 0 ? FileCount.ToString() : "";

    /// <summary>文件类型图标（占位 Emoji）</summary>
    public string IconEmoji => IsDirectory ? "📁" : FileType switch
    {
        FileType.Pdf => "📄",
        FileType.Dwg => "📐",
        FileType.Image => "🖼",
        FileType.Video => "🎬",
        FileType.Audio => "🎵",
        FileType.Document => "📝",
        FileType.Archive => "📦",
        _ => "📄"
    };

    /// <summary>文件类型显示文本（本地化）</summary>
    public string FileTypeDisplay => FileType switch
    {
        FileType.Folder => Resources.Strings.Get("FileType.Folder"),
        FileType.Pdf => "PDF",
        FileType.Dwg => "DWG",
        FileType.Image => Resources.Strings.Get("FileType.Image"),
        FileType.Video => Resources.Strings.Get("FileType.Video"),
        FileType.Audio => Resources.Strings.Get("FileType.Audio"),
        FileType.Document => Resources.Strings.Get("FileType.Document"),
        FileType.Archive => Resources.Strings.Get("FileType.Archive"),
        _ => _ext.ToUpperInvariant()
    };

    /// <summary>从文件名提取扩展名并缓存。由扫描引擎在设置 Name 后显式调用。</summary>
    public void ExtractExtension()
    {
        // Directories keep an empty extension.
        if (IsDirectory) return;
        var dotExt = System.IO.Path.GetExtension(Name);
        // Drops the leading dot and lowercases the rest. Example: "Plan.DWG" → ".DWG" → "dwg";
        // when there is no extension the result stays empty.
        _ext = dotExt.Length > 1 ? dotExt[1..].ToLowerInvariant() : "";
    }

    private static string FormatBytes(long bytes)
    {
        // Binary units, with GB as the largest. Examples: 500 → "500 B", 1536 → "1.5 KB", 2048 GB
        // → "2048.0 GB".
        const long KB = 1024;
        const long MB = KB * 1024;
        const long GB = MB * 1024;
        return bytes switch
        {
            < KB => $"{bytes} B",
            < MB => $"{bytes / (double)KB:F1} KB",
            < GB => $"{bytes / (double)MB:F1} MB",
            _ => $"{bytes / (double)GB:F1} GB"
        };
    }
}
