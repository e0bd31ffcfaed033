/*
 * Lets the user place, rotate, resize and style text lines over a base photo, starting from the
 * view model's template TextRender, and then writes the result back and saves it to the config
 * path. InitCanvas runs once the window has loaded. It builds one TextLineItem per template line,
 * or three legacy lat/lon/err lines when the template has none, and then copies the shared style
 * into the side controls. Mouse handlers branch on the current tool string and a set of drag
 * flags. Every position and size stays in image pixels on ContentCanvas, whose render transform is
 * a scale by _zoom followed by a translate by _panX/_panY; ScreenToImage undoes that transform.
 * Save_Click calls SyncUiToTemplate before SaveTemplate, and so it sets IsSaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace LanriVik.Views;

public partial class GpsCalibrationWindow : Window
{
    private readonly ViewModels.GpsPhotoViewModel _vm;
    /// <summary>
    /// Passed unchanged to SaveTemplate when the user saves.
    /// </summary>
    private readonly string _configPath;

    /// <summary>
    /// Becomes true only in Save_Click, just before Close; it stays false when the window closes in
    /// any other way.
    /// </summary>
    public bool IsSaved { get; private set; }

    /// <summary>
    /// Pairs the side-panel input with its canvas element; Label picks the placeholder restored on
    /// save. Source is the template line a loaded line was shown from; it is saved as it was while
    /// the shown text is unchanged.
    /// </summary>
    private class TextLineItem
    {
        public TextBox Input;
        /// <summary>
        /// Canvas.Left/Top of this element are the line's position in image pixels, and its
        /// RenderTransform holds the line's rotation.
        /// </summary>
        public Canvas Element;
        public TextBlock Text;
        public Border Border;
        public Ellipse Resize;
        public Ellipse Rotate;
        public string Label = "";
        public string? Source;
    }
    /// <summary>
    /// Order matches the side panel and the saved TextLines. On save, the first three entries also
    /// feed LatPos, LonPos and ErrPos.
    /// </summary>
    private readonly List<TextLineItem> _textLines = new();
    /// <summary>
    /// Null when nothing is selected. Dragging, the handles, the eyedropper, Ctrl+wheel and Delete
    /// all act on this line.
    /// </summary>
    private TextLineItem? _activeLine;

    /// <summary>
    /// ZoomAt clamps it to 0.05–50, but FitCanvasToWindow sets it without clamping.
    /// </summary>
    private double _zoom = 1.0;
    /// <summary>
    /// Set by the mouse-down handlers and all cleared together in Canvas_MouseUp. Canvas_MouseMove
    /// checks them in the order drag, pan, rotate, resize.
    /// </summary>
    private bool _isDraggingText, _isRotating, _isResizing, _isPanning;
    /// <summary>
    /// Held in MainCanvas (screen) coordinates, not image coordinates.
    /// </summary>
    private Point _lastMousePos;
    /// <summary>
    /// Screen-pixel offsets that are applied after the scale, so they are not multiplied by _zoom.
    /// </summary>
    private double _panX, _panY;
    private string _currentTool = "Select";
    private bool _isSpaceHeld;
    /// <summary>
    /// Built on first use at the photo size and then reused.
    /// </summary>
    private BitmapSource? _subpixelTex, _noiseTex;

    public GpsCalibrationWindow(ViewModels.GpsPhotoViewModel vm, string configPath)
    {
        _vm = vm;
        _configPath = configPath;
        InitializeComponent();
        // Deferred to Loaded so that the named XAML elements exist and MainCanvas has a real size
        // for FitCanvasToWindow.
        Loaded += (_, _) => InitCanvas();
    }

    private void InitCanvas()
    {
        // With no photo or render settings, the canvas stays empty and no lines are created.
        if (_vm.BasePhoto == null || _vm.Template?.TextRender == null) return;

        var r = _vm.Template.TextRender;
        CanvasImage.Source = BitmapToImageSource(_vm.BasePhoto);
        CanvasImage.Width = _vm.BasePhoto.Width;
        CanvasImage.Height = _vm.BasePhoto.Height;

        if (r.TextLines is { Count: > 0 })
        {
            for (int i = 0; i < r.TextLines.Count; i++)
            {
                // A missing position falls back to x 400 with lines stacked 60 px apart. For
                // example, the third line (i = 2) lands at (400, 420).
                var pos = r.TextPositions != null && i < r.TextPositions.Count ? r.TextPositions[i] : new[] { 400, 300 + i * 60 };
                // A missing per-line angle falls back to the shared TextAngle.
                var angle = r.TextAngles != null && i < r.TextAngles.Count ? r.TextAngles[i] : r.TextAngle;
                var label = r.TextLabels != null && i < r.TextLabels.Count ? r.TextLabels[i] : "";
                // Placeholders show sample values so the line has a realistic width; an unchanged
                // line is saved from its Source, an edited one through SampleToPlaceholder.
                var text = ReplacePlaceholders(r.TextLines[i]);
                AddTextLine(text, pos[0], pos[1], angle, r, label);
                // _textLines[^1] is the item AddTextLine just appended. Setting Source lets an
                // unchanged line be saved exactly as it was loaded.
                _textLines[^1].Source = r.TextLines[i];
            }
        }
        else
        {
            // Legacy templates have no TextLines. These lines get the sample text and the labels
            // that SampleToPlaceholder knows, and Source stays null. For example, "29.016449°"
            // with label 纬度 is saved as "{lat}°".
            AddTextLine("29.016449°", r.LatPos[0], r.LatPos[1], r.TextAngle, r, "纬度");
            AddTextLine("111.719948°", r.LonPos[0], r.LonPos[1], r.TextAngle, r, "经度");
            if (r.ErrPos != null && r.ErrPos.Length >= 2)
                AddTextLine("6", r.ErrPos[0], r.ErrPos[1], r.TextAngle, r, "误差");
        }

        // Adds each built-in font whose name is not already a Tag in the list, compared
        // case-insensitively, so fonts declared in XAML are not duplicated.
        foreach (var font in Services.FontService.GetBuiltInFontNames())
        {
            bool found = false;
            foreach (var entry in ComboFont.Items)
            {
                if (entry is ComboBoxItem item && item.Tag is string tag && tag.Equals(font, System.StringComparison.OrdinalIgnoreCase)) { found = true; break; }
            }
            if (!found) ComboFont.Items.Add(new ComboBoxItem { Content = font, Tag = font });
        }

        for (int i = 0; i < ComboFont.Items.Count; i++)
        {
            // When a match is found, setting SelectedIndex raises Font_Changed, which applies that
            // font to every line. With no match, the selection is left as it was.
            if (((ComboFont.Items[i] as ComboBoxItem)?.Tag as string)?.Equals(r.FontFamily, System.StringComparison.OrdinalIgnoreCase) == true) { ComboFont.SelectedIndex = i; break; }
        }
        TxtFontSize.Text = r.FontSize.ToString();
        // A FontWeight below 100 counts as unset, and the Bold flag decides between 700 and 400. A
        // change of slider value raises FontWeight_Changed, which applies the weight to every
        // line.
        SliderFontWeight.Value = r.FontWeight >= 100 ? r.FontWeight : (r.Bold ? 700 : 400);
        TxtColor.Text = r.TextColor;
        UpdateColorPreview(r.TextColor);
        TxtAngle.Text = r.TextAngle.ToString("F1");
        // A change here raises Opacity_Changed, which sets the opacity of every line.
        SliderOpacity.Value = r.Opacity;
        ChkSubpixel.IsChecked = r.SubpixelEffect;
        ChkBacklight.IsChecked = r.BacklightEffect;
        ChkNoise.IsChecked = r.NoiseEffect;
        ChkBlend.IsChecked = r.BlendEffect;

        FitCanvasToWindow();
        DeselectAll();

        // Runs last, so with Blend unchecked it resets every line to full opacity after the slider
        // has set it.
        UpdateEffectLayers();
    }

    private void AddTextLine(string content, int x, int y, float angle, ViewModels.GpsTextRender render, string label = "")
    {
        // Builds two linked parts: a side-panel row (optional label, text box, delete button) and
        // a canvas element holding the border, the text and two handles.
        var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };

        if (!string.IsNullOrEmpty(label))
        {
            var labelText = new TextBlock { Text = label + ":", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x90)), Margin = new Thickness(0, 0, 0, 2) };
            sp.Children.Add(labelText);
        }

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var input = new TextBox
        {
            Text = content,
            FontSize = 12,
            Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x1e, 0x2e)),
            Foreground = new SolidColorBrush(Color.FromRgb(0xe0, 0xe0, 0xe0)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3d, 0x3d, 0x4f)),
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        var btnRemove = new Button
        {
            Content = "删除",
            FontSize = 10,
            Width = 44,
            Height = 24,
            Margin = new Thickness(4, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x5a, 0x2a, 0x2a)),
            Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0xa0, 0xa0)),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "删除此行",
            Template = CreateFlatButtonTemplate()
        };

        Grid.SetColumn(input, 0);
        Grid.SetColumn(btnRemove, 1);
        grid.Children.Add(input);
        grid.Children.Add(btnRemove);
        sp.Children.Add(grid);
        TextLinesPanel.Children.Add(sp);

        var element = new Canvas { Cursor = System.Windows.Input.Cursors.SizeAll };
        var text = new TextBlock
        {
            Text = content,
            FontSize = render.FontSize,
            FontFamily = ResolveWpfFont(render.FontFamily),
            FontWeight = render.FontWeight >= 100 ? ValueToFontWeight(render.FontWeight) : FontWeights.Normal,
            Foreground = new SolidColorBrush(ParseHtmlColor(render.TextColor)),
            Opacity = render.Opacity
        };

        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x4a, 0x90, 0xd9)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(2),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        var rz = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(0x4a, 0x90, 0xd9)), Stroke = Brushes.White, StrokeThickness = 1.5, Cursor = System.Windows.Input.Cursors.SizeNWSE, Visibility = Visibility.Collapsed };
        var rt = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(0x10, 0xb9, 0x81)), Stroke = Brushes.White, StrokeThickness = 1.5, Cursor = System.Windows.Input.Cursors.Cross, Visibility = Visibility.Collapsed };

        // The border is added first so it sits under the text, and the handles are added last so
        // they are on top and receive clicks.
        element.Children.Add(border);
        element.Children.Add(text);
        element.Children.Add(rz);
        element.Children.Add(rt);
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);

        // The rotation pivots on the element's top-left corner, which is its saved position.
        // Near-zero angles get no transform at all, and SelectElement then shows "0".
        if (Math.Abs(angle) > 0.01f)
            element.RenderTransform = new RotateTransform(angle);

        ContentCanvas.Children.Add(element);

        var item = new TextLineItem { Input = input, Element = element, Text = text, Border = border, Resize = rz, Rotate = rt, Label = label };
        _textLines.Add(item);

        // The handle handlers mark the button events as handled, so the bubbling MouseDown does
        // not reach ordinary handlers on ancestor elements.
        rz.MouseLeftButtonDown += ResizeHandle_Down;
        rz.MouseMove += ResizeHandle_Move;
        rz.MouseLeftButtonUp += ResizeHandle_Up;
        rt.MouseLeftButtonDown += RotateHandle_Down;
        rt.MouseMove += RotateHandle_Move;
        rt.MouseLeftButtonUp += RotateHandle_Up;

        btnRemove.Click += (_, _) => RemoveTextLine(item);
        // Typing changes only the canvas text and its border, not Source. SyncUiToTemplate later
        // detects edits by comparing against ReplacePlaceholders(Source).
        input.TextChanged += (_, _) => { text.Text = input.Text; UpdateBorder(item); };
        // Measures right away, before layout, so the border and handles are placed correctly from
        // the start.
        UpdateBorder(item);
    }

    private void RemoveTextLine(TextLineItem item)
    {
        // At least one line must remain; the last one is kept and a message is shown instead.
        if (_textLines.Count <= 1) { System.Windows.MessageBox.Show("至少保留一行文字"); return; }

        _textLines.Remove(item);

        // Reaches the row through the parents created in AddTextLine: TextBox, then Grid, then
        // StackPanel.
        if (item.Input.Parent is Grid g && g.Parent is StackPanel sp)
            TextLinesPanel.Children.Remove(sp);

        ContentCanvas.Children.Remove(item.Element);

        // Clears the selection so _activeLine cannot point at a line that has been removed.
        if (_activeLine == item) DeselectAll();
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.BasePhoto == null) return;
        var r = _vm.Template?.TextRender;

        // Places the new line one and a half font sizes below the top of the last line. For
        // example, a last line at top 360 with size 40 gives y = 420.
        double newY = _textLines.Count > 0 ? Canvas.GetTop(_textLines[^1].Element) + _textLines[^1].Text.FontSize * 1.5 : 300;
        // The 自定义 label is not one SampleToPlaceholder recognises, so only the name sample is
        // turned back into a placeholder. A missing render falls back to a default GpsTextRender.
        AddTextLine("新文字", 400, (int)newY, r?.TextAngle ?? 0, r ?? new ViewModels.GpsTextRender(), "自定义");
    }

    /// <summary>
    /// The samples must stay identical to those in SampleToPlaceholder and the legacy lines in
    /// InitCanvas, or saving will no longer turn them back into placeholders.
    /// </summary>
    private static string ReplacePlaceholders(string tpl) => tpl
        .Replace("{lat}", "29.016449").Replace("{lon}", "111.719948")
        .Replace("{err}", "6").Replace("{alt}", "156")
        .Replace("{name}", "测点001");

    /// <summary>
    /// The name sample becomes {name} again in any line. Beyond that only the four known labels get
    /// a placeholder back; empty or other labels, including the one AddLine_Click uses, keep the
    /// text as typed. An exact sample match, as a whole number, is tried on the text with spaces
    /// and no-break spaces removed, and the result keeps no spaces at all.
    /// </summary>
    private static string SampleToPlaceholder(string text, string label)
    {
        // Runs before the label check, so it applies to every line.
        text = text.Replace("测点001", "{name}");
        var (ph, sample) = label switch
        {
            "纬度" => ("{lat}", "29.016449"),
            "经度" => ("{lon}", "111.719948"),
            "误差" => ("{err}", "6"),
            "海拔" => ("{alt}", "156"),
            _ => ("", "")
        };
        // Unknown or empty labels return here, with the name sample already restored.
        if (ph == "") return text;

        // The sample counts only as a whole number, so a typed 16 or 1560 is not spliced into
        // "1{err}" or "{alt}0" but taken by the digit run below.
        var noSpace = text.Replace(" ", "").Replace("\u00A0", "");
        // Example: label 误差 with text "误差 16 m" gives noSpace "误差16m". The "6" follows a digit, so
        // the lookbehind fails and this branch is skipped.
        var exact = $@"(?<!\d\.?){System.Text.RegularExpressions.Regex.Escape(sample)}(?!\.?\d)";
        if (System.Text.RegularExpressions.Regex.IsMatch(noSpace, exact))
            return System.Text.RegularExpressions.Regex.Replace(noSpace, exact, ph);

        // Falls back to the first digit run in the original text; dots may have spaces around
        // them. Continuing the example, "16" is replaced, giving "误差 {err} m". Only the first run
        // is replaced.
        var m = System.Text.RegularExpressions.Regex.Match(text, @"\d+(?:\s*\.\s*\d+)*");
        if (m.Success)
            return text[..m.Index] + ph + text[(m.Index + m.Length)..];

        return text;
    }

    private void Tool_Changed(object sender, RoutedEventArgs e)
    {
        // The RadioButton Tag names the tool. It has to match the cases in Canvas_MouseDown; an
        // unknown tool gets an arrow cursor, an empty hint and no click action.
        if (sender is RadioButton rb && rb.Tag is string tool)
        {
            _currentTool = tool;
            MainCanvas.Cursor = tool switch
            {
                "Select" => System.Windows.Input.Cursors.Arrow,
                "Eyedropper" => System.Windows.Input.Cursors.Cross,
                "Zoom" => System.Windows.Input.Cursors.SizeNS,
                "Pan" => System.Windows.Input.Cursors.Hand,
                _ => System.Windows.Input.Cursors.Arrow
            };
            TxtHint.Text = tool switch
            {
                "Select" => "点击选中文字 → 拖拽移动 · 滚轮调字号",
                "Eyedropper" => "点击底图上的文字取色",
                "Zoom" => "点击放大 · Alt+点击缩小",
                "Pan" => "拖拽平移画布",
                _ => ""
            };
        }
    }

    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(MainCanvas);
        switch (_currentTool)
        {
            case "Select":
                // In the Select tool, a click on empty space clears the selection and starts
                // panning.
                var hit = HitTestTextElement(pos);
                if (hit != null)
                { SelectElement(hit); _isDraggingText = true; _lastMousePos = pos; MainCanvas.CaptureMouse(); }
                else
                { DeselectAll(); _isPanning = true; _lastMousePos = pos; MainCanvas.CaptureMouse(); }
                break;
            case "Eyedropper": EyedropColor(pos); break;
            case "Zoom":
                // Only the left Alt key zooms out. Because 1.25 × 0.8 = 1, one click each way
                // restores the earlier zoom unless a clamp was hit.
                if (Keyboard.IsKeyDown(Key.LeftAlt)) ZoomAt(pos, 0.8);
                else ZoomAt(pos, 1.25);
                break;
            // Capturing the mouse keeps moves and the final MouseUp coming to MainCanvas even when
            // the pointer leaves it.
            case "Pan": _isPanning = true; _lastMousePos = pos; MainCanvas.CaptureMouse(); break;
        }
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(MainCanvas);
        UpdateCoords(pos);

        if (_isDraggingText && _activeLine != null)
        {
            var imgPos = ScreenToImage(pos);
            var lastImg = ScreenToImage(_lastMousePos);
            // The delta is taken in image pixels, so at zoom 0.5 a 10 px mouse move shifts the
            // line by 20 image pixels.
            double dx = imgPos.X - lastImg.X, dy = imgPos.Y - lastImg.Y;
            Canvas.SetLeft(_activeLine.Element, Canvas.GetLeft(_activeLine.Element) + dx);
            Canvas.SetTop(_activeLine.Element, Canvas.GetTop(_activeLine.Element) + dy);
            _lastMousePos = pos;
            UpdatePositionInfo();
        }
        else if (_isPanning)
        {
            _panX += pos.X - _lastMousePos.X; _panY += pos.Y - _lastMousePos.Y;
            _lastMousePos = pos;
            ApplyCanvasTransform();
        }
        else if (_isRotating && _activeLine != null)
        {
            var center = GetElementCenter(_activeLine.Element);
            // Measures the angle from the text centre to the pointer and adds 90, so a pointer
            // straight above gives 0 (atan2(−1, 0) = −90°) and a pointer to the right gives 90.
            double angle = Math.Atan2(pos.Y - center.Y, pos.X - center.X) * 180 / Math.PI + 90;
            _activeLine.Element.RenderTransform = new RotateTransform(angle);
            TxtAngle.Text = angle.ToString("F1");
        }
        else if (_isResizing && _activeLine != null)
        {
            double dy = pos.Y - _lastMousePos.Y;
            _lastMousePos = pos;
            // Vertical drag is divided by zoom with a floor of 8, so at zoom 2 dragging down 10 px
            // adds 5 to the size. Only this line's size changes.
            _activeLine.Text.FontSize = Math.Max(8, _activeLine.Text.FontSize + dy / _zoom);
            TxtFontSize.Text = ((int)_activeLine.Text.FontSize).ToString();
            UpdateAllBorders();
            UpdatePositionInfo();
        }
    }

    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    { _isDraggingText = false; _isPanning = false; _isRotating = false; _isResizing = false; MainCanvas.ReleaseMouseCapture(); }

    private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var pos = e.GetPosition(MainCanvas);
        if (_activeLine != null && _currentTool == "Select")
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Each wheel notch changes size by 2 in either direction, never below 8. Only the
                // selected line is affected, in the Select tool, with Ctrl held.
                double delta = e.Delta > 0 ? 2 : -2;
                _activeLine.Text.FontSize = Math.Max(8, _activeLine.Text.FontSize + delta);
                TxtFontSize.Text = ((int)_activeLine.Text.FontSize).ToString();
                UpdateAllBorders();
                UpdatePositionInfo();
                return;
            }
        }
        // 1.15 and 1/1.15 cancel, so one notch up and one down return to the same zoom.
        double factor = e.Delta > 0 ? 1.15 : 1 / 1.15;
        ZoomAt(pos, factor);
    }

    private TextLineItem? HitTestTextElement(Point pos)
    {
        var imgPos = ScreenToImage(pos);
        // Walks from the last line to the first, so where lines overlap, the most recently added
        // one is picked.
        for (int i = _textLines.Count - 1; i >= 0; i--)
        {
            var line = _textLines[i];
            double ex = Canvas.GetLeft(line.Element), ey = Canvas.GetTop(line.Element);
            var text = line.Text;
            // Before layout, the size is estimated instead. For example, 10 characters at size 40
            // give about 240×52. The box gets a 5 px margin and is axis-aligned at the element's
            // position; it does not follow the rotation.
            double w = text.ActualWidth > 0 ? text.ActualWidth : text.Text.Length * text.FontSize * 0.6;
            double h = text.ActualHeight > 0 ? text.ActualHeight : text.FontSize * 1.3;
            if (imgPos.X >= ex - 5 && imgPos.X <= ex + w + 5 && imgPos.Y >= ey - 5 && imgPos.Y <= ey + h + 5)
                return line;
        }
        return null;
    }

    private void SelectElement(TextLineItem line)
    {
        // Clearing first guarantees only one line shows its border and handles.
        DeselectAll();
        _activeLine = line;
        line.Border.Visibility = Visibility.Visible;
        line.Resize.Visibility = Visibility.Visible;
        line.Rotate.Visibility = Visibility.Visible;
        TxtFontSize.Text = ((int)line.Text.FontSize).ToString();
        // This can raise FontWeight_Changed, which reapplies the weight to all lines.
        SliderFontWeight.Value = FontWeightToValue(line.Text.FontWeight);
        if (line.Text.Foreground is SolidColorBrush brush)
        {
            var c = brush.Color;
            // The hex string drops the brush's alpha.
            var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            TxtColor.Text = hex; UpdateColorPreview(hex);
        }
        TxtAngle.Text = line.Element.RenderTransform is RotateTransform rt ? rt.Angle.ToString("F1") : "0";
        UpdatePositionInfo();
    }

    private void DeselectAll()
    {
        foreach (var line in _textLines)
        { line.Border.Visibility = Visibility.Collapsed; line.Resize.Visibility = Visibility.Collapsed; line.Rotate.Visibility = Visibility.Collapsed; }
        _activeLine = null;
    }

    private void RotateHandle_Down(object sender, MouseButtonEventArgs e)
    { _isRotating = true; _lastMousePos = e.GetPosition(MainCanvas); ((Ellipse)sender).CaptureMouse(); e.Handled = true; }
    private void RotateHandle_Move(object sender, MouseEventArgs e)
    {
        if (!_isRotating || _activeLine == null) return;
        var pos = e.GetPosition(MainCanvas); var center = GetElementCenter(_activeLine.Element);
        double angle = Math.Atan2(pos.Y - center.Y, pos.X - center.X) * 180 / Math.PI + 90;
        _activeLine.Element.RenderTransform = new RotateTransform(angle);
        TxtAngle.Text = angle.ToString("F1");
    }
    private void RotateHandle_Up(object sender, MouseButtonEventArgs e)
    { _isRotating = false; ((Ellipse)sender).ReleaseMouseCapture(); e.Handled = true; }

    private void ResizeHandle_Down(object sender, MouseButtonEventArgs e)
    { _isResizing = true; _lastMousePos = e.GetPosition(MainCanvas); ((Ellipse)sender).CaptureMouse(); e.Handled = true; }
    /// <summary>
    /// Uses the same resize rule as the canvas path: vertical delta divided by zoom, with a floor
    /// of 8.
    /// </summary>
    private void ResizeHandle_Move(object sender, MouseEventArgs e)
    {
        if (!_isResizing || _activeLine == null) return;
        var pos = e.GetPosition(MainCanvas);
        double dy = pos.Y - _lastMousePos.Y; _lastMousePos = pos;
        _activeLine.Text.FontSize = Math.Max(8, _activeLine.Text.FontSize + dy / _zoom);
        TxtFontSize.Text = ((int)_activeLine.Text.FontSize).ToString();
        UpdateAllBorders();
    }
    private void ResizeHandle_Up(object sender, MouseButtonEventArgs e)
    { _isResizing = false; ((Ellipse)sender).ReleaseMouseCapture(); e.Handled = true; }

    private void EyedropColor(Point pos)
    {
        if (_vm.BasePhoto == null) return;
        var imgPos = ScreenToImage(pos);
        // Truncates to a whole pixel; points outside the photo are ignored.
        int px = (int)imgPos.X, py = (int)imgPos.Y;
        if (px < 0 || py < 0 || px >= _vm.BasePhoto.Width || py >= _vm.BasePhoto.Height) return;
        // Reads from the System.Drawing source bitmap, not from the rendered view. The colour goes
        // only to the active line, while TxtColor is what gets saved as the shared colour.
        var c = _vm.BasePhoto.GetPixel(px, py);
        var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        TxtColor.Text = hex; UpdateColorPreview(hex);
        if (_activeLine != null)
            _activeLine.Text.Foreground = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
        // Checking the Select radio button switches the tool back once a colour has been picked.
        ToolSelect.IsChecked = true;
    }

    private static FontFamily ResolveWpfFont(string familyName)
    {
        var name = familyName;
        // Keeps only the family name after '#', as in a "file#Family" font reference. An empty
        // result falls back to Consolas.
        if (name.Contains("#")) name = name[(name.IndexOf('#') + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(name)) name = "Consolas";
        var font = Services.FontService.GetWpfFontFamily(name);
        // Font families the FontService resolves take precedence; otherwise the name is handed to
        // WPF as a system family.
        return font ?? new FontFamily(name);
    }

    private void Font_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ComboFont.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            var ff = ResolveWpfFont(tag);
            // Font family is shared, so a change applies to every line, and the borders are
            // remeasured for the new widths.
            foreach (var line in _textLines) line.Text.FontFamily = ff;
            UpdateAllBorders();
        }
    }

    private void FontWeight_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against the event arriving while XAML is still loading, before the named elements
        // exist.
        if (TxtFontWeight == null) return;
        int val = (int)SliderFontWeight.Value;
        TxtFontWeight.Text = val.ToString();
        // Values fall into 100-wide buckets; for example, 650 becomes Bold.
        var fw = ValueToFontWeight(val);
        foreach (var line in _textLines) line.Text.FontWeight = fw;
        UpdateAllBorders();
    }

    private void EnsureEffectTextures()
    {
        if (_vm.BasePhoto == null) return;
        int w = _vm.BasePhoto.Width, h = _vm.BasePhoto.Height;
        // Textures are generated only once at the photo size and kept from then on.
        if (_subpixelTex == null) _subpixelTex = GenerateSubpixelTexture(w, h);
        if (_noiseTex == null) _noiseTex = GenerateNoiseTexture(w, h);
    }

    private static BitmapSource GenerateSubpixelTexture(int w, int h)
    {
        var wb = new System.Windows.Media.Imaging.WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        // Bgra32 uses four bytes per pixel, so a 4000×3000 photo needs 48,000,000 bytes.
        var pixels = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                // Bgra32 stores bytes as B, G, R, A, so columns cycle through blue, green and red.
                // For example, x = 4 gives 4 % 3 = 1, which is green.
                switch (x % 3) { case 0: pixels[i] = 255; break; case 1: pixels[i + 1] = 255; break; case 2: pixels[i + 2] = 255; break; }
                // Alpha 10 of 255 keeps the stripe pattern faint.
                pixels[i + 3] = 10;
            }
        }
        wb.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), pixels, w * 4, 0);
        // Freezing makes the bitmap immutable, so it can be reused as an image source.
        wb.Freeze();
        return wb;
    }

    private static BitmapSource GenerateNoiseTexture(int w, int h)
    {
        // The fixed seed gives the same noise pattern every time.
        var rnd = new System.Random(12345);
        var wb = new System.Windows.Media.Imaging.WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        var pixels = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            // Next's upper bound is exclusive, so the grey values range from 0 to 63, drawn at
            // alpha 12.
            byte v = (byte)rnd.Next(0, 64);
            pixels[i * 4] = v; pixels[i * 4 + 1] = v; pixels[i * 4 + 2] = v; pixels[i * 4 + 3] = 12;
        }
        wb.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), pixels, w * 4, 0);
        wb.Freeze();
        return wb;
    }

    private void UpdateEffectLayers()
    {
        // Checkbox events can run during XAML loading, before these elements exist.
        if (_vm?.BasePhoto == null || ChkSubpixel == null || BacklightLayer == null || SubpixelLayer == null || NoiseLayer == null) return;
        EnsureEffectTextures();

        // The subpixel and noise layers are hidden by clearing their Source, and the backlight
        // layer by collapsing it.
        SubpixelLayer.Source = ChkSubpixel.IsChecked == true ? _subpixelTex : null;
        SubpixelLayer.Width = _vm.BasePhoto.Width; SubpixelLayer.Height = _vm.BasePhoto.Height;

        BacklightLayer.Visibility = ChkBacklight.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BacklightLayer.Width = _vm.BasePhoto.Width; BacklightLayer.Height = _vm.BasePhoto.Height;

        NoiseLayer.Source = ChkNoise.IsChecked == true ? _noiseTex : null;
        NoiseLayer.Width = _vm.BasePhoto.Width; NoiseLayer.Height = _vm.BasePhoto.Height;

        foreach (var line in _textLines)
            line.Text.Opacity = ChkBlend.IsChecked == true ? SliderOpacity.Value : 1.0;
    }

    private void ScreenEffect_Changed(object sender, RoutedEventArgs e)
    {
        if (_vm?.Template?.TextRender == null || ChkSubpixel == null || ChkBacklight == null || ChkNoise == null || ChkBlend == null) return;
        // These flags go straight into the template's render settings without waiting for Save, so
        // they stay changed in memory even if the window is cancelled.
        _vm.Template.TextRender.SubpixelEffect = ChkSubpixel.IsChecked == true;
        _vm.Template.TextRender.BacklightEffect = ChkBacklight.IsChecked == true;
        _vm.Template.TextRender.NoiseEffect = ChkNoise.IsChecked == true;
        _vm.Template.TextRender.BlendEffect = ChkBlend.IsChecked == true;
        UpdateEffectLayers();
    }

    private void SyncUiToTemplate()
    {
        var r = _vm.Template?.TextRender;
        if (r == null) return;
        // A line whose text still equals its Source with samples filled in keeps that Source
        // verbatim; any other line goes through SampleToPlaceholder. For example, Source "{lat}°N"
        // shown as "29.016449°N" saves as "{lat}°N".
        r.TextLines = _textLines.Select(l => l.Source != null && l.Text.Text == ReplacePlaceholders(l.Source) ? l.Source : SampleToPlaceholder(l.Text.Text, l.Label)).ToList();
        r.TextLabels = _textLines.Select(l => l.Label).ToList();
        r.TextPositions = _textLines.Select(l =>
        {
            // Positions are truncated to whole image pixels.
            int x = (int)Canvas.GetLeft(l.Element), y = (int)Canvas.GetTop(l.Element);
            return new[] { x, y };
        }).ToList();
        r.TextAngles = _textLines.Select(l => (float)((l.Element.RenderTransform is RotateTransform rt) ? rt.Angle : 0f)).ToList();
        // Only the first line's size and angle are saved as the shared FontSize and TextAngle; the
        // template keeps no per-line size.
        r.FontSize = _textLines.Count > 0 ? (int)_textLines[0].Text.FontSize : r.FontSize;
        r.FontFamily = (ComboFont.SelectedItem as ComboBoxItem)?.Tag as string ?? r.FontFamily;
        r.FontWeight = (int)SliderFontWeight.Value;
        // Bold is derived from the weight: 600 and above counts as bold.
        r.Bold = SliderFontWeight.Value >= 600;
        // The colour text is saved as typed, without validation.
        r.TextColor = TxtColor.Text;
        r.Opacity = SliderOpacity.Value;
        r.TextAngle = _textLines.Count > 0 && _textLines[0].Element.RenderTransform is RotateTransform rt0 ? (float)rt0.Angle : r.TextAngle;
        r.SubpixelEffect = ChkSubpixel.IsChecked == true;
        r.BacklightEffect = ChkBacklight.IsChecked == true;
        r.NoiseEffect = ChkNoise.IsChecked == true;
        r.BlendEffect = ChkBlend.IsChecked == true;
    }

    private static FontWeight ValueToFontWeight(int value) => value switch
    {
        <= 100 => FontWeights.Thin,
        <= 200 => FontWeights.ExtraLight,
        <= 300 => FontWeights.Light,
        <= 400 => FontWeights.Normal,
        <= 500 => FontWeights.Medium,
        <= 600 => FontWeights.SemiBold,
        <= 700 => FontWeights.Bold,
        <= 800 => FontWeights.ExtraBold,
        _ => FontWeights.Black
    };

    /// <summary>
    /// Inverse of ValueToFontWeight, returning the top of each bucket; any other weight maps to
    /// 900.
    /// </summary>
    private static int FontWeightToValue(FontWeight w)
    {
        if (w == FontWeights.Thin) return 100;
        if (w == FontWeights.ExtraLight) return 200;
        if (w == FontWeights.Light) return 300;
        if (w == FontWeights.Normal) return 400;
        if (w == FontWeights.Medium) return 500;
        if (w == FontWeights.SemiBold) return 600;
        if (w == FontWeights.Bold) return 700;
        if (w == FontWeights.ExtraBold) return 800;
        return 900;
    }

    private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtOpacity == null) return;
        // Shows a percentage, for example 0.85 as "85%".
        TxtOpacity.Text = $"{SliderOpacity.Value * 100:F0}%";
        foreach (var line in _textLines)
        {
            if (line.Text != null)
                line.Text.Opacity = SliderOpacity.Value;
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a text box (a line's text, size, colour, angle) or the font list, which
        // jumps to a font by its letters, stay there and are no tool shortcuts.
        if (e.OriginalSource is TextBox or ComboBox or ComboBoxItem) return;
        // Shortcuts check the tool radio buttons, so the tool change goes through Tool_Changed.
        // Delete is still subject to the one-line minimum in RemoveTextLine.
        if (e.Key == Key.V) ToolSelect.IsChecked = true;
        else if (e.Key == Key.I) ToolEyedropper.IsChecked = true;
        else if (e.Key == Key.Z) ToolZoom.IsChecked = true;
        else if (e.Key == Key.H) ToolPan.IsChecked = true;
        else if (e.Key == Key.R) Reset_Click(null, null);
        else if (e.Key == Key.Space) _isSpaceHeld = true;
        else if (e.Key == Key.Escape) DeselectAll();
        else if (e.Key == Key.Delete && _activeLine != null) RemoveTextLine(_activeLine);
    }

    private void Window_KeyUp(object sender, KeyEventArgs e) { if (e.Key == Key.Space) _isSpaceHeld = false; }

    // ---------- 缩放/平移 ----------
    private void ZoomAt(Point screenPos, double factor)
    {
        // Keeps the image point under the cursor fixed. For example, at zoom 1 with no pan, a
        // click at (200, 100) with factor 1.25 sets pan to (−50, −25), so (200, 100) × 1.25 − (50,
        // 25) lands back on (200, 100).
        var imgPos = ScreenToImage(screenPos);
        _zoom = Math.Max(0.05, Math.Min(50, _zoom * factor));
        _panX = screenPos.X - imgPos.X * _zoom;
        _panY = screenPos.Y - imgPos.Y * _zoom;
        ApplyCanvasTransform();
    }

    /// <summary>
    /// Inverse of ApplyCanvasTransform, where screen = image × zoom + pan.
    /// </summary>
    private Point ScreenToImage(Point screenPos) => new((screenPos.X - _panX) / _zoom, (screenPos.Y - _panY) / _zoom);

    private Point GetElementCenter(Canvas element)
    {
        // Returns the unrotated text centre in MainCanvas coordinates. The size defaults to 100×30
        // only when there is no TextBlock; before layout, ActualWidth is 0 and the centre is the
        // element's position.
        var label = element.Children.OfType<TextBlock>().FirstOrDefault();
        double ex = Canvas.GetLeft(element), ey = Canvas.GetTop(element);
        double w = label?.ActualWidth ?? 100, h = label?.ActualHeight ?? 30;
        return new Point(ex * _zoom + _panX + w * _zoom / 2, ey * _zoom + _panY + h * _zoom / 2);
    }

    private void FitCanvasToWindow()
    {
        if (_vm.BasePhoto == null) return;
        // Falls back to 800×600 before layout has given MainCanvas a size.
        double cw = MainCanvas.ActualWidth > 0 ? MainCanvas.ActualWidth : 800, ch = MainCanvas.ActualHeight > 0 ? MainCanvas.ActualHeight : 600;
        double iw = _vm.BasePhoto.Width, ih = _vm.BasePhoto.Height;
        // Fits the photo to 90% of the canvas and centres it. For example, a 1000×800 canvas and a
        // 4000×3000 photo give zoom 0.225 and pan (50, 62.5).
        _zoom = Math.Min(cw / iw, ch / ih) * 0.9;
        _panX = (cw - iw * _zoom) / 2;
        _panY = (ch - ih * _zoom) / 2;
        ApplyCanvasTransform();
    }

    private void ApplyCanvasTransform()
    {
        var tg = new TransformGroup();
        // Scaling comes before translating, so the pan is in screen pixels and is not multiplied
        // by the zoom.
        tg.Children.Add(new ScaleTransform(_zoom, _zoom));
        tg.Children.Add(new TranslateTransform(_panX, _panY));
        ContentCanvas.RenderTransform = tg;
        TxtZoom.Text = $"缩放: {_zoom * 100:F0}%";
    }

    private void UpdateBorder(TextLineItem line)
    {
        // Measuring with unlimited space yields the natural text size without waiting for a layout
        // pass.
        line.Text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = line.Text.DesiredSize.Width > 0 ? line.Text.DesiredSize.Width : line.Text.Text.Length * line.Text.FontSize * 0.6;
        double h = line.Text.DesiredSize.Height > 0 ? line.Text.DesiredSize.Height : line.Text.FontSize * 1.3;
        // For a 200×50 text, this gives a 208×58 border at (−4, −4), a resize handle centred on
        // its bottom-right corner (204, 54), and a rotate handle centred 18 px above the top edge
        // at x = 100.
        line.Border.Width = w + 8;
        line.Border.Height = h + 8;
        Canvas.SetLeft(line.Border, -4);
        Canvas.SetTop(line.Border, -4);
        Canvas.SetLeft(line.Resize, w + 4 - 6);
        Canvas.SetTop(line.Resize, h + 4 - 6);
        Canvas.SetLeft(line.Rotate, w / 2 - 6);
        Canvas.SetTop(line.Rotate, -24);
    }

    private void UpdateAllBorders()
    {
        foreach (var line in _textLines)
            UpdateBorder(line);
    }

    private void UpdateCoords(Point pos)
    {
        var img = ScreenToImage(pos);
        TxtCoords.Text = $"坐标: {(int)img.X}, {(int)img.Y}";
    }

    private void UpdatePositionInfo()
    {
        if (_activeLine == null) return;
        int x = (int)Canvas.GetLeft(_activeLine.Element), y = (int)Canvas.GetTop(_activeLine.Element);
        TxtPosition.Text = $"X: {x}  Y: {y}";
        TxtSize.Text = $"字号: {(int)_activeLine.Text.FontSize}";
    }

    private void UpdateColorPreview(string hex)
    {
        try
        {
            // Invalid colour text leaves the previous preview in place.
            var c = (Color)ColorConverter.ConvertFromString(hex);
            ColorPreview.Background = new SolidColorBrush(c);
        }
        catch { }
    }

    private static Color ParseHtmlColor(string hex)
    {
        // ColorTranslator accepts HTML colour names and #RRGGBB; a fixed dark colour is used when
        // parsing fails.
        try { var c = System.Drawing.ColorTranslator.FromHtml(hex); return Color.FromArgb(c.A, c.R, c.G, c.B); }
        catch { return Color.FromRgb(0x1a, 0x1a, 0x3e); }
    }

    private static System.Windows.Media.Imaging.BitmapSource? BitmapToImageSource(System.Drawing.Bitmap bitmap)
    {
        try
        {
            using var ms = new System.IO.MemoryStream();
            // Converts the image by writing it to memory as PNG and decoding it back as a WPF
            // bitmap.
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the image during EndInit, so the stream can be disposed when the
            // using block ends. Any failure returns null and leaves the canvas without an image.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private void Reset_Click(object? sender, RoutedEventArgs? e)
    {
        DeselectAll();
        if (_vm.Template?.TextRender != null)
        {
            var r = _vm.Template.TextRender;
            if (r.TextLines is { Count: > 0 })
            {
                // Restores positions and angles only for indexes present both on screen and in the
                // template. Text, size, colour and added lines are not reset, and a legacy
                // template only refits the view.
                for (int i = 0; i < _textLines.Count && i < r.TextLines.Count; i++)
                {
                    var pos = r.TextPositions != null && i < r.TextPositions.Count ? r.TextPositions[i] : null;
                    if (pos != null && pos.Length >= 2)
                    {
                        Canvas.SetLeft(_textLines[i].Element, pos[0]);
                        Canvas.SetTop(_textLines[i].Element, pos[1]);
                    }
                    float angle = r.TextAngles != null && i < r.TextAngles.Count ? r.TextAngles[i] : r.TextAngle;
                    // Always sets a transform, even for angle 0.
                    _textLines[i].Element.RenderTransform = new RotateTransform(angle);
                }
            }
            UpdateAllBorders();
        }
        FitCanvasToWindow();
    }

    private void Save_Click(object? sender, RoutedEventArgs? e)
    {
        if (_vm.Template?.TextRender == null) return;
        var r = _vm.Template.TextRender;
        // Must run first so that TextPositions is filled from the current lines before the legacy
        // fields are derived from it.
        SyncUiToTemplate();

        if (_textLines.Count > 0)
        {
            r.LatPos = r.TextPositions[0];
            // With one line, LonPos repeats LatPos; with fewer than three lines, ErrPos becomes
            // null.
            r.LonPos = r.TextPositions.Count > 1 ? r.TextPositions[1] : r.TextPositions[0];
            r.ErrPos = r.TextPositions.Count > 2 ? r.TextPositions[2] : null;
        }

        _vm.SaveTemplate(_configPath);
        IsSaved = true;
        System.Windows.MessageBox.Show($"模板已保存!\n\n文字行: {_textLines.Count} 行\n字号: {r.FontSize} 角度: {r.TextAngle:F1}°\n屏幕特征: 已同步", "保存成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs? e) => Close();

    private static ControlTemplate CreateFlatButtonTemplate()
    {
        // The background is fixed inside the template rather than bound to the Button's
        // Background, so setting Background on the button has no visible effect.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x5a, 0x2a, 0x2a)));
        border.SetValue(Border.PaddingProperty, new Thickness(6, 0, 6, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        return template;
    }
}
