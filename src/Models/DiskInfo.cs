/*
 * Plain model of one disk's identity, capacity and scan state. Its read-only properties format
 * used and total capacity and the last scan time for display. Localized text from Strings is used
 * when no scan has happened.
 */
namespace LanriVik.Models;

/// <summary>磁盘信息模型</summary>
public class DiskInfo
{
    /// <summary>磁盘盘符，如 "D:"</summary>
    public string Letter { get; set; } = "";

    /// <summary>磁盘标签（卷名）</summary>
    public string Label { get; set; } = "";

    /// <summary>文件系统类型</summary>
    public string FileSystem { get; set; } = "";

    /// <summary>总容量（字节）</summary>
    public long TotalSize { get; set; }

    /// <summary>可用容量（字节）</summary>
    public long FreeSpace { get; set; }

    /// <summary>是否已完成扫描</summary>
    public bool IsScanned { get; set; }

    /// <summary>最近一次扫描的时间</summary>
    public DateTime LastScanTime { get; set; }

    /// <summary>是否启用</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>状态显示文本</summary>
    public string StatusDisplay { get; set; } = "";

    /// <summary>容量标签文本，如 "256.0 GB / 931.5 GB"</summary>
    public string CapacityDisplay => $"{FormatBytes(TotalSize - FreeSpace)} / {FormatBytes(TotalSize)}";

    /// <summary>上次扫描时间显示，如 "2026-05-23 14:32"，从未扫描时显示本地化文本</summary>
    public string LastScanDisplay =>
        LastScanTime > DateTime.MinValue
            ? LastScanTime.ToString("yyyy-MM-dd HH:mm")
            : Resources.Strings.Get("Disk.NeverScanned");

    /// <summary>获取状态文本（如果 StatusDisplay 为空）</summary>
    public string GetStatusDisplay()
    {
        // An unscanned disk gets the localized not-scanned text. A scanned one gets the scanned
        // template, formatted with an empty string as its only argument.
        if (!IsScanned)
            return Resources.Strings.Get("Disk.NotScanned");

        return string.Format(Resources.Strings.Get("Disk.Scanned"), "");
    }

    private static string FormatBytes(long bytes)
    {
        // Shows GB with one decimal and switches to TB at 1024 GB. Example: 274877906944 bytes →
        // "256.0 GB"; 1099511627776 bytes → "1.0 TB".
        const double GB = 1024.0 * 1024.0 * 1024.0;
        const double TB = GB * 1024.0;
        return bytes >= TB ? $"{bytes / TB:F1} TB" : $"{bytes / GB:F1} GB";
    }
}
