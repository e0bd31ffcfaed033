using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using LanriVik.Models;
using LanriVik.Resources;
using LanriVik.Services;

namespace LanriVik.ViewModels;

/// <summary>
/// 批量搜索：从 CSV 导入关键词，逐个通过共享的搜索引擎搜索，按每行的盘符和去重方式筛选结果。
/// </summary>
public partial class BatchSearchViewModel : ObservableObject
{
    private readonly ISearchEngine _engine;
    private readonly List<BatchKeywordRow> _rows = new();

    [ObservableProperty] private string _statusText = Strings.Batch_Ready;

    public ObservableCollection<BatchResultItem> Results { get; } = new();

    public BatchSearchViewModel(ISearchEngine engine) => _engine = engine;

    [RelayCommand]
    private void ImportCsv()
    {
        var dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv" };
        if (dlg.ShowDialog() != true) return;
        try { LoadCsv(dlg.FileName); }
        catch (Exception ex) { StatusText = "Error: " + ex.Message; }
    }

    /// <summary>
    /// Reads the layout BatchSearchView.DownloadTemplate_Click writes: a header row, then Keyword,
    /// the disk letters (an empty field, or one or more single-letter fields such as "C,D"),
    /// Dedup, and the rest as the description. Rows with a blank keyword are skipped. Returns the
    /// number of keyword rows.
    /// </summary>
    public int LoadCsv(string path)
    {
        _rows.Clear();
        Results.Clear();
        foreach (var line in File.ReadLines(path, Encoding.UTF8).Skip(1))
        {
            var fields = SplitCsvLine(line);
            if (fields.Count == 0 || string.IsNullOrWhiteSpace(fields[0])) continue;
            var disks = new List<string>();
            int i = 1;
            while (i < fields.Count && DiskLetters(fields[i]) is { } letters) { disks.AddRange(letters); i++; }
            if (i == 1 && i < fields.Count && string.IsNullOrWhiteSpace(fields[i])) i++;
            _rows.Add(new BatchKeywordRow(fields[0].Trim(), disks,
                i < fields.Count ? fields[i].Trim() : "", string.Join(",", fields.Skip(i + 1))));
        }
        StatusText = _rows.Count == 0 ? Strings.Get("Batch.NoKeywords") : Strings.Format("Batch.Imported", _rows.Count);
        return _rows.Count;
    }

    /// <summary>
    /// Searches every imported keyword, then keeps the row's disks (all when it names none) and
    /// applies its dedup: "Keep newest" keeps the newest file per type (extension), "Keep longest
    /// name" the one file with the longest name, anything else ("No dedup") keeps all.
    /// </summary>
    [RelayCommand]
    public async Task SearchAsync()
    {
        Results.Clear();
        if (_rows.Count == 0) { StatusText = Strings.Get("Batch.NoKeywords"); return; }
        if (!_engine.IsBuilt) { StatusText = Strings.Status_IndexNotReady; return; }
        StatusText = Strings.Batch_Searching;
        var rows = _rows.ToList();
        try
        {
            var found = await Task.Run(() => Collect(rows));
            foreach (var item in found) Results.Add(item);
            StatusText = Strings.Format("Batch.Done", rows.Count, Results.Count);
        }
        catch (Exception ex) { StatusText = "Error: " + ex.Message; }
    }

    private List<BatchResultItem> Collect(List<BatchKeywordRow> rows)
    {
        var hits = _engine.BatchSearch(rows.Select(r => r.Keyword),
            maxPerKeyword: SettingsService.Instance.Settings.MaxSearchResults);
        var list = new List<BatchResultItem>();
        foreach (var row in rows)
        {
            if (!hits.TryGetValue(row.Keyword, out var files)) continue;
            var kept = files.Where(f => row.Disks.Count == 0 || row.Disks.Contains(f.Volume));
            kept = row.Dedup.ToLowerInvariant() switch
            {
                "keep newest" => kept.GroupBy(f => f.Extension).Select(g => g.MaxBy(f => f.ModifiedTime)!),
                "keep longest name" => kept.MaxBy(f => f.Name.Length) is { } longest ? new[] { longest } : [],
                _ => kept,
            };
            list.AddRange(kept.Select(f => new BatchResultItem
            {
                Keyword = row.Keyword, Name = f.Name, Path = f.Path, Size = f.Size, ModifiedTime = f.ModifiedTime
            }));
        }
        return list;
    }

    [RelayCommand]
    private void Export()
    {
        if (Results.Count == 0) { StatusText = Strings.Results_NoResults; return; }
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = Strings.Nav_BatchSearch + ".csv" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            ExportCsv(dlg.FileName);
            StatusText = Strings.Format("Results.ExportSuccess", Results.Count);
        }
        catch (Exception ex) { StatusText = "Error: " + ex.Message; }
    }

    /// <summary>
    /// Text fields are quoted with inner quotes doubled; UTF-8 with a byte-order mark, like the
    /// template.
    /// </summary>
    public void ExportCsv(string path)
    {
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder().AppendLine("Keyword,Name,Path,Size,ModifiedTime");
        foreach (var r in Results)
            sb.AppendLine($"{Q(r.Keyword)},{Q(r.Name)},{Q(r.Path)},{r.Size},{Q(r.ModifiedTime.ToString("yyyy-MM-dd HH:mm"))}");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Splits one CSV line; a quoted field may hold commas, and "" inside quotes is one quote.
    /// </summary>
    internal static List<string> SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var cur = new StringBuilder();
        bool inQuote = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"' && inQuote && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
            else if (c == '"') inQuote = !inQuote;
            else if (c == ',' && !inQuote) { fields.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        fields.Add(cur.ToString());
        return fields;
    }

    /// <summary>
    /// "C", "d:" or a quoted "C,D" give their upper-case letters; any other field gives null.
    /// </summary>
    private static string[]? DiskLetters(string field)
    {
        var parts = field.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.TrimEnd(':', '\\').ToUpperInvariant()).ToArray();
        return parts.Length > 0 && parts.All(p => p.Length == 1 && char.IsAsciiLetter(p[0])) ? parts : null;
    }

    private sealed record BatchKeywordRow(string Keyword, List<string> Disks, string Dedup, string Description);
}

/// <summary>
/// One file found for one keyword of the batch.
/// </summary>
public class BatchResultItem
{
    public string Keyword { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public DateTime ModifiedTime { get; set; }
}
