namespace LanriVik.Services;

// --------------------------------------------------------------------------
// 搜索表达式解析器 — 混搭模式详解
//
// 搜索关键词数量不限，支持以下场景：
//
// 1. 单关键词:           hello          →  1个包含匹配
// 2. 多关键词邻接是AND:  hello world    →  hello AND world
// 3. OR逻辑用 |:         hello|world    →  hello OR world
// 4. 复杂混搭:           hello world|foo bar  →  (hello AND world) OR (foo AND bar)
//    即 "hello world" 是 AND 组1, "foo bar" 是 AND 组2, 组1 OR 组2
//
// --------------------------------------------------------------------------

/// <summary>
/// 搜索表达式 — 支持布尔逻辑、关键字函数、通配符等高级搜索
///
/// 高级搜索扩展 (Search Syntax Extensions):
/// - 空格: 逻辑 AND,搜索同时包含多个关键词的文件 (hello world)
/// - |  : 逻辑 OR,支持 hello|world 复杂混搭表达式
/// - ! : 取反,搜索不包含关键字的文件 (!hello)
/// - "text with spaces" : 精确匹配 (exact match)
/// - regex:pattern : 正则表达式搜索
/// - ww* / ?ood : 通配符搜索 (wildcard)
///
/// 关键字函数 (Search Functions):
/// size:           文件大小
/// len:            文件名长度
/// dm:/dc:/da:     文件时间 (按修改时间比较)
/// ext:            文件扩展名
/// path:           仅匹配路径
/// </summary>
public class SearchTerm
{
    /// <summary>
    /// For function terms this holds a "__func__:" marker, which DoMatch never reaches because
    /// Functions is checked first.
    /// </summary>
    public string Keyword { get; set; } = "";
    public bool Negated { get; set; }
    public bool IsWildcard { get; set; }
    public bool IsExact { get; set; }
    public bool IsRegex { get; set; }
    public bool MatchCase { get; set; }
    public bool MatchPath { get; set; }
    /// <summary>
    /// When non-empty, these filters alone decide the term, and Keyword, Volume and PathContains
    /// are not read.
    /// </summary>
    public List<FunctionFilter> Functions { get; set; } = new();
    /// <summary>
    /// Lower-case drive letter without the colon. Empty means no volume filter.
    /// </summary>
    public string Volume { get; set; } = "";
    public string PathContains { get; set; } = "";
}

/// <summary>
/// 搜索查询 — 完整表示用户输入的搜索表达式
/// 
/// OrGroups 用于表达 "混搭" 表达式:
/// - OrGroups.Count == 0: 所有 Terms 需同时匹配 (AND)
/// - OrGroups.Count == 1: 仅该组所有条件需同时匹配 (单组AND)
/// - OrGroups.Count  > 1: 任一组命中即匹配 (OR between groups)
/// 
/// 例: "foo bar|baz qux" → OrGroups = [["foo","bar"], ["baz","qux"]]
///          解释为: (foo AND bar) OR (baz AND qux)
/// </summary>
public class SearchQuery
{
    /// <summary>
    /// 非OR分隔的 AND 条件列表
    /// 空表示通过 OrGroups 匹配
    /// </summary>
    public List<SearchTerm> Terms { get; set; } = new();

    /// <summary>
    /// OR 分组列表 — 当表达式包含 | 时填充
    /// 每个外层元素是一个 OR 子句，子元素是 AND 条件
    /// </summary>
    public List<List<SearchTerm>> OrGroups { get; set; } = new();

    public string Raw { get; set; } = "";
    /// <summary>
    /// Raw is not considered, so a query that parsed to nothing matches every file.
    /// </summary>
    public bool IsEmpty => Terms.Count == 0 && OrGroups.Count == 0;
}
