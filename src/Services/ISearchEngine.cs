/*
 * Declares a file search index: files can be added, each batch optionally tagged with a volume,
 * then the index can be cleared, marked built, snapshotted or queried singly or in batches.
 */
namespace LanriVik.Services;

using LanriVik.Models;

/// <summary>
/// 搜索引擎接口
/// </summary>
public interface ISearchEngine
{
    bool IsBuilt { get; }
    int TotalFiles { get; }
    HashSet<string> ScannedVolumes { get; }

    void AddFiles(IEnumerable<FileItem> files, string volume = "");
    void Clear();
    void MarkBuilt();
    /// <summary>
    /// Defaults to fuzzy mode, FileType.All and at most 10,000 results.
    /// </summary>
    IReadOnlyList<FileItem> Search(string keyword, SearchMode mode = SearchMode.Fuzzy,
        FileType fileType = FileType.All, int maxResults = 10_000,
        bool matchCase = false, bool matchWholeWord = false, bool matchPath = false);
    Dictionary<string, List<FileItem>> BatchSearch(IEnumerable<string> keywords,
        SearchMode mode = SearchMode.Fuzzy,
        FileType fileType = FileType.All, int maxPerKeyword = 1_000);
    IReadOnlyList<FileItem> GetAllFilesSnapshot();
}
