using System.ComponentModel;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Text;
using LanriVik.Models;
using Microsoft.Win32.SafeHandles;

namespace LanriVik.Services;

/// <summary>
/// One entry of the volume's file table: file reference, parent reference, name and attributes.
/// </summary>
internal readonly record struct MftRecord(ulong Reference, ulong ParentReference, string Name, FileAttributes Attributes);

/// <summary>
/// MFT 快速路径：用 FSCTL_ENUM_USN_DATA 读 NTFS 卷的文件表，再由父引用拼出完整路径。
/// </summary>
public partial class SimpleSearchEngine
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_READ_ATTRIBUTES = 0x80;
    private const uint FILE_SHARE_READ = 0x1;
    private const uint FILE_SHARE_WRITE = 0x2;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint FSCTL_ENUM_USN_DATA = 0x000900B3;
    private const int ERROR_HANDLE_EOF = 38;

    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_ENUM_DATA_V0
    {
        public ulong StartFileReferenceNumber;
        public long LowUsn;
        public long HighUsn;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BY_HANDLE_FILE_INFORMATION
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint dwVolumeSerialNumber;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint nNumberOfLinks;
        public uint nFileIndexHigh;
        public uint nFileIndexLow;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode,
        ref MFT_ENUM_DATA_V0 lpInBuffer, int nInBufferSize, [Out] byte[] lpOutBuffer, int nOutBufferSize,
        out int lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile,
        out BY_HANDLE_FILE_INFORMATION lpFileInformation);

    /// <summary>
    /// The volume's entries from its MFT, or null when it cannot be read (not Windows, not NTFS,
    /// no admin rights, access denied...). Cancellation is not a failure: it propagates.
    /// </summary>
    private static List<FileItem>? TryReadMft(string volume, IProgress<int>? progress, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            return ReadMft(volume, progress, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static List<FileItem> ReadMft(string volume, IProgress<int>? progress, CancellationToken ct)
    {
        var root = volume + ":\\";
        if (new DriveInfo(root).DriveFormat != "NTFS") throw new NotSupportedException(root);

        ulong rootReference;
        using (var rootHandle = CreateFile(root, FILE_READ_ATTRIBUTES, FILE_SHARE_READ | FILE_SHARE_WRITE,
                   IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
        {
            if (rootHandle.IsInvalid || !GetFileInformationByHandle(rootHandle, out var info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            rootReference = ((ulong)info.nFileIndexHigh << 32) | info.nFileIndexLow;
        }

        var records = new List<MftRecord>();
        using (var volumeHandle = CreateFile(@"\\.\" + volume + ":", GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
                   IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
        {
            if (volumeHandle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            var enumData = new MFT_ENUM_DATA_V0 { StartFileReferenceNumber = 0, LowUsn = 0, HighUsn = long.MaxValue };
            var buffer = new byte[256 * 1024];
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (!DeviceIoControl(volumeHandle, FSCTL_ENUM_USN_DATA, ref enumData, Marshal.SizeOf<MFT_ENUM_DATA_V0>(),
                        buffer, buffer.Length, out var returned, IntPtr.Zero))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error == ERROR_HANDLE_EOF) break;
                    throw new Win32Exception(error);
                }
                if (returned <= sizeof(ulong)) break;
                // The buffer starts with the reference to resume from, then USN_RECORD_V2 entries:
                // RecordLength @0, MajorVersion @4, FileReferenceNumber @8, ParentFileReferenceNumber @16,
                // FileAttributes @52, FileNameLength @56 (bytes), FileNameOffset @58.
                enumData.StartFileReferenceNumber = BitConverter.ToUInt64(buffer, 0);
                for (int offset = sizeof(ulong); offset < returned;)
                {
                    var length = BitConverter.ToInt32(buffer, offset);
                    if (length <= 0) break;
                    if (BitConverter.ToUInt16(buffer, offset + 4) != 2) throw new NotSupportedException("USN record version");
                    var nameLength = BitConverter.ToUInt16(buffer, offset + 56);
                    var nameOffset = BitConverter.ToUInt16(buffer, offset + 58);
                    records.Add(new MftRecord(
                        BitConverter.ToUInt64(buffer, offset + 8),
                        BitConverter.ToUInt64(buffer, offset + 16),
                        Encoding.Unicode.GetString(buffer, offset + nameOffset, nameLength),
                        (FileAttributes)BitConverter.ToUInt32(buffer, offset + 52)));
                    offset += length;
                }
                progress?.Report(records.Count);
            }
        }

        var items = new List<FileItem>();
        foreach (var (record, path) in BuildPaths(records, rootReference, root))
        {
            var isDir = (record.Attributes & FileAttributes.Directory) != 0;
            items.Add(new FileItem
            {
                Path = path,
                IsDirectory = isDir,
                FileType = isDir ? FileType.Folder : GetFileType(record.Name)
            });
        }

        // Size and last-write time: the USN records carry neither. GetFileAttributesEx would cost one
        // call per file; one enumeration of each folder that holds entries (FindFirstFileEx-style, a
        // whole directory per system call) gives them for all its children, matched by name.
        // A folder that cannot be listed keeps its entries, without size and time.
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        foreach (var folder in items.GroupBy(i => Path.GetDirectoryName(i.Path)!, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var found = new Dictionary<string, (long Size, DateTime Time)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var (name, size, time) in new FileSystemEnumerable<(string, long, DateTime)>(folder.Key,
                             (ref FileSystemEntry e) => (e.FileName.ToString(), e.Length, e.LastWriteTimeUtc.UtcDateTime), options))
                    found[name] = (size, time);
            }
            catch { }
            foreach (var item in folder)
            {
                if (!found.TryGetValue(item.Name, out var info)) continue;
                item.Size = item.IsDirectory ? 0 : info.Size;
                item.ModifiedTime = info.Time;
            }
        }
        progress?.Report(items.Count);
        return items;
    }

    /// <summary>
    /// Full paths from the parent references, in record order. An entry is kept when its parent
    /// chain reaches rootReference (whose path is rootPath); the root itself, reparse points,
    /// anything below a reparse point and orphans (a missing parent or a loop) are left out.
    /// </summary>
    internal static List<(MftRecord Record, string Path)> BuildPaths(IReadOnlyList<MftRecord> records,
        ulong rootReference, string rootPath)
    {
        var byReference = new Dictionary<ulong, MftRecord>(records.Count);
        foreach (var record in records) byReference[record.Reference] = record;

        // null = cannot be reached from the root (also set while a chain is being followed, so a loop ends).
        var paths = new Dictionary<ulong, string?>(records.Count) { [rootReference] = rootPath.TrimEnd('\\') };
        var chain = new Stack<MftRecord>();
        var result = new List<(MftRecord, string)>();
        foreach (var record in records)
        {
            var reference = record.Reference;
            string? path;
            while (!paths.TryGetValue(reference, out path))
            {
                if (!byReference.TryGetValue(reference, out var current)
                    || (current.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    paths[reference] = null;
                    break;
                }
                chain.Push(current);
                paths[reference] = null;
                reference = current.ParentReference;
            }
            while (chain.Count > 0)
            {
                var current = chain.Pop();
                path = path == null ? null : path + "\\" + current.Name;
                paths[current.Reference] = path;
            }
            if (record.Reference != rootReference && paths[record.Reference] is { } full)
                result.Add((record, full));
        }
        return result;
    }
}
