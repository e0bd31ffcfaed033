/*
 * Defines an empty WPF window whose content comes entirely from its XAML.
 */
using System.Windows;

namespace LanriVik
{
    public partial class TestWindow : Window
    {
        public TestWindow()
        {
            InitializeComponent();
        }
    }
}
