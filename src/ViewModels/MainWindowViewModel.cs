/*
 * Keeps a file-name index and runs searches over it for the main window. At construction the saved
 * startup mode picks one of three paths: load the binary cache and then scan in the background,
 * load the cache only, or wait for a manual scan. Every scan fills the engine's compact index,
 * marks it built, saves the cache and then runs a search. Scans share one cancellation source
 * guarded by a lock, and searches share a version counter. Work runs on the thread pool, and
 * results come back to the UI thread through the dispatcher helpers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using LanriVik.Models;
using LanriVik.Resources;
using LanriVik.Services;

namespace LanriVik.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly SimpleSearchEngine _engine = new();
    /// <summary>
    /// One source serves all scans, so replacing it cancels whichever scan holds the old token;
    /// read and write it only under _scanLock.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private readonly object _scanLock = new();

    /// <summary>
    /// Cancels and disposes the previous source before handing out a new token, so starting a full,
    /// incremental or single-volume scan stops any scan still running, including the background
    /// scan started after a cache load.
    /// </summary>
    private CancellationToken CreateNewScanToken()
    {
        lock (_scanLock)
        {
            _scanCts?.Cancel();
            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();
            return _scanCts.Token;
        }
    }

    /// <summary>
    /// Reads the live token without cancelling it. Until some scan has called CreateNewScanToken,
    /// this creates the source, so the next scan or CancelScan can still stop the caller.
    /// </summary>
    private CancellationToken CurrentScanToken
    {
        get { lock (_scanLock) { return (_scanCts ??= new CancellationTokenSource()).Token; } }
    }
    private System.Windows.Threading.Dispatcher Dispatcher =>
        _dispatcher ??= System.Windows.Application.Current.Dispatcher;
    private System.Windows.Threading.Dispatcher? _dispatcher;

    public string WindowTitle => "SortSeek";
    public SimpleSearchEngine Engine => _engine;
    /// <summary>
    /// Exposes the settings' list directly. Changes to it raise no notification on their own, which
    /// is why ClearSearchHistory raises PropertyChanged itself.
    /// </summary>
    public System.Collections.Generic.List<string> SearchHistory =>
        SettingsService.Instance.Settings.SearchHistory;

    [RelayCommand]
    private void ClearSearchHistory()
    {
        SettingsService.Instance.ClearSearchHistory();
        OnPropertyChanged(nameof(SearchHistory));
        StatusText = "搜索历史已清空";
    }

    [RelayCommand]
    private void SelectHistory(string? query)
    {
        if (!string.IsNullOrEmpty(query))
        {
            SearchText = query;
            Search();
        }
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _statusText = Strings.Get("Status.Ready");

    [ObservableProperty]
    private string _selectionInfo = string.Empty;

    [ObservableProperty]
    private string _indexInfo = "";

    public ObservableCollection<FileItem> Results { get; } = new();

    [ObservableProperty]
    private int _selectedTab = 0;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private SearchMode _searchMode = SearchMode.Fuzzy;

    [ObservableProperty]
    private bool _matchCase;

    [ObservableProperty]
    private bool _matchWholeWord;

    [ObservableProperty]
    private bool _matchPath;

    [ObservableProperty]
    private FileType _selectedFileType = FileType.All;

    /// <summary>
    /// 0 means no de-duplication, 1 same name, 2 same size and 3 same extension, as ApplyDedup
    /// reads it; any other value behaves like 0.
    /// </summary>
    [ObservableProperty]
    private int _dedupMode;

    [ObservableProperty]
    private FileItem? _selectedFile;

    /// <summary>
    /// Restarted on every SearchText change and stopped by its own tick, so it behaves as a
    /// one-shot delay.
    /// </summary>
    private readonly DispatcherTimer _debounceTimer;
    /// <summary>
    /// Counts searches, on the UI thread. A search shows its results only while it is the latest.
    /// </summary>
    private int _searchVersion;

    [ObservableProperty]
    private bool _isSearchTab = true;

    [ObservableProperty]
    private bool _isBatchTab;

    [ObservableProperty]
    private bool _isRenameTab;

    [ObservableProperty]
    private bool _isToolboxTab;

    [ObservableProperty]
    private BatchSearchViewModel? _batchSearch;

    [ObservableProperty]
    private BatchRenameViewModel? _batchRename;

    /// <summary>
    /// StartupScanMode 2 loads only the cache and 3 starts nothing. Any other value, including 0
    /// and 1, loads the cache and scans. The startup work runs on the pool and reaches the UI only
    /// through the dispatcher helpers.
    /// </summary>
    public MainWindowViewModel()
    {
        StatusText = Strings.Get("Status.Loading");
        var mode = SettingsService.Instance.Settings.StartupScanMode;
        if (mode == 2) // 仅缓存
        {
            _ = Task.Run(LoadCacheOnlyAsync);
        }
        else if (mode == 3) // 仅手动
        {
            StatusText = Strings.Get("Status.Stopped");
        }
        else
        {
            _ = Task.Run(LoadCacheAndScanAsync);
        }

        // Runs on the application dispatcher, or on the current thread's dispatcher when there is
        // no application. The tick searches only once the index is built, so typing before the
        // first load finishes has no effect until the load code calls Search.
        _debounceTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Normal, (_, _) =>
        {
            _debounceTimer.Stop();
            if (_engine.IsBuilt) Search();
        }, System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);
    }

    /// <summary>
    /// Stop then Start resets the interval: typing "abc" quickly yields a single search 200 ms
    /// after the "c".
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    /// <summary>
    /// Exactly one flag is true for tabs 0 to 3, and any other index clears all four. The batch
    /// view models are created on the first visit and kept afterwards; the search one shares this
    /// engine.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        IsSearchTab = value == 0;
        IsBatchTab = value == 1;
        IsRenameTab = value == 2;
        IsToolboxTab = value == 3;
        if (value == 1 && BatchSearch is null)
            BatchSearch = new BatchSearchViewModel(_engine);
        if (value == 2 && BatchRename is null)
            BatchRename = new BatchRenameViewModel();
    }

    /// <summary>
    /// Runs the action inline on the UI thread or queues it at Normal priority without waiting.
    /// When no application exists the action is dropped.
    /// </summary>
    private void SafeUpdateUI(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (dispatcher.CheckAccess()) { action(); return; }
        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Posts at Background priority, which the dispatcher runs after Normal items. A status posted
    /// right after a SafeUpdateUI call that also sets StatusText therefore wins, as at the end of
    /// FullScanAsync.
    /// </summary>
    private void SafeUpdateStatus(string status)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (dispatcher.CheckAccess()) { StatusText = status; return; }
        dispatcher.BeginInvoke(DispatcherPriority.Background, () => StatusText = status);
    }

    private async Task LoadCacheAndScanAsync()
    {
        try
        {
            bool loaded = false;
            var cachedCount = 0;
            // The flags are written inside the pool task and read only after the await, which
            // orders those writes before the reads.
            await Task.Run(() =>
            {
                loaded = IndexCacheService.Instance.LoadBinaryCache(_index);
                if (loaded) cachedCount = _index.TotalFiles;
            });

            // A cache that loads but holds zero files is treated like a missing one and leads to a
            // full scan.
            if (loaded && cachedCount > 0)
            {
                _engine.MarkBuilt();
                _engine.CompactIndex.WarmupCaches();
                SafeUpdateStatus(Strings.Format("Status.LoadedFiles", cachedCount));
                SafeUpdateUI(() => IndexInfo = Strings.Format("Status.FilesCount", cachedCount));

                // 缓存加载后立即搜索，然后后台扫描磁盘获取最新数据
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Search()));

                // Nothing awaits this task; its failures stay inside it and leave the loaded cache
                // in use.
                _ = Task.Run(async () =>
                {
                    try
                    {
                                
                        // Priority applies only to the thread running this code; after an await
                        // the rest may continue on another pool thread.
                        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                        // Takes the current token instead of creating one, so it cancels nothing,
                        // while a later CreateNewScanToken or CancelScan stops it. Cancellation
                        // during a scan or the 2-second delay lands in the empty catch and skips
                        // the cache save.
                        var ct = CurrentScanToken;
                        var drives = DriveInfo.GetDrives();
                        foreach (var drive in drives)
                        {
                            if (drive.IsReady && drive.DriveType != DriveType.Network && drive.DriveType != DriveType.CDRom)
                            {
                                var letter = drive.Name.Substring(0, 1).ToUpperInvariant();
                                // Volumes the engine already lists in ScannedVolumes are skipped,
                                // and only scanned volumes are followed by the 2-second pause.
                                if (!_engine.ScannedVolumes.Contains(letter))
                                {
                                    await _engine.ScanVolumeAsync(letter, null, ct);
                                    await Task.Delay(2000, ct);
                                }
                            }
                        }
                        // Reached only when every volume finished without an exception.
                        await Task.Run(() => IndexCacheService.Instance.SaveBinaryCache(_index));
                        SafeUpdateUI(() => IndexInfo = Strings.Format("Status.IndexedFiles", _engine.TotalFiles));
                    }
                    catch { /* 后台扫描失败不影响已加载的缓存数据 */ }
                });
            }
            else
            {
                await FullScanAsync();
            }
        }
        catch (Exception ex)
        {
            SafeUpdateStatus(Strings.Format("Status.StartupFailed", ex.Message));
        }
    }

    /// <summary>
    /// Never scans: a cache with files is marked built, warmed and compacted, then IndexInfo and
    /// the first search run in one UI action. Without a cache the user has to start a scan.
    /// </summary>
    private async Task LoadCacheOnlyAsync()
    {
        try
        {
            bool loaded = false;
            await Task.Run(() => { loaded = IndexCacheService.Instance.LoadBinaryCache(_index); });
            if (loaded && _index.TotalFiles > 0)
            {
                _index.MarkBuilt();
                _index.WarmupCaches();
                _index.OptimizeMemory();
                SafeUpdateUI(() =>
                {
                    IndexInfo = Strings.Format("Status.IndexedFiles", _index.TotalFiles);
                    Search();
                });
                SafeUpdateStatus(Strings.Format("Status.LoadedCache", _index.TotalFiles));
            }
            else
            {
                SafeUpdateStatus("无缓存，请扫描");
            }
        }
        catch (Exception ex)
        {
            SafeUpdateStatus("加载缓存失败: " + ex.Message);
        }
    }

    private CompactFileIndex _index => _engine.CompactIndex;

    /// <summary>
    /// Clears the engine and then scans each ready local drive in turn. A drive that throws is
    /// skipped, while cancellation aborts the whole run before MarkBuilt and before the cache save.
    /// </summary>
    private async Task FullScanAsync()
    {
        IsScanning = true;
        var ct = CreateNewScanToken();
        _engine.Clear();
        SafeUpdateUI(() => Results.Clear());

        try
        {
            var drives = DriveInfo.GetDrives();
            // Becomes true when any volume reports usedMft as false, and adds a note to the final
            // status.
            bool anyBfsFallback = false;
            foreach (var drive in drives)
            {
                try
                {
                    if (!drive.IsReady) continue;
                    if (drive.DriveType == DriveType.Network || drive.DriveType == DriveType.CDRom) continue;

                    // Checked between drives, so a cancel stops the scan before the next drive
                    // starts.
                    ct.ThrowIfCancellationRequested();
                    // "C:\" yields "C", the key used by ScannedVolumes and the settings.
                    var letter = drive.Name.Substring(0, 1).ToUpperInvariant();
                    SafeUpdateStatus("正在扫描 " + drive.Name + "...");

                    (int filesAdded, bool usedMft) r = await _engine.ScanVolumeAsync(letter, null, ct);
                    if (!r.usedMft) anyBfsFallback = true;

                    SafeUpdateStatus(Strings.Format("Status.ScanningDisk", drive.Name, _engine.TotalFiles));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { /* skip failed drive */ }
            }

            // Must precede the Search call below, because Search returns at once while the index
            // is not built.
            _engine.MarkBuilt();
            await Task.Run(() => IndexCacheService.Instance.SaveBinaryCache(_index));

            IsScanning = false;
            SafeUpdateUI(() =>
            {
                IndexInfo = Strings.Format("Status.IndexedFiles", _engine.TotalFiles);
                StatusText = Strings.Format("Status.IndexedFiles", _engine.TotalFiles);
                Search();
            });
            var done = Strings.Format("Status.ScanComplete", _engine.TotalFiles);
            if (anyBfsFallback) done += "（部分盘用后台扫描）";
            SafeUpdateStatus(done);
        }
        catch (OperationCanceledException)
        {
            IsScanning = false;
            SafeUpdateStatus(Strings.Get("Status.Cancelled"));
        }
        catch (Exception ex)
        {
            IsScanning = false;
            SafeUpdateStatus("扫描出错: " + ex.Message);
        }
    }

    /// <summary>
    /// Works like FullScanAsync but does not clear the engine, so existing entries stay while each
    /// drive is scanned again.
    /// </summary>
    private async Task IncrementalScanAsync()
    {
        IsScanning = true;
        var ct = CreateNewScanToken();
        try
        {
            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                try
                {
                    if (!drive.IsReady) continue;
                    if (drive.DriveType == DriveType.Network || drive.DriveType == DriveType.CDRom) continue;

                    ct.ThrowIfCancellationRequested();
                    var letter = drive.Name.Substring(0, 1).ToUpperInvariant();
                    SafeUpdateStatus("正在扫描 " + drive.Name + "...");

                    await _engine.ScanVolumeAsync(letter, null, ct);

                    SafeUpdateStatus(Strings.Format("Status.ScanningDisk", drive.Name, _engine.TotalFiles));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { /* skip failed drive */ }
            }

            _engine.MarkBuilt();
            await Task.Run(() => IndexCacheService.Instance.SaveBinaryCache(_index));

            IsScanning = false;
            SafeUpdateUI(() =>
            {
                IndexInfo = Strings.Format("Status.IndexedFiles", _engine.TotalFiles);
                Search();
            });
            SafeUpdateStatus($"扫描完成 — {_engine.TotalFiles:N0} 个文件已索引");
        }
        catch (OperationCanceledException)
        {
            IsScanning = false;
            SafeUpdateStatus(Strings.Get("Status.Cancelled"));
        }
        catch (Exception ex)
        {
            IsScanning = false;
            SafeUpdateStatus("扫描出错: " + ex.Message);
        }
    }

    [RelayCommand]
    private void Search()
    {
        // Blank text lists the whole index from a snapshot taken on the pool; other text goes to
        // SearchAsync.
        if (!_engine.IsBuilt) return;

        // 空搜索词：显示全部文件
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            // The version is taken on the UI thread. If the user types again before this snapshot
            // is posted, version 3 meets a counter of 4 and the list is left untouched.
            var version = ++_searchVersion;
            _ = Task.Run(() =>
            {
                try
                {
                    var all = _engine.GetAllFilesSnapshot();
                    var totalCount = _engine.TotalFiles;
                    SafeUpdateUI(() =>
                    {
                        if (version != _searchVersion) return;
                        Results.Clear();
                        // De-duplication uses DedupMode as it is when the results reach the UI,
                        // not when the search began.
                        foreach (var f in ApplyDedup(all, DedupMode))
                            Results.Add(f);
                        StatusText = Strings.Format("Status.SearchSummary", totalCount, Results.Count);
                    });
                }
                catch (Exception ex)
                {
                    SafeUpdateStatus("加载失败: " + ex.Message);
                }
            });
            return;
        }

        // Not awaited; SearchAsync catches its own exceptions and reports them in the status.
        SearchAsync();
    }

    /// <summary>
    /// Copies every option into locals before going to the pool, so changes made during the search
    /// do not mix into it. The engine returns at most 50,000 hits, and de-duplication runs after
    /// that cap. History is recorded only when the search completes; a search that a newer one
    /// has replaced by then shows and records nothing.
    /// </summary>
    private async Task SearchAsync()
    {
        try
        {
            var query = SearchText;
            var mode = SearchMode;
            var fileType = SelectedFileType;
            var matchCase = MatchCase;
            var matchWholeWord = MatchWholeWord;
            var matchPath = MatchPath;
            var dedupMode = DedupMode;
            var version = ++_searchVersion;

            var results = await Task.Run(() =>
                _engine.Search(query, mode, fileType, 50000, matchCase, matchWholeWord, matchPath));

            // Materialising the lazy de-duplication here means the grouping runs once, before the
            // UI lambda, rather than while Results is being filled.
            var deduped = new System.Collections.Generic.List<FileItem>();
            foreach (var f in ApplyDedup(results, dedupMode)) deduped.Add(f);

            SafeUpdateUI(() =>
            {
                if (version != _searchVersion) return;
                Results.Clear();
                foreach (var f in deduped) Results.Add(f);
                StatusText = Strings.Format("Status.FoundSingle", Results.Count);
                // Blank queries never reach this line, so they are not added to the history.
                SettingsService.Instance.AddSearchHistory(query);
            });
        }
        catch (Exception ex)
        {
            SafeUpdateStatus("搜索出错: " + ex.Message);
        }
    }

    [RelayCommand]
    private void RefreshIndex()
    {
        // Sets the flags and clears Results right away so the UI reacts before FullScanAsync,
        // which is not awaited and reports its own errors, does the same.
        IsScanning = true;
        StatusText = Strings.Get("Status.Scanning");
        Results.Clear();
        _ = FullScanAsync();
    }

    public void RebuildIndex() => RefreshIndex();

    [RelayCommand]
    private void ExportResults()
    {
        if (Results.Count == 0)
        {
            StatusText = Strings.Get("Results.NoResults");
            return;
        }

        // Every text field is quoted and embedded quotes are doubled, so a"b becomes "a""b"; Size
        // is written bare.
        static string EscCsv(string s) => s.Contains('"')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : "\"" + s + "\"";
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "results.csv" };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var lines = new System.Collections.Generic.List<string> { "Name,Path,Size,ModifiedTime,Type" };
            foreach (var f in Results)
            {
                lines.Add($"{EscCsv(f.Name)},{EscCsv(f.Path)},{f.Size},{EscCsv(f.ModifiedTimeDisplay)},{EscCsv(f.FileTypeDisplay)}");
            }
            File.WriteAllLines(dlg.FileName, lines);
            StatusText = Strings.Format("Results.ExportSuccess", Results.Count);
        }
        catch (Exception ex) { StatusText = "Error: " + ex.Message; }
    }

    [RelayCommand]
    public void SwitchTab(int tabIndex) => SelectedTab = tabIndex;

    /// <summary>
    /// Rescans one volume without clearing the rest of the index, cancelling any other scan first.
    /// An empty letter is ignored, and "D" becomes "D:\".
    /// </summary>
    [RelayCommand]
    private async Task RefreshVolumeAsync(string letter)
    {
        if (string.IsNullOrEmpty(letter)) return;
        var drivePath = letter + ":\\";
        var ct = CreateNewScanToken();
        IsScanning = true;

        try
        {
            SafeUpdateStatus(Strings.Format("Status.ScanningDisk", drivePath));
            (int filesAdded, bool usedMft) r = await _engine.ScanVolumeAsync(letter, null, ct);
            _engine.MarkBuilt();
            await Task.Run(() => IndexCacheService.Instance.SaveBinaryCache(_index));

            IsScanning = false;
            SafeUpdateUI(() =>
            {
                IndexInfo = Strings.Format("Status.IndexedFiles", _engine.TotalFiles);
                Search();
            });
            var done = Strings.Format("Status.ScanComplete", drivePath);
            if (!r.usedMft) done += "（后台扫描）";
            SafeUpdateStatus(done);
        }
        catch (OperationCanceledException)
        {
            IsScanning = false;
            SafeUpdateStatus(Strings.Get("Status.Cancelled"));
        }
        catch (Exception ex)
        {
            IsScanning = false;
            SafeUpdateStatus(Strings.Format("Status.ScanFailed", drivePath, ex.Message));
        }
    }

    /// <summary>
    /// Lists every non-network, non-CD drive, including drives that are not ready, which get blank
    /// text and zero sizes. A drive missing from VolumeLastScan gets the default DateTime. A drive
    /// that throws is left out, and a failed enumeration returns what was gathered.
    /// </summary>
    public System.Collections.Generic.List<DiskInfo> GetDiskInfoList()
    {
        var list = new System.Collections.Generic.List<DiskInfo>();
        var lastScan = SettingsService.Instance.Settings.VolumeLastScan;
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType == DriveType.Network || drive.DriveType == DriveType.CDRom) continue;
                    var letter = drive.Name.Substring(0, 1).ToUpperInvariant();
                    lastScan.TryGetValue(letter, out DateTime scanTime);
                    list.Add(new DiskInfo
                    {
                        Letter = letter,
                        Label = drive.IsReady ? drive.VolumeLabel : "",
                        FileSystem = drive.IsReady ? drive.DriveFormat : "",
                        TotalSize = drive.IsReady ? drive.TotalSize : 0,
                        FreeSpace = drive.IsReady ? drive.TotalFreeSpace : 0,
                        IsScanned = _engine.ScannedVolumes.Contains(letter),
                        IsEnabled = true,
                        LastScanTime = scanTime,
                        StatusDisplay = _engine.ScannedVolumes.Contains(letter)
                            ? Strings.Format("Disk.Scanned", _engine.TotalFiles)
                            : Strings.Get("Disk.NotScanned")
                    });
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Keeps the first file of each group in input order and returns a lazy sequence. Mode 1
    /// compares names case-insensitively, so "A.txt" and "a.TXT" collapse to one. Mode 2 drops
    /// zero-size files entirely.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<FileItem> ApplyDedup(
        System.Collections.Generic.IEnumerable<FileItem> files, int dedupMode = 0)
    {
        if (dedupMode == 0) return files;
        return dedupMode switch
        {
            // 0: 不去重
            // 1: 同名文件（文件名完全相同）
            1 => files.GroupBy(f => f.Name.ToLowerInvariant()).Select(g => g.First()),
            // 2: 同大小文件
            2 => files.Where(f => f.Size > 0).GroupBy(f => f.Size).Select(g => g.First()),
            // 3: 同类文件（同扩展名）
            3 => files.GroupBy(f => f.Extension).Select(g => g.First()),
            _ => files,
        };
    }

    /// <summary>
    /// Cancels without replacing the source, so CurrentScanToken keeps returning this cancelled
    /// token until a new scan calls CreateNewScanToken. IsScanning is reset by the scans' own catch
    /// blocks.
    /// </summary>
    public void CancelScan() { lock (_scanLock) _scanCts?.Cancel(); }
}
