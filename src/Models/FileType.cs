/*
 * Extension categories, with All and Folder alongside the file kinds.
 */
namespace LanriVik.Models;

/// <summary>
/// 扩展名分类
/// </summary>
public enum FileType
{
    All,
    Folder,
    Pdf,
    Dwg,
    Image,
    Video,
    Audio,
    Document,
    Archive
}
