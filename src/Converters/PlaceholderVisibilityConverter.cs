/*
 * Binding converter that shows a placeholder only when a bound integer count is zero. Any other
 * count, or any value that is not an int, collapses it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanriVik.Converters;

/// <summary>查询框占位符可见性 — 数量为 0 时显示</summary>
public class PlaceholderVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int n)
            return n == 0 ? Visibility.Visible : Visibility.Collapsed;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
