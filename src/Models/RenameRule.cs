/*
 * Describes one batch-rename transformation. Type selects which of the rule's settings Apply uses,
 * and the others are ignored. Apply works on a name without its extension and takes the item's
 * position for numbering. It returns the input unchanged for an unknown type, or when a regex
 * replace throws.
 */
namespace LanriVik.Models;

/// <summary>批量改名规则类型</summary>
public enum RenameRuleType
{
    /// <summary>查找替换</summary>
    FindReplace,
    /// <summary>顺序编号</summary>
    Sequence,
    /// <summary>大小写转换</summary>
    CaseChange,
    /// <summary>添加前缀</summary>
    AddPrefix,
    /// <summary>添加后缀</summary>
    AddSuffix,
    /// <summary>插入日期</summary>
    InsertDate,
    /// <summary>删除指定范围字符</summary>
    DeleteRange
}

/// <summary>批量改名规则配置</summary>
public class RenameRule
{
    public RenameRuleType Type { get; set; }

    // FindReplace
    public string FindText { get; set; } = "";
    public string ReplaceText { get; set; } = "";
    public bool UseRegex { get; set; }

    // Sequence
    public int StartNumber { get; set; } = 1;
    public int Step { get; set; } = 1;
    /// <summary>
    /// Padding is a minimum digit count; longer numbers are not cut.
    /// </summary>
    public int Padding { get; set; } = 3;

    // CaseChange
    public CaseType CaseType { get; set; }

    // AddPrefix
    public string Prefix { get; set; } = "";

    // AddSuffix
    public string Suffix { get; set; } = "";

    // InsertDate
    public string DateFormat { get; set; } = "yyyyMMdd";

    /// <summary>DeleteRange 起始位置</summary>
    public int DeleteStart { get; set; }

    /// <summary>DeleteRange 删除长度</summary>
    public int DeleteLength { get; set; }

    /// <summary>
    /// 对文件名应用当前规则，返回新文件名
    /// </summary>
    public string Apply(string nameWithoutExt, int index)
    {
        // InsertDate appends the current local time, formatted with DateFormat, at the moment of
        // each call.
        return Type switch
        {
            RenameRuleType.FindReplace => ApplyFindReplace(nameWithoutExt),
            RenameRuleType.Sequence => ApplySequence(nameWithoutExt, index),
            RenameRuleType.CaseChange => ApplyCaseChange(nameWithoutExt),
            RenameRuleType.AddPrefix => Prefix + nameWithoutExt,
            RenameRuleType.AddSuffix => nameWithoutExt + Suffix,
            RenameRuleType.InsertDate => nameWithoutExt + DateTime.Now.ToString(DateFormat),
            RenameRuleType.DeleteRange => ApplyDeleteRange(nameWithoutExt),
            _ => nameWithoutExt
        };
    }

    private string ApplyFindReplace(string name)
    {
        if (UseRegex)
        {
            try
            {
                // An invalid pattern or replacement throws and is caught below, which leaves the
                // name as it was.
                return System.Text.RegularExpressions.Regex.Replace(name, FindText, ReplaceText);
            }
            catch { return name; }
        }
        // Plain replace is ordinal and case-sensitive, and it replaces every occurrence.
        return name.Replace(FindText, ReplaceText);
    }

    private string ApplySequence(string name, int index)
    {
        // Example: StartNumber 1, Step 2, Padding 3 and index 4 give 9 → "009", so "img" becomes
        // "img009".
        var number = StartNumber + index * Step;
        var paddedNum = number.ToString().PadLeft(Padding, '0');
        return name + paddedNum;
    }

    private string ApplyCaseChange(string name)
    {
        // Title case lowercases first, because ToTitleCase leaves words that are fully uppercase
        // unchanged.
        return CaseType switch
        {
            CaseType.Upper => name.ToUpperInvariant(),
            CaseType.Lower => name.ToLowerInvariant(),
            CaseType.Title => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name.ToLowerInvariant()),
            _ => name
        };
    }

    private string ApplyDeleteRange(string name)
    {
        // A start outside the name leaves it unchanged, and the length is clipped at the end.
        // Example: "abcdef", start 2, length 10 → 4 characters removed → "ab".
        if (DeleteStart < 0 || DeleteStart >= name.Length) return name;
        var len = Math.Min(DeleteLength, name.Length - DeleteStart);
        return name.Remove(DeleteStart, len);
    }
}
