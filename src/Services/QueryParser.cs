using System.Text.RegularExpressions;
using LanriVik.Models;

namespace LanriVik.Services;

public static class QueryParser
{
    /// <summary>
    /// 解析搜索字符串
    /// 
    /// 复杂混搭场景说明:
    /// 输入: hello world|foo bar
    /// 
    /// 步骤1: 通过 SplitOrGroups 按 | 分割(考虑引号内的不分割)
    ///   → ["hello world", "foo bar"]
    /// 
    /// 步骤2: 每个 OR 子句通过 SplitAndTokens 按空格分割
    ///   "hello world" → ["hello", "world"] → AND组1
    ///   "foo bar"     → ["foo", "bar"]     → AND组2
    /// 
    /// 步骤3: 每个 AND 组用 ParseSingleTerm 解析
    ///   "hello" → 创建 SearchTerm { Keyword = "hello" }
    ///   "world" → 创建 SearchTerm { Keyword = "world" }
    ///   "foo"   → 创建 SearchTerm { Keyword = "foo" }
    ///   "bar"   → 创建 SearchTerm { Keyword = "bar" }
    /// 
    /// 步骤4: 组装 SearchQuery { OrGroups = [[hello,world],[foo,bar]] }
    /// 匹配时: QueryMatcher 逐组检查，一个组内 AND，组与组之间 OR
    /// </summary>
    public static SearchQuery ParseQuery(string raw, bool matchCase = false, bool matchPath = false)
    {
        // Null or whitespace-only input gives an empty query, which matches every file.
        if (string.IsNullOrWhiteSpace(raw))
            return new SearchQuery { Raw = raw ?? "" };

        var query = new SearchQuery { Raw = raw };
        var text = raw.Trim();

        // 检查盘符模式 C: D:\ 等 — 特殊分卷过滤
        if (text.Length >= 2 && char.IsLetter(text[0]) && text[1] == ':')
        {
            // 根级搜索: C: 或 D:\path
            var vt = new SearchTerm { Keyword = text, MatchPath = true, MatchCase = matchCase };
            // Any input starting with a letter and a colon becomes one substring term on the path,
            // holding the whole trimmed text. No OR, AND or function parsing is applied, so
            // "D:\docs foo" is searched as one string.
            query.Terms.Add(vt);
            return query;
        }

        // 先处理 OR 分割
        var orSegments = SplitOrGroups(raw);

        foreach (var segment in orSegments)
        {
            // 在每个 OR 分支内先处理 AND (空格分隔)
            var tokens = SplitAndTokens(segment);
            var group = new List<SearchTerm>();

            foreach (var token in tokens)
                group.Add(ParseSingleTerm(token, matchCase, matchPath));

            // A single segment fills Terms and leaves OrGroups empty. Several segments each become
            // a group. Blank segments are dropped earlier, so "a||b" gives two groups and "|"
            // alone gives an empty query.
            if (orSegments.Count == 1)
                query.Terms = group;
            else
                query.OrGroups.Add(group);
        }

        return query;
    }

    /// <summary>
    /// 按 | 分割返回参数, 尊重引号边界
    /// 
    /// 混搭识别示例:
    /// 输入: "hello world|foo bar"
    /// 输出: ["hello world", "foo bar"]
    /// 
    /// 带引号的 "hello|world" 不会被错误分割
    /// </summary>
    private static List<string> SplitOrGroups(string raw)
    {
        // Quote characters stay in the segment so SplitAndTokens and ParseSingleTerm still see
        // them. An unclosed quote leaves the rest of the input unsplit.
        var result = new List<string>();
        var current = new List<char>();
        bool inQuote = false;

        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            
            if (c == '"')
            {
                // A backslash-escaped quote does not toggle quote state.
                if (i == 0 || raw[i - 1] != '\\')
                {
                    inQuote = !inQuote;
                    current.Add(c);
                    continue;
                }
            }

            // 仅在引号外部的 | 作为分隔符
            if (c == '|' && !inQuote)
            {
                var segment = new string(current.ToArray()).Trim();
                if (!string.IsNullOrEmpty(segment))
                    result.Add(segment);
                current.Clear();
            }
            else
            {
                current.Add(c);
            }
        }

        var last = new string(current.ToArray()).Trim();
        if (!string.IsNullOrEmpty(last))
            result.Add(last);

