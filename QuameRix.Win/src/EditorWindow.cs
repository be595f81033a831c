/*
 * Loads a still image upright and shows it under a transparent Canvas that turns mouse drags into
 * marks. Depending on the editor kind, the marks are a crop rectangle, a list of redaction boxes
 * or a list of annotation shapes. Down, Move and Up share the drag state in _dragStart, _dragNow
 * and _penPoints, and each finished drag is stored in normalized 0..1 coordinates. Redraw then
 * rebuilds every overlay child from those coordinates at the overlay's current size, so a resize
 * repositions every mark. Undo and Ctrl+Z drop the latest mark. The done button runs Finish, which
 * writes the marks as strings into Values and sets DialogResult to true, or calls Fail when
 * nothing was marked.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using QuameRix.Core;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;

namespace QuameRix.Win;

/// <summary>The crop / redact / annotate surface over a still frame — one window for the
/// dialog the three features share, with the tools the feature needs and nothing else.
/// Coordinates go out normalized (0..1 over the displayed image, top-left origin).</summary>
internal sealed class EditorWindow : MicaWindow
{
    /// <summary>
    /// Fixes which toolbar is built, which mark store Down and Up write to, and which branch Redraw
    /// and Finish take.
    /// </summary>
    private readonly EditorKind _kind;
    private readonly Image _picture;
    private readonly Canvas _overlay;

    /// <summary>
    /// Only the store that matches _kind ever receives marks: _shapes for Annotate, _boxes for
    /// Redact, _crop for Crop. All of them hold normalized coordinates.
    /// </summary>
    private readonly List<Annotation> _shapes = [];
    private readonly List<NormalizedRect> _boxes = [];
    private NormalizedRect? _crop;

    /// <summary>
    /// Set only between a mouse-down and its mouse-up, and held in overlay pixels rather than
    /// normalized. Move, Up and Redraw read null as "no drag in progress".
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// Set only while a pen stroke is being dragged, and holds normalized points. Redraw uses it to
    /// tell a pen drag from a box drag.
    /// </summary>
    private List<double[]>? _penPoints;
    private Point _dragNow;

    /// <summary>
    /// Width over height for the crop drag. Move constrains the drag only when this is above zero.
    /// </summary>
    private double _aspect; // 0 = free

    // The drawing tool and its pen
    private string _tool = "rect";
    private string _color = "#E53935";
    /// <summary>
    /// Stroke width as a fraction of the displayed image's smaller side. The value 0.006 matches
    /// the slider's starting value of 6 divided by 1000.
    /// </summary>
    private double _lineWidth = 0.006;
    private readonly TextBox _textInput = new();
    private readonly ComboBox _redactStyle = new();

    /// <summary>
    /// Finish fills this with the action's parameters: "rect" for crop, "rects" and "style" for
    /// redact, "shapes" for annotate.
    /// </summary>
    public Dictionary<string, string> Values { get; } = [];

    /// <summary>
    /// The hint, the kind's toolbar, the picture under its drawing overlay, and done/cancel. With
    /// several files the done button says the marks apply to all of them.
    /// </summary>
    public EditorWindow(string language, EditorKind kind, string imagePath, int fileCount)
        : base(language, Strings.Get("tool." + kind.ToString().ToLowerInvariant(), language), 960, 720)
    {
        _kind = kind;
        // Loaded as FileProcessor loads it, upright by its EXIF orientation, so the normalized
        // coordinates land on the pixels the action changes.
        using (var upright = Imaging.Load(imagePath))
        using (var bgra = upright.Copy(SkiaSharp.SKColorType.Bgra8888))
        {
            // The copy is made as Bgra8888 so its byte order matches Pbgra32. The bitmap is built
            // from the Skia pixel buffer before the using blocks dispose it.
            var source = BitmapSource.Create(bgra.Width, bgra.Height, 96, 96, PixelFormats.Pbgra32, null,
                bgra.GetPixels(), bgra.RowBytes * bgra.Height, bgra.RowBytes);
            // Freezing makes the bitmap immutable, so WPF can share it without tracking changes.
            source.Freeze();
            _picture = new Image { Source = source, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        // A transparent background lets the overlay take the mouse everywhere over the picture;
        // OnPictureSizeChanged gives it the picture's size.
        _overlay = new Canvas { Background = Brushes.Transparent, ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The overlay, not the picture, receives the mouse, so every position is read relative to
        // the overlay.
        _overlay.MouseLeftButtonDown += Down;
        _overlay.MouseMove += Move;
        _overlay.MouseLeftButtonUp += Up;
        _picture.SizeChanged += OnPictureSizeChanged;
        KeyDown += OnKeyDown;
        _textInput.MinWidth = 160;

        // Kept left to right in an Arabic window, so the picture is not mirrored and x runs from
        // its left edge.
        var surface = new Grid { FlowDirection = FlowDirection.LeftToRight };
        // The overlay is added after the picture, so it draws on top and is hit-tested first.
        surface.Children.Add(_picture);
        surface.Children.Add(_overlay);

        var hint = Body(T("editor." + kind.ToString().ToLowerInvariant() + ".hint"), secondary: true);
        var toolbar = new WrapPanel { Margin = new Thickness(0, 8, 0, 12) };
        BuildToolbar(toolbar);

        // With more than one file, the label is formatted with the file count.
        var done = AccentButton(fileCount > 1 ? Strings.Format("editor.applyAll", language, fileCount) : T("apply"));
        done.Click += OnDoneClick;
        var cancel = PlainButton(T("cancel"));
        // Escape or this button closes the dialog without running Finish.
        cancel.IsCancel = true;
        var buttons = Row(done, cancel);
        buttons.Margin = new Thickness(0, 12, 0, 0);

        // The picture fills what the hint, the toolbar and the buttons leave.
        var panel = new DockPanel { Margin = new Thickness(24, 20, 24, 20) };
        DockPanel.SetDock(hint, Dock.Top);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(hint);
        panel.Children.Add(toolbar);
        panel.Children.Add(buttons);
        // The surface is added last and gets no dock, so it becomes the DockPanel's last child and
        // takes the space left over.
        panel.Children.Add(surface);
        Content = panel;
    }

    /// <summary>
    /// The Crop case returns early, so the crop toolbar gets no undo button. Redact and Annotate
    /// break out of the switch and reach the undo button below.
    /// </summary>
    private void BuildToolbar(Panel bar)
    {
        switch (_kind)
        {
            case EditorKind.Crop:
                var ratios = new (string Label, double Ratio)[]
                {
                    (T("editor.aspect.free"), 0), ("1:1", 1), ("4:3", 4d / 3), ("3:2", 3d / 2), ("16:9", 16d / 9), ("9:16", 9d / 16),
                };
                // Labels and ratios share an index, so the selected index maps straight to a
                // ratio.
                var aspect = new ComboBox { ItemsSource = ratios.Select(r => r.Label).ToArray(), SelectedIndex = 0, MinWidth = 120, FlowDirection = FlowDirection.LeftToRight };
                // Math.Max turns a cleared selection (-1) into index 0, which is the free ratio.
                aspect.SelectionChanged += (_, _) => _aspect = ratios[Math.Max(0, aspect.SelectedIndex)].Ratio;
                bar.Children.Add(Row(Body(T("editor.aspect")), Spacer(8), aspect));
                return;

            case EditorKind.Redact:
                _redactStyle.ItemsSource = new[] { T("editor.redact.black"), T("editor.redact.pixelate") };
                _redactStyle.SelectedIndex = 0;
                bar.Children.Add(_redactStyle);
                break;

            default:
                foreach (var kind in Annotation.Kinds)
                {
                    var radio = new System.Windows.Controls.RadioButton
                    {
                        Content = T("editor." + kind),
                        GroupName = "tool",
                        IsChecked = kind == _tool,
                        Margin = new Thickness(0, 0, 12, 0),
                        Foreground = Look.Foreground,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    // Each radio writes its own kind string into _tool, which Down, Up and Redraw
                    // compare against literal kind names.
                    radio.Checked += (_, _) => _tool = kind;
                    bar.Children.Add(radio);
                }

                // The palette — no native colour picker, since this is fixed UI: a handful of
                // colours that read in both themes.
                foreach (var swatch in new[] { "#E53935", "#34D399", "#D4A84B", "#2B5BD7", "#FFFFFF", "#111111" })
                {
                    var dot = new Button { Width = 24, Height = 24, Margin = new Thickness(3, 0, 3, 0), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(swatch)), BorderBrush = Navy.Line2, ToolTip = swatch };
                    // Changing the colour affects only shapes drawn afterwards. Finished
                    // annotations keep the colour stored in them.
                    dot.Click += (_, _) => _color = swatch;
                    bar.Children.Add(dot);
                }

                var width = new Slider { Minimum = 2, Maximum = 24, Value = 6, Width = 110, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = T("editor.width") };
                // The slider range 2..24 gives widths from 0.002 to 0.024. For example, the value
                // 6 gives 0.006, which DrawShape renders as 3.6 pixels on a 600-pixel smaller
                // side.
                width.ValueChanged += (_, _) => _lineWidth = width.Value / 1000; // stroke as a share of the smaller side
                bar.Children.Add(width);

                // Down reads this box's trimmed text on each click made with the text tool.
                _textInput.Text = "";
                _textInput.ToolTip = T("editor.text.placeholder");
                bar.Children.Add(_textInput);
                break;
        }

        var undo = PlainButton(T("editor.undo"));
        undo.Margin = new Thickness(12, 0, 0, 0);
        undo.Click += (_, _) => Undo();
        bar.Children.Add(undo);
    }

    private static FrameworkElement Spacer(double w) => new Border { Width = w };

    // ---- drawing ----------------------------------------------------------

    private double[] Norm(Point p) =>
        [Math.Clamp(p.X / Math.Max(1, _overlay.ActualWidth), 0, 1), Math.Clamp(p.Y / Math.Max(1, _overlay.ActualHeight), 0, 1)];

    /// <summary>
    /// Norm divides by at least 1 and clamps to 0..1, so even a zero-size overlay or a point past
    /// its edge gives valid coordinates.
    /// </summary>
    private void Down(object sender, MouseButtonEventArgs e)
    {
        Point p = e.GetPosition(_overlay);
        // A text click with an empty box only moves focus to the box and adds no mark.
        if (_kind == EditorKind.Annotate && _tool == "text")
        {
            // Text is placed in one click rather than dragged out of a box.
            if (string.IsNullOrWhiteSpace(_textInput.Text)) { _textInput.Focus(); return; }
            _shapes.Add(new Annotation("text", [Norm(p)], _color, _lineWidth, _textInput.Text.Trim()));
            Redraw();
            return;
        }

        _dragStart = p;
        _dragNow = p;
        // A pen stroke starts with the point that was pressed. Other tools leave _penPoints null.
        _penPoints = _kind == EditorKind.Annotate && _tool == "pen" ? [Norm(p)] : null;
        // Capturing the mouse keeps Move and Up arriving when the pointer leaves the overlay
        // mid-drag.
        _overlay.CaptureMouse();
    }

    private void Move(object sender, MouseEventArgs e)
    {
        if (_dragStart == null) return;
        _dragNow = e.GetPosition(_overlay);
        // In aspect lock, the height follows the horizontal distance, and the sign of the vertical
        // drag keeps its direction. With a ratio of 16/9, dx = 160 gives h = 90, so a drag upward
        // from y = 100 ends at y = 10. When dy is zero, the drag goes downward.
        if (_aspect > 0 && _kind == EditorKind.Crop)
        {
            double dx = _dragNow.X - _dragStart.Value.X, dy = _dragNow.Y - _dragStart.Value.Y;
            double h = Math.Abs(dx) / _aspect;
            _dragNow = new Point(_dragNow.X, _dragStart.Value.Y + Math.Sign(dy == 0 ? 1 : dy) * h);
        }
        // Points are appended already normalized. For non-pen drags _penPoints is null and nothing
        // is recorded.
        _penPoints?.Add(Norm(_dragNow));
        Redraw();
    }

    private void Up(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart == null) return;
        _overlay.ReleaseMouseCapture();

        var a = Norm(_dragStart.Value);
        var b = Norm(_dragNow);
        // Taking the minimum and the absolute difference gives the same rectangle whichever way
        // the drag went. For example, a = (0.8, 0.2) and b = (0.3, 0.6) give X 0.3, Y 0.2, W 0.5,
        // H 0.4.
        var rect = new NormalizedRect(Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Abs(a[0] - b[0]), Math.Abs(a[1] - b[1]));
        // A side must exceed 0.5% on both axes, so a plain click or a thin sliver adds nothing.
        bool meaningful = rect.W > 0.005 && rect.H > 0.005;

        switch (_kind)
        {
            case EditorKind.Crop:
                // A new crop replaces the previous one. A drag too small to count leaves the old
                // crop in place.
                if (meaningful) _crop = rect;
                break;

            case EditorKind.Redact:
                if (meaningful) _boxes.Add(rect);
                break;

            case EditorKind.Annotate:
                // A pen stroke needs at least two points. An arrow is judged by its total travel,
                // because a level arrow has a zero-height box. For example, a = (0.1, 0.5) and b =
                // (0.4, 0.5) give H = 0, but the travel of 0.3 exceeds 0.01, so the arrow is kept.
                if (_tool == "pen" && _penPoints is { Count: > 1 })
                    _shapes.Add(new Annotation("pen", _penPoints.ToArray(), _color, _lineWidth));
                else if (_tool != "pen" && (meaningful || (_tool == "arrow" && Math.Abs(a[0] - b[0]) + Math.Abs(a[1] - b[1]) > 0.01)))
                    _shapes.Add(new Annotation(_tool, [a, b], _color, _lineWidth));
                break;
        }

        // Clearing the drag state ends the drag for Move and for the next Redraw.
        _dragStart = null;
        _penPoints = null;
        Redraw();
    }

    private void Undo()
    {
        // For crop, undo clears the only selection. For the other kinds, it removes the most
        // recent mark.
        if (_kind == EditorKind.Crop) _crop = null;
        else if (_kind == EditorKind.Redact && _boxes.Count > 0) _boxes.RemoveAt(_boxes.Count - 1);
        else if (_shapes.Count > 0) _shapes.RemoveAt(_shapes.Count - 1);
        Redraw();
    }

    /// <summary>
    /// Every call removes all children and draws them again from the stored marks.
    /// </summary>
    private void Redraw()
    {
        _overlay.Children.Clear();
        double w = _overlay.ActualWidth, h = _overlay.ActualHeight;
        // Before layout the overlay has no size, so nothing is drawn. OnPictureSizeChanged calls
        // Redraw again once a size exists.
        if (w <= 0 || h <= 0) return;

        // The live pixel rectangle exists only during a box-style drag. It is null when no drag is
        // active, during a pen stroke, and during an annotate arrow. Rect(Point, Point) orders the
        // corners itself.
        Rect? live = _dragStart == null || _penPoints != null || (_kind == EditorKind.Annotate && _tool == "arrow") ? null : new Rect(_dragStart.Value, _dragNow);

        if (_kind == EditorKind.Crop)
        {
            // While dragging, the live selection is shown in place of the stored crop.
            var sel = live ?? (_crop is { } c ? Px(c, w, h) : (Rect?)null);
            if (sel is { } s)
            {
                // Everything outside the selection goes dark, so the crop reads as a crop.
                var mask = new GeometryGroup { FillRule = FillRule.EvenOdd };
                // With an even-odd fill, the full rectangle plus the selection paints only the
                // area outside the selection. Alpha 153 of 255 darkens it at 60%.
                mask.Children.Add(new RectangleGeometry(new Rect(0, 0, w, h)));
                mask.Children.Add(new RectangleGeometry(s));
                _overlay.Children.Add(new System.Windows.Shapes.Path { Data = mask, Fill = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)) });
                Outline(s, null, Navy.Accent, 2, w, h);
            }
            return;
        }

        if (_kind == EditorKind.Redact)
        {
            // The style is read at draw time. Pixelate boxes get a translucent grey fill, and
            // black boxes get solid black.
            bool pixelate = _redactStyle.SelectedIndex == 1; // a grey wash stands in for the pixelation here
            foreach (var box in _boxes) Outline(Px(box, w, h), pixelate ? new SolidColorBrush(Color.FromArgb(204, 0x55, 0x5e, 0x6e)) : Brushes.Black, Navy.Line2, 1, w, h);
            if (live is { } l) Outline(l, null, Navy.Accent, 2, w, h);
            return;
        }

        foreach (var s in _shapes) DrawShape(s, w, h);
        // The shape in progress is drawn as a temporary Annotation and is not added to _shapes
        // until Up.
        if (_dragStart is { } sp)
        {
            // The shape being dragged uses the live swatch, not whatever colour the last
            // finished shape left behind it.
            if (_penPoints != null) DrawShape(new Annotation("pen", _penPoints.ToArray(), _color, _lineWidth), w, h);
            else DrawShape(new Annotation(_tool, [Norm(sp), Norm(_dragNow)], _color, _lineWidth), w, h);
        }
    }

    private void DrawShape(Annotation s, double w, double h)
    {
        // Normalized points are scaled back to overlay pixels.
        Point P(double[] p) => new(p[0] * w, p[1] * h);
        var stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s.Color));
        // The stroke scales with the smaller side and is at least 1 pixel. For example, a width of
        // 0.006 on a 900×600 overlay gives 3.6.
        double strokeWidth = Math.Max(1, s.Width * Math.Min(w, h));

        switch (s.Kind)
        {
            case "rect" or "ellipse" or "highlight":
                if (s.Points.Length < 2) break;
                Rect r = new(P(s.Points[0]), P(s.Points[1]));
                Shape shape = s.Kind == "ellipse" ? new System.Windows.Shapes.Ellipse() : new System.Windows.Shapes.Rectangle();
                shape.Width = r.Width;
                shape.Height = r.Height;
                // A highlight is a fill at alpha 90 of 255 in the stroke colour, with no outline.
                if (s.Kind == "highlight")
                    shape.Fill = new SolidColorBrush(Color.FromArgb(90, stroke.Color.R, stroke.Color.G, stroke.Color.B));
                else
                {
                    shape.Stroke = stroke;
                    shape.StrokeThickness = strokeWidth;
                }
                Canvas.SetLeft(shape, r.X);
                Canvas.SetTop(shape, r.Y);
                _overlay.Children.Add(shape);
                break;

            case "arrow":
                if (s.Points.Length < 2) break;
                Point from = P(s.Points[0]), to = P(s.Points[1]);
                _overlay.Children.Add(new System.Windows.Shapes.Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y, Stroke = stroke, StrokeThickness = strokeWidth, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
                // The head is a triangle at the tip whose two other corners sit 4×stroke back
                // along the line at ±π/7. For example, a 3.6 stroke gives a 14.4-pixel head.
                double angle = Math.Atan2(to.Y - from.Y, to.X - from.X), head = strokeWidth * 4;
                _overlay.Children.Add(new System.Windows.Shapes.Polygon
                {
                    Fill = stroke,
                    Points =
                    [
                        to,
                        new(to.X - head * Math.Cos(angle - Math.PI / 7), to.Y - head * Math.Sin(angle - Math.PI / 7)),
                        new(to.X - head * Math.Cos(angle + Math.PI / 7), to.Y - head * Math.Sin(angle + Math.PI / 7)),
                    ],
                });
                break;

            case "pen":
                _overlay.Children.Add(new Polyline
                {
                    Points = new PointCollection(s.Points.Select(P)),
                    Stroke = stroke,
                    StrokeThickness = strokeWidth,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                });
                break;

            case "text" when s.Text != null:
                // The font size is six times the pixel stroke, with a minimum of 10. For example,
                // a 3.6 stroke gives 21.6. The label's top-left corner sits at the click point.
                var label = new TextBlock { Text = s.Text, Foreground = stroke, FontSize = Math.Max(10, s.Width * Math.Min(w, h) * 6), FontWeight = FontWeights.Bold };
                Point at = P(s.Points[0]);
                Canvas.SetLeft(label, at.X);
                Canvas.SetTop(label, at.Y);
                _overlay.Children.Add(label);
                break;
        }
    }

    /// <summary>
    /// Scales a normalized rectangle to overlay pixels, the reverse of Norm.
    /// </summary>
    private Rect Px(NormalizedRect r, double w, double h) => new(r.X * w, r.Y * h, r.W * w, r.H * h);

    private void Outline(Rect r, Brush? fill, Brush stroke, double thickness = 2, double w = 0, double h = 0)
    {
        var shape = new System.Windows.Shapes.Rectangle { Width = r.Width, Height = r.Height, Fill = fill, Stroke = stroke, StrokeThickness = thickness };
        Canvas.SetLeft(shape, r.X);
        Canvas.SetTop(shape, r.Y);
        _overlay.Children.Add(shape);
    }

    // ---- finishing --------------------------------------------------------

    private void Finish()
    {
        // Writing by key replaces any earlier value under the same key.
        void Param(string key, string value) => Values[key] = value;

        switch (_kind)
        {
            case EditorKind.Crop:
                if (_crop is { } c) Param("rect", c.ToString());
                break;
            case EditorKind.Redact:
                if (_boxes.Count > 0)
                {
                    // Boxes are joined with ";" in the order they were drawn.
                    Param("rects", string.Join(";", _boxes.Select(b => b.ToString())));
                    Param("style", _redactStyle.SelectedIndex == 1 ? "pixelate" : "black");
                }
                break;
            case EditorKind.Annotate:
                if (_shapes.Count > 0)
                    Param("shapes", Annotation.ToJson(_shapes));
                break;
        }

        // With no marks, Values stays empty and DialogResult is not set here.
        if (Values.Count == 0) { Fail(T("nothing-to-do")); return; }
        DialogResult = true;
    }

    private void OnPictureSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The overlay must sit exactly over the picture for the normalized coordinates
        // to land on the right pixels.
        _overlay.Width = _picture.ActualWidth;
        // Sizing the overlay to the picture's laid-out size keeps Norm and Px mapping onto the
        // displayed image.
        _overlay.Height = _picture.ActualHeight;
        Redraw();
    }
    private void OnDoneClick(object? sender, RoutedEventArgs e) => Finish();
    /// <summary>
    /// The modifiers must be exactly Control, so Ctrl+Shift+Z does not undo.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) Undo(); }
}
