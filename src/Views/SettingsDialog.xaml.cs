/*
 * Shows the app's settings in a modal window. It reads them from the shared SettingsService
 * instance when constructed and writes them to disk only when OK is pressed. Choosing a language
 * previews it at once by changing the resource culture and the in-memory setting, and Cancel or
 * the close button puts back the language read at load. Cache, disk refresh, rebuild and Pro
 * activation actions run right away against their services or the owner's view model and raise
 * flags. After the dialog closes, the caller reads SettingsChanged, RebuildRequested and
 * LanguageChanged to decide what to reload.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using LanriVik.Services;
using LanriVik.ViewModels;

namespace LanriVik.Views;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Set by OK and by every action that touched the cache, a disk or the language, so it can
    /// still be true after the dialog was cancelled.
    /// </summary>
    public bool SettingsChanged { get; private set; }
    /// <summary>
    /// Only Rebuild_Click raises this; the dialog starts no rebuild itself, so the caller must act
    /// on the flag.
    /// </summary>
    public bool RebuildRequested { get; private set; }
    public bool LanguageChanged { get; private set; }
    private readonly SettingsService _settings = SettingsService.Instance;
    /// <summary>
    /// True while the constructor fills the controls, so LangSelector_Changed ignores the selection
    /// events that setting IsSelected raises during load.
    /// </summary>
    private bool _loading = true;
    private string? _originalLanguage;

    public SettingsDialog()
    {
        InitializeComponent();
        // Controls are filled before _loading is cleared; reversing the order would make the
        // language handler treat the initial selection as a user change.
        LoadCurrentSettings();
        UpdateProStatus();
        _loading = false;
        // Deferred to Loaded because LoadDiskList reads Owner, which a caller can only assign
        // after the constructor returns.
        Loaded += (_, _) => LoadDiskList();
        // Closing by the window's close button leaves DialogResult unset; it undoes the language
        // preview as Cancel does.
        Closing += (_, _) => { if (DialogResult == null) Cancel_Click(this, new RoutedEventArgs()); };
    }

    private void LoadCurrentSettings()
    {
        var s = _settings.Settings;
        // Kept so Cancel, or the close button, can restore the language that LangSelector_Changed
        // previews.
        _originalLanguage = s.Language;

        // 语言选择
        foreach (ComboBoxItem item in LangSelector.Items)
        {
            // Items are matched by their Tag text; if no Tag equals the stored language, the
            // selection is left as it was.
            if (item.Tag?.ToString() == s.Language)
            {
                item.IsSelected = true;
                break;
            }
        }

        // 启动自动扫描模式
        foreach (ComboBoxItem item in ScanModeCombo.Items)
        {
            // The stored mode is compared to the Tag as text, so mode 1 selects the item whose Tag
            // is "1".
            if (item.Tag?.ToString() == s.StartupScanMode.ToString())
            {
                item.IsSelected = true;
                break;
            }
        }

        // 新磁盘检测
        ChkNewDiskDetection.IsChecked = s.EnableNewDiskDetection;

        // 缓存信息
        LoadCacheInfo();
    }

    private void UpdateProStatus()
    {
        var lic = LicenseService.Instance;

        // Both branches set every status control and both panels, so calling this again after
        // activation fully switches the layout between Pro and free.
        if (lic.IsPro)
        {
            TxtProStatus.Text = "✅ Pro 订阅已激活";
            // With an expiry date that date is shown; without one the activation date is shown
            // instead, both as year-month-day.
            TxtProExpiry.Text = lic.ExpiresAt.HasValue
                ? $"到期：{lic.ExpiresAt:yyyy-MM-dd}"
                : $"激活时间：{lic.ActivatedAt:yyyy-MM-dd}";
            ProStatusPanel.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF0, 0xFD, 0xF4));
            FreeLimitPanel.Visibility = Visibility.Collapsed;
            UpgradePanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtProStatus.Text   = "免费版";
            TxtProExpiry.Text   = "升级 Pro 解锁完整批量功能";
            ProStatusPanel.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFE, 0xF3, 0xC7));
            FreeLimitPanel.Visibility = Visibility.Visible;
            UpgradePanel.Visibility = Visibility.Visible;
        }
    }

    private void LoadCacheInfo()
    {
        try
        {
            // A zero size, zero count or DateTime.MinValue is shown as "--"; size keeps two
            // decimals, so 3.5 shows as "3.50 MB", and count uses the current culture's group
            // separators.
            var (size, count, time) = IndexCacheService.Instance.GetCacheInfo();
            TxtCacheSize.Text = size > 0 ? $"{size:F2} MB" : "--";
            TxtCacheCount.Text = count > 0 ? $"{count:N0}" : "--";
            TxtCacheTime.Text = time > DateTime.MinValue
                ? time.ToString("yyyy-MM-dd HH:mm:ss")
                : "--";
        }
        catch
        {
            // Any failure while reading the cache leaves placeholders instead of stopping the
            // dialog from opening.
            TxtCacheSize.Text = "--";
            TxtCacheCount.Text = "--";
            TxtCacheTime.Text = "--";
        }
    }

    private void LoadDiskList()
    {
        try
        {
            // The list stays empty unless the owner's DataContext is the main window view model;
            // errors are swallowed so the dialog still opens.
            if (Owner?.DataContext is MainWindowViewModel vm)
            {
                DiskList.ItemsSource = vm.GetDiskInfoList();
            }
        }
        catch { }
    }

    // ===== Pro 升级按钮 =====

    private void UpgradeMonthly_Click(object sender, RoutedEventArgs e)
    {
        ShowActivationDialog();
    }

    private void UpgradeYearly_Click(object sender, RoutedEventArgs e)
    {
        ShowActivationDialog();
    }

    private void ShowActivationDialog()
    {
        // Owned by this dialog so it stays on top of it while shown modally.
        var dlg = new ActivationDialog { Owner = this };
        dlg.ShowDialog();
        // The status is refreshed only on success, so the Pro or free panels switch without
        // reopening settings.
        if (dlg.ActivationSucceeded)
        {
            UpdateProStatus();
        }
    }

    // ===== 语言切换实时预览 =====

    private void LangSelector_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the selection is cleared or its Tag is not a string, leaving the
        // culture and the setting untouched.
        if (_loading) return;
        if (LangSelector.SelectedItem is not ComboBoxItem item) return;

        var lang = item.Tag as string;
        if (lang == null) return;

        // 立即切换语言
        LanriVik.Resources.Strings.CurrentCulture = new CultureInfo(lang);
        // The culture switch above previews at once. Nothing is saved until OK_Click, and Cancel or
        // the close button puts both back.
        _settings.Settings.Language = lang;
        SettingsChanged = true;
        LanguageChanged = true;
    }

    // ===== 可折叠磁盘面板 =====

    private void DiskToggle_Click(object sender, RoutedEventArgs e)
    {
        // The panel and the arrow glyph are switched together, so the icon matches whether the
        // panel is shown.
        if (DiskPanel.Visibility == Visibility.Collapsed)
        {
            DiskPanel.Visibility = Visibility.Visible;
            DiskToggleIcon.Text = "▼";
        }
        else
        {
            DiskPanel.Visibility = Visibility.Collapsed;
            DiskToggleIcon.Text = "▶";
        }
    }

    // ===== 磁盘刷新 =====

    private void RefreshDisk_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the volume to refresh; a click without a string Tag does
        // nothing.
        if (sender is Button btn && btn.Tag is string volume)
        {
            try
            {
                if (Owner?.DataContext is MainWindowViewModel vm)
                {
                    // The scan goes through the main window's command; this dialog only reports
                    // that it was triggered.
                    vm.RefreshVolumeCommand.Execute(volume);
                    SettingsChanged = true;
                    MessageBox.Show(LanriVik.Resources.Strings.Format("Settings.DiskScanTriggered", volume), "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(LanriVik.Resources.Strings.Format("Dialog.RefreshFailed", ex.Message), LanriVik.Resources.Strings.Get("Dialog.Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // Any answer but Yes returns before the cache is touched.
        if (MessageBox.Show(LanriVik.Resources.Strings.Get("Settings.ClearCacheConfirm"), LanriVik.Resources.Strings.Get("Settings.ClearCache"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            IndexCacheService.Instance.ClearCache();
            // Reloads the figures so they show the cleared state at once.
            LoadCacheInfo();
            SettingsChanged = true;
            MessageBox.Show(LanriVik.Resources.Strings.Get("Settings.CacheCleared"), "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(LanriVik.Resources.Strings.Format("Dialog.ClearFailed", ex.Message), LanriVik.Resources.Strings.Get("Dialog.Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenCacheDir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string dir = IndexCacheService.Instance.CacheDirectory;
            // Shell execution lets the system open the folder rather than trying to run it as a
            // program.
            Process.Start(new ProcessStartInfo
            {
                FileName = dir,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(LanriVik.Resources.Strings.Format("Dialog.OpenFailed", ex.Message), LanriVik.Resources.Strings.Get("Dialog.Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ===== 超链接打开 =====

    private void OpenUrl_Click(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // Marking the event handled stops the hyperlink's own navigation; a failure to launch
            // is ignored.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        catch { }
    }

    private void Rebuild_Click(object sender, RoutedEventArgs e)
    {
        // Only the flag is set and a message shown; the dialog stays open and the caller acts on
        // the flag later.
        RebuildRequested = true;
        MessageBox.Show(LanriVik.Resources.Strings.Get("Settings.RebuildConfirm"), "Info", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // 启动扫描模式
        if (ScanModeCombo.SelectedItem is ComboBoxItem scanItem)
        {
            // A Tag that is not an integer leaves the stored scan mode as it was.
            if (int.TryParse(scanItem.Tag?.ToString(), out int mode))
            {
                _settings.Settings.StartupScanMode = mode;
            }
        }

        // 新磁盘检测
        _settings.Settings.EnableNewDiskDetection = ChkNewDiskDetection.IsChecked ?? true;

        // 保存
        _settings.Save();
        // The language chosen in the preview was already written to Settings, so the Save above
        // persists it too; setting DialogResult closes the window as accepted.
        SettingsChanged = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // 取消时恢复原始语言
        var originalLang = _originalLanguage;
        _settings.Settings.Language = originalLang;
        LanriVik.Resources.Strings.CurrentCulture = new CultureInfo(originalLang);
        // Setting DialogResult closes the window, and the Closing handler then sees a non-null
        // result and does not run this again.
        DialogResult = false;
    }
}
