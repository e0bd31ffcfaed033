/*
 * Decides whether one file satisfies a parsed search query. MatchFile chooses between the OR
 * groups and the plain AND term list, each term is judged by DoMatch and then inverted if negated,
 * and DoMatch either hands off to the function filters or walks volume, path and keyword checks in
 * turn. ParseTimeValue and ParseWildcardToRegex turn query text into a point in time or an
 * anchored regex.
 */
using System.Text.RegularExpressions;
using LanriVik.Models;

namespace LanriVik.Services;

public static class QueryMatcher
{
    public static bool MatchFile(FileItem file, SearchQuery query)
    {
        // A query with neither terms nor OR groups, such as one parsed from blank input, matches
        // every file.
        if (query.IsEmpty) return true;

        // Handle OR groups
        if (query.OrGroups.Count > 0)
        {
            // When OR groups exist the Terms list is not consulted; the first group whose terms
            // all pass gives a match, and no passing group means no match.
            foreach (var orGroup in query.OrGroups)
            {
                if (MatchAndTerms(file, orGroup))
                    return true;
            }
            return false;
        }

        // Handle regular AND terms
        return MatchAndTerms(file, query.Terms);
    }

    private static bool MatchAndTerms(FileItem file, List<SearchTerm> terms)
    {
        foreach (var term in terms)
        {
            if (!MatchSingleTerm(file, term))
                return false;
        }
        return true;
    }

    private static bool MatchSingleTerm(FileItem file, SearchTerm term)
    {
        bool matches = DoMatch(file, term);
        // Negation wraps the whole term result, function filters included, so "!ext:jpg" keeps
        // directories and every non-jpg file.
        return term.Negated ? !matches : matches;
    }

    private static bool DoMatch(FileItem file, SearchTerm term)
    {
        // Check function filters
        if (term.Functions.Count > 0)
        {
            // A term carrying function filters is judged by them alone; its volume, path and
            // keyword fields are not checked.
            return MatchFunctions(file, term.Functions);
        }

        // Check volume filter
        if (!string.IsNullOrEmpty(term.Volume))
        {
            // A file with no volume never passes a volume filter; the comparison ignores case.
            if (string.IsNullOrEmpty(file.Volume) || !string.Equals(file.Volume, term.Volume, StringComparison.OrdinalIgnoreCase))
                return false;
            
            // If only volume filter, return true if volume matches
            if (string.IsNullOrEmpty(term.Keyword))
                return true;
        }

        // Check path filter
        if (!string.IsNullOrEmpty(term.PathContains))
        {
            if (!file.Path.Contains(term.PathContains, StringComparison.OrdinalIgnoreCase))
                return false;
            
            // If only path filter, return true if path matches
            if (string.IsNullOrEmpty(term.Keyword))
                return true;
        }

        // If no keyword, return true if function/volume/path filters passed
        if (string.IsNullOrEmpty(term.Keyword))
            return true;

        // Get the text to match against
        string matchText = term.MatchCase 
            ? (term.MatchPath ? file.Path : file.Name)
            : (term.MatchPath ? file.Path.ToLowerInvariant() : file.Name.ToLowerInvariant());
        
        string keyword = term.MatchCase ? term.Keyword : term.Keyword.ToLowerInvariant();

        if (term.IsExact)
        {
            // Exact match needs the whole name, or the whole path when MatchPath is set, to equal
            // the keyword, not just contain it.
            return matchText == keyword;
        }

        if (term.IsRegex)
        {
            try
            {
                var options = term.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
                // The pattern is the keyword as typed, not the lowercased copy, with IgnoreCase
                // standing in when MatchCase is off; a pattern that fails to parse makes the term
                // not match.
                return Regex.IsMatch(matchText, term.Keyword, options);
            }
            catch (RegexParseException)
            {
                return false;
            }
        }

        if (term.IsWildcard)
        {
            // The lowercased keyword becomes an anchored regex, so "*.txt" must match the entire
            // name, not a part of it.
            string regexPattern = ParseWildcardToRegex(keyword);
            var options = term.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            try
            {
                return Regex.IsMatch(matchText, regexPattern, options);
            }
            catch (RegexParseException)
            {
                return false;
            }
        }

        // Default substring match
        var comparison = term.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return matchText.Contains(keyword, comparison);
    }

    private static bool MatchFunctions(FileItem file, List<FunctionFilter> functions)
    {
        foreach (var func in functions)
        {
            if (!MatchSingleFunction(file, func))
                return false;
        }
        return true;
    }

    private static bool MatchSingleFunction(FileItem file, FunctionFilter func)
    {
        // Function names are compared exactly as stored, and any name not listed here passes every
        // file, so an unknown function filters nothing.
        switch (func.FuncName)
        {
            case "size":
                return MatchSize(file, func.Operator, func.Value);
            case "dm":
            case "dc":
            case "da":
                return MatchDate(file, func.Operator, func.Value, func.FuncName);
            case "ext":
                return MatchExt(file, func.Value);
            case "len":
                return MatchLen(file, func.Operator, func.Value);
            case "path":
                return MatchPathFunc(file, func.Operator, func.Value);
            default:
                return true;
        }
    }

    private static bool MatchSize(FileItem file, string op, string value)
    {
        // Directories never pass a size filter, and neither does any value NumericValue cannot
        // read, such as one containing "..".
        if (file.IsDirectory) return false;
        // A fresh filter is built only to reuse NumericValue's unit parsing; "size:>10mb" gives
        // 10485760 and keeps files strictly larger than that.
        var func = new FunctionFilter("size", op, value);
        long? numVal = func.NumericValue ;
        if (numVal == null) return false;
        return op switch
        {
            ":" => file.Size == numVal,
            ">" => file.Size > numVal,
            "<" => file.Size < numVal,
            ">=" => file.Size >= numVal,
            "<=" => file.Size <= numVal,
            _ => false
        };
    }

