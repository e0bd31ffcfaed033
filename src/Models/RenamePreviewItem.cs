namespace LanriVik.Models;

/// <summary>批量重命名预览项</summary>
public class RenamePreviewItem
{
    /// <summary>原始文件路径</summary>
    public string OriginalPath { get; set; } = "";

    /// <summary>原始文件名</summary>
    public string OriginalName { get; set; } = "";

    /// <summary>新文件名</summary>
    public string NewName { get; set; } = "";

    /// <summary>完整新路径</summary>
    public string NewPath { get; set; } = "";

    /// <summary>是否有冲突（目标已存在）</summary>
    public bool HasConflict { get; set; }

    /// <summary>是否选中（执行重命名时有效）</summary>
    public bool IsSelected { get; set; } = true;
}
