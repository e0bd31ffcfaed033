/*
 * Wraps one CompactFileIndex as the search engine: counts, the scanned-volume set and searches all
 * read straight through to that index, and each search hit is turned back into a FileItem. A drive
 * scan runs on a worker task. It tries the volume's file table first and falls back to a
 * breadth-first folder walk. It then hands the whole list to the index for that drive and saves
 * the scan time in the settings. Both scan paths classify files through one case-insensitive
 * extension table.
 */
using System.IO;
using LanriVik.Models;

namespace LanriVik.Services;

/// <summary>
/// 搜索引擎：一个 CompactFileIndex 之上的 ISearchEngine。
/// 缓存直接读写 CompactIndex 这个实例。
/// </summary>
public partial class SimpleSearchEngine : ISearchEngine
{
    public CompactFileIndex CompactIndex { get; } = new();

    public bool IsBuilt => CompactIndex.IsBuilt;
    public int TotalFiles => CompactIndex.TotalFiles;
    public HashSet<string> ScannedVolumes => CompactIndex.ScannedVolumes;

    public void MarkBuilt() => CompactIndex.MarkBuilt();
    public void Clear() => CompactIndex.Clear();

    /// <summary>
    /// Adds the files on top of the index. The volume, when given, is recorded as scanned.
    /// </summary>
    public void AddFiles(IEnumerable<FileItem> files, string volume = "")
    {
        CompactIndex.AddFiles(files);
        // Only the first character is kept, upper-cased, so "c:\\" and "C" both record "C"; null
        // or empty skips the set entirely.
        if (!string.IsNullOrEmpty(volume))
            ScannedVolumes.Add(volume.Substring(0, 1).ToUpperInvariant());
    }

    public IReadOnlyList<FileItem> Search(string keyword, SearchMode mode = SearchMode.Fuzzy,
        FileType fileType = FileType.All, int maxResults = 10_000,
        bool matchCase = false, bool matchWholeWord = false, bool matchPath = false)
    {
        var hits = CompactIndex.Search(keyword, mode, fileType, maxResults, matchCase, matchWholeWord, matchPath);
        // Each hit the index returns is looked up through GetFileItem, so the list has exactly as
        // many entries as there were hits.
        return hits.Select(CompactIndex.GetFileItem).ToList();
    }

    /// <summary>
    /// One search per distinct keyword; blank keywords are skipped.
    /// </summary>
    public Dictionary<string, List<FileItem>> BatchSearch(IEnumerable<string> keywords,
        SearchMode mode = SearchMode.Fuzzy,
        FileType fileType = FileType.All, int maxPerKeyword = 1_000)
    {
        var result = new Dictionary<string, List<FileItem>>();
        foreach (var keyword in keywords)
        {
            // The blank test comes first, so a null keyword never reaches ContainsKey; the
            // dictionary compares keys case-sensitively, so "Plan" and "plan" are searched
            // separately.
            if (string.IsNullOrWhiteSpace(keyword) || result.ContainsKey(keyword)) continue;
            result[keyword] = Search(keyword, mode, fileType, maxPerKeyword).ToList();
        }
        return result;
    }

    /// <summary>
    /// The first records in index order, as many as CompactFileIndex.GetAllFileItems gives.
    /// </summary>
    public IReadOnlyList<FileItem> GetAllFilesSnapshot() => CompactIndex.GetAllFileItems();

