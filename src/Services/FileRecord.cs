using System.Runtime.InteropServices;
using LanriVik.Models;

namespace LanriVik.Services;

/// <summary>
/// One indexed file or folder. Blittable, so the cache writes it as raw bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FileRecord
{
    public uint FolderId;
    public uint NameId;
    public long Size;
    /// <summary>
    /// Last write time in UTC ticks.
    /// </summary>
    public long MTimeTicks;
    /// <summary>
    /// Bit 0 is the directory flag, bits 1 to 4 the FileType (see CompactFileIndex.AddFile).
    /// </summary>
    public byte Flags;

    public readonly bool IsDirectory => (Flags & 1) != 0;
    public readonly FileType FileType => (FileType)((Flags >> 1) & 15);
}
