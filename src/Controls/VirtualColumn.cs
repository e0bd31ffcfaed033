/*
 * Describes one column of a virtualized list as a set of dependency properties. This lets header
 * text, width, star sizing, the property path and text alignment be set from XAML, bound, or
 * changed at run time. The defaults are an empty header and path, width 100, non-star sizing and
 * left alignment.
 */
using System.Windows;

namespace LanriVik.Controls;

/// <summary>虚拟列定义（绑定到 VirtualizingListBox 的列）</summary>
public class VirtualColumn : DependencyObject
{
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(string), typeof(VirtualColumn),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The default must be the double literal 100.0; an int default would fail WPF's type check
    /// when the property is registered.
    /// </summary>
    public static readonly DependencyProperty WidthProperty =
        DependencyProperty.Register(nameof(Width), typeof(double), typeof(VirtualColumn),
            new PropertyMetadata(100.0));

    public static readonly DependencyProperty IsStarProperty =
        DependencyProperty.Register(nameof(IsStar), typeof(bool), typeof(VirtualColumn),
            new PropertyMetadata(false));

    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public static readonly DependencyProperty BindingPathProperty =
        DependencyProperty.Register(nameof(BindingPath), typeof(string), typeof(VirtualColumn),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty AlignmentProperty =
        DependencyProperty.Register(nameof(Alignment), typeof(TextAlignment), typeof(VirtualColumn),
            new PropertyMetadata(TextAlignment.Left));

    /// <summary>
    /// Each CLR property only wraps GetValue/SetValue, so bindings and styles that set the
    /// dependency property directly bypass these setters.
    /// </summary>
    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public double Width
    {
        get => (double)GetValue(WidthProperty);
        set => SetValue(WidthProperty, value);
    }

    public bool IsStar
    {
        get => (bool)GetValue(IsStarProperty);
        set => SetValue(IsStarProperty, value);
    }

    public string BindingPath
    {
        get => (string)GetValue(BindingPathProperty);
        set => SetValue(BindingPathProperty, value);
    }

    public TextAlignment Alignment
    {
        get => (TextAlignment)GetValue(AlignmentProperty);
        set => SetValue(AlignmentProperty, value);
    }
}