    /// <summary>
    /// dm, dc and da all compare ModifiedTime. A keyword such as "today" resolves to midnight, so
    /// ":" tests that whole day. "&lt;=" includes that day and "&gt;" means after the value itself.
    /// Files whose time is MinValue never match.
    /// </summary>
    private static bool MatchDate(FileItem file, string op, string value, string funcName)
    {
        // Relative values like "3 days ago" keep the current time of day, so ":" then covers the
        // 24 hours starting at that instant.
        DateTime? target = ParseTimeValue(value);
        if (target == null) return false;
        DateTime fileDate = file.ModifiedTime;
        if (fileDate == DateTime.MinValue) return false;
        return op switch
        {
            ":" => fileDate >= target.Value && fileDate < target.Value.AddDays(1),
            ">" => fileDate > target.Value,
            "<" => fileDate < target.Value,
            ">=" => fileDate >= target.Value,
            "<=" => fileDate < target.Value.AddDays(1),
            _ => false
        };
    }

    private static bool MatchExt(FileItem file, string value)
    {
        if (file.IsDirectory) return false;
        var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The value is a ';' list with dots stripped and case folded: ".JPG;png" becomes {jpg,
        // png}, which matches only when Extension is stored without its dot.
        foreach (var e in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var clean = e.Trim().TrimStart('.').ToLowerInvariant();
            if (!string.IsNullOrEmpty(clean)) exts.Add(clean);
        }
        return exts.Contains(file.Extension);
    }

    private static bool MatchLen(FileItem file, string op, string value)
    {
        // Length counts the characters of the name only and applies to directories too; a value
        // that is not an integer fails the filter.
        if (!int.TryParse(value, out int len)) return false;
        int nameLen = file.Name.Length;
        return op switch
        {
            ":" => nameLen == len,
            ">" => nameLen > len,
            "<" => nameLen < len,
            ">=" => nameLen >= len,
            "<=" => nameLen <= len,
            _ => false
        };
    }

    private static bool MatchPathFunc(FileItem file, string op, string value)
    {
        // Only the ":" form is supported; comparison operators make the filter fail, otherwise the
        // value is a case-insensitive substring of the full path.
        if (op != ":") return false;
        return file.Path.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>解析时间比较值</summary>
    public static DateTime? ParseTimeValue(string value)
    {
        var v = value.Trim().ToLowerInvariant();
        // Keywords resolve against the local clock to midnight. thisweek is the latest Sunday
        // because Sunday is DayOfWeek 0: on a Wednesday (3) it steps back three days, lastweek
        // seven more.
        var now = DateTime.Now;

        // 相对时间
        var mappings = new Dictionary<string, DateTime>
        {
            ["today"] = now.Date,
            ["yesterday"] = now.Date.AddDays(-1),
            ["thisweek"] = now.Date.AddDays(-(int)now.DayOfWeek),
            ["lastweek"] = now.Date.AddDays(-(int)now.DayOfWeek - 7),
            ["thismonth"] = new DateTime(now.Year, now.Month, 1),
            ["lastmonth"] = new DateTime(now.Year, now.Month, 1).AddMonths(-1),
            ["thisyear"] = new DateTime(now.Year, 1, 1),
        };
        // Lookup is exact after trimming and lowercasing, so "this week" with a space falls
        // through every branch and ends as null.
        if (mappings.TryGetValue(v, out var date))
            return date;

        // 数字+单位
        var numMatch = Regex.Match(v, @"^(\d+)\s*(day|week|month|year)s?\s*ago$");
        if (numMatch.Success)
        {
            // Months and years are fixed at 30 and 365 days, and the current time of day is kept:
            // "2 weeks ago" is exactly 14 × 24 hours before now. A value reaching past the calendar
            // returns null like any other unreadable value.
            try
            {
                // A digit run too long for int throws OverflowException here, which the catch
                // turns into null.
                int num = int.Parse(numMatch.Groups[1].Value);
                var unit = numMatch.Groups[2].Value;
                var diff = unit switch
                {
                    "day" => TimeSpan.FromDays(num),
                    "week" => TimeSpan.FromDays(checked(num * 7)),
                    "month" => TimeSpan.FromDays(checked(num * 30)),
                    "year" => TimeSpan.FromDays(checked(num * 365)),
                    _ => TimeSpan.Zero
                };
                return now - diff;
            }
            catch (Exception e) when (e is OverflowException or ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        // 日期字符串
        if (DateTime.TryParseExact(v, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed))
            return parsed;

        return null;
    }

    public static string ParseWildcardToRegex(string pattern)
    {
        var result = new System.Text.StringBuilder();
        foreach (char c in pattern)
        {
            switch (c)
            {
                case '*':
                    result.Append(".*");
                    break;
                case '?':
                    result.Append('.');
                    break;
                // Regex metacharacters are escaped so they match literally; "a.b" must not let '.'
                // stand for any character.
                case '.' or '+' or '(' or ')' or '[' or ']' or '{' or '}' or '^' or '$' or '|' or '\\':
                    result.Append('\\').Append(c);
                    break;
                default:
                    result.Append(c);
                    break;
            }
        }
        // Anchors force a whole-text match: "*.txt" becomes "^.*\.txt$".
        return $"^{result}$";
    }
}