        return result;
    }

    // ========== 分词: AND 分割 (空格) ==========

    /// <summary>
    /// 按空格分割，同样尊重引号边界
    /// "hello world" → ["hello", "world"]
    /// </summary>
    private static List<string> SplitAndTokens(string raw)
    {
        var tokens = new List<string>();
        var current = new List<char>();
        bool inQuote = false;

        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            
            if (c == '"')
            {
                if (i == 0 || raw[i - 1] != '\\')
                {
                    inQuote = !inQuote;
                    current.Add(c);
                    continue;
                }
            }
            
            // Only plain spaces split, so tabs stay inside a token.
            if (c == ' ' && !inQuote)
            {
                var text = new string(current.ToArray()).Trim();
                if (!string.IsNullOrEmpty(text)) tokens.Add(text);
                current.Clear();
            }
            else
            {
                current.Add(c);
            }
        }

        var last = new string(current.ToArray()).Trim();
        if (!string.IsNullOrEmpty(last)) tokens.Add(last);
        return tokens;
    }

    // ========== 解析单个搜索词 ==========

    /// <summary>
    /// 解析单个词条语法
    /// 支持: !取反 | "精确匹配" | regex: | 函数: | 通配符 | 普通文本
    /// </summary>
    private static SearchTerm ParseSingleTerm(string token, bool defaultMatchCase, bool defaultMatchPath)
    {
        // Order matters. "!" is stripped first so negation combines with every other form. Then
        // exact, regex, function, drive, path and wildcard are tried in turn. A lone "!" stays
        // literal text.
        var term = new SearchTerm { MatchCase = defaultMatchCase, MatchPath = defaultMatchPath };
        var text = token.Trim();

        // ---- 取反: ! ----
        if (text.StartsWith('!') && text.Length > 1)
        {
            term.Negated = true;
            text = text[1..];
        }

        // ---- 精确匹配: "text with spaces" ----
        if (text.StartsWith('"') && text.EndsWith('"') && text.Length > 1)
        {
            term.IsExact = true;
            // The inner text is kept as typed, including spaces.
            term.Keyword = text[1..^1];
            return term;
        }

        // ---- 正则表达式: regex:pattern ----
        if (text.StartsWith("regex:", StringComparison.OrdinalIgnoreCase) && text.Length > 6)
        {
            term.IsRegex = true;
            // A bare "regex:" fails the length check and is searched as literal text.
            term.Keyword = text[6..];
            return term;
        }

        // ---- 功能过滤器: functionname:value ----
        // A drive root such as "D:\" is left to the volume filter below.
        var funcMatch = Regex.Match(text, @"^(?![a-zA-Z]:\\$)([a-zA-Z]+):\s*(.+)$");
        if (funcMatch.Success)
        {
            string funcName = funcMatch.Groups[1].Value.ToLowerInvariant();
            string funcValue = funcMatch.Groups[2].Value;

            string op = ":";
            string val = funcValue;
            var opMatch = Regex.Match(funcValue, @"^(>=|<=|>|<|=)\s*(.+)$");
            if (opMatch.Success)
            {
                // "=" is normalised to ":", so the matcher sees only ":", ">", "<", ">=" and "<=".
                // For example, "size:>=10mb" gives op ">=" and value "10mb".
                op = opMatch.Groups[1].Value == "=" ? ":" : opMatch.Groups[1].Value;
                val = opMatch.Groups[2].Value;
            }

            term.Functions.Add(new FunctionFilter(funcName, op, val));
            term.Keyword = "__func__:" + funcName;
            return term;
        }

        // ---- 路径过滤: C:\ D: \folder /folder ----
        var volumeMatch = Regex.Match(text, @"^([a-zA-Z]):(?:\\|$)");
        if (volumeMatch.Success && text.Length <= 3)
        {
            term.Volume = volumeMatch.Groups[1].Value.ToLowerInvariant();
            return term;
        }
        if ((text.StartsWith('\\') || text.StartsWith('/')) && text.Length > 1)
        {
            // Surrounding slashes are removed and the rest is lower-cased: "/Src/" filters on
            // "src".
            term.PathContains = text.Trim('\\', '/').ToLowerInvariant();
            return term;
        }

        // ---- 通配符检测 ----
        if (text.Contains('*') || text.Contains('?'))
        {
            term.IsWildcard = true;
            // A separator in the pattern switches matching to the full path. Since the pattern is
            // anchored, it must then cover the whole path.
            if (text.Contains("\\") || text.Contains("/"))
                term.MatchPath = true;
        }

        term.Keyword = text;
        return term;
    }
}
