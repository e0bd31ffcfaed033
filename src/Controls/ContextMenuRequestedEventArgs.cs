/*
 * Defines the routed event arguments for a context-menu request on a file item, and the delegate
 * type that handles them.
 */
namespace LanriVik.Controls;

using System.Windows;

using LanriVik.Models;

public class ContextMenuRequestedEventArgs : RoutedEventArgs
{
    public FileItem Item { get; }
    public Point Position { get; }

    /// <summary>
    /// The base constructor ties every instance to VirtualizingListBox.ContextMenuRequestedEvent,
    /// so callers never set the routed event themselves.
    /// </summary>
    public ContextMenuRequestedEventArgs(FileItem item, Point position)
        : base(VirtualizingListBox.ContextMenuRequestedEvent)
    {
        Item = item;
        Position = position;
    }
}

public delegate void ContextMenuRequestedEventHandler(object sender, ContextMenuRequestedEventArgs e);