    /// <summary>
    /// Scans one drive off the UI thread and replaces its records. The MFT is read first; when that
    /// fails the folders are walked. Returns the number of entries found and whether the MFT was read
    /// (false: the folder walk was used).
    /// </summary>
    public Task<(int filesAdded, bool usedMft)> ScanVolumeAsync(string letter, IProgress<int>? progress,
        CancellationToken ct)
    {
        // "d:\\" becomes "D"; an empty letter makes Substring throw before any task starts.
        var volume = letter.Substring(0, 1).ToUpperInvariant();
        return Task.Run(() =>
        {
            var items = TryReadMft(volume, progress, ct);
            // Taken before the fallback, because after ??= items is never null.
            var usedMft = items != null;
            items ??= WalkVolume(volume + ":\\", progress, ct);
            // Checked again after a possibly long folder walk, so a cancelled scan never reaches
            // AddFiles, the scanned set or the settings.
            ct.ThrowIfCancellationRequested();
            // The drive letter is passed along, so this list stands in for that drive's earlier
            // entries rather than adding to them.
            CompactIndex.AddFiles(items, replacedVolume: volume);
            ScannedVolumes.Add(volume);
            // Local time, saved at once so the scan date persists even if the app closes before
            // the next settings save.
            SettingsService.Instance.Settings.VolumeLastScan[volume] = DateTime.Now;
            SettingsService.Instance.Save();
            return (items.Count, usedMft);
        }, ct);
    }

    /// <summary>
    /// 广度优先遍历：跳过无法访问的目录和重解析点（联接、符号链接）。
    /// </summary>
    private static List<FileItem> WalkVolume(string root, IProgress<int>? progress, CancellationToken ct)
    {
        var items = new List<FileItem>();
        // IgnoreInaccessible skips entries that cannot be read, and AttributesToSkip = 0 keeps
        // hidden and system entries, which the default options would leave out.
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        var pending = new Queue<string>();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Dequeue();
            List<FileSystemInfo> entries;
            // A folder that cannot be listed at all is dropped together with everything below it.
            try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options).ToList(); }
            catch { continue; }
            foreach (var e in entries)
            {
                // Skipped before the directory test, so a junction is neither listed nor queued
                // and cannot lead the walk back into folders it has already seen.
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                var isDir = e is DirectoryInfo;
                items.Add(new FileItem
                {
                    Path = e.FullName,
                    IsDirectory = isDir,
                    Size = e is FileInfo fi ? fi.Length : 0,
                    ModifiedTime = e.LastWriteTimeUtc,
                    FileType = isDir ? FileType.Folder : GetFileType(e.Name)
                });
                // The queue makes the walk level by level; folders were added above with size 0.
                if (isDir) pending.Enqueue(e.FullName);
            }
            // Reported once per folder, with the running total of entries.
            progress?.Report(items.Count);
        }
        return items;
    }

    private static readonly Dictionary<string, FileType> ExtensionTypes = BuildExtensionTypes();

    private static Dictionary<string, FileType> BuildExtensionTypes()
    {
        var map = new Dictionary<string, FileType>(StringComparer.OrdinalIgnoreCase);
        // Keys have no leading dot; a later Add for the same extension would overwrite an earlier
        // one.
        void Add(FileType type, string exts) { foreach (var e in exts.Split(' ')) map[e] = type; }
        Add(FileType.Pdf, "pdf");
        Add(FileType.Dwg, "dwg dxf dwt");
        Add(FileType.Image, "jpg jpeg png gif bmp tif tiff webp heic svg ico raw");
        Add(FileType.Video, "mp4 avi mkv mov wmv flv webm m4v mpg mpeg ts");
        Add(FileType.Audio, "mp3 wav flac aac ogg wma m4a ape");
        Add(FileType.Document, "doc docx xls xlsx ppt pptx txt csv rtf odt ods odp md wps et dps");
        Add(FileType.Archive, "zip rar 7z tar gz bz2 xz iso cab tgz");
        return map;
    }

    /// <summary>
    /// 按扩展名分类；未知扩展名为 All。
    /// </summary>
    public static FileType GetFileType(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        // GetExtension keeps the dot, so "plan.DWG" gives ".DWG", then "DWG", then Dwg through the
        // case-insensitive map; "README" and "a." fail the length test and give All.
        return ext.Length > 1 && ExtensionTypes.TryGetValue(ext[1..], out var type) ? type : FileType.All;
    }
}
