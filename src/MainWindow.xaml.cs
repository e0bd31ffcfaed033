/*
 * Code-behind for the main window. It connects the search box to a history suggestion popup, the
 * tab strip and filter combo boxes to the view model, and the results list to actions on the
 * selected item: open, open folder, copy path or name, clipboard copy or cut, move to Recycle Bin
 * and properties. These actions go through shell execution and Win32 interop. The view model taken
 * from DataContext is the shared hub: handlers push search text, filters and selection into it and
 * write status text back. _isHistoryPopupOpen is kept in step by the popup's Opened and Closed
 * events and by CloseHistoryPopup. Window-level key handling routes shortcuts to these same
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanriVik.Controls;
using LanriVik.Models;
using LanriVik.Resources;
using LanriVik.Services;
using LanriVik.ViewModels;
using LanriVik.Views;

namespace LanriVik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned once in the constructor from DataContext. Every handler reads and writes search
        /// text, filters, selection and status through it and runs its commands.
        /// </summary>
        private readonly MainWindowViewModel _vm;
        /// <summary>
        /// Tab headers in the order Manual, Batch, Rename, Toolbox. Tab_Click resets all of them to
        /// the normal look before highlighting the clicked one.
        /// </summary>
        private readonly TextBlock[] _tabs;
        /// <summary>
        /// Mirrors whether HistoryPopup is open. The Down key in the search box moves into the
        /// history list only while this is true.
        /// </summary>
        private bool _isHistoryPopupOpen = false;
        /// <summary>
        /// Flipped by FilterToggle_Click. The first click sets it true and shows FilterPanel; the
        /// next one collapses the panel again.
        /// </summary>
        private bool _filterVisible = false;

        /// <summary>
        /// Standard Win32 clipboard format identifier for a file drop (HDROP), used only by
        /// SetClipboardFileDropViaWin32.
        /// </summary>
        private const uint CF_HDROP = 15;

        /// <summary>
        /// The four user32 clipboard imports serve the Win32 fallback, which must open, empty, set
        /// data and close, in that order.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll")]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        /// <summary>
        /// Header of an HDROP block. pFiles is the byte offset from the block start to the file
        /// list, and a nonzero fWide marks the list as UTF-16. With sequential layout the header is
        /// five 4-byte ints, 20 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DROPFILES
        {
            public int pFiles;
            public POINTAPI pt;
            public int fNC;
            public int fWide;
        }

        private struct POINTAPI
        {
            public int x, y;
        }

        /// <summary>
        /// Argument block for SHFileOperation, filled by MoveToRecycleBin. The Unicode CharSet
        /// makes pFrom and pTo marshal as UTF-16 strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        /// <summary>
        /// FO_DELETE selects a delete. FOF_ALLOWUNDO sends it to the Recycle Bin rather than
        /// deleting permanently. FOF_NOCONFIRMATION suppresses the shell's own prompt, since
        /// DeleteFile has already asked.
        /// </summary>
        public const uint FO_DELETE = 3;
        public const ushort FOF_ALLOWUNDO = 0x0040;
        public const ushort FOF_NOCONFIRMATION = 0x0010;

        /// <summary>
        /// Returns 0 on success; MoveToRecycleBin turns any other value into an exception.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        public MainWindow()
        {
            InitializeComponent();
            // The icon is optional. A missing file leaves the default icon, and any load failure
            // is swallowed so the window still opens.
            try
            {
                string icoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "icon.ico");
                if (System.IO.File.Exists(icoPath))
                    Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(icoPath));
            }
            catch { }
            // InitializeComponent must run first, because the XAML supplies DataContext. The cast
            // throws if DataContext is not a MainWindowViewModel.
            _vm = (MainWindowViewModel)DataContext;
            _tabs = new[] { TabManual, TabBatch, TabRename, TabToolbox };

            // Each column reads the FileItem property named by BindingPath. Only the Path column
            // is star-sized, so it absorbs the remaining width, and Size is right-aligned so
            // numbers line up.
            ResultsListBox.Columns = new System.Collections.Generic.List<VirtualColumn>
            {
                new VirtualColumn { Header = Strings.Get("Results.Name"), Width = 280, BindingPath = "__Icon__" },
                new VirtualColumn { Header = Strings.Get("Results.Path"), Width = 350, BindingPath = "Path", IsStar = true },
                new VirtualColumn { Header = Strings.Get("Results.Size"), Width = 100, BindingPath = "SizeDisplay", Alignment = TextAlignment.Right },
                new VirtualColumn { Header = Strings.Get("Results.ModifiedTime"), Width = 140, BindingPath = "ModifiedTimeDisplay" },
                new VirtualColumn { Header = Strings.Get("Results.FileType"), Width = 80, BindingPath = "FileTypeDisplay" },
            };
        }

        // ═══════ Search ═══════

        private void SearchInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the search, then closes the popup so it does not cover the results that
            // focus moves to.
            if (e.Key == Key.Enter)
            {
                _vm.SearchCommand.Execute(null);
                CloseHistoryPopup();
                // 输入结束后转到结果列表
                SearchInput.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else if (e.Key == Key.Escape)
            {
                CloseHistoryPopup();
            }
            else if (e.Key == Key.Down && _isHistoryPopupOpen && HistoryListBox.Items.Count > 0)
            {
                // The list is focused and its first entry selected so that Enter in
                // HistoryListBox_PreviewKeyDown picks it immediately. The Count check keeps
                // SelectedIndex 0 valid.
                HistoryListBox.Focus();
                HistoryListBox.SelectedIndex = 0;
            }
        }

        private void SearchInput_GotFocus(object sender, RoutedEventArgs e)
        {
            // The popup reopens on focus only if the box already holds non-whitespace text.
            if (!string.IsNullOrEmpty(SearchInput.Text?.Trim()))
            {
                UpdateHistoryPopup();
            }
        }

        private void SearchInput_LostFocus(object sender, RoutedEventArgs e)
        {
            // 延迟关闭，以便用户可以点击历史项
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The Input-priority dispatch lets a pending click or focus change finish first.
                // The popup closes only if focus did not go to the history list and the mouse is
                // not over the popup.
                if (!HistoryListBox.IsFocused && !HistoryPopupBorder.IsMouseOver)
                {
                    CloseHistoryPopup();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes made while the box is not focused do not reopen the popup.
            if (SearchInput.IsFocused)
            {
                UpdateHistoryPopup();
            }
        }

        private void HistoryPopup_Opened(object sender, EventArgs e)
        {
            _isHistoryPopupOpen = true;
        }

        private void HistoryPopup_Closed(object sender, EventArgs e)
        {
            _isHistoryPopupOpen = false;
        }

        /// <summary>
        /// Leaves the event unhandled so the press keeps tunnelling down to the list items.
        /// </summary>
        private void HistoryPopupBorder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = false; // 让 ListBoxItem 处理点击
        }

        private void HistoryListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter with a string selected fills the search text and runs the search. Enter with
            // no selection is left for the list to handle.
            if (e.Key == Key.Enter)
            {
                if (HistoryListBox.SelectedItem is string item)
                {
                    _vm.SearchText = item;
                    _vm.SearchCommand.Execute(null);
                    CloseHistoryPopup();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                CloseHistoryPopup();
                // Escape hands focus back to the search box so typing can continue.
                SearchInput.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Trims the input, then closes the popup when the input is empty, there is no history, or
        /// nothing matches. Otherwise it shows the matching entries in history order. For example,
        /// with history ["Report.docx", "notes"] and input "rep", only "Report.docx" matches,
        /// because the comparison ignores case.
        /// </summary>
        private void UpdateHistoryPopup()
        {
            var history = _vm.SearchHistory;
            var searchText = SearchInput.Text?.Trim() ?? "";

            // 空输入时关闭
            if (string.IsNullOrEmpty(searchText))
            {
                CloseHistoryPopup();
                return;
            }

            // 没有历史记录时关闭
            if (history == null || history.Count == 0)
            {
                CloseHistoryPopup();
                return;
            }

            // 只显示匹配搜索内容的历史
            var matching = history
                .Where(h => h.Contains(searchText, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matching.Count == 0)
            {
                CloseHistoryPopup();
                return;
            }

            // At least one match exists here, so the list and footer are shown and the
            // empty-history text is hidden.
            HistoryListBox.ItemsSource = matching;
            HistoryListBox.Visibility = Visibility.Visible;
            NoHistoryText.Visibility = Visibility.Collapsed;
            HistoryFooter.Visibility = Visibility.Visible;
            HistoryPopup.IsOpen = true;
        }

        private void CloseHistoryPopup()
        {
            // The flag is cleared here as well as in HistoryPopup_Closed, so it is false at once
            // even when the popup was already closed.
            HistoryPopup.IsOpen = false;
            _isHistoryPopupOpen = false;
        }

        private void HistoryListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // 获取点击位置对应的 ListBoxItem
            var originalSource = e.OriginalSource as System.Windows.FrameworkElement;
            // Handled in the preview phase, so a row is picked on mouse down. The code walks up
            // from the clicked element to its ListBoxItem and reads that item's string
            // DataContext.
            if (originalSource == null) return;
            // A press on an item's delete button is left to the button's Click.
            if (originalSource is Button || FindParent<Button>(originalSource) != null) return;

            var listBoxItem = FindParent<ListBoxItem>(originalSource);
            if (listBoxItem == null) return;

            // Only string items are handled. Setting Handled stops the list from also processing
            // the press.
            if (listBoxItem.DataContext is string selectedString)
            {
                _vm.SearchText = selectedString;
                _vm.SearchCommand.Execute(null);
                CloseHistoryPopup();
                e.Handled = true;
            }
        }

        private void DeleteHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            // The Button's Tag carries the history text to remove.
            if (sender is Button btn && btn.Tag is string historyText)
            {
                var settings = SettingsService.Instance.Settings;
                // Removes the entry straight from the stored settings and saves. The popup is then
                // rebuilt and closes if no entry still matches the input.
                settings.SearchHistory.Remove(historyText);
                SettingsService.Instance.Save();
                UpdateHistoryPopup();
            }
        }

        private void ClearAllHistory_Click(object sender, RoutedEventArgs e)
        {
            // Clearing all history goes through the view model command, then the popup is closed.
            _vm.ClearSearchHistoryCommand.Execute(null);
            CloseHistoryPopup();
        }

        /// <summary>
        /// Walks up the visual tree starting from child's parent and returns the nearest ancestor
        /// of type T, or null at the root. The child itself is never tested, which is why the
        /// caller checks `originalSource is Button` separately.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T typedParent)
                    return typedParent;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        // ═══════ 标签切换 ═══════

        private void Tab_Click(object sender, MouseButtonEventArgs e)
        {
            // Tab tags must be integer strings. For example, Tag "2" gives idx 2, which is passed
            // to SwitchTabCommand; a non-numeric tag makes the click do nothing.
            if (sender is TextBlock tb && tb.Tag is string tag && int.TryParse(tag, out int idx))
            {
                var normalBrush = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                var activeBrush = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));

                // Every tab is reset first, so exactly the clicked tab ends up bold and in the
                // active colour.
                foreach (var t in _tabs)
                {
                    t.Foreground = normalBrush;
                    t.FontWeight = FontWeights.Normal;
                }

                tb.Foreground = activeBrush;
                tb.FontWeight = FontWeights.SemiBold;
                _vm.SwitchTabCommand.Execute(idx);

                // Closes the popup so it does not stay open over another tab.
                CloseHistoryPopup();
            }
        }

        // ═══════ Filters ═══════

        private void FilterToggle_Click(object sender, RoutedEventArgs e)
        {
            _filterVisible = !_filterVisible;
            FilterPanel.Visibility = _filterVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FileType_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent loads the XAML, before _vm is
            // assigned, so a null _vm is skipped.
            if (_vm == null || sender is not ComboBox cb) return;
            var item = cb.SelectedItem as ComboBoxItem;
            // The selected item's Tag must parse as a FileType; an item without a parseable tag
            // leaves the filter unchanged. Enum.TryParse also accepts numeric strings.
            if (item?.Tag is string tag && Enum.TryParse<FileType>(tag, out var ft))
                _vm.SelectedFileType = ft;
        }

        private void MatchMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null || sender is not ComboBox cb) return;
            var item = cb.SelectedItem as ComboBoxItem;
            // Same rule as the file-type filter: only a Tag that parses as a SearchMode changes
            // the mode.
            if (item?.Tag is string tag && Enum.TryParse<SearchMode>(tag, out var mode))
                _vm.SearchMode = mode;
        }

        private void Dedup_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null || sender is not ComboBox cb) return;
            // Passes the raw selected index, so the order of items in the combo box defines the
            // dedup mode numbers, and -1 means nothing is selected.
            _vm.DedupMode = cb.SelectedIndex;
        }

        // ═══════ Results ═══════

        private void Results_DoubleClick(object sender, RoutedEventArgs e)
        {
            // Opens the currently selected item, not necessarily the element under the pointer.
            var item = ResultsListBox?.SelectedItem;
            if (item != null) OpenFile(item);
        }

        private void Results_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var item = ResultsListBox?.SelectedItem;
            if (item != null)
            {
                // SelectedFile feeds the keyboard shortcuts. SelectionInfo shows a folder icon and
                // name, or a file icon with name and size.
                _vm.SelectedFile = item;
                _vm.SelectionInfo = item.IsDirectory ? $"📁 {item.Name}" : $"📄 {item.Name} · {item.SizeDisplay}";
            }
            else
            {
                _vm.SelectedFile = null;
                // With no selection, both values are cleared so the shortcuts act on nothing.
                _vm.SelectionInfo = "";
            }
        }

        private void Results_ContextMenuRequested(object sender, ContextMenuRequestedEventArgs e)
        {
            var item = e.Item;
            // Items without a path get no menu at all.
            if (item == null) return;

            if (string.IsNullOrEmpty(item.Path)) return;

            // Appends a trace line to debug_keys.log, a relative path resolved against the current
            // directory. Write failures are ignored.
            try { System.IO.File.AppendAllText("debug_keys.log",
                $"[{DateTime.Now:HH:mm:ss}] RIGHT_CLICK item={item.Name} path={item.Path}\n"); } catch { }

            // The shell's own context menu is tried first; the WPF menu is built only if that
            // throws.
            if (TryShowShellMenu(item, e, sender as VirtualizingListBox)) return;

            try { System.IO.File.AppendAllText("debug_keys.log",
                $"[{DateTime.Now:HH:mm:ss}] SHELL_MENU_FALLBACK\n"); } catch { }

            ShowFallbackMenu(item, sender as VirtualizingListBox);
        }

        /// <summary>
        /// Converts the click position to screen coordinates and truncates them to whole pixels for
        /// the shell menu helper. The window handle is passed as the menu's owner. Returns true
        /// unless the helper throws.
        /// </summary>
        private bool TryShowShellMenu(FileItem item, ContextMenuRequestedEventArgs e, VirtualizingListBox target)
        {
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                System.Windows.Point screenPos;
                // The position is relative to the list when the sender is a VirtualizingListBox;
                // otherwise the window is used as the reference.
                if (target != null)
                    screenPos = target.PointToScreen(e.Position);
                else
                    screenPos = PointToScreen(e.Position);

                int x = (int)screenPos.X;
                int y = (int)screenPos.Y;

                ShellContextMenuHelper.ShowContextMenu(item.Path, x, y, hwnd);
                return true;
            }
            catch (Exception ex)
            {
                // Logs the failure message before reporting false, so the caller falls back to the
                // WPF menu.
                try { System.IO.File.AppendAllText("debug_keys.log",
                    $"[{DateTime.Now:HH:mm:ss}] SHELL_MENU_ERROR: {ex.Message}\n"); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Each menu action captures item, so it acts on the item that was right-clicked even if
        /// the selection changes later. Without a target, the menu opens at its default placement.
        /// </summary>
        private void ShowFallbackMenu(FileItem item, VirtualizingListBox target)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MI(Strings.Get("Context.Open"), () => OpenFile(item)));
            menu.Items.Add(MI(Strings.Get("Context.OpenFolder"), () => OpenFolder(item)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MI(Strings.Get("Context.CopyPath"), () => CopyPath(item)));
            menu.Items.Add(MI(Strings.Get("Context.CopyName"), () => CopyName(item)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MI(Strings.Get("Context.Delete"), () => DeleteFile(item)));
            menu.Items.Add(MI(Strings.Get("Context.Properties"), () => ShowProps(item)));
            if (target != null)
            {
                menu.PlacementTarget = target;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            }
            menu.IsOpen = true;
        }
        /// <summary>
        /// Wraps an action as a MenuItem whose Click ignores its arguments.
        /// </summary>
        private static MenuItem MI(string header, Action onClick)
        {
            var m = new MenuItem { Header = header };
            m.Click += (_, _) => onClick();
            return m;
        }

        private static void OpenFile(FileItem item)
        {
            // Shell execution opens the path with its associated program, or opens a folder in
            // Explorer. Failures are ignored.
            try { Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true }); }
            catch { }
        }

        private static void OpenFolder(FileItem item)
        {
            try
            {
                // Directories open themselves; files open their parent folder, so "C:\docs\a.txt"
                // gives "C:\docs". GetDirectoryName returns null for a root path, which is then
                // skipped. The directory is quoted so paths with spaces stay one argument.
                string dir = item.IsDirectory ? item.Path : System.IO.Path.GetDirectoryName(item.Path);
                if (!string.IsNullOrEmpty(dir))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = false });
            }
            catch { }
        }

        private static void CopyPath(FileItem item)
        {
            // Clipboard errors, such as another process holding the clipboard, are swallowed.
            try { Clipboard.SetText(item.Path); }
            catch { }
        }

        private static void CopyName(FileItem item)
        {
            try { Clipboard.SetText(item.Name); }
            catch { }
        }

        private void DeleteFile(FileItem item)
        {
            // Nothing is deleted unless the user answers Yes. A failure from MoveToRecycleBin is
            // shown in an error dialog instead of the status text.
            var result = System.Windows.MessageBox.Show(
                Strings.Format("Dialog.Delete.Confirm", item.Name),
                Strings.Get("Dialog.Delete.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                MoveToRecycleBin(item.Path);
                _vm.StatusText = Strings.Format("Status.Deleted", item.Name);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    Strings.Format("Dialog.DeleteFailed", ex.Message),
                    Strings.Get("Dialog.Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the shell "properties" verb. If that cannot start, it falls back to opening
        /// Explorer with the item selected.
        /// </summary>
        private static void ShowProps(FileItem item)
        {
            try
            {
                // 尝试用 Windows API 调用文件属性
                Process.Start(new ProcessStartInfo(item.Path)
                {
                    UseShellExecute = true,
                    Verb = "properties"
                });
            }
            catch
            {
                // 回退方案：在资源管理器中选中该文件
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.Path}\"")
                    {
                        UseShellExecute = false
                    });
                }
                catch { }
            }
        }

        // ═══════ Clipboard File Copy ═══════

        private static bool CopyFileToClipboard(string filePath, bool cut = false)
        {
            // Returns false for an empty path or one that is neither a file nor a directory.
            // Otherwise the three methods below are tried in order, and the first that does not
            // throw wins. A cut takes only the second, the one that marks the data as a move.
            if (string.IsNullOrEmpty(filePath) || (!System.IO.File.Exists(filePath) && !System.IO.Directory.Exists(filePath)))
                return false;

            // 方法1：WPF Clipboard.SetFileDropList
            if (!cut)
            {
                try
                {
                    // A drop list holding the single path.
                    var paths = new StringCollection { filePath };
                    Clipboard.SetFileDropList(paths);

                    return true;
                }
                catch (System.Exception) { }
            }

            // 方法2：DataObject 同时设置文件列表和文本
            try
            {
                var dataObject = new DataObject();
                dataObject.SetFileDropList(new StringCollection { filePath });
                // Also setting Unicode text lets targets that accept only text paste the path.
                dataObject.SetText(filePath, TextDataFormat.UnicodeText);
                // Explorer reads this as DROPEFFECT_MOVE, so a paste moves the file.
                if (cut) dataObject.SetData("Preferred DropEffect", new System.IO.MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Move)));
                // The true argument keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(dataObject, true);
                return true;
            }
            catch (System.Exception) { }

            // 方法3：Win32 API 回退
            try
            {
                return !cut && SetClipboardFileDropViaWin32(filePath);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the HDROP block by hand: the DROPFILES header, then the UTF-16 path. Ownership of
        /// the memory passes to the clipboard only when SetClipboardData succeeds.
        /// </summary>
        private static bool SetClipboardFileDropViaWin32(string filePath)
        {
            // With IntPtr.Zero as owner, the clipboard is tied to the current task. This returns
            // false when another window already has the clipboard open.
            if (!OpenClipboard(IntPtr.Zero))
                return false;

            try
            {
                // Emptying the clipboard is required before SetClipboardData, and it drops any
                // formats set earlier.
                EmptyClipboard();

                // Relative paths are resolved against the current directory.
                string absolutePath = System.IO.Path.GetFullPath(filePath);
                // The first null ends the path and the second ends the file list.
                string data = absolutePath + "\0\0";

                int dropFilesSize = Marshal.SizeOf<DROPFILES>();
                // Header size plus two bytes per character. For example, "C:\a.txt" is 8
                // characters plus 2 nulls, so 10 characters or 20 bytes; with the 20-byte header,
                // 40 bytes are allocated.
                IntPtr hGlobal = Marshal.AllocHGlobal(dropFilesSize + data.Length * 2);

                try
                {
                    // pFiles equal to the header size puts the list right after the header; the
                    // point and fNC stay zero.
                    var df = new DROPFILES
                    {
                        pFiles = dropFilesSize,
                        fWide = 1
                    };
                    // Passing false skips freeing old contents, since the memory is freshly
                    // allocated.
                    Marshal.StructureToPtr(df, hGlobal, false);

                    IntPtr pData = IntPtr.Add(hGlobal, dropFilesSize);
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Each UTF-16 code unit is written as a 16-bit value at offset i*2.
                        Marshal.WriteInt16(pData, i * 2, data[i]);
                    }

                    // On failure the memory is still ours, and the finally block below frees it.
                    if (SetClipboardData(CF_HDROP, hGlobal) == IntPtr.Zero)
                    {
                        return false;
                    }
                    // On success the clipboard owns the memory, so zeroing hGlobal skips the free.
                    hGlobal = IntPtr.Zero;
                    return true;
                }
                finally
                {
                    if (hGlobal != IntPtr.Zero)
                        Marshal.FreeHGlobal(hGlobal);
                }
            }
            finally
            {
                // Runs on every path after a successful OpenClipboard, including the early
                // returns.
                CloseClipboard();
            }
        }
        /// <summary>
        /// Uses the Preview event so the window sees keys before the focused control does. F5 and
        /// Ctrl+1..3 work anywhere and are checked before the results-focus test.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The file shortcuts below act only while the results list holds the keyboard focus;
            // elsewhere (the search box, the history popup, the other tabs' text boxes) Ctrl+C,
            // Delete and Enter keep their own meaning.
            bool inSearch = SearchInput.IsFocused;
            // Logs every key with its modifiers, search focus and current selection; write
            // failures are ignored.
            try { System.IO.File.AppendAllText("debug_keys.log",
                $"[{DateTime.Now:HH:mm:ss}] Key={e.Key} Mod={Keyboard.Modifiers} InSearch={inSearch} SelFile={_vm.SelectedFile?.Name ?? "null"}\n"); } catch {}

            if (e.Key == Key.F5)
            {
                _vm.RefreshIndexCommand.Execute(null);
                e.Handled = true;
                return;
            }
            // Requires exactly Control, so Ctrl+Shift+1 does not switch tabs. Tab_Click never
            // reads its event argument, which is why null is passed.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.D1) { Tab_Click(TabManual, null!); e.Handled = true; return; }
                if (e.Key == Key.D2) { Tab_Click(TabBatch, null!); e.Handled = true; return; }
                if (e.Key == Key.D3) { Tab_Click(TabRename, null!); e.Handled = true; return; }
            }
            // True when focus is on the list or on any element inside it.
            if (ResultsListBox.IsKeyboardFocusWithin)
            {
                // Set by Results_SelectionChanged, so it can be null when nothing is selected.
                var sel = _vm.SelectedFile;

                // Ctrl+C: 复制文件到剪贴板
                if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    try
                    {
                        // Existence is checked again because a listed file may have been removed
                        // since it was found. If it is missing, no status is set, but the key is
                        // still handled.
                        if (sel != null && (System.IO.File.Exists(sel.Path) || System.IO.Directory.Exists(sel.Path)))
                        {
                            bool copied = CopyFileToClipboard(sel.Path);
                            _vm.StatusText = copied
                                ? Strings.Format("Status.Copied", sel.Name)
                                : Strings.Get("Status.CopyFailed");
                            try { System.IO.File.AppendAllText("debug_keys.log",
                                $"[{DateTime.Now:HH:mm:ss}] CTRL_C path={sel.Path} result={(copied ? "SUCCESS" : "FAILED")}\n"); } catch { }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _vm.StatusText = Strings.Get("Status.CopyFailed") + ": " + ex.Message;
                        try { System.IO.File.AppendAllText("debug_keys.log",
                            $"[{DateTime.Now:HH:mm:ss}] CTRL_C ERROR: {ex.Message}\n"); } catch { }
                    }
                    e.Handled = true;
                    return;
                }

                // Ctrl+X: 剪切
                if (e.Key == Key.X && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    try
                    {
                        // Uses HasFlag, so Ctrl+Shift+X also cuts.
                        if (sel != null && (System.IO.File.Exists(sel.Path) || System.IO.Directory.Exists(sel.Path)))
                        {
                            // A cut marks the clipboard data as a move; the status reports whether
                            // that worked.
                            bool ok = CopyFileToClipboard(sel.Path, cut: true);
                            _vm.StatusText = ok
                                ? Strings.Format("Status.Cut", sel.Name)
                                : Strings.Get("Status.CutFailed");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _vm.StatusText = Strings.Get("Status.CutFailed") + ": " + ex.Message;
                    }
                    e.Handled = true;
                    return;
                }

                // Ctrl+V: 粘贴
                if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    // Only reports in the status text how many paths the clipboard holds; no file
                    // is copied or moved here.
                    if (Clipboard.ContainsFileDropList())
                    {
                        var paths = Clipboard.GetFileDropList();
                        _vm.StatusText = Strings.Format("Status.PasteDev", paths.Count);
                    }
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Delete)
                {
                    // Goes through the same confirmation and Recycle Bin path as the context menu.
                    if (sel != null) DeleteFile(sel);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.F2)
                {
                    // F2 applies only to files, not directories, and opens Explorer with the file
                    // selected.
                    if (sel != null && System.IO.File.Exists(sel.Path))
                    {
                        try { Process.Start("explorer.exe", $"/select,\"{sel.Path}\""); }
                        catch { }
                    }
                    e.Handled = true;
                    return;
                }
                // Checked before the plain Enter branch, which does not look at modifiers.
                if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                {
                    if (sel != null) ShowProps(sel);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter)
                {
                    if (sel != null) OpenFile(sel);
                    e.Handled = true;
                    return;
                }
            }
        }

        // ═══════ Settings ═══════

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes; its flags are read afterwards.
            var dlg = new SettingsDialog { Owner = this };
            dlg.ShowDialog();

            // After a language change, a Yes starts a new instance of the same executable and
            // shuts this one down. The return skips the rebuild handling; a No falls through to
            // it.
            if (dlg.SettingsChanged && dlg.LanguageChanged)
            {
                var msgResult = System.Windows.MessageBox.Show(
                    LanriVik.Resources.Strings.Get("Dialog.LanguageChanged"),
                    LanriVik.Resources.Strings.Get("Dialog.LanguageRestartTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (msgResult == MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = Environment.ProcessPath!,
                        UseShellExecute = true
                    });
                    Application.Current.Shutdown();
                    return;
                }
            }

            // A rebuild request takes priority over the plain "settings saved" message.
            if (dlg.RebuildRequested)
            {
                _vm.RebuildIndex();
            }
            else if (dlg.SettingsChanged)
            {
                _vm.StatusText = LanriVik.Resources.Strings.Get("Status.SettingsSaved");
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new HelpDialog { Owner = this };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    Strings.Format("Dialog.HelpOpenFailed", ex.Message),
                    Strings.Get("Dialog.Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void MoveToRecycleBin(string path)
        {
            // pFrom must be a double-null-terminated list; a single path with "\0\0" forms a
            // one-item list. hwnd makes this window the owner of any shell UI.
            var op = new SHFILEOPSTRUCT
            {
                hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle,
                wFunc = FO_DELETE,
                pFrom = path + "\0\0",  // 双空字符结束
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION
            };
            // A nonzero result becomes an exception, which DeleteFile catches and shows to the
            // user.
            int result = SHFileOperation(ref op);
            if (result != 0)
                throw new System.InvalidOperationException($"SHFileOperation failed: {result}");
        }
    }
}
