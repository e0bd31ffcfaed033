/*
 * Hosts four tool tabs, highlighting the clicked tab and showing only its panel, and starts the
 * GPS calibration flow. SelectTool resets every tab and panel before activating one, so exactly
 * one panel is visible after each click. The GPS flow picks a photo and a template path, loads
 * both into a new view model, shows the calibration window modally, then reports whether the
 * template was saved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanriVik.ViewModels;
using Microsoft.Win32;

namespace LanriVik.Views;

public partial class ToolboxView : UserControl
{
    public ToolboxView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The watermark tab passes no text block, so its label colour is neither reset nor highlighted
    /// here.
    /// </summary>
    private void SelectTool(Border tab, Border indicator, TextBlock? text, UIElement content)
    {
        // 重置所有tab
        TabWatermark.Background = Brushes.Transparent;
        TabGps.Background = Brushes.Transparent;
        TabPdf.Background = Brushes.Transparent;
        TabKml.Background = Brushes.Transparent;
        TabWatermarkIndicator.Background = Brushes.Transparent;
        TabGpsIndicator.Background = Brushes.Transparent;
        TabPdfIndicator.Background = Brushes.Transparent;
        TabKmlIndicator.Background = Brushes.Transparent;

        // 重置文字颜色
        var gray = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        TabGpsText.Foreground = gray;
        TabPdfText.Foreground = gray;
        TabKmlText.Foreground = gray;

        // 激活当前
        tab.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        indicator.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        if (text != null) text.Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235));

        // 显示内容
        WatermarkPanel.Visibility = Visibility.Collapsed;
        GpsPanel.Visibility = Visibility.Collapsed;
        PdfPanel.Visibility = Visibility.Collapsed;
        KmlPanel.Visibility = Visibility.Collapsed;
        // The chosen panel is shown only after all four are collapsed, so a panel never stays
        // visible beside another.
        content.Visibility = Visibility.Visible;
    }

    private void TabWatermark_Click(object sender, MouseButtonEventArgs e)
        => SelectTool(TabWatermark, TabWatermarkIndicator, null, WatermarkPanel);

    private void TabGps_Click(object sender, MouseButtonEventArgs e)
        => SelectTool(TabGps, TabGpsIndicator, TabGpsText, GpsPanel);

    private void TabPdf_Click(object sender, MouseButtonEventArgs e)
        => SelectTool(TabPdf, TabPdfIndicator, TabPdfText, PdfPanel);

    private void TabKml_Click(object sender, MouseButtonEventArgs e)
        => SelectTool(TabKml, TabKmlIndicator, TabKmlText, KmlPanel);

    /// <summary>
    /// Picks the base photo and the template file (an existing one or a new name), then opens the
    /// calibration window over them.
    /// </summary>
    private void OpenGpsCalibration_Click(object sender, RoutedEventArgs e)
    {
        var photoDlg = new OpenFileDialog { Title = "选择底图", Filter = "图片 (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp" };
        if (photoDlg.ShowDialog() != true) return;
        // With OverwritePrompt off, an existing template can be picked without a warning, and
        // typing a new name gives a path for a new template.
        var configDlg = new SaveFileDialog { Title = "选择或新建模板", Filter = "JSON (*.json)|*.json", FileName = "gps_template.json", OverwritePrompt = false };
        if (configDlg.ShowDialog() != true) return;

        var vm = new GpsPhotoViewModel();
        // The template is loaded before the photo; any exception stops the flow with a message and
        // no window is opened.
        try { vm.LoadTemplate(configDlg.FileName); }
        catch (Exception ex) { MessageBox.Show("模板读取失败: " + ex.Message, "提示"); return; }
        if (!vm.LoadPhoto(photoDlg.FileName)) { MessageBox.Show("无法读取图片", "提示"); return; }

        // The window gets the same template path that was loaded, and the flow waits here until it
        // closes.
        var win = new GpsCalibrationWindow(vm, configDlg.FileName) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        // The photo is disposed once the modal window has closed, since the view model is not kept
        // after this method.
        vm.BasePhoto?.Dispose();
        // IsSaved picks which status line appears under the GPS tool.
        GpsStatusText.Text = win.IsSaved ? "模板已保存: " + configDlg.FileName : "模板未保存";
    }
}
