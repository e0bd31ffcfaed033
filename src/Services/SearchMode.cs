namespace LanriVik.Services;

/// <summary>
/// 搜索模式
/// </summary>
public enum SearchMode
{
    /// <summary>
    /// Fuzzy is zero and is also the default mode in ISearchEngine.
    /// </summary>
    Fuzzy,
    Exact,
    Regex
}
