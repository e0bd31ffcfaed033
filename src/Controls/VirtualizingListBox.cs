/*
 * Draws a scrollable, sortable table of FileItem rows directly in OnRender, painting only the rows
 * that fall inside the current viewport instead of creating an element per row. ItemsSource is
 * read through DisplayItems, which is either a sorted copy rebuilt after a header click or the
 * source itself, and rendering, hit testing, hover and keyboard navigation all work in these
 * display indices. The control implements IScrollInfo: UpdateExtent derives extent and viewport on
 * arrange and on layout property changes, while the offset setters clamp, store and repaint.
 * Selection lives in SelectedItem and SelectedIndex, which two change handlers keep in step under
 * the _updatingSelection guard, and dragging a header border turns that column into a fixed width.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LanriVik.Models;

namespace LanriVik.Controls
{
    /// <summary>
    /// High-performance virtualizing list control.
    /// Renders only visible rows. No per-row WPF element creation.
    /// </summary>
    public class VirtualizingListBox : Control, IScrollInfo
    {
        // ===================== Dependency Properties =====================

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IList), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// SelectedItem binds two-way by default; its change handler keeps SelectedIndex in step,
        /// and clicks and keys write it through SetCurrentValue, which leaves any binding on the
        /// property in place.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(FileItem), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        /// <summary>
        /// SelectedIndex also binds two-way and defaults to -1 for no selection; it counts
        /// positions in ItemsSource, not in the sorted display order.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedIndexChanged));

        /// <summary>
        /// Assigning a new Columns list only repaints; the constructor gives each control its own
        /// empty list, so the drawing code sees zero columns rather than null until Columns is set.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register("Columns", typeof(IList<VirtualColumn>), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(null, OnColumnsChanged));

        /// <summary>
        /// The default of 28 equals ScrollLineDelta, so one line step moves exactly one default
        /// row; a change goes through OnLayoutPropertyChanged, which recomputes the scroll extent.
        /// </summary>
        public static readonly DependencyProperty RowHeightProperty =
            DependencyProperty.Register("RowHeight", typeof(double), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(28.0, OnLayoutPropertyChanged));

        /// <summary>
        /// HeaderHeight only counts while ShowHeader is true; rendering, row hit testing, the
        /// extent and EnsureVisible all treat the header height as zero otherwise.
        /// </summary>
        public static readonly DependencyProperty HeaderHeightProperty =
            DependencyProperty.Register("HeaderHeight", typeof(double), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(30.0, OnLayoutPropertyChanged));

        public static readonly DependencyProperty ShowHeaderProperty =
            DependencyProperty.Register("ShowHeader", typeof(bool), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(true, OnLayoutPropertyChanged));

        /// <summary>
        /// Inset applied on both sides of each cell's text, so text gets the column width minus
        /// twice this value; with the default 6, a 100-pixel column leaves 88 pixels for text.
        /// </summary>
        public static readonly DependencyProperty CellPaddingProperty =
            DependencyProperty.Register("CellPadding", typeof(double), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(6.0, OnLayoutPropertyChanged));

        /// <summary>
        /// HoverBackground fills the row under the pointer and SelectedBackground fills the
        /// selected row; the selected row's text is drawn white whichever brush is set here.
        /// </summary>
        public static readonly DependencyProperty HoverBackgroundProperty =
            DependencyProperty.Register("HoverBackground", typeof(Brush), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(240, 240, 240))));

        public static readonly DependencyProperty SelectedBackgroundProperty =
            DependencyProperty.Register("SelectedBackground", typeof(Brush), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(51, 153, 255))));

        public static readonly DependencyProperty SelectedBorderBrushProperty =
            DependencyProperty.Register("SelectedBorderBrush", typeof(Brush), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(51, 153, 255))));

        /// <summary>
        /// HeaderBackground fills the header strip, and GridLineBrush draws the one-pixel rule
        /// under it and the separators between header cells.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty =
            DependencyProperty.Register("HeaderBackground", typeof(Brush), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(248, 250, 252))));

        public static readonly DependencyProperty HeaderForegroundProperty =
            DependencyProperty.Register("HeaderForeground", typeof(Brush), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(96, 98, 102))));

        public static readonly DependencyProperty GridLineBrushProperty =
            DependencyProperty.Register("GridLineBrush", typeof(Brush), typeof(VirtualizingListBox),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(240, 240, 240))));

        /// <summary>
        /// ItemDoubleClick and SelectionChanged carry no item; handlers read SelectedItem, which
        /// the control sets before raising either event.
        /// </summary>
        public static readonly RoutedEvent ItemDoubleClickEvent =
            EventManager.RegisterRoutedEvent("ItemDoubleClick", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(VirtualizingListBox));

        /// <summary>
        /// ContextMenuRequested carries the item of the clicked row, or null when the click hit no
        /// row, plus the click position relative to this control.
        /// </summary>
        public static readonly RoutedEvent ContextMenuRequestedEvent =
            EventManager.RegisterRoutedEvent("ContextMenuRequested", RoutingStrategy.Bubble,
                typeof(ContextMenuRequestedEventHandler), typeof(VirtualizingListBox));

        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(VirtualizingListBox));

        // ===================== Properties =====================

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public FileItem SelectedItem
        {
            get => (FileItem)GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public IList<VirtualColumn> Columns
        {
            get => (IList<VirtualColumn>)GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        public double RowHeight
        {
            get => (double)GetValue(RowHeightProperty);
            set => SetValue(RowHeightProperty, value);
        }

        public double HeaderHeight
        {
            get => (double)GetValue(HeaderHeightProperty);
            set => SetValue(HeaderHeightProperty, value);
        }

        public bool ShowHeader
        {
            get => (bool)GetValue(ShowHeaderProperty);
            set => SetValue(ShowHeaderProperty, value);
        }

        public double CellPadding
        {
            get => (double)GetValue(CellPaddingProperty);
            set => SetValue(CellPaddingProperty, value);
        }

        public Brush HoverBackground
        {
            get => (Brush)GetValue(HoverBackgroundProperty);
            set => SetValue(HoverBackgroundProperty, value);
        }

        public Brush SelectedBackground
        {
            get => (Brush)GetValue(SelectedBackgroundProperty);
            set => SetValue(SelectedBackgroundProperty, value);
        }

        public Brush SelectedBorderBrush
        {
            get => (Brush)GetValue(SelectedBorderBrushProperty);
            set => SetValue(SelectedBorderBrushProperty, value);
        }

        public Brush HeaderBackground
        {
            get => (Brush)GetValue(HeaderBackgroundProperty);
            set => SetValue(HeaderBackgroundProperty, value);
        }

        public Brush HeaderForeground
        {
            get => (Brush)GetValue(HeaderForegroundProperty);
            set => SetValue(HeaderForegroundProperty, value);
        }

        public Brush GridLineBrush
        {
            get => (Brush)GetValue(GridLineBrushProperty);
            set => SetValue(GridLineBrushProperty, value);
        }

        public event RoutedEventHandler ItemDoubleClick
        {
            add => AddHandler(ItemDoubleClickEvent, value);
            remove => RemoveHandler(ItemDoubleClickEvent, value);
        }

        public event ContextMenuRequestedEventHandler ContextMenuRequested
        {
            add => AddHandler(ContextMenuRequestedEvent, value);
            remove => RemoveHandler(ContextMenuRequestedEvent, value);
        }

        public event RoutedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        /// <summary>
        /// Line step in pixels for both scroll directions; a vertical wheel step is
        /// ScrollWheelLines times this, so 3 × 28 = 84 pixels.
        /// </summary>
        private const double ScrollLineDelta = 28.0;
        private const double ScrollWheelLines = 3.0;
        /// <summary>
        /// _visual is the single visual child reported by GetVisualChild; OnRender draws into the
        /// control's own drawing context.
        /// </summary>
        private readonly DrawingVisual _visual = new();
        /// <summary>
        /// Display index of the row under the pointer, or -1 for none; OnRender compares it with
        /// each row index it draws.
        /// </summary>
        private int _hoverIndex = -1;
        /// <summary>
        /// Cache behind DisplaySelectedIndex; each sort rebuild, source change, collection change
        /// and SelectedItem change resets it to -1.
        /// </summary>
        private int _cachedSelectedIndex = -1;
        /// <summary>
        /// The collection currently subscribed to; OnItemsSourceChanged detaches from the old
        /// property value before attaching to the new one.
        /// </summary>
        private INotifyCollectionChanged? _notifiable;
        /// <summary>
        /// Index of the column whose right border is being dragged, or -1 when no drag is in
        /// progress; mouse move, button up and mouse leave all check it.
        /// </summary>
        private int _resizeColumn = -1;
        /// <summary>
        /// Pointer X and column width taken at drag start; each move sets the width from the total
        /// distance dragged since then, not from the last move.
        /// </summary>
        private double _resizeStartX;
        private double _resizeStartWidth;
        /// <summary>
        /// Half-width in pixels of the grab zone on each side of a column border.
        /// </summary>
        private const double ResizeThreshold = 5.0;
        /// <summary>
        /// Device pixels per DIP passed to FormattedText; refreshed on Loaded and on every arrange
        /// so text is laid out for the current display's DPI.
        /// </summary>
        private double _pixelsPerDip = 1.0;

        // ===================== Scroll State =====================

        private ScrollViewer? _owner;
        /// <summary>
        /// Scroll offsets in DIPs. The vertical offset shifts only the rows; the header is always
        /// drawn at the top of the control.
        /// </summary>
        private double _verticalOffset;
        private double _horizontalOffset;
        /// <summary>
        /// _extent and _viewport are what the IScrollInfo members report to the ScrollViewer; only
        /// UpdateExtent writes them.
        /// </summary>
        private Size _extent;
        private Size _viewport;

        // ===================== Sort State =====================

        private int _sortColumn = -1;
        /// <summary>
        /// Direction of the sort on _sortColumn; a second click on the same header flips it, and a
        /// click on another header resets it to ascending.
        /// </summary>
        private bool _sortAscending = true;
        /// <summary>
        /// Sorted copy of the FileItem entries of ItemsSource, or null to show ItemsSource in its
        /// own order; it holds the same item references, so selection compares by reference in both
        /// orders.
        /// </summary>
        private List<FileItem>? _sortedItems;
        /// <summary>
        /// Set while one selection handler updates the other property, so the reentrant change
        /// callback returns at once instead of bouncing back.
        /// </summary>
        private bool _updatingSelection;

        public VirtualizingListBox()
        {
            // A fresh list per control, so Columns starts empty rather than null.
            SetValue(ColumnsProperty, new List<VirtualColumn>());
            ClipToBounds = true;
            Focusable = true;
            Background = Brushes.White;
            // Registers _visual as both visual and logical child, matching the count of one that
            // VisualChildrenCount reports.
            AddVisualChild(_visual);
            AddLogicalChild(_visual);
            // DPI is read now and again on Loaded, when the control sits in a window whose DPI may
            // differ.
            _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            Loaded += (_, _) => _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        }

        // ===================== Visual Host =====================

        protected override int VisualChildrenCount => 1;

        /// <summary>
        /// Only index 0 exists; any other index throws, in line with VisualChildrenCount.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return _visual;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // An infinite constraint in either direction falls back to 800 by 600; otherwise the
            // control asks for all the space it is offered.
            var width = double.IsInfinity(constraint.Width) ? 800.0 : constraint.Width;
            var height = double.IsInfinity(constraint.Height) ? 600.0 : constraint.Height;
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // Each arrange refreshes DPI, recomputes extent and viewport from the final size and
            // repaints, so a resize also clamps the scroll offsets.
            _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            UpdateExtent(arrangeSize);
            InvalidateVisual();
            return arrangeSize;
        }

        // ===================== Display List (sorted or original) =====================

        /// <summary>
        /// Items to display in the current sort order. Falls back to ItemsSource when unsorted.
        /// </summary>
        private IList DisplayItems => (IList?)_sortedItems ?? ItemsSource ?? Array.Empty<FileItem>();
        /// <summary>
        /// Counted through DisplayItems on each call, so it follows the current sort and source
        /// with nothing cached.
        /// </summary>
        private int DisplayItemCount => DisplayItems.Count;

        /// <summary>
        /// Get the FileItem at the given display index, or null if out of range.
        /// </summary>
        private FileItem? GetDisplayItem(int index)
        {
            // Out-of-range indexes give null, and so does an entry that is not a FileItem;
            // OnRender skips such rows.
            if (index < 0 || index >= DisplayItems.Count) return null;
            return DisplayItems[index] as FileItem;
        }

        /// <summary>
        /// Returns the display-sorted index of the currently selected item, or -1.
        /// Caches the result keyed to (SelectedItem, _sortedItems).
        /// </summary>
        private int DisplaySelectedIndex
        {
            get
            {
                // Fast path: the cached slot is reused only while it is in range and still holds
                // the selected item by reference; otherwise the linear scan below runs.
                if (_cachedSelectedIndex >= 0 && _cachedSelectedIndex < DisplayItemCount
                    && DisplayItems[_cachedSelectedIndex] == SelectedItem)
                    return _cachedSelectedIndex;
                var item = SelectedItem;
                if (item == null) { _cachedSelectedIndex = -1; return -1; }
                var display = DisplayItems;
                // The scan compares with object ==, that is, by reference. Example: after sorting
                // by Size the selected item moves from slot 2 to slot 40; the fast path fails, the
                // scan finds 40 and caches it.
                for (int i = 0; i < display.Count; i++)
                {
                    if (display[i] == item) { _cachedSelectedIndex = i; return i; }
                }
                _cachedSelectedIndex = -1;
                return -1;
            }
        }

        // ===================== Sorting =====================

        private void RebuildSortedList()
        {
            // The cache is dropped first, because any rebuild can move the selected item to
            // another display slot.
            _cachedSelectedIndex = -1;
            // No source, no sort column, or a sort column index beyond the current column count
            // means ItemsSource order is shown.
            if (ItemsSource == null || _sortColumn < 0 || Columns == null || _sortColumn >= Columns.Count)
            {
                _sortedItems = null;
                return;
            }

            var bindingPath = Columns[_sortColumn].BindingPath;
            // A column with no binding path, or the "__Icon__" column, does not sort, and
            // ItemsSource order is shown.
            if (string.IsNullOrEmpty(bindingPath) || bindingPath == "__Icon__")
            {
                _sortedItems = null;
                return;
            }

            // Only FileItem entries are copied, so other entries do not appear while sorted.
            var list = new List<FileItem>(ItemsSource.Count);
            foreach (var obj in ItemsSource)
                if (obj is FileItem fi) list.Add(fi);

            // Direction is copied into a local, so the comparer reads one fixed value for the
            // whole sort.
            var sortAsc = _sortAscending;
            list.Sort((a, b) =>
            {
                var va = GetSortValue(a, bindingPath);
                var vb = GetSortValue(b, bindingPath);
                int cmp;

                // Null sorts before any value; strings compare ordinally ignoring case, so "apple"
                // comes before "Banana"; long and DateTime pairs compare by value; any other pair
                // goes to Comparer<object>.Default.
                if (va == null && vb == null) cmp = 0;
                else if (va == null) cmp = -1;
                else if (vb == null) cmp = 1;
                else if (va is string sa && vb is string sb)
                    cmp = string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
                else if (va is long la && vb is long lb)
                    cmp = la.CompareTo(lb);
                else if (va is DateTime da && vb is DateTime db)
                    cmp = da.CompareTo(db);
                else
                    cmp = Comparer<object>.Default.Compare(va, vb);

                // Descending negates the result: comparing 10 with 20 is negative, so ascending
                // puts 10 first and descending puts 20 first, with nulls last.
                return sortAsc ? cmp : -cmp;
            });

            _sortedItems = list;
        }

        private static object? GetSortValue(FileItem item, string bindingPath)
        {
            // Raw typed values, not formatted text, so numbers compare by value, whereas as
            // strings "10" would sort before "9". An unknown path yields null for every item, so
            // all items compare equal.
            return bindingPath switch
            {
                "Name" => item.Name,
                "Path" => item.Path,
                "ParentPath" => item.ParentPath,
                "SizeDisplay" => item.SizeDisplay,
                "ModifiedTimeDisplay" => item.ModifiedTimeDisplay,
                "FileTypeDisplay" => item.FileTypeDisplay,
                "Extension" => item.Extension,
                "Volume" => item.Volume,
                "IconEmoji" => item.IconEmoji,
                "Size" => item.Size,
                "ModifiedTime" => item.ModifiedTime,
                "IsDirectory" => item.IsDirectory,
                "FileCount" => item.FileCount,
                _ => null
            };
        }

        /// <summary>
        /// Hit-test the header: returns the index of the column header that was clicked,
        /// or -1 if nothing was hit.
        /// </summary>
        private int HitTestHeaderColumn(Point pt)
        {
            // Returns -1 below the header or when headers are hidden. Columns are walked from the
            // scrolled start, and the first whose right edge lies past the point wins: offset 0,
            // widths 100 and 150, X 180 gives column 1.
            if (!ShowHeader || Columns == null || pt.Y > HeaderHeight) return -1;
            double cx = -_horizontalOffset;
            var colWidths = CalculateColumnWidths(ActualWidth, Columns);
            for (int i = 0; i < Columns.Count; i++)
            {
                cx += colWidths[i];
                if (pt.X < cx) return i;
            }
            return -1;
        }

        /// <summary>
        /// Hit-test whether pt is on the boundary between columns (for resize).
        /// Returns the left-hand column index of the boundary, or -1.
        /// </summary>
        private int HitTestColumnBorder(Point pt)
        {
            // Same walk, but it stops before the last column, so only interior borders are grips.
            // Widths 100 and 150 with X 103 give |103 − 100| = 3 < 5, so border 0.
            if (!ShowHeader || Columns == null || pt.Y > HeaderHeight || pt.Y < 0) return -1;
            double cx = -_horizontalOffset;
            var colWidths = CalculateColumnWidths(ActualWidth, Columns);
            for (int i = 0; i < Columns.Count - 1; i++)
            {
                cx += colWidths[i];
                if (Math.Abs(pt.X - cx) < ResizeThreshold)
                    return i;
            }
            return -1;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            // Nothing is drawn at zero size.
            if (w <= 0 || h <= 0) return;

            // The background is filled before the checks below, so an empty list or a control with
            // no columns still paints.
            dc.DrawRectangle(Background, null, new Rect(0, 0, w, h));

            var itemCount = DisplayItemCount;
            if (itemCount == 0 || Columns == null || Columns.Count == 0)
                return;

            var rowH = RowHeight;
            var padding = CellPadding;
            var headerH = ShowHeader ? HeaderHeight : 0;
            var cols = Columns;

            // The clip pushed here is popped at the end; the early returns above all happen before
            // the push.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
            // Widths are computed once per frame and shared by the header and every row.
            var colWidths = CalculateColumnWidths(w, cols);

            if (ShowHeader)
                DrawHeader(dc, cols, colWidths, headerH, w);

            var bodyH = h - headerH;
            // Visible range example: offset 100, row 28 and body 300 give first 3, count ⌈10.71⌉ +
            // 1 = 12 and last min(itemCount − 1, 15); the extra row covers a partly shown row at
            // the bottom.
            var firstVisible = Math.Max(0, (int)(_verticalOffset / rowH));
            var visibleCount = (int)Math.Ceiling(bodyH / rowH) + 1;
            var lastVisible = Math.Min(itemCount - 1, firstVisible + visibleCount);

            // The selected display index is resolved once, before the row loop.
            var selIdx = DisplaySelectedIndex;
            for (int i = firstVisible; i <= lastVisible; i++)
            {
                // Row top in control pixels: header 30, row 5, height 28 and offset 100 give 30 +
                // 140 − 100 = 70.
                var rowY = headerH + i * rowH - _verticalOffset;
                var item = GetDisplayItem(i);
                if (item == null) continue;

                Brush? bgBrush = null;
                // Selection takes precedence over hover when both fall on the same row.
                if (i == selIdx)
                    bgBrush = SelectedBackground;
                else if (i == _hoverIndex)
                    bgBrush = HoverBackground;

                if (bgBrush != null)
                    dc.DrawRectangle(bgBrush, null, new Rect(0, rowY, w, rowH));

                // Columns start left of the control by the horizontal offset.
                var x = -_horizontalOffset;
                // Cells start at −_horizontalOffset and advance by each column's width, matching
                // the header walk.
                for (int col = 0; col < cols.Count; col++)
                {
                    var isSelectedRow = i == selIdx;
                    DrawCell(dc, item, cols[col], colWidths[col], x, rowY, rowH, padding, isSelectedRow);
                    x += colWidths[col];
                }
            }

            dc.Pop();
        }

        // ===================== Header Drawing =====================

        private void DrawHeader(DrawingContext dc, IList<VirtualColumn> cols, double[] colWidths, double headerH, double totalWidth)
        {
            // Header background first, then a one-pixel rule along its bottom edge.
            dc.DrawRectangle(HeaderBackground, null, new Rect(0, 0, totalWidth, headerH));
            dc.DrawRectangle(GridLineBrush, null, new Rect(0, headerH - 1, totalWidth, 1));

            double x = -_horizontalOffset;
            var pad = CellPadding;
            for (int i = 0; i < cols.Count; i++)
            {
                var w = colWidths[i];
                // A zero-width column, such as a star column left with no space, draws nothing but
                // still advances x.
                if (w <= 0) { x += w; continue; }
                var header = cols[i].Header ?? string.Empty;
                if (header.Length > 0)
                {
                    // Reserve space for sort indicator
                    var textMaxWidth = Math.Max(0.0, w - pad * 2);
                    // With width 120 and padding 6, text gets 108 pixels, or 92 on the sort
                    // column, where 16 pixels are held for the arrow.
                    if (i == _sortColumn)
                        textMaxWidth = Math.Max(0.0, textMaxWidth - 16); // space for ▲/▼
                    if (textMaxWidth > 0)
                    {
                        // Header text uses size 12 and is trimmed with an ellipsis when wider than
                        // textMaxWidth.
                        var ft = CreateFormattedText(header, 12, HeaderForeground, textMaxWidth);
                        var tx = x + pad;
                        var ty = (headerH - ft.Height) / 2;
                        dc.DrawText(ft, new Point(tx, ty));
                    }

                    // Draw sort indicator (▲/▼)
                    if (i == _sortColumn)
                    {
                        var indicator = _sortAscending ? "▲" : "▼";
                        var indFt = CreateFormattedText(indicator, 10, new SolidColorBrush(Color.FromRgb(0x40, 0x9e, 0xff)), 16);
                        // The arrow sits in the reserved 16 pixels at the right: width 120 and
                        // padding 6 put it at x + 98.
                        var indX = x + w - pad - 16;
                        var indY = (headerH - indFt.Height) / 2;
                        dc.DrawText(indFt, new Point(indX, indY));
                    }
                }

                // Column separator
                if (i < cols.Count - 1)
                    dc.DrawRectangle(GridLineBrush, null, new Rect(x + w - 1, 0, 1, headerH));
                // x advances even for columns with an empty header, so later columns stay aligned
                // with the rows.
                x += w;
            }
        }

        // ===================== Cell Drawing =====================

        private void DrawCell(DrawingContext dc, FileItem item, VirtualColumn col, double colWidth, double x, double y, double rowHeight, double pad, bool isSelectedRow)
        {
            // Nothing is drawn for a zero-width column, a column without a binding path, or a
            // column with no room left after padding.
            if (colWidth <= 0) return;
            var bindingPath = col.BindingPath;
            if (string.IsNullOrEmpty(bindingPath)) return;

            var textMaxWidth = Math.Max(0.0, colWidth - pad * 2);
            if (textMaxWidth <= 0) return;

            // The "__Icon__" column draws a 16-pixel icon from IconCacheService, centred
            // vertically, then the item name 6 pixels to its right; a missing icon leaves the name
            // at the same offset.
            if (bindingPath == "__Icon__")
            {
                var icon = IconCacheService.GetIcon(item.Path, item.IsDirectory);
                var iconSize = 16.0;
                var iconTextGap = 6.0;

                if (icon != null)
                {
                    var ix = x + pad;
                    var iy = y + (rowHeight - iconSize) / 2;
                    dc.DrawImage(icon, new Rect(ix, iy, iconSize, iconSize));
                }

                var foreground = isSelectedRow ? Brushes.White : (Foreground ?? Brushes.Black);
                var name = item.Name ?? string.Empty;
                if (name.Length > 0)
                {
                    // With column 200 and padding 6, text gets 188 pixels and the name 188 − 16 −
                    // 6 = 166.
                    var nameWidth = Math.Max(0.0, textMaxWidth - iconSize - iconTextGap);
                    var ft = CreateFormattedText(name, 12, foreground, nameWidth);
                    var tx = x + pad + iconSize + iconTextGap;
                    var ty = y + (rowHeight - ft.Height) / 2;
                    dc.DrawText(ft, new Point(tx, ty));
                }
                return;
            }

            // An unknown binding path gives null, which becomes empty text, and the cell draws
            // nothing.
            var text = GetPropertyValue(item, bindingPath) ?? string.Empty;
            if (text.Length == 0) return;

            var fg = isSelectedRow ? Brushes.White : (Foreground ?? Brushes.Black);
            var formattedText = CreateFormattedText(text, 12, fg, textMaxWidth);

            double textX, textY;
            textX = x + pad;
            // Alignment example with x 0, width 100, padding 6 and text 40 wide: left draws at 6,
            // right at 100 − 6 − 40 = 54, centre at (100 − 40) / 2 = 30.
            if (col.Alignment == System.Windows.TextAlignment.Right)
                textX = x + colWidth - pad - formattedText.Width;
            else if (col.Alignment == System.Windows.TextAlignment.Center)
                textX = x + (colWidth - formattedText.Width) / 2;
            // Text is centred vertically within the row height.
            textY = y + (rowHeight - formattedText.Height) / 2;

            dc.DrawText(formattedText, new Point(textX, textY));
        }

        private static string GetPropertyValue(FileItem item, string propertyName)
        {
            // Size uses "N0", which groups digits by the current culture; ModifiedTime uses a
            // fixed pattern; IsDirectory becomes "Folder" or "File"; an unknown name returns null.
            return propertyName switch
            {
                "Name" => item.Name,
                "Path" => item.Path,
                "ParentPath" => item.ParentPath,
                "Size" => item.Size.ToString("N0"),
                "SizeDisplay" => item.SizeDisplay,
                "ModifiedTime" => item.ModifiedTime.ToString("yyyy-MM-dd HH:mm"),
                "ModifiedTimeDisplay" => item.ModifiedTimeDisplay,
                "IsDirectory" => item.IsDirectory ? "Folder" : "File",
                "Extension" => item.Extension,
                "FileTypeDisplay" => item.FileTypeDisplay,
                "Volume" => item.Volume,
                "IconEmoji" => item.IconEmoji,
                "FileCount" => item.FileCount.ToString(),
                _ => null
            };
        }

        private double[] CalculateColumnWidths(double availableWidth, IList<VirtualColumn> cols)
        {
            // Fixed columns keep their Width, and star columns share what is left by weight.
            // Example: available 500, fixed 100 and 80, stars 1 and 3 give remaining 320, unit 80
            // and star widths 80 and 240.
            var count = cols.Count;
            var widths = new double[count];
            if (count == 0) return widths;

            var fixedTotal = 0.0;
            var starTotal = 0.0;
            for (int i = 0; i < count; i++)
            {
                if (cols[i].IsStar) starTotal += cols[i].Width;
                else fixedTotal += cols[i].Width;
            }

            // Remaining width never goes below zero, so when fixed widths exceed the available
            // width, star columns get 0.
            var remaining = Math.Max(0, availableWidth - fixedTotal);
            var starUnit = starTotal > 0 ? remaining / starTotal : 0;

            for (int i = 0; i < count; i++)
                widths[i] = cols[i].IsStar ? cols[i].Width * starUnit : cols[i].Width;

            return widths;
        }

        private FormattedText CreateFormattedText(string text, double fontSize, Brush foreground, double maxWidth)
        {
            // Every text run uses Segoe UI, the current UI culture and the stored DPI;
            // MaxTextHeight is RowHeight even for header text.
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                fontSize, foreground, _pixelsPerDip)
            { MaxTextWidth = maxWidth, MaxTextHeight = RowHeight, Trimming = TextTrimming.CharacterEllipsis };
        }

        // ===================== Helpers =====================

        private int ItemCount => DisplayItemCount;
        /// <summary>
        /// GetItem and ItemCount forward to the display-order members.
        /// </summary>
        private FileItem? GetItem(int index) => GetDisplayItem(index);

        // ===================== Property Change Handlers =====================

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old collection keeps its later changes from reaching this
            // control.
            var ctl = (VirtualizingListBox)d;
            if (e.OldValue is INotifyCollectionChanged oldNotifiable)
                oldNotifiable.CollectionChanged -= ctl.OnCollectionChanged;
            ctl._notifiable = e.NewValue as INotifyCollectionChanged;
            if (ctl._notifiable != null)
                ctl._notifiable.CollectionChanged += ctl.OnCollectionChanged;
            // The sort column is kept, so a new source is shown sorted by the same column.
            ctl._sortedItems = null;
            ctl.RebuildSortedList();
            // Offsets return to zero, and the extent is recomputed for the new count.
            ctl.ResetScrollState();
            ctl.InvalidateVisual();
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (VirtualizingListBox)d;
            // The cache is dropped before the guard, so it is cleared even when this runs
            // reentrantly from OnSelectedIndexChanged.
            ctl._cachedSelectedIndex = -1; // invalidate cache
            if (ctl._updatingSelection) return;
            ctl._updatingSelection = true;
            try
            {
                var item = e.NewValue as FileItem;
                if (item != null && ctl.ItemsSource != null)
                {
                    // The index is looked up in ItemsSource, not in the display order; an item not
                    // found there gives -1.
                    var idx = ctl.ItemsSource.IndexOf(item);
                    if (idx != ctl.SelectedIndex)
                        ctl.SetCurrentValue(SelectedIndexProperty, idx);
                }
                else if (e.NewValue == null && ctl.SelectedIndex != -1)
                {
                    // A null SelectedItem clears the index to -1.
                    ctl.SetCurrentValue(SelectedIndexProperty, -1);
                }
            }
            finally { ctl._updatingSelection = false; }
            // Repaint so the highlight moves to the new item.
            ctl.InvalidateVisual();
        }

        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (VirtualizingListBox)d;
            // An out-of-range index gives a null item here, which clears SelectedItem. The index is
            // in ItemsSource order, as OnSelectedItemChanged sets it, whatever the sort.
            if (ctl._updatingSelection) return;
            ctl._updatingSelection = true;
            try
            {
                var idx = (int)e.NewValue;
                var src = ctl.ItemsSource;
                var item = src != null && idx >= 0 && idx < src.Count ? src[idx] as FileItem : null;
                if (ctl.SelectedItem != item)
                    ctl.SetCurrentValue(SelectedItemProperty, item);
            }
            finally { ctl._updatingSelection = false; }
            ctl.InvalidateVisual();
        }

        private static void OnColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((VirtualizingListBox)d).InvalidateVisual();
        }

        private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // RowHeight, HeaderHeight and ShowHeader all feed the extent height, so the extent is
            // recomputed from the current actual size before the repaint.
            var ctl = (VirtualizingListBox)d;
            ctl.UpdateExtent(new Size(ctl.ActualWidth, ctl.ActualHeight));
            ctl.InvalidateVisual();
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Every collection change, whatever its action, rebuilds the whole sorted copy and
            // returns the scroll position to the top.
            _sortedItems = null;
            RebuildSortedList();
            ResetScrollState();
            InvalidateVisual();
        }

        // ===================== IScrollInfo =====================

        public bool CanVerticallyScroll { get; set; } = true;
        /// <summary>
        /// Set by the owning ScrollViewer; this control's own setters do not consult either flag.
        /// </summary>
        public bool CanHorizontallyScroll { get; set; }
        /// <summary>
        /// Read straight from fields written by UpdateExtent and the offset setters.
        /// </summary>
        public double ExtentWidth => _extent.Width;
        public double ExtentHeight => _extent.Height;
        public double ViewportWidth => _viewport.Width;
        public double ViewportHeight => _viewport.Height;
        public double HorizontalOffset => _horizontalOffset;
        public double VerticalOffset => _verticalOffset;
        public ScrollViewer ScrollOwner
        {
            // The getter throws if no owner was ever assigned; the control's own code reads _owner
            // with a null check, so it also works without a ScrollViewer.
            get => _owner ?? throw new InvalidOperationException("ScrollOwner not set");
            set => _owner = value;
        }

        /// <summary>
        /// Line and page steps all go through SetVerticalOffset, which clamps them, so stepping
        /// past either end stops at that end.
        /// </summary>
        public void LineUp() => SetVerticalOffset(_verticalOffset - ScrollLineDelta);
        public void LineDown() => SetVerticalOffset(_verticalOffset + ScrollLineDelta);
        public void PageUp() => SetVerticalOffset(_verticalOffset - _viewport.Height);
        public void PageDown() => SetVerticalOffset(_verticalOffset + _viewport.Height);
        /// <summary>
        /// A wheel step moves 28 × 3 = 84 pixels.
        /// </summary>
        public void MouseWheelUp() => SetVerticalOffset(_verticalOffset - ScrollLineDelta * ScrollWheelLines);
        public void MouseWheelDown() => SetVerticalOffset(_verticalOffset + ScrollLineDelta * ScrollWheelLines);
        public void LineLeft() => SetHorizontalOffset(_horizontalOffset - ScrollLineDelta);
        public void LineRight() => SetHorizontalOffset(_horizontalOffset + ScrollLineDelta);
        public void PageLeft() => SetHorizontalOffset(_horizontalOffset - _viewport.Width);
        public void PageRight() => SetHorizontalOffset(_horizontalOffset + _viewport.Width);
        /// <summary>
        /// Horizontal wheel steps move a single line, 28 pixels.
        /// </summary>
        public void MouseWheelLeft() => SetHorizontalOffset(_horizontalOffset - ScrollLineDelta);
        public void MouseWheelRight() => SetHorizontalOffset(_horizontalOffset + ScrollLineDelta);

        public void SetHorizontalOffset(double offset)
        {
            // Clamped to [0, extent − viewport]: extent 900 and viewport 600 allow 0 to 300.
            offset = Math.Max(0, Math.Min(offset, _extent.Width - _viewport.Width));
            // Moves under half a pixel are ignored, so no repaint is requested for them.
            if (Math.Abs(offset - _horizontalOffset) < 0.5) return;
            _horizontalOffset = offset;
            // The owner is told to re-read the scroll values so its scrollbars follow.
            _owner?.InvalidateScrollInfo();
            InvalidateVisual();
        }

        public void SetVerticalOffset(double offset)
        {
            // Example: extent height 28030 and viewport 400 give a maximum of 27630; a content
            // shorter than the viewport gives 0.
            var maxOffset = Math.Max(0, _extent.Height - _viewport.Height);
            offset = Math.Max(0, Math.Min(offset, maxOffset));
            if (Math.Abs(offset - _verticalOffset) < 0.5) return;
            _verticalOffset = offset;
            _owner?.InvalidateScrollInfo();
            InvalidateVisual();
        }

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            // When everything fits, nothing scrolls. Otherwise the rectangle is read in the same
            // units as VerticalOffset and brought into view at its nearer edge; it is returned
            // unchanged.
            if (ExtentHeight <= ViewportHeight) return rectangle;
            var top = rectangle.Top;
            var bottom = rectangle.Bottom;
            if (top < VerticalOffset) SetVerticalOffset(top);
            else if (bottom > VerticalOffset + ViewportHeight) SetVerticalOffset(bottom - ViewportHeight);
            return rectangle;
        }

        private void UpdateExtent(Size viewportSize)
        {
            // Height covers all rows plus the header: 1000 rows of 28 with a 30 header give 28030.
            var itemCount = DisplayItemCount;
            var totalH = itemCount * RowHeight + (ShowHeader ? HeaderHeight : 0);
            var totalW = 0.0;
            // Star columns add nothing, since they only fill space left over; the width below is
            // at least the viewport width.
            if (Columns != null)
            {
                foreach (var col in Columns)
                    totalW += col.IsStar ? 0 : col.Width;
            }

            var newExtent = new Size(Math.Max(totalW, viewportSize.Width), totalH);
            var newViewport = viewportSize;

            // The change is detected before the fields are overwritten, so the owner is told only
            // when something moved.
            var changed = _extent != newExtent || _viewport != newViewport;
            _extent = newExtent;
            _viewport = newViewport;

            var maxVOffset = Math.Max(0, _extent.Height - _viewport.Height);
            // When the list shrinks or the columns come to fit, the offsets are pulled back so the
            // view does not sit past the end.
            if (_verticalOffset > maxVOffset) _verticalOffset = maxVOffset;
            // The horizontal offset is pulled back to extent minus viewport width.
            _horizontalOffset = Math.Min(_horizontalOffset, _extent.Width - _viewport.Width);

            if (changed) _owner?.InvalidateScrollInfo();
        }

        private void ResetScrollState()
        {
            // Offsets are zeroed first, then UpdateExtent recomputes sizes and notifies the owner
            // if they changed.
            _verticalOffset = 0;
            _horizontalOffset = 0;
            UpdateExtent(new Size(ActualWidth, ActualHeight));
        }

        // ===================== Mouse / Keyboard Events =====================

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Taking focus here lets arrow keys act on the list after a click.
            Focus();
            var pt = e.GetPosition(this);

            // Check column resize border
            if (ShowHeader && pt.Y < HeaderHeight && Columns != null)
            {
                // The border test runs before the header click test, so pressing near a boundary
                // starts a resize instead of a sort.
                var colBorder = HitTestColumnBorder(pt);
                if (colBorder >= 0)
                {
                    _resizeColumn = colBorder;
                    _resizeStartX = pt.X;
                    // The start width is the computed pixel width, so a star column's current
                    // on-screen width becomes its starting fixed width.
                    _resizeStartWidth = CalculateColumnWidths(ActualWidth, Columns)[colBorder];
                    // Capture keeps move events flowing to this control while the pointer is
                    // dragged outside it.
                    CaptureMouse();
                    e.Handled = true;
                    return;
                }

                // Check column header click (sort toggle)
                var hClick = HitTestHeaderColumn(pt);
                // The icon column header does not sort, matching the check in RebuildSortedList.
                if (hClick >= 0 && Columns[hClick].BindingPath != "__Icon__")
                {
                    if (_sortColumn == hClick)
                        _sortAscending = !_sortAscending;
                    else
                    {
                        _sortColumn = hClick;
                        _sortAscending = true;
                    }
                    // Rebuilding the sort is followed by a return to the top and a repaint.
                    RebuildSortedList();
                    ResetScrollState();
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
            }

            // Header points give -1 from HitTestRowIndex, so header clicks that hit no column
            // select nothing. SelectionChanged is raised even when the same item is clicked again.
            var i = HitTestRowIndex(pt);
            if (i >= 0)
            {
                var item = GetDisplayItem(i);
                if (item != null)
                {
                    SetCurrentValue(SelectedItemProperty, item);
                    RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
                }
            }
            // The event is marked handled even when nothing was hit.
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Button up ends a resize and releases capture; the new width was already applied
            // during the moves.
            if (_resizeColumn >= 0)
            {
                _resizeColumn = -1;
                ReleaseMouseCapture();
                e.Handled = true;
                return;
            }
            e.Handled = true;
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            Focus();
            // A right-click on a row selects it before the context menu event is raised.
            var i = HitTestRowIndex(e.GetPosition(this));
            if (i >= 0)
            {
                var item = GetDisplayItem(i);
                if (item != null)
                {
                    SetCurrentValue(SelectedItemProperty, item);
                    RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
                }
            }

            // A right-click on empty space or the header sends a null item.
            var actualItem = i >= 0 ? GetDisplayItem(i) : null;
            RaiseEvent(new ContextMenuRequestedEventArgs(actualItem, e.GetPosition(this)));
            e.Handled = true;
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // Only left double-clicks act; the item is selected before ItemDoubleClick is raised,
            // so handlers can read SelectedItem.
            if (e.ChangedButton == MouseButton.Left)
            {
                var i = HitTestRowIndex(e.GetPosition(this));
                if (i >= 0)
                {
                    var item = GetDisplayItem(i);
                    if (item != null)
                    {
                        SetCurrentValue(SelectedItemProperty, item);
                        RaiseEvent(new RoutedEventArgs(ItemDoubleClickEvent, this));
                    }
                }
            }
            // base.OnMouseDoubleClick runs after the event, whatever was hit.
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var pt = e.GetPosition(this);
            if (_resizeColumn >= 0 && Columns != null)
            {
                // Example: start width 150 dragged −140 gives 10, which is raised to the 30-pixel
                // minimum.
                var delta = pt.X - _resizeStartX;
                var newWidth = Math.Max(30, _resizeStartWidth + delta);
                var col = Columns[_resizeColumn];
                // The column stays fixed-width after the drag; it no longer shares leftover space.
                col.IsStar = false;
                col.Width = newWidth;
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // The resize cursor shows only over interior header borders.
            if (ShowHeader && pt.Y < HeaderHeight && pt.Y >= 0)
            {
                var colBorder = HitTestColumnBorder(pt);
                Cursor = colBorder >= 0 ? Cursors.SizeWE : Cursors.Arrow;
            }
            else
                Cursor = Cursors.Arrow;

            // Hover repaints only when the row under the pointer changes, not on every move.
            var i = HitTestRowIndex(pt);
            if (i != _hoverIndex)
            {
                _hoverIndex = i;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // Leaving the control ends any resize and releases capture.
            Cursor = Cursors.Arrow;
            if (_resizeColumn >= 0)
            {
                _resizeColumn = -1;
                ReleaseMouseCapture();
            }
            if (_hoverIndex != -1)
            {
                _hoverIndex = -1;
                InvalidateVisual();
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // The step scales with the delta: 120 moves 84 pixels up, −240 moves 168 pixels down.
            if (e.Delta > 0)
                SetVerticalOffset(_verticalOffset - ScrollLineDelta * ScrollWheelLines * (e.Delta / 120.0));
            else if (e.Delta < 0)
                SetVerticalOffset(_verticalOffset + ScrollLineDelta * ScrollWheelLines * (-e.Delta / 120.0));
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            var count = DisplayItemCount;
            // With an empty list, keys go to the base handler only.
            if (count == 0) { base.OnKeyDown(e); return; }
            // idx is a display index, -1 when nothing is selected.
            var idx = DisplaySelectedIndex;
            switch (e.Key)
            {
                case Key.Up:
                    // Up at the first row, or with nothing selected, keeps the selection, yet
                    // EnsureVisible and SelectionChanged still run.
                    if (idx > 0) { idx--; SetCurrentValue(SelectedItemProperty, GetDisplayItem(idx)); }
                    EnsureVisible(idx);
                    RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
                    e.Handled = true;
                    break;
                case Key.Down:
                    // Down with nothing selected moves from -1 to 0 and selects the first row.
                    if (idx < count - 1) { idx++; SetCurrentValue(SelectedItemProperty, GetDisplayItem(idx)); }
                    EnsureVisible(idx);
                    RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
                    e.Handled = true;
                    break;
                case Key.Home:
                    // Home selects the first row and scrolls straight to the top.
                    SetCurrentValue(SelectedItemProperty, GetDisplayItem(0));
                    SetVerticalOffset(0);
                    RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
                    e.Handled = true;
                    break;
                case Key.End:
                    SetCurrentValue(SelectedItemProperty, GetDisplayItem(count - 1));
                    EnsureVisible(count - 1);
                    RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    // Page size in whole rows: viewport 400 and row 28 give 14; PageUp from row 20
                    // selects row 6.
                    idx = Math.Max(0, idx - (int)(_viewport.Height / RowHeight));
                    SetCurrentValue(SelectedItemProperty, GetDisplayItem(idx));
                    EnsureVisible(idx);
                    RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    // PageDown from no selection gives min(count − 1, −1 + 14) = 13.
                    idx = Math.Min(count - 1, idx + (int)(_viewport.Height / RowHeight));
                    SetCurrentValue(SelectedItemProperty, GetDisplayItem(idx));
                    EnsureVisible(idx);
                    RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
                    e.Handled = true;
                    break;
            }
            // The base handler runs for every key, handled or not.
            base.OnKeyDown(e);
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // Focus changes only request a repaint.
            InvalidateVisual();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            InvalidateVisual();
            base.OnLostFocus(e);
        }

        // ===================== Hit Testing =====================

        private int HitTestRowIndex(Point pt)
        {
            var headerH = ShowHeader ? HeaderHeight : 0;
            // Example: header 30, pointer Y 100 and offset 56 give 126, so row 126 / 28 = 4.
            var adjusted = pt.Y - headerH + _verticalOffset;
            // Points in the header are no row, however far the list is scrolled.
            if (pt.Y < headerH || adjusted < 0) return -1;
            var idx = (int)(adjusted / RowHeight);
            // Points below the last row give -1.
            if (idx < 0 || idx >= DisplayItemCount) return -1;
            return idx;
        }

        private void EnsureVisible(int index)
        {
            // -1 is ignored, which covers keys pressed with no selection.
            if (index < 0) return;
            var headerH = ShowHeader ? HeaderHeight : 0;
            // Row positions exclude the header, so the usable height does too. Example: viewport
            // 400, header 30, row 20 of height 28 spans 560 to 588; from offset 0 it scrolls to
            // 588 − 370 = 218.
            var viewH = _viewport.Height - headerH;
            var rowTop = index * RowHeight;
            var rowBottom = rowTop + RowHeight;
            if (rowTop < _verticalOffset) SetVerticalOffset(rowTop);
            else if (rowBottom > _verticalOffset + viewH) SetVerticalOffset(rowBottom - viewH);
        }
    }
}
