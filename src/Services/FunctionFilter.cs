/*
 * Holds one keyword-function filter parsed from a search token, as a function name, a comparison
 * operator and the raw value text, and turns size-like values into byte counts through
 * NumericValue for the matcher.
 */
using System.Globalization;

namespace LanriVik.Services;

/// <summary>
/// 功能过滤器 — size:, dm:, ext: 等关键字搜索扩展
/// </summary>
public class FunctionFilter
{
    /// <summary>功能名: size, dm, dc, da, ext, len, path</summary>
    public string FuncName { get; set; } = "";
    /// <summary>比较操作符: :, &gt;, &lt;, &gt;=, &lt;=</summary>
    public string Operator { get; set; } = ":";
    /// <summary>比较值: 10mb, 7daysago, jpg;png</summary>
    public string Value { get; set; } = "";

    public FunctionFilter(string funcName, string op, string value)
    {
        FuncName = funcName;
        Operator = op;
        Value = value;
    }

    /// <summary>解析数字值 (支持 KB/MB/GB/TB)</summary>
    public long? NumericValue
    {
        get
        {
            if (string.IsNullOrEmpty(Value)) return null;
            var v = Value.Trim().ToLowerInvariant();
            if (v.Contains("..")) return null;

            var units = new Dictionary<string, long>
            {
                ["tb"] = 1024L * 1024 * 1024 * 1024,
                ["gb"] = 1024L * 1024 * 1024,
                ["mb"] = 1024L * 1024,
                ["kb"] = 1024L,
                ["b"] = 1L
            };

            // Longer suffixes are tried first because every unit here ends in "b": "10mb" must hit
            // "mb" (10 × 1048576 = 10485760) before the bare "b" would leave "10m" unparseable.
            foreach (var unit in units.OrderByDescending(kv => kv.Key.Length))
            {
                if (v.EndsWith(unit.Key))
                {
                    var numStr = v[..^unit.Key.Length].Trim();
                    if (long.TryParse(numStr, out var num)) return num * unit.Value;
                    // Fractions fall back to invariant double parsing and are truncated: "1.5kb"
                    // gives 1.5 × 1024 = 1536.
                    if (double.TryParse(numStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var dnum))
                        return (long)(dnum * unit.Value);
                    return null;
                }
            }

            if (long.TryParse(v, out var plain)) return plain;
            return null;
        }
    }
}
