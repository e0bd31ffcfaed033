using System.Windows;

namespace LanriVik.Views;

/// <summary>
/// 搜索语法帮助（内容见 XAML，与 QueryParser 接受的写法一致）
/// </summary>
public partial class HelpDialog : Window
{
    public HelpDialog()
    {
        InitializeComponent();
    }
}
