/*
 * Backs a batch-rename screen. Rows come from a folder, a list of paths, a search result or added
 * files. Each edit of the prefix, suffix, find/replace or numbering fields recomputes every row's
 * proposed name through LivePreview. ApplyRules and ImportCsv then run ValidateConflicts to mark
 * duplicate or illegal names. ExecuteRename validates again, writes a CSV log, pushes an undo
 * snapshot and moves the files, and Undo pops the latest snapshot to move them back. Rule sets
 * come from built-in presets and from JSON templates in a per-user folder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using LanriVik.Models;
using LanriVik.Resources;
using LanriVik.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LanriVik.ViewModels;

public partial class BatchRenameViewModel : ObservableObject
{
    /// <summary>
    /// Index, OriginalName and FullPath describe the file on disk and NewName holds the proposal.
    /// Status carries Ready, Preview, Conflict, Invalid, Done, Undone or a failure message.
    /// </summary>
    public ObservableCollection<RenameRow> Rows { get; } = new();
    /// <summary>
    /// Names for the UI in the order they were added, mirroring the keys of _presets.
    /// </summary>
    public ObservableCollection<string> PresetTemplates { get; } = new();

    /// <summary>
    /// Keyed by template name. Built-in presets go in first, so a user template with the same name
    /// is not loaded.
    /// </summary>
    private readonly Dictionary<string, RenameTemplate> _presets = new();
    /// <summary>
    /// Each confirmed ExecuteRename pushes one batch, and Undo reverses the most recent batch
    /// first. The stack lives only in memory.
    /// </summary>
    private readonly Stack<List<RenameSnapshot>> _undoStack = new();

    /// <summary>
    /// Per-user folder that LoadUserTemplates scans and that the template dialogs open in.
    /// </summary>
    private static readonly string TemplateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LanriVik", "RenameTemplates");

    [ObservableProperty] private int _seqStart;
    /// <summary>
    /// A SeqPadding of 0 turns numbering off, whatever SeqStart holds.
    /// </summary>
    [ObservableProperty] private int _seqPadding;
    [ObservableProperty] private bool _hasConflicts;
    [ObservableProperty] private bool _hasFiles;
    [ObservableProperty] private int _conflictCount;
    [ObservableProperty] private string _prefix = "";
    [ObservableProperty] private string _suffix = "";
    [ObservableProperty] private string _findText = "";
    [ObservableProperty] private string _replaceText = "";
    [ObservableProperty] private string _sourcePath = "";
    /// <summary>
    /// Semicolon-separated patterns. LoadFolder uses only the entries that begin with "*.".
    /// </summary>
    [ObservableProperty] private string _fileFilter = "*.dwg;*.jpg;*.png;*.pdf";
    [ObservableProperty] private string _statusText = "";

    public BatchRenameViewModel()
    {
        // The date-prefix preset below takes the date once, when the view model is built, not when
        // it is applied.
        AddPreset(Strings.Get("Rename.Preset.NumberingPrefix"), "001_", "", "", "", 1, 3);
        AddPreset(Strings.Get("Rename.Preset.DwgToPdf"), "", "", ".dwg", ".pdf", 0, 0);
        AddPreset(Strings.Get("Rename.Preset.ReplaceSpaces"), "", "", " ", "_", 0, 0);
        AddPreset(Strings.Get("Rename.Preset.DatePrefix"), $"{DateTime.Now:yyyyMMdd}_", "", "", "", 0, 0);
        AddPreset(Strings.Get("Rename.Preset.LowerExt"), "", "", ".DWG", ".dwg", 0, 0);
        AddPreset(Strings.Get("Rename.Preset.LowerExt2"), "", "", ".PDF", ".pdf", 0, 0);
        // Runs after the built-ins so that their names take precedence.
        LoadUserTemplates();
    }

    /// <summary>
    /// Every rule edit recomputes the preview and resets row statuses to Preview, which discards
    /// earlier ValidateConflicts marks. ApplyPreset and LoadTemplate set several fields, so
    /// LivePreview runs once for each field whose value actually changes.
    /// </summary>
    partial void OnPrefixChanged(string value) => LivePreview();
    partial void OnSuffixChanged(string value) => LivePreview();
    partial void OnFindTextChanged(string value) => LivePreview();
    partial void OnReplaceTextChanged(string value) => LivePreview();
    partial void OnSeqStartChanged(int value) => LivePreview();
    partial void OnSeqPaddingChanged(int value) => LivePreview();

    private void AddPreset(string name, string prefix = "", string suffix = "", string findText = "", string replaceText = "", int seqStart = 0, int seqPadding = 0)
    {
        var t = new RenameTemplate { Name = name, Prefix = prefix, Suffix = suffix, FindText = findText, ReplaceText = replaceText, SeqStart = seqStart, SeqPadding = seqPadding };
        _presets[name] = t;
        PresetTemplates.Add(name);
    }

    private void LoadUserTemplates()
    {
        // If the folder cannot be created or listed, the outer catch keeps the built-ins and any
        // templates already added.
        try
        {
            Directory.CreateDirectory(TemplateDir);
            foreach (var f in Directory.GetFiles(TemplateDir, "*.json"))
            {
                // A malformed or unreadable template is skipped; the others still load.
                RenameTemplate? t;
                try { t = JsonSerializer.Deserialize<RenameTemplate>(File.ReadAllText(f, Encoding.UTF8)); }
                catch { continue; }
                // A template with no Name, or whose name is already held by a preset or an earlier
                // file, is dropped.
                if (t?.Name != null && !_presets.ContainsKey(t.Name)) { _presets[t.Name] = t; PresetTemplates.Add(t.Name); }
            }
        }
        catch { }
    }

    public void ApplyPreset(string name)
    {
        // An unknown name is ignored and no status is shown.
        if (!_presets.TryGetValue(name, out var t)) return;
        Prefix = t.Prefix ?? "";
        Suffix = t.Suffix ?? "";
        FindText = t.FindText ?? "";
        ReplaceText = t.ReplaceText ?? "";
        SeqStart = t.SeqStart;
        SeqPadding = t.SeqPadding;
        // FileFilter is not a preview input and only affects the next LoadFolder. A null field
        // falls back to the same defaults as the field initialisers.
        FileFilter = t.FileFilter ?? "*.dwg;*.jpg;*.png;*.pdf";
        StatusText = Strings.Get("Rename.Template") + " " + t.Name;
    }

    public void AddFiles(IEnumerable<FileItem> files)
    {
        foreach (var f in files)
        {
            // Unlike the other loaders, AddFiles appends to the existing rows. A path already
            // present by exact, case-sensitive match is skipped, and Index continues from the
            // current count.
            if (Rows.Any(r => r.FullPath == f.Path)) continue;
            Rows.Add(new RenameRow { Index = Rows.Count + 1, OriginalName = f.Name, NewName = "", FullPath = f.Path, Status = "Ready" });
        }
        HasFiles = Rows.Count > 0;
        SourcePath = Strings.Format("Rename.FromSearch", Rows.Count);
    }

    private void LivePreview()
    {
        // With no rule set, previews are cleared rather than left stale. SeqStart alone does not
        // count as a rule, because numbering needs SeqPadding.
        if (Rows.Count == 0) return;
        if (string.IsNullOrEmpty(Prefix) && string.IsNullOrEmpty(Suffix)
            && string.IsNullOrEmpty(FindText) && string.IsNullOrEmpty(ReplaceText)
            && SeqPadding == 0)
        {
            foreach (var row in Rows)
            {
                row.NewName = "";
                row.Status = "Ready";
            }
            return;
        }
        var num = SeqStart;
        foreach (var row in Rows)
        {
            // Find/replace acts on the whole name, extension included (".dwg" -> ".pdf"); prefix,
            // numbering and suffix then go around the stem, before the extension.
            var replaced = string.IsNullOrEmpty(FindText) ? row.OriginalName : row.OriginalName.Replace(FindText, ReplaceText ?? "");
            var stem = Path.GetFileNameWithoutExtension(replaced);
            var ext = Path.GetExtension(replaced);
            // PadLeft never truncates, so SeqStart 1000 with padding 3 gives "1000".
            var seq = SeqPadding > 0 ? num.ToString().PadLeft(SeqPadding, '0') : "";
            // Example: "plan 1.dwg" with Prefix "P_", SeqStart 1, SeqPadding 3 and Suffix "_v2"
            // gives "P_001plan 1_v2.dwg", and the next row gets 002. No separator is added between
            // the number and the stem.
            row.NewName = Prefix + seq + stem + Suffix + ext;
            row.Status = "Preview";
            num++;
        }
    }

    [RelayCommand]
    private void LoadFolder()
    {
        var dlg = new OpenFolderDialog { Title = Strings.Get("Rename.ChooseFolder") };
        // Cancelling leaves the rows untouched. Once a folder is chosen, the list is cleared
        // first, so a failure leaves it empty.
        if (dlg.ShowDialog() != true) return;
        SourcePath = dlg.FolderName;
        Rows.Clear();
        HasFiles = false;
        try
        {
            var patterns = FileFilter.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Trim()).Where(f => f.StartsWith("*.")).ToArray();
            var files = new List<FileInfo>();
            foreach (var p in patterns)
            {
                try
                {
                    // Only the chosen folder is read and unreadable entries are skipped. A pattern
                    // that throws is swallowed so the other patterns still contribute.
                    var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
                    files.AddRange(new DirectoryInfo(dlg.FolderName).EnumerateFiles(p, opts));
                }
                catch { }
            }
            // Sorting by name, ignoring case, fixes the order of Index and of sequence numbers
            // regardless of pattern order.
            files = files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            int idx = 1;
            foreach (var f in files)
            {
                Rows.Add(new RenameRow
                {
                    Index = idx++,
                    OriginalName = f.Name,
                    NewName = "",
                    FullPath = f.FullName,
                    Status = "Ready"
                });
            }
            HasFiles = Rows.Count > 0;
            StatusText = Strings.Format("Rename.LoadedFromFolder", Rows.Count, dlg.FolderName);
        }
        catch (Exception ex) { StatusText = Strings.Format("Rename.LoadFolderFailed", ex.Message); }
    }

    [RelayCommand]
    private void ImportList()
    {
        var dlg = new OpenFileDialog { Filter = "Text/CSV (*.txt;*.csv)|*.txt;*.csv|All (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        Rows.Clear();
        HasFiles = false;
        try
        {
            var lines = File.ReadAllLines(dlg.FileName, Encoding.UTF8);
            int i = 1;
            foreach (var line in lines)
            {
                // Whitespace is trimmed before quotes, so a path wrapped in quotes with spaces
                // around it still resolves.
                var path = line.Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(path)) continue;
                // Missing files are dropped silently. Index counts only kept rows, so the numbers
                // stay consecutive.
                if (!File.Exists(path)) continue;
                Rows.Add(new RenameRow
                {
                    Index = i++,
                    OriginalName = Path.GetFileName(path),
                    NewName = "",
                    FullPath = path,
                    Status = "Ready"
                });
            }
            HasFiles = Rows.Count > 0;
            SourcePath = Path.GetFileName(dlg.FileName);
            StatusText = Strings.Format("Rename.ImportedFiles", Rows.Count);
        }
        catch (Exception ex) { StatusText = Strings.Format("Rename.ImportFileFailed", ex.Message); }
    }

    public void ImportFromBatchSearch(IEnumerable<string> filePaths)
    {
        // Replaces the current rows. It applies the same blank and existence checks as ImportList,
        // without trimming quotes.
        Rows.Clear();
        HasFiles = false;
        int i = 1;
        foreach (var path in filePaths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            if (!File.Exists(path)) continue;
            Rows.Add(new RenameRow
            {
                Index = i++,
                OriginalName = Path.GetFileName(path),
                NewName = "",
                FullPath = path,
                Status = "Ready"
            });
        }
        HasFiles = Rows.Count > 0;
        SourcePath = Strings.Format("Rename.FromBatchSearch", Rows.Count);
        StatusText = Strings.Format("Status.LoadedFiles", Rows.Count);
    }

    [RelayCommand]
    private void ApplyRules()
    {
        if (Rows.Count == 0) return;
        // LivePreview sets every named row to Preview, and the loop turns them back to Ready.
        // ValidateConflicts then overwrites only the problem rows.
        LivePreview();
        foreach (var row in Rows)
            if (!string.IsNullOrEmpty(row.NewName))
                row.Status = "Ready";
        ValidateConflicts();
        StatusText = Strings.Format("Rename.RulesApplied", Rows.Count);
    }

    [RelayCommand]
    private void ClearNewNames()
    {
        foreach (var row in Rows)
        {
            row.NewName = "";
            row.Status = "Ready";
        }
        // The flags are reset directly, since with no new names left there is nothing to validate.
        HasConflicts = false;
        ConflictCount = 0;
        StatusText = Strings.Get("Rename.Cleared");
    }

    private void ValidateConflicts()
    {
        // A set, so a row that is both duplicated and invalid counts once in ConflictCount.
        var conflicts = new HashSet<RenameRow>();
        // 1) duplicate new names per folder
        foreach (var group in Rows.Where(r => !string.IsNullOrEmpty(r.NewName))
            .GroupBy(r => Path.GetDirectoryName(r.FullPath), StringComparer.OrdinalIgnoreCase))
        {
            foreach (var dup in group.GroupBy(r => r.NewName, StringComparer.OrdinalIgnoreCase)
                         .Where(x => x.Count() > 1))
                foreach (var r in dup) { r.Status = "Conflict"; conflicts.Add(r); }
        }
        // 2) invalid characters
        var chars = Path.GetInvalidFileNameChars();
        // Runs after the duplicate check, so a row that fails both ends as Invalid; "a:b.dwg"
        // fails here on ':'. Rows without a problem keep their current Status.
        foreach (var row in Rows.Where(r => !string.IsNullOrEmpty(r.NewName)))
        {
            if (row.NewName.Any(c => chars.Contains(c)))
            {
                row.Status = "Invalid";
                conflicts.Add(row);
            }
        }
        // Files already on disk are not checked here. ExecuteRename checks each target as it
        // moves.
        HasConflicts = conflicts.Count > 0;
        ConflictCount = conflicts.Count;
    }

    [RelayCommand]
    private void ExecuteRename()
    {
        // When IsPro is false, the limit is checked against all loaded rows, and more than 10
        // stops before any validation or file change.
        if (!LicenseService.Instance.IsPro && Rows.Count > 10)
        {
            StatusText = "免费版限制: 每次最多 10 个文件，升级 Pro 解锁无限量。";
            System.Windows.MessageBox.Show(StatusText, "免费版限制",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Validates again because rows may have changed since ApplyRules. Any conflict blocks the
        // whole batch.
        ValidateConflicts();
        if (HasConflicts)
        {
            StatusText = Strings.Format("Rename.CannotExecute", ConflictCount);
            return;
        }
        // Rows without a new name are left out and keep their files unchanged.
        var toRename = Rows.Where(r => !string.IsNullOrEmpty(r.NewName) && r.Status != "Conflict" && r.Status != "Invalid").ToList();
        if (toRename.Count == 0) { StatusText = Strings.Get("Rename.NoFiles"); return; }

        var confirm = System.Windows.MessageBox.Show(
            Strings.Format("Rename.ConfirmExecute", toRename.Count),
            Strings.Get("Rename.ConfirmTitle"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // Write log
        try
        {
            // The log is written before any move, as one CSV per run named to the second. A failed
            // write is ignored and does not stop the rename.
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanriVik", "RenameLogs");
            Directory.CreateDirectory(logDir);
            var sb = new StringBuilder("OriginalName,NewName,FullPath,Timestamp\n");
            foreach (var r in toRename)
                sb.AppendLine($"\"{r.OriginalName}\",\"{r.NewName}\",\"{r.FullPath}\",\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"");
            File.WriteAllText(Path.Combine(logDir, $"rename_{DateTime.Now:yyyyMMdd_HHmmss}.csv"), sb.ToString(), Encoding.UTF8);
        }
        catch { }

        // Snapshot for undo
        var snapshot = toRename.Select(r => new RenameSnapshot
        {
            OriginalPath = r.FullPath,
            OriginalName = r.OriginalName,
            NewPath = Path.Combine(Path.GetDirectoryName(r.FullPath) ?? "", r.NewName)
        }).ToList();
        // Pushed before the moves, so the snapshot lists every attempted row. Undo moves back only
        // the files that exist under their new name.
        _undoStack.Push(snapshot);

        int success = 0, failed = 0;
        foreach (var row in toRename)
        {
            var target = Path.Combine(Path.GetDirectoryName(row.FullPath) ?? "", row.NewName);
            // A target held by another file fails the row. When only the case differs, File.Exists
            // can find the file itself, and the case-insensitive comparison lets the move go
            // ahead.
            if (File.Exists(target) && !string.Equals(row.FullPath, target, StringComparison.OrdinalIgnoreCase))
            { row.Status = "Failed: target exists"; failed++; continue; }
            try
            {
                // File.Move without an overwrite flag throws if the target appeared meanwhile, so
                // that case also ends as Failed.
                File.Move(row.FullPath, target);
                row.Status = "Done";
                success++;
            }
            catch (Exception ex) { row.Status = $"Failed: {ex.Message}"; failed++; }
        }
        // Done rows are repointed to the new path and name, so later rules build on the new name
        // and Undo can match FullPath.
        foreach (var row in toRename.Where(r => r.Status == "Done"))
        {
            row.FullPath = Path.Combine(Path.GetDirectoryName(row.FullPath) ?? "", row.NewName);
            row.OriginalName = row.NewName;
            row.NewName = "";
        }
        StatusText = Strings.Format("Rename.RenameResult", success, failed);
    }

    [RelayCommand]
    private void Undo()
    {
        if (_undoStack.Count == 0) { StatusText = Strings.Get("Rename.NothingToUndo"); return; }
        // Popped before any move, so a partly failed undo is not kept for another try.
        var snapshot = _undoStack.Pop();
        var restored = new List<RenameSnapshot>();
        foreach (var s in snapshot)
        {
            // A move that throws is skipped. That file stays renamed and its row is left as it is.
            try
            {
                // A file is moved back only if the renamed file is present and the original name
                // is free, so an undo never overwrites a file that took the old name. As in
                // ExecuteRename, a case-only rename finds its own file under the old name.
                if (File.Exists(s.NewPath) && (!File.Exists(s.OriginalPath) || string.Equals(s.NewPath, s.OriginalPath, StringComparison.OrdinalIgnoreCase)))
                {
                    File.Move(s.NewPath, s.OriginalPath);
                    restored.Add(s);
                }
            }
            catch { }
        }
        foreach (var row in Rows)
        {
            // Only rows whose file was moved back are repointed. Matching uses exact string
            // equality, which holds because ExecuteRename builds FullPath with the same
            // Path.Combine as the snapshot's NewPath.
            var snap = restored.FirstOrDefault(s => s.NewPath == row.FullPath);
            if (snap != null)
            {
                row.FullPath = snap.OriginalPath;
                row.OriginalName = snap.OriginalName;
                row.NewName = "";
                row.Status = "Undone";
            }
        }
        // Reports only the files actually moved back.
        StatusText = Strings.Format("Rename.Undone", restored.Count);
    }

    [RelayCommand]
    private void ExportCsv()
    {
        if (Rows.Count == 0) return;
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "rename_list.csv" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var sb = new StringBuilder("Index,OriginalName,NewName,FullPath\n");
            // Index is written unquoted and names and path in quotes. ImportCsv skips the header
            // line and reads columns 1 and 2.
            foreach (var r in Rows) sb.AppendLine($"{r.Index},\"{r.OriginalName}\",\"{r.NewName}\",\"{r.FullPath}\"");
            // UTF8Encoding(true) writes a byte-order mark ahead of the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            StatusText = Strings.Format("Rename.ExportedRows", Rows.Count);
        }
        catch (Exception ex) { StatusText = Strings.Format("Rename.ExportFailed", ex.Message); }
    }

    [RelayCommand]
    private void ImportCsv()
    {
        var dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The first line is skipped as the header that ExportCsv writes; columns 1 and 2 are
            // OriginalName and NewName, quoted, so a comma inside a name stays in its column.
            var lines = File.ReadAllLines(dlg.FileName, Encoding.UTF8).Skip(1);
            // Keys ignore case, and a later line with the same original name overwrites an earlier
            // one.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                var parts = BatchSearchViewModel.SplitCsvLine(line);
                // Lines with fewer than three columns, or an empty original or new name, are
                // skipped.
                if (parts.Count >= 3 && !string.IsNullOrWhiteSpace(parts[1]) && !string.IsNullOrWhiteSpace(parts[2]))
                    map[parts[1]] = parts[2];
            }
            int matched = 0;
            // Rows match by current OriginalName across all folders, so same-named files in
            // different folders take the same new name. ValidateConflicts then marks clashes only
            // within a folder.
            foreach (var row in Rows)
                if (map.TryGetValue(row.OriginalName, out var nn)) { row.NewName = nn; matched++; }
            ValidateConflicts();
            StatusText = Strings.Format("Rename.ImportedNames", matched);
        }
        catch (Exception ex) { StatusText = Strings.Format("Rename.ImportFailed", ex.Message); }
    }

    [RelayCommand]
    private void SaveTemplate()
    {
        // The template's Name becomes the chosen file name without its extension.
        var dlg = new SaveFileDialog { Filter = "JSON (*.json)|*.json", InitialDirectory = TemplateDir, FileName = $"template_{DateTime.Now:yyyyMMdd}.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // LoadUserTemplates reads TemplateDir when the view model is constructed. A saved
            // template therefore joins the preset list only then, and only if it was saved in that
            // folder.
            Directory.CreateDirectory(TemplateDir);
            var t = new RenameTemplate
            {
                Name = Path.GetFileNameWithoutExtension(dlg.FileName),
                Prefix = Prefix, Suffix = Suffix, FindText = FindText, ReplaceText = ReplaceText,
                SeqStart = SeqStart, SeqPadding = SeqPadding, FileFilter = FileFilter
            };
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(t, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            StatusText = Strings.Format("Rename.TemplateSaved", t.Name);
        }
        catch (Exception ex) { StatusText = Strings.Format("Rename.SaveFailed", ex.Message); }
    }

    [RelayCommand]
    private void LoadTemplate()
    {
        // Created first so the dialog can open in it.
        Directory.CreateDirectory(TemplateDir);
        var dlg = new OpenFileDialog { Filter = "JSON (*.json)|*.json", InitialDirectory = TemplateDir };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var t = JsonSerializer.Deserialize<RenameTemplate>(File.ReadAllText(dlg.FileName, Encoding.UTF8));
            // A JSON null gives null and returns without a status. Malformed JSON throws and is
            // reported by the catch.
            if (t == null) return;
            // Unlike ApplyPreset, the loaded template is applied directly and is not added to the
            // preset list.
            Prefix = t.Prefix ?? ""; Suffix = t.Suffix ?? "";
            FindText = t.FindText ?? ""; ReplaceText = t.ReplaceText ?? "";
            SeqStart = t.SeqStart; SeqPadding = t.SeqPadding;
            FileFilter = t.FileFilter ?? "*.dwg;*.jpg;*.png;*.pdf";
            StatusText = Strings.Format("Rename.TemplateLoaded", t.Name);
        }
        catch (Exception ex) { StatusText = Strings.Format("Rename.LoadFailed", ex.Message); }
    }
}
