/*
 * Code-behind for the batch search view, built on a BatchSearchViewModel in DataContext. It writes
 * a sample CSV template where the user chooses. It can also hand the existing result files to the
 * main window's rename view model. Double-click and context-menu handlers act on the selected
 * BatchResultItem: they open the file or its folder through the shell, or copy its path or name to
 * the clipboard.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanriVik.Resources;
using LanriVik.ViewModels;

namespace LanriVik.Views;

public partial class BatchSearchView : System.Windows.Controls.UserControl
{
    public BatchSearchView()
    {
        InitializeComponent();
    }

    private void DownloadTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name is the localized label for this view plus ".csv".
        var dlg = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = Strings.Get("Nav.BatchSearch") + ".csv"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            // The header gives the four columns; the rows under it are examples of the keyword,
            // disk and dedup values.
            sb.AppendLine("Keyword,Disk,Dedup,Description");
            sb.AppendLine("Report,,No dedup,Example: files containing 'Report'");
            // "C,D" is quoted because it contains a comma, so it stays a single Disk field in CSV.
            sb.AppendLine("Contract,\"C,D\",Keep newest,\"Example: search C and D drives, keep newest per type\"");
            sb.AppendLine("Invoice,,Keep longest name,Example: keep file with longest name");
            // Encoding.UTF8 makes WriteAllText write a byte order mark before the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            MessageBox.Show($"{Strings.Get("Settings.Saved")}:\n{dlg.FileName}", Strings.Get("Dialog.OK"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(Strings.Format("Dialog.DeleteFailed", ex.Message), Strings.Get("Dialog.Error"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void SendToRename_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BatchSearchViewModel vm) return;
        // Duplicate paths and files that no longer exist are dropped; for example, three results
        // where two share a path and one file was deleted give one path.
        var paths = vm.Results.Select(r => r.Path).Distinct().Where(p => File.Exists(p)).ToList();
        if (paths.Count == 0) { MessageBox.Show(Strings.Get("Batch.NoSendablePath"), Strings.Get("Batch.Hint"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Nothing happens unless the view is hosted in a MainWindow whose DataContext is a
        // MainWindowViewModel.
        if (Window.GetWindow(this) is MainWindow mw && mw.DataContext is MainWindowViewModel mvm)
        {
            // The rename view model is created on first use, so the import works even before the
            // rename view has been set up.
            mvm.BatchRename ??= new BatchRenameViewModel();
            mvm.BatchRename.ImportFromBatchSearch(paths);
            mvm.SwitchTab(2);
        }
    }

    private BatchResultItem? GetSelectedItem()
    {
        // Returns null when the grid is not yet created, no row is selected, or the row is not a
        // BatchResultItem.
        return BatchResultsGrid?.SelectedItem as BatchResultItem;
    }

    private void BatchResults_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // With UseShellExecute the shell opens the file in its associated program; launch errors
        // are ignored.
        if (GetSelectedItem() is BatchResultItem item && item.Path != null && File.Exists(item.Path))
            try { Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true }); } catch { }
    }

    private void BatchCtx_Open(object sender, RoutedEventArgs e)
    {
        if (GetSelectedItem() is BatchResultItem item && item.Path != null && File.Exists(item.Path))
            try { Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true }); } catch { }
    }

    private void BatchCtx_OpenFolder(object sender, RoutedEventArgs e)
    {
        if (GetSelectedItem() is BatchResultItem item && item.Path != null)
        {
            // GetDirectoryName returns null for a root path, so the existence check also guards
            // against that case.
            var dir = System.IO.Path.GetDirectoryName(item.Path);
            if (dir != null && Directory.Exists(dir))
                try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch { }
        }
    }

    private void BatchCtx_CopyPath(object sender, RoutedEventArgs e)
    {
        if (GetSelectedItem() is BatchResultItem item && item.Path != null)
            System.Windows.Clipboard.SetText(item.Path);
    }

    private void BatchCtx_CopyName(object sender, RoutedEventArgs e)
    {
        if (GetSelectedItem() is BatchResultItem item && item.Name != null)
            System.Windows.Clipboard.SetText(item.Name);
    }
}
