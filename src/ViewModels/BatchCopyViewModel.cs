/*
 * Runs a batch copy-or-move screen. The user picks files into SourceFiles and picks a destination
 * folder. ExecuteCopy then copies or moves each file on a worker thread, renaming the target when
 * its name is taken, and posts each outcome to Results and ProgressValue through the UI
 * dispatcher. CancelOperation signals the token source made by the latest run, and the worker
 * checks that token before each file.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using LanriVik.Models;
using LanriVik.Resources;

namespace LanriVik.ViewModels;

public partial class BatchCopyViewModel : ObservableObject
{
    /// <summary>
    /// A new source is made for each run; calling CancelOperation before any run only sets the
    /// status text.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _destinationPath = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private int _progressValue;
    [ObservableProperty] private int _progressMax;
    [ObservableProperty] private bool _isMoveMode;

    public ObservableCollection<FileItem> SourceFiles { get; } = [];
    public ObservableCollection<CopyResultItem> Results { get; } = [];

    [RelayCommand] private void AddFiles()
    {
        var dlg = new OpenFileDialog { Title = Strings.Rename_SelectFiles, Multiselect = true };
        if (dlg.ShowDialog() != true) return;
        foreach (var f in dlg.FileNames)
        {
            // Skips a path already in the list, compared as an exact case-sensitive string, so
            // picking the same file twice adds one entry.
            if (SourceFiles.Any(s => s.Path == f)) continue;
            SourceFiles.Add(new FileItem
            {
                Name = Path.GetFileName(f), Path = f,
                ParentPath = Path.GetDirectoryName(f) ?? "",
                Size = new FileInfo(f).Length, ModifiedTime = File.GetLastWriteTime(f)
            });
        }
        StatusText = Strings.Format("Copy.FilesSelected", SourceFiles.Count);
    }

    [RelayCommand] private void ClearFiles() { SourceFiles.Clear(); Results.Clear(); StatusText = Strings.Copy_Clear; }

    [RelayCommand]
    private void ChooseDestination()
    {
        var dlg = new OpenFolderDialog { Title = Strings.Copy_Destination };
        if (dlg.ShowDialog() == true) DestinationPath = dlg.FolderName;
    }

    [RelayCommand]
    private async Task ExecuteCopy()
    {
        // A missing file list and a missing destination give the same message.
        if (SourceFiles.Count == 0 || string.IsNullOrWhiteSpace(DestinationPath))
        { StatusText = Strings.Copy_NoDest; return; }

        // A destination folder that does not exist is created; if that fails, the run stops before
        // IsProcessing is set.
        if (!Directory.Exists(DestinationPath))
        {
            try { Directory.CreateDirectory(DestinationPath); }
            catch (Exception ex) { StatusText = "Error: " + ex.Message; return; }
        }

        IsProcessing = true;
        ProgressMax = SourceFiles.Count;
        ProgressValue = 0;
        Results.Clear();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        int success = 0, failed = 0;
        // The worker walks a copy, so adding or clearing files during the run does not break it.
        var files = SourceFiles.ToList();
        try
        {
            await Task.Run(() =>
            {
                foreach (var file in files)
                {
                    // Cancellation is only checked between files, so a file already being copied
                    // or moved finishes first.
                    ct.ThrowIfCancellationRequested();
                    var destFile = Path.Combine(DestinationPath, file.Name);

                    // 处理同名冲突
                    if (File.Exists(destFile))
                    {
                        var name = Path.GetFileNameWithoutExtension(file.Name);
                        var ext = Path.GetExtension(file.Name);
                        int n = 1;
                        // For example, if report.txt exists, this tries "report (1).txt", then
                        // "report (2).txt", until a free name is found; n restarts at 1 for each
                        // file.
                        while (File.Exists(destFile))
                        {
                            destFile = Path.Combine(DestinationPath, $"{name} ({n}){ext}");
                            n++;
                        }
                    }

                    try
                    {
                        if (IsMoveMode) File.Move(file.Path, destFile);
                        else File.Copy(file.Path, destFile);
                        // The counters are only changed on the worker thread and read after the
                        // await completes, so they need no locking.
                        success++;
                        Application.Current.Dispatcher.BeginInvoke(() =>
                            Results.Add(new CopyResultItem { Source = file.Path, Destination = destFile, Success = true }));
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Application.Current.Dispatcher.BeginInvoke(() =>
                            Results.Add(new CopyResultItem { Source = file.Path, Destination = destFile, Success = false, Error = ex.Message }));
                    }
                    // Posted after the result, so progress rises by one for each file, whether it
                    // succeeded or failed.
                    Application.Current.Dispatcher.BeginInvoke(() => ProgressValue++);
                }
            }, ct);
        }
        catch (OperationCanceledException)
        {
            // On cancel, StatusText keeps the text set by CancelOperation, and results already
            // posted stay in the list.
            IsProcessing = false;
            return;
        }

        StatusText = IsMoveMode
            ? Strings.Format("Copy.Moved", success, failed)
            : Strings.Format("Copy.Copied", success, failed);
        IsProcessing = false;
    }

    [RelayCommand] private void CancelOperation() { _cts?.Cancel(); StatusText = "Cancelled"; }
}

/// <summary>
/// One row of the results list; Error stays empty when Success is true.
/// </summary>
public class CopyResultItem
{
    public string Source { get; set; } = "";
    public string Destination { get; set; } = "";
    public bool Success { get; set; }
    public string Error { get; set; } = "";
}
