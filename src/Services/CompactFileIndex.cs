/*
 * Keeps an in-memory table of file records and answers name searches over it. The folder and name
 * strings of each record are stored once in two UTF-8 string pools, and each record holds only
 * their ids. Records come in through AddFile and AddFiles or are loaded in bulk with
 * LoadFromRecords. Search returns nothing until MarkBuilt sets the built flag. Simple queries use
 * a lowercase name cache and character or bigram indexes that are built on first use, and queries
 * with advanced syntax go to a per-record path through QueryParser and QueryMatcher. A separate
 * static font service loads bundled font files once and hands out System.Drawing and WPF font
 * families.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LanriVik.Models;

namespace LanriVik.Services;

public partial class CompactFileIndex
{
    /// <summary>
    /// Only the first _recordCount slots hold live records; the rest is spare capacity that AddFile
    /// fills before the array grows.
    /// </summary>
    private FileRecord[] _records = Array.Empty<FileRecord>();
    private int _recordCount;
    /// <summary>
    /// Records store the ids these pools return, so many files in one folder share a single stored
    /// copy of the folder string.
    /// </summary>
    private readonly UltraCompactStringPool _folders = new();
    private readonly UltraCompactStringPool _names = new();

    /// <summary>
    /// Volatile so that a Search on another thread sees MarkBuilt or Clear. While it is false,
    /// Search returns an empty list.
    /// </summary>
    private volatile bool _isBuilt;

    /// <summary>
    /// Index of lowercase word tokens to record indexes, built on first use by EnsureIndex for the
    /// advanced search path.
    /// </summary>
    private Dictionary<string, List<int>>? _invertedIndex;

    /// <summary>
    /// 二字节索引：将文件名所有连续2字符的子串映射到 recordIndex 列表。
    /// 用于加速 2+ 字符子串搜索，将全量扫描降至对应 ID 列表扫描。
    /// </summary>
    private Dictionary<string, List<int>>? _bigramIndex;

    /// <summary>
    /// 单字符索引：字符 → recordIndex 列表。用于 1 字符搜索加速。
    /// </summary>
    private Dictionary<char, List<int>>? _unigramIndex;

    /// <summary>
    /// Guards the lazy building of the name cache and the n-gram indexes, and holds AddFiles and
    /// the cache resets apart from those builds.
    /// </summary>
    private readonly object _cacheLock = new();

    /// <summary>
    /// 小写文件名缓存（按 recordIndex 索引），用于搜索匹配跳过逐条字符串物化。
    /// </summary>
    private volatile string[]? _cachedNames;

    /// <summary>
    /// Holds the uppercased first character of each added path, for example "C" for a path that
    /// starts with "c:\".
    /// </summary>
    public HashSet<string> ScannedVolumes { get; } = new();

    public bool IsBuilt => _isBuilt;
    public int TotalFiles => _recordCount;

    /// <summary>
    /// 文件夹去重字符串池
    /// </summary>
    public StringPool Folders => _folders;

    /// <summary>
    /// 文件名去重字符串池
    /// </summary>
    public StringPool Names => _names;

    /// <summary>
    /// Splits on runs of non-word characters, so "my-file.txt" yields "my", "file" and "txt".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("[^\\w]+")]
    private static partial System.Text.RegularExpressions.Regex WordSplitter();



    /// <summary>
    /// Callers set this after adding or loading records. Before that, Search answers every query
    /// with an empty list.
    /// </summary>
    public void MarkBuilt()
    {
        _isBuilt = true;
    }

    /// <summary>
    /// The task is not awaited and swallows its exceptions, so a failed warmup only means the
    /// caches get built on the first search instead.
    /// </summary>
    public void WarmupCaches()
    {
        // 后台预热必要缓存（避免首次搜索阻塞 UI）
        _ = Task.Run(() =>
        {
            try
            {
                // 预热文件名缓存（搜索匹配依赖此缓存）
                EnsureNameCache();
                // 预热二字节索引（加速 2+ 字符子串搜索）
                EnsureBigramIndex();
            }
            catch { }
        });
    }

    /// <summary>
    /// Empties the record array, so the next AddFile allocates 65536 slots again. It also clears
    /// the built flag, so Search returns nothing until MarkBuilt is called.
    /// </summary>
    public void Clear()
    {
        _records = Array.Empty<FileRecord>();
        _recordCount = 0;
        _folders.Clear();
        _names.Clear();
        ScannedVolumes.Clear();
        _invertedIndex = null;
        _bigramIndex = null;
        _unigramIndex = null;
        _cachedNames = null;
        _isBuilt = false;
    }

    // ==================== 搜索索引 ====================

    /// <summary>
    /// 构建二字节索引：将文件名所有连续2字符的子串映射到 recordIndex 列表。
    /// 同时构建单字符索引。
    /// </summary>
    private Dictionary<string, List<int>> EnsureBigramIndex()
    {
        // Double-checked: the unlocked read skips the lock once the index exists, and the second
        // check inside the lock stops two waiting threads from both building it.
        if (_bigramIndex != null) return _bigramIndex;

        lock (_cacheLock)
        {
            if (_bigramIndex != null) return _bigramIndex;

            var index = new Dictionary<string, List<int>>(65536);
            var uni = new Dictionary<char, List<int>>(256);
            for (int i = 0; i < _recordCount; i++)
            {
                // Names are lowercased with the invariant culture so that they match the query,
                // which the fast path in Search lowercases the same way.
                var name = _names.GetString(_records[i].NameId).ToLowerInvariant();
                // 单字符索引
                var charsSeen = new HashSet<char>();
                foreach (var c in name)
                {
                    // The per-name set adds each record at most once per key; "aaa" adds i once
                    // under 'a' and once under "aa". Because i rises, every list stays in
                    // ascending record order.
                    if (charsSeen.Add(c))
                    {
                        if (!uni.TryGetValue(c, out var uList)) { uList = new(); uni[c] = uList; }
                        uList.Add(i);
                    }
                }
                // 二字节索引
                var ngramsSeen = new HashSet<string>();
                // A name of n characters gives n-1 bigrams. A one-character name gives none, so
                // only the unigram index can find it.
                for (int j = 0; j < name.Length - 1; j++)
                {
                    var ngram = name.Substring(j, 2);
                    if (ngramsSeen.Add(ngram))
                    {
                        if (!index.TryGetValue(ngram, out var list)) { list = new(); index[ngram] = list; }
                        list.Add(i);
                    }
                }
            }
            // The unigram index is assigned first, so a 1-character search that calls this method
            // finds _unigramIndex set once the build has returned.
            _unigramIndex = uni;
            _bigramIndex = index;
            return index;
        }
    }

    /// <summary>
    /// 构建/获取小写文件名缓存（recordIndex → 小写名称），搜索时直接读缓存避免物化所有字符串。
    /// </summary>
    private string[] EnsureNameCache()
    {
        // A cache of another length was built before records were added or removed, so it is
        // built again rather than read past its end.
        var cached = _cachedNames;
        if (cached != null && cached.Length == _recordCount) return cached;

        lock (_cacheLock)
        {
            // Read again inside the lock, because another thread may have finished a build while
            // this one waited.
            cached = _cachedNames;
            if (cached != null && cached.Length == _recordCount) return cached;
            // Entry i is the lowercased name of record i, so the cache is only valid while records
            // keep their positions.
            var cache = new string[_recordCount];
            for (int i = 0; i < _recordCount; i++)
                cache[i] = _names.GetString(_records[i].NameId).ToLowerInvariant();
            _cachedNames = cache;
            return cache;
        }
    }

    /// <summary>
    /// 添加单个文件记录，返回记录索引。
    /// 快速路径：StringPool 按需增长，无需预知总数。
    /// </summary>
    public int AddFile(string fullPath, long size, DateTime mtime, bool isDir, FileType fileType)
    {
        // GetDirectoryName returns null for a root path, which is stored as an empty folder; path
        // lookups then return the name alone.
        var folder = Path.GetDirectoryName(fullPath) ?? "";
        var name = Path.GetFileName(fullPath);

        var folderId = _folders.GetOrAdd(folder);
        var nameId = _names.GetOrAdd(name);

        // Bit 0 holds the directory flag and bits 1 to 4 hold the file type, so type values 0 to
        // 15 survive. For example, a file of type 5 packs as 5 << 1 = 10 (binary 1010).
        byte flags = (byte)((isDir ? 1 : 0) | (((int)fileType & 15) << 1));

        // The first allocation has 65536 slots and each later one doubles (65536, 131072, 262144),
        // copying the live records across.
        if (_recordCount >= _records.Length)
        {
            var newSize = _records.Length == 0 ? 65536 : _records.Length * 2;
            var newArr = new FileRecord[newSize];
            if (_recordCount > 0)
                Array.Copy(_records, newArr, _recordCount);
            _records = newArr;
        }

        _records[_recordCount] = new FileRecord
        {
            FolderId = folderId,
            NameId = nameId,
            Size = size,
            MTimeTicks = mtime.Ticks,
            Flags = flags
        };
        _recordCount++;

        // The volume key is the first character, uppercased; "d:\data\a.txt" adds "D". An empty
        // path adds nothing.
        if (fullPath.Length >= 1)
            ScannedVolumes.Add(fullPath.Substring(0, 1).ToUpperInvariant());

        // The returned index stays valid until AddFiles compacts a replaced volume, or until
        // LoadFromRecords or Clear replaces the records.
        return _recordCount - 1;
    }

    /// <summary>
    /// Cuts the record array to its exact count, so the next AddFile doubles from that length, or
    /// allocates 65536 slots if the count is zero. The pool fields are typed as
    /// UltraCompactStringPool, so their own TrimExcess runs here.
    /// </summary>
    public void OptimizeMemory()
    {
        if (_recordCount < _records.Length)
        {
            var newArr = new FileRecord[_recordCount];
            Array.Copy(_records, newArr, _recordCount);
            _records = newArr;
        }

        _folders.TrimExcess();
        _names.TrimExcess();

        // Asks for a generation-0 collection in optimized, non-blocking mode, which the runtime
        // may choose to skip.
        GC.Collect(0, GCCollectionMode.Optimized, false);
    }

    /// <summary>
    /// Copies the caller's array. The ids in the records index the source pools by position, and
    /// CopyFrom re-adds the strings in id order, so the ids line up while each source string is
    /// distinct. The built flag is cleared, so MarkBuilt must follow before Search returns results.
    /// ScannedVolumes is left as it is.
    /// </summary>
    public void LoadFromRecords(FileRecord[] records, StringPool folders, StringPool names)
    {
        _records = new FileRecord[records.Length];
        Array.Copy(records, _records, records.Length);
        _recordCount = records.Length;
        _folders.CopyFrom(folders);
        _names.CopyFrom(names);
        ResetSearchCaches();
        _isBuilt = false;
    }

    /// <summary>
    /// Adds the items as records. A non-empty replacedVolume first drops that drive's records, so a
    /// rescan replaces them. Runs under the cache lock and then drops the search caches, so the
    /// next search builds them from the new records.
    /// </summary>
    public void AddFiles(IEnumerable<FileItem> items, string replacedVolume = "")
    {
        lock (_cacheLock)
        {
            if (!string.IsNullOrEmpty(replacedVolume))
            {
                // Only the first character is compared, uppercased, so "d:\" and "D" select the
                // same records.
                var key = replacedVolume.Substring(0, 1).ToUpperInvariant();
                int kept = 0;
                // Compacts in place. kept never passes i, so each record is read before its slot
                // can be overwritten. The survivors keep their order but move to lower indexes,
                // which is why the caches are reset after this. Strings of the dropped records
                // stay in the pools.
                for (int i = 0; i < _recordCount; i++)
                {
                    var path = GetFilePath(i);
                    if (path.Length >= 1 && path.Substring(0, 1).ToUpperInvariant() == key) continue;
                    _records[kept++] = _records[i];
                }
                _recordCount = kept;
                ScannedVolumes.Remove(key);
            }
            foreach (var f in items)
                AddFile(f.Path, f.Size, f.ModifiedTime.ToUniversalTime(), f.IsDirectory, f.FileType);
            // This runs while _cacheLock is already held. Monitor locks are re-entrant, so the
            // nested lock in ResetSearchCaches succeeds.
            ResetSearchCaches();
        }
    }

    private void ResetSearchCaches()
    {
        lock (_cacheLock)
        {
            _invertedIndex = null;
            _bigramIndex = null;
            _unigramIndex = null;
            _cachedNames = null;
        }
    }

    /// <summary>
    /// 获取记录数组副本（供序列化使用）
    /// </summary>
    public FileRecord[] GetRecords()
    {
        // Copies only the live records and leaves out the spare capacity at the end.
        var result = new FileRecord[_recordCount];
        Array.Copy(_records, result, _recordCount);
        return result;
    }

    /// <summary>
    /// 获取指定索引的 FileItem
    /// </summary>
    public FileItem GetFileItem(int index)
    {
        // Only the backing array's own bounds are checked, so callers keep index below TotalFiles.
        var record = _records[index];
        var folder = _folders.GetString(record.FolderId);
        var name = _names.GetString(record.NameId);
        // Path.Combine adds the separator, so folder "C:\docs" and name "a.txt" give
        // "C:\docs\a.txt".
        var fullPath = string.IsNullOrEmpty(folder) ? name : Path.Combine(folder, name);

        // ModifiedTime comes back in local time, converted from the stored UTC ticks.
        var item = new FileItem
        {
            Path = fullPath,
            Name = name,
            ParentPath = folder,
            IsDirectory = record.IsDirectory,
            Size = record.Size,
            ModifiedTime = new DateTime(record.MTimeTicks, DateTimeKind.Utc).ToLocalTime(),
            FileType = record.FileType
        };
        item.ExtractExtension();

        return item;
    }

    /// <summary>
    /// 从记录索引直接获取完整路径（供导出使用）
    /// </summary>
    public string GetFilePath(int index)
    {
        var record = _records[index];
        var folder = _folders.GetString(record.FolderId);
        var name = _names.GetString(record.NameId);
        return string.IsNullOrEmpty(folder) ? name : Path.Combine(folder, name);
    }

    public IReadOnlyList<FileItem> GetAllFileItems(int maxCount = 5000)
    {
        // Returns the first maxCount records in insertion order, with no sorting; the default is
        // 5000.
        var count = Math.Min(_recordCount, maxCount);
        var result = new List<FileItem>(count);
        for (int i = 0; i < count; i++)
            result.Add(GetFileItem(i));
        return result;
    }

    /// <summary>
    /// 搜索文件 API — 返回匹配记录索引列表
    /// 支持高级搜索语法：* 通配符, ? 单字符通配符, | OR运算, ! 排除运算,
    /// file: / folder: 类型过滤, regex: 正则, exact: 全词匹配
    /// </summary>
    public List<int> Search(string query, SearchMode mode, FileType fileType,
        int maxResults, bool matchCase, bool matchWholeWord, bool matchPath)
    {
        // Returns an empty list, never null, before MarkBuilt or for a blank query.
        if (!_isBuilt || string.IsNullOrWhiteSpace(query))
            return new List<int>();

        // 解析高级搜索查询
        var sq = QueryParser.ParseQuery(query, matchCase, matchPath);

        // 有高级语法时走高级搜索路径
        // AND (several terms), OR groups and ! negation go there too, in the default fuzzy mode.
        // In Regex mode the text is one regular expression and never takes this route.
        if (mode != SearchMode.Regex && (sq.Terms.Any(t => t.Functions.Count > 0 || !string.IsNullOrEmpty(t.Volume) || !string.IsNullOrEmpty(t.PathContains) || t.IsWildcard || t.IsRegex || t.IsExact || t.MatchPath)
            || (mode == SearchMode.Fuzzy && (sq.OrGroups.Count > 0 || sq.Terms.Count > 1 || sq.Terms.Any(t => t.Negated)))))
            return SearchAdvanced(sq, fileType, maxResults);

        // With matchCase set, or in Regex mode (the pattern as typed, matched ignoring case unless
        // matchCase), the query keeps its original case.
        var searchText = matchCase || mode == SearchMode.Regex ? query : query.ToLowerInvariant();
        // The starting capacity is capped at 1024, so a huge maxResults does not preallocate; the
        // list grows as needed.
        var matches = new List<int>(Math.Min(maxResults, 1024));

        // 快速路径：二字节索引加速 2+ 字符子串搜索（Contains 模式，不区分大小写）
        if (!matchCase && mode == SearchMode.Fuzzy && !matchPath)
        {
            // Each candidate list holds names that contain the query's first one or two
            // characters, and the Contains check below confirms the whole query. For example,
            // "rep" looks up "re" and keeps only the names that contain "rep".
            List<int> candidates;
            var nameArray = EnsureNameCache();

            if (searchText.Length >= 2)
            {
                // 2+ 字符：使用二字节索引获取候选（前置两字符的倒排列表）
                var index = EnsureBigramIndex();
                // Only the leading bigram narrows the set. Its list is in ascending record order,
                // so matches come out in record order.
                var prefix = searchText.Substring(0, 2);
                candidates = index.TryGetValue(prefix, out var cand) ? cand : new List<int>();
            }
            else if (searchText.Length == 1)
            {
                // 1 字符：使用单字符索引缩小候选范围（O(1) 查找 vs O(n) 扫描）
                EnsureBigramIndex(); // 确保 _unigramIndex 已构建
                // EnsureBigramIndex builds both indexes together, so after the call _unigramIndex
                // is set unless the build threw.
                candidates = _unigramIndex != null && _unigramIndex.TryGetValue(searchText[0], out var uniCand)
                    ? uniCand : new List<int>();
            }
            else
            {
                candidates = new List<int>();
            }

            // 去重
            var seen = new HashSet<int>();
            foreach (var idx in candidates)
            {
                // Scanning stops at maxResults, so the result holds the earliest matches in list
                // order.
                if (matches.Count >= maxResults) break;
                if (!seen.Add(idx)) continue;
                if (!PassesFileTypeFilter(idx, fileType)) continue;
                // Both sides are lowercase here: the cache entries and searchText.
                if (nameArray[idx].Contains(searchText)) matches.Add(idx);
            }
        }
        else
        {
            // 慢速路径：逐条搜索（用于大小写敏感、路径搜索、正则等复杂模式）
            // 小写模式（不区分大小写）：直接读 _cachedNames，避免物化所有字符串
            if (!matchCase)
            {
                // In Exact mode, matchWholeWord requires the whole target to equal the query, so
                // "a.txt" matches only a file named exactly that; otherwise it is a substring
                // test. In Regex mode searchText keeps its case and IgnoreCase applies.
                var nameArray = EnsureNameCache();
                for (int i = 0; i < _recordCount; i++)
                {
                    if (matches.Count >= maxResults) break;
                    if (!PassesFileTypeFilter(i, fileType)) continue;
                    // With matchPath set, the full path is rebuilt from the pools for each record.
                    var target = matchPath ? GetFullPath(i) : nameArray[i];
                    bool match = mode switch
                    {
                        SearchMode.Exact => matchWholeWord ? target == searchText : target.Contains(searchText),
                        SearchMode.Regex => SafeRegexMatch(target, searchText, matchCase: false),
                        _ => target.Contains(searchText)
                    };
                    if (match) matches.Add(i);
                }
            }
            else
            {
                // matchCase=true 时直接读文件名（大小写敏感场景需要原样字符串）
                for (int i = 0; i < _recordCount; i++)
                {
                    if (matches.Count >= maxResults) break;
                    if (!PassesFileTypeFilter(i, fileType)) continue;
                    var record = _records[i];
                    // Decodes the original-case name from the pool on every record, because the
                    // cache only holds lowercase names.
                    var originalName = _names.GetString(record.NameId);
                    var target = matchPath ? GetFullPath(i) : originalName;
                    bool match = mode switch
                    {
                        SearchMode.Exact => matchWholeWord ? target == searchText : target.Contains(searchText),
                        SearchMode.Regex => SafeRegexMatch(target, searchText, matchCase: true),
                        _ => target.Contains(searchText)
                    };
                    if (match) matches.Add(i);
                }
            }
        }

        return matches;
    }

    /// <summary>
    /// 高级搜索入口 — 处理包含 * / ? 通配符、| OR、! 排除等高级语法
    /// </summary>
    private List<int> SearchAdvanced(SearchQuery query, FileType fileType, int maxResults)
    {
        // Builds the word-token index the first time; later calls return at once while it is
        // non-null.
        EnsureIndex();

        var matches = new List<int>(Math.Min(maxResults, 256));

        for (int i = 0; i < _recordCount; i++)
        {
            if (matches.Count >= maxResults) break;
            if (!PassesFileTypeFilter(i, fileType)) continue;

            // A full FileItem is built for every record that passes the type filter, because
            // QueryMatcher.MatchFile works on a FileItem.
            var fileItem = GetFileItem(i);

            // 先用快速关键词过滤（文件名）
            if (!MatchesQueryKeywords(i, query))
                continue;

            // 再用完整 QueryMatcher（含通配符、正则、属性过滤器）
            if (QueryMatcher.MatchFile(fileItem, query))
                matches.Add(i);
        }

        return matches;
    }

    /// <summary>
    /// 关键字快速预过滤：检查非排除的关键字条款
    /// 智能路径检测：有路径分隔符或 path: 过滤器时搜索完整路径而非仅文件名
    /// </summary>
    private bool MatchesQueryKeywords(int recordIndex, SearchQuery query)
    {
        // With no terms and no OR groups, every record goes on to the full matcher.
        if (query.Terms.Count == 0 && query.OrGroups.Count == 0)
            return true;

        // 预计算小写路径和小写文件名
        var fileNameLower = _names.GetString(_records[recordIndex].NameId).ToLowerInvariant();
        // When a path is needed it is lowercased and joined with a backslash, so folder "C:\Docs"
        // and name "A.txt" give "c:\docs\a.txt".
        var pathLower = fileNameLower; // 默认只搜索文件名
        bool neededPath = false;
        // 只有明确使用路径搜索时才构建完整路径：path: 过滤器、盘符过滤、关键词含路径分隔符
        foreach (var t in query.Terms)
        {
            // If any term needs the path, every plain term for this record is compared against the
            // full path.
            if (t.MatchPath || !string.IsNullOrEmpty(t.PathContains) || !string.IsNullOrEmpty(t.Volume)) { neededPath = true; break; }
            // A keyword with a separator, such as "docs\a", can only match a path, never a bare
            // file name.
            if (!t.IsRegex && !t.Negated && (t.Keyword.Contains("\\") || t.Keyword.Contains("/"))) { neededPath = true; break; }
        }
        if (neededPath)
        {
            // 只有需要时才构建完整路径（避免不必要的分配）
            var folderLower = _folders.GetString(_records[recordIndex].FolderId).ToLowerInvariant();
            pathLower = string.IsNullOrEmpty(folderLower) ? fileNameLower : $"{folderLower}\\{fileNameLower}";
        }

        // The prefilter passes a record if any one plain term matches; QueryMatcher then applies
        // AND, OR and negation. For "foo bar", "foo.txt" passes here and the full matcher decides
        // about "bar".
        bool anyPlain = false;
        foreach (var term in query.Terms)
        {
            // Function and wildcard keywords cannot be found as substrings; the full matcher
            // decides them.
            if (term.Negated || term.Functions.Count > 0 || term.IsWildcard) continue;
            anyPlain = true;

            // Regex patterns keep their case and are matched ignoring case; plain keywords are
            // lowercased to match the lowercased target.
            var keyword = term.IsRegex ? term.Keyword : term.Keyword.ToLowerInvariant();
            // MatchPath 或有路径分隔符时搜索完整路径，否则仅搜索文件名
            var target = term.MatchPath ? pathLower : (neededPath ? pathLower : fileNameLower);

            if (!term.IsRegex && target.Contains(keyword))
                return true; // 关键词匹配，需要后续完整匹配确认

            if (term.IsRegex && SafeRegexMatch(target, keyword, matchCase: false))
                return true;
        }

        // When every term was negated, a function or a wildcard, nothing here can reject the
        // record, so it passes on.
        return !anyPlain; // 只有类型过滤器等（无关键词），继续完整匹配
    }

    private void EnsureIndex()
    {
        // Built once and kept until a reset or Clear sets it back to null.
        if (_invertedIndex != null) return;
        _invertedIndex = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < _recordCount; i++)
        {
            var name = _names.GetString(_records[i].NameId).ToLowerInvariant();
            // A leading separator gives an empty first token (".gitignore" splits to "" and
            // "gitignore"), and the check below drops it.
            var tokens = WordSplitter().Split(name);
            foreach (var token in tokens)
            {
                if (token.Length > 0)
                {
                    if (!_invertedIndex.TryGetValue(token, out var list))
                    {
                        list = new List<int>();
                        _invertedIndex[token] = list;
                    }
                    list.Add(i);
                }
            }
        }
    }

    /// <summary>
    /// Builds the path the same way as GetFilePath, with the original case kept.
    /// </summary>
    private string GetFullPath(int index)
    {
        var record = _records[index];
        var folder = _folders.GetString(record.FolderId);
        var name = _names.GetString(record.NameId);
        return string.IsNullOrEmpty(folder) ? name : Path.Combine(folder, name);
    }

    private bool PassesFileTypeFilter(int index, FileType fileType)
    {
        // All lets folders through as well; Folder keeps only directories; any other type keeps
        // only non-directories of exactly that type.
        if (fileType == FileType.All) return true;
        var record = _records[index];
        if (fileType == FileType.Folder)
            return record.IsDirectory;
        return !record.IsDirectory && record.FileType == fileType;
    }

    /// <summary>
    /// 安全正则匹配（捕获正则异常，尊重 matchCase 参数）
    /// </summary>
    private static bool SafeRegexMatch(string target, string pattern, bool matchCase)
    {
        try
        {
            // Any exception, such as one from an unbalanced "(", gives false, so a bad pattern
            // yields no matches instead of an error.
            var options = matchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            return Regex.IsMatch(target, pattern, options);
        }
        catch
        {
            return false;
        }
    }
}

// ==================== StringPool ====================

public class StringPool {
    /// <summary>
    /// Ids are handed out as 0, 1, 2 and so on in first-seen order; the dictionary maps a string to
    /// its id and the list maps an id to its string.
    /// </summary>
    protected readonly Dictionary<string, uint> _stringToId = new();
    protected readonly List<string> _idToString = new();

    public virtual int Count => _idToString.Count;

    public virtual uint GetOrAdd(string s) {
        if (_stringToId.TryGetValue(s, out var id)) return id;
        id = (uint)_idToString.Count;
        _idToString.Add(s);
        _stringToId[s] = id;
        return id;
    }

    public virtual string GetString(uint id) {
        // An unknown id returns an empty string rather than throwing.
        if (id >= _idToString.Count) return "";
        return _idToString[(int)id];
    }

    public virtual void Clear() { _stringToId.Clear(); _idToString.Clear(); }

    /// <summary>
    /// Copies the strings in id order, so id i here names the same string as id i in the source. If
    /// the source holds a string twice, both list slots are kept and the dictionary points to the
    /// later one.
    /// </summary>
    public virtual void CopyFrom(StringPool other) {
        Clear();
        for (int i = 0; i < other.Count; i++) {
            var s = other.GetString((uint)i);
            _idToString.Add(s);
            _stringToId[s] = (uint)(_idToString.Count - 1);
        }
    }

    /// <summary>
    /// Returns the list itself rather than a copy.
    /// </summary>
    public IReadOnlyList<string> GetAllStrings() => _idToString;
    /// <summary>
    /// Does nothing in the base pool.
    /// </summary>
    public virtual void TrimExcess() { }
    public virtual IEnumerable<string> EnumerateStrings() => _idToString;
}

// ==================== UltraCompactStringPool ====================

public class UltraCompactStringPool : StringPool {
    /// <summary>
    /// All strings are stored back to back as UTF-8 bytes in this buffer; _bufferLen bytes are in
    /// use.
    /// </summary>
    private byte[] _buffer = new byte[65536];
    private int _bufferLen;
    private int _entryCount;
    /// <summary>
    /// Holds three ints per id: the hash, the start offset in _buffer and the byte length.
    /// </summary>
    private int[] _entries = new int[3072];
    /// <summary>
    /// An open-addressing table of ids, with -1 marking an empty slot. Its length stays a power of
    /// two (131072 = 2^17, doubled by Rehash), so &amp; BucketMask works as a modulo.
    /// </summary>
    private int[] _buckets = new int[131072];
    private int BucketMask => _buckets.Length - 1;

    public override int Count => _entryCount;

    public UltraCompactStringPool() { Array.Fill(_buckets, -1); }

    public override uint GetOrAdd(string s) {
        // Keys are compared as UTF-8 bytes, so equality is ordinal and case-sensitive.
        var bytes = System.Text.Encoding.UTF8.GetBytes(s);
        var hash = HashBytes(bytes);
        // The hash may be negative; masking with the positive mask still gives an index from 0 to
        // length-1.
        int bucketIdx = hash & BucketMask;
        while (true) {
            var cur = _buckets[bucketIdx];
            if (cur < 0) break;
            var off = cur * 3;
            // The stored hash is compared first, and the length and bytes only on a hash hit, to
            // confirm the match.
            if (_entries[off] == hash) {
                var start = _entries[off + 1];
                var len = _entries[off + 2];
                if (len == bytes.Length && ByteEquals(_buffer, start, bytes, len))
                    return (uint)cur;
            }
            // Linear probing wraps around the table. The 3/4 load limit always leaves empty slots,
            // so the loop ends.
            bucketIdx = (bucketIdx + 1) & BucketMask;
        }
        var newId = _entryCount++;
        // The count is already incremented here, so this check makes room for the new id's triple
        // at newId * 3. Capacity starts at 3072 ints, which is 1024 entries, and TrimExcess may
        // have cut it to zero.
        if (_entryCount * 3 > _entries.Length) {
            var newEntries = new int[Math.Max(_entries.Length * 2, 3072)];
            Array.Copy(_entries, newEntries, _entries.Length);
            _entries = newEntries;
        }
        // Grows to the larger of double the size or the exact need plus 1024. With 65536 bytes and
        // 65530 used, adding 10 bytes gives max(131072, 66564) = 131072.
        if (_bufferLen + bytes.Length > _buffer.Length) {
            var newBuf = new byte[Math.Max(_buffer.Length * 2, _bufferLen + bytes.Length + 1024)];
            Array.Copy(_buffer, newBuf, _bufferLen);
            _buffer = newBuf;
        }
        int eOff = newId * 3;
        _entries[eOff] = hash;
        _entries[eOff + 1] = _bufferLen;
        _entries[eOff + 2] = bytes.Length;
        Array.Copy(bytes, 0, _buffer, _bufferLen, bytes.Length);
        _bufferLen += bytes.Length;
        // bucketIdx is the empty slot where the probe stopped, so the new id goes there.
        _buckets[bucketIdx] = newId;
        // With 131072 buckets, a rehash happens once the entry count exceeds 98304.
        if (_entryCount > _buckets.Length * 3 / 4) Rehash();
        return (uint)newId;
    }

    public override string GetString(uint id) {
        if (id >= _entryCount) return "";
        var off = (int)id * 3;
        return System.Text.Encoding.UTF8.GetString(_buffer, _entries[off + 1], _entries[off + 2]);
    }

    /// <summary>
    /// Array capacities and the bucket table size are kept; old triples and bytes are overwritten
    /// as new strings are added.
    /// </summary>
    public override void Clear() { _bufferLen = 0; _entryCount = 0; Array.Fill(_buckets, -1); }

    /// <summary>
    /// Re-adds the strings through GetOrAdd. A repeated source string gets its earlier id back and
    /// adds no new entry.
    /// </summary>
    public override void CopyFrom(StringPool other) {
        Clear();
        for (int i = 0; i < other.Count; i++)
            GetOrAdd(other.GetString((uint)i));
    }

    /// <summary>
    /// Declared with new, not override, so it only runs through an UltraCompactStringPool-typed
    /// reference; through a StringPool reference the base no-op runs. Later adds regrow the arrays:
    /// entries to at least 3072 ints, the buffer by the need plus 1024.
    /// </summary>
    public new void TrimExcess() {
        if (_bufferLen < _buffer.Length) {
            var trimmed = new byte[_bufferLen];
            Array.Copy(_buffer, trimmed, _bufferLen);
            _buffer = trimmed;
        }
        if (_entryCount * 3 < _entries.Length) {
            var trimmed = new int[_entryCount * 3];
            Array.Copy(_entries, trimmed, _entryCount * 3);
            _entries = trimmed;
        }
    }

    /// <summary>
    /// Doubles the table and reinserts every id by its stored hash without rereading the bytes, so
    /// ids do not change.
    /// </summary>
    private void Rehash() {
        int newSize = _buckets.Length * 2;
        _buckets = new int[newSize];
        Array.Fill(_buckets, -1);
        int mask = newSize - 1;
        for (int i = 0; i < _entryCount; i++) {
            int hash = _entries[i * 3];
            int bi = hash & mask;
            while (_buckets[bi] >= 0) bi = (bi + 1) & mask;
            _buckets[bi] = i;
        }
    }

    /// <summary>
    /// For each byte it XORs the byte into the hash and multiplies by the prime, wrapping in 32
    /// bits; the cast to int may give a negative value.
    /// </summary>
    private static int HashBytes(byte[] data) {
        uint hash = 2166136261u;
        for (int i = 0; i < data.Length; i++) { hash ^= data[i]; hash *= 16777619u; }
        return (int)hash;
    }

    private static bool ByteEquals(byte[] buf, int offset, byte[] target, int length) {
        for (int i = 0; i < length; i++)
            if (buf[offset + i] != target[i]) return false;
        return true;
    }

    /// <summary>
    /// Decodes each string fresh from the buffer, one at a time as the caller enumerates.
    /// </summary>
    public override IEnumerable<string> EnumerateStrings() {
        for (int i = 0; i < _entryCount; i++)
            yield return System.Text.Encoding.UTF8.GetString(_buffer, _entries[i * 3 + 1], _entries[i * 3 + 2]);
    }
}

// ==================== FontService ====================

public static class FontService {
    /// <summary>
    /// Maps a family name to its FontFamily in the private collection, keeping the first family
    /// seen for each name.
    /// </summary>
    private static readonly Dictionary<string, System.Drawing.FontFamily> _families = new();
    private static System.Drawing.Text.PrivateFontCollection? _collection;
    private static bool _initialized;

    /// <summary>
    /// Several files can share a family, such as the regular and bold files of one face; callers
    /// look fonts up by family name.
    /// </summary>
    public static readonly (string File, string Family)[] BuiltInFonts = [
        ("DSEG7Classic-Regular.ttf", "DSEG7 Classic"),
        ("DSEG7Classic-Bold.ttf", "DSEG7 Classic"),
        ("DSEG14Classic-Regular.ttf", "DSEG14 Classic"),
        ("DSEG7Modern-Regular.ttf", "DSEG7 Modern"),
        ("PressStart2P-Regular.ttf", "Press Start 2P"),
        ("Silkscreen-Regular.ttf", "Silkscreen"),
        ("VT323-Regular.ttf", "VT323"),
    ];

    /// <summary>
    /// _initialized is set before loading, so only the first call to either overload does any work,
    /// even if that call finds no directory or throws. Missing or unreadable files are skipped.
    /// </summary>
    public static void EnsureLoaded() {
        if (_initialized) return;
        _initialized = true;
        try {
            _collection = new System.Drawing.Text.PrivateFontCollection();
            var fontsDir = GetFontsDir();
            if (fontsDir == null) return;
            foreach (var (file, _) in BuiltInFonts) {
                var path = Path.Combine(fontsDir, file);
                if (File.Exists(path)) { try { _collection.AddFontFile(path); } catch { } }
            }
            foreach (var family in _collection.Families) {
                if (!_families.ContainsKey(family.Name))
                    _families[family.Name] = family;
            }
        } catch { }
    }

    /// <summary>
    /// Has an effect only if it is the first load call; after any earlier call it returns at once.
    /// </summary>
    public static void EnsureLoaded(string explicitFontsDir) {
        if (_initialized) return;
        _initialized = true;
        try {
            _collection = new System.Drawing.Text.PrivateFontCollection();
            if (!Directory.Exists(explicitFontsDir)) return;
            foreach (var (file, _) in BuiltInFonts) {
                var path = Path.Combine(explicitFontsDir, file);
                if (File.Exists(path)) { try { _collection.AddFontFile(path); } catch { } }
            }
            foreach (var family in _collection.Families) {
                if (!_families.ContainsKey(family.Name))
                    _families[family.Name] = family;
            }
        } catch { }
    }

    /// <summary>
    /// Does not trigger loading, so it returns false until one of the load methods has run.
    /// </summary>
    public static bool HasFont(string familyName) => _families.ContainsKey(familyName);

    public static System.Drawing.FontFamily? GetFontFamily(string familyName) {
        EnsureLoaded();
        return _families.TryGetValue(familyName, out var family) ? family : null;
    }

    /// <summary>
    /// Size is in pixels. If the family is not loaded or building the font fails, the font is built
    /// from the family name alone.
    /// </summary>
    public static System.Drawing.Font CreateFont(string familyName, float size, System.Drawing.FontStyle style) {
        EnsureLoaded();
        if (_families.TryGetValue(familyName, out var family)) {
            try { return new System.Drawing.Font(family, size, style, System.Drawing.GraphicsUnit.Pixel); }
            catch { }
        }
        return new System.Drawing.Font(familyName, size, style, System.Drawing.GraphicsUnit.Pixel);
    }

    public static List<string> GetBuiltInFontNames() {
        EnsureLoaded();
        // Returns the loaded family names, sorted with the default string comparer.
        return _families.Keys.Distinct().OrderBy(n => n).ToList();
    }

    // Returns WPF FontFamily overriding the font-family to the actual family name
    public static System.Windows.Media.FontFamily? GetWpfFontFamily(string familyName) {
        // Does not read _families. It only checks that a matching font file exists in the fonts
        // directory.
        EnsureLoaded();
        var fontsDir = GetFontsDir();
        if (fontsDir == null) return null;
        foreach (var (file, family) in BuiltInFonts) {
            if (family.Equals(familyName, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(fontsDir, file))) {
                try {
                    // The base URI needs a trailing backslash so that it names a folder. "./#Name"
                    // asks WPF for that family among the font files in that folder, with the name
                    // used exactly as passed in.
                    return new System.Windows.Media.FontFamily(
                        new Uri(fontsDir.EndsWith("\\") ? fontsDir : fontsDir + "\\", UriKind.Absolute),
                        "./#" + familyName);
                } catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// Tries the app's Assets\fonts folder first and then a path four levels up. The first
    /// directory that exists is used, or null if neither does.
    /// </summary>
    private static string? GetFontsDir() {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new List<string> {
            Path.Combine(baseDir, "Assets", "fonts"),
            Path.Combine(baseDir, "..", "..", "..", "..", "LanriVik", "Assets", "fonts"),
        };
        return candidates.FirstOrDefault(Directory.Exists);
    }
}
