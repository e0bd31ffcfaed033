namespace LanriVik.Services;

/// <summary>
/// 文件变更类型
/// </summary>
public enum FileChangeType
{
    /// <summary>
    /// Created is zero, so an unset change type reads as Created.
    /// </summary>
    Created,
    Deleted,
    Renamed,
    Modified
}
