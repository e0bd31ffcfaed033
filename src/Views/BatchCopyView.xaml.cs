/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace LanriVik.Views;

public partial class BatchCopyView : System.Windows.Controls.UserControl
{
    public BatchCopyView()
    {
        InitializeComponent();
    }
}
