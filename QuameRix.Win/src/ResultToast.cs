using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>
/// The success surface: a small glass note that says what happened and stays
/// out of the operation's way.
///
/// It cannot take focus: a toast that stole focus would break automation.
/// </summary>
internal sealed partial class ResultToast : Window
{
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(6) };
    private readonly Border glass = new();
    private readonly Border tint;
    private readonly MotionPlan plan = SystemLook.Plan;
    private readonly TranslateTransform slide = new();
    private static ResultToast? current;

    private Int32Rect physical;
    private double scale = 1;

    /// <summary>Shows a success toast with one click-to-reveal path.</summary>
    public static void ShowResult(string language, IReadOnlyList<string> outputs, string? note = null)
    {
        // With nothing to reveal there is no path to name, so the saved note falls back to a plain
        // information toast.
        if (outputs.Count == 0) { ShowMessage(language, note ?? Strings.Get("saved", language)); return; }
        // A trailing separator would leave GetFileName with nothing, so it is trimmed first:
        // "C:\out\pages\" gives "pages".
        var first = Path.GetFileName(outputs[0].TrimEnd(Path.DirectorySeparatorChar));
        // Names the first output and counts the rest: three outputs named "a.png" and two others
        // give "a.png +2".
        var detail = outputs.Count == 1 ? first : first + " +" + (outputs.Count - 1).ToString(CultureInfo.InvariantCulture);
        Present(new ResultToast(language, detail, note ?? Strings.Get("saved", language),
            Kind.Success, reveal: outputs[0]));
    }

    /// <summary>Shows an information or error toast.</summary>
    public static void ShowMessage(string language, string message,
        Kind kind = Kind.Info, string? title = null)
        => Present(new ResultToast(language, title ?? "QuameRix", message, kind, null));

    /// <summary>
    /// Shows an informational toast with one button that does something other
    /// than reveal a path — install the update, for instance. The toast stays
    /// up a little longer so the button can be reached.
    /// </summary>
    public static void ShowAction(string language, string message, string actionLabel,
        Action action, string? title = null)
        => Present(new ResultToast(language, title ?? "QuameRix", message,
            Kind.Info, null, action: (actionLabel, action)));

    private static void Present(ResultToast toast)
    {
        // Only one toast is up at a time: the previous one closes before the new one becomes
        // current, so its Closed handler sees another window in current and leaves it alone.
        current?.Close();
        current = toast;
        toast.Open();
    }

    private ResultToast(string language, string title, string detail, Kind kind,
        string? reveal, (string Label, Action Run)? action = null)
    {
        Title = "QuameRix";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = GlassPalette.Text;

        // Park the window off screen before the first frame, until it has
        // been placed.
        Left = Top = -32000;

        Width = 420; SizeToContent = SizeToContent.Height;
        AutomationProperties.SetAutomationId(this, "TorlefenToast");
        // Only the exact code "ar" mirrors the layout; every other language stays left to right.
        FlowDirection = language == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var row = new DockPanel { Margin = new Thickness(18, 12, 12, 12), LastChildFill = true };
        var badge = new TextBlock
        {
            FontFamily = GlassPalette.Icons, FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0),
            Text = kind switch { Kind.Success => Icons.Checkmark, Kind.Error => Icons.ErrorCircle, _ => Icons.Info },
            Foreground = GlassPalette.Frozen(
                kind switch
                {
                    Kind.Success => GlassPalette.Selected,
                    Kind.Error => Color.FromRgb(248, 113, 113),
                    _ => Color.FromRgb(138, 210, 255),
                })
        };
        // Docked children take their edges in the order they are added; the text goes last and
        // fills the space that remains between the badge and the buttons.
        DockPanel.SetDock(badge, Dock.Left); row.Children.Add(badge);

        // The close button carries an icon glyph and no text, so it gets an automation name of its
        // own.
        var close = LinkButton(Icons.Dismiss, GlassPalette.Icons, 12,
            Color.FromArgb(179, 255, 255, 255));
        close.Click += (_, _) => Dismiss();
        AutomationLabel(close, Strings.Get("close", language));
        DockPanel.SetDock(close, Dock.Right); row.Children.Add(close);
        if (reveal is not null)
        {
            var show = LinkButton(Strings.Get("show", language), GlassPalette.Text, 14,
                Color.FromRgb(138, 210, 255));
            show.FontWeight = FontWeights.SemiBold;
            // Reveal runs before Dismiss, so an error toast raised by Reveal is already current
            // when this one goes.
            show.Click += (_, _) => { Reveal(reveal, language); Dismiss(); };
            DockPanel.SetDock(show, Dock.Right); row.Children.Add(show);
        }
        if (action is (var label, var run))
        {
            var install = LinkButton(label, GlassPalette.Text, 14,
                Color.FromRgb(52, 211, 153));
            install.FontWeight = FontWeights.SemiBold;
            AutomationProperties.SetAutomationId(install, "ToastAction");
            // The action runs on the UI thread before the toast dismisses itself; a long action
            // holds the toast open until it returns.
            install.Click += (_, _) => { run(); Dismiss(); };
            DockPanel.SetDock(install, Dock.Right); row.Children.Add(install);
            // An invitation stays up longer. Mouse-over still suspends it.
            timer.Interval = TimeSpan.FromSeconds(12);
        }

        // The title keeps left-to-right flow and is aligned to the reading
        // side, rather than mirroring the whole text column.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title, Foreground = Brushes.White, FontSize = 14,
            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = language == "ar"
                ? HorizontalAlignment.Right : HorizontalAlignment.Left
        });
        text.Children.Add(new TextBlock
        {
            Text = detail,
            Foreground = GlassPalette.Frozen(Color.FromArgb(200, 255, 255, 255)),
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxHeight = 52,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        });
        row.Children.Add(text);

        // Two layers, like every other glass card: the glass backdrop under a
        // translucent tint that carries the content.
        tint = new Border
        {
            CornerRadius = new CornerRadius(28), MinHeight = 56,
            Background = GlassPalette.ToastTint,
            BorderBrush = GlassPalette.ToastBorder, BorderThickness = new Thickness(1),
            Child = row
        };
        glass.CornerRadius = new CornerRadius(28);
        var ui = new Grid
        {
            Margin = new Thickness(16, 10, 16, 22),
            // The whole card — glass and tint together — moves as one object
            // under this transform.
            RenderTransform = slide
        };
        // Glass goes in first so it draws beneath the tint and its content.
        ui.Children.Add(glass);
        ui.Children.Add(tint);
        ui.Effect = GlassPalette.Shadow(30, 8, 0.32);
        Content = ui;
        // Runs once the native handle exists, which is the first moment the window style can be
        // changed; ShowActivated alone covers only the first show.
        SourceInitialized += (_, _) => Native.MakeNoActivateTool(new WindowInteropHelper(this).Handle, false);

        timer.Tick += (_, _) => Dismiss();
        // Hovering stops the countdown and leaving restarts it from the full interval, not from
        // where it paused.
        MouseEnter += (_, _) => timer.Stop();
        MouseLeave += (_, _) => timer.Start();
        // Clears current only if it still points here, so a toast closed by Present cannot wipe
        // out the toast that replaced it.
        Closed += (_, _) => { timer.Stop(); if (current == this) current = null; };
    }

    /// <summary>
    /// Places the toast in the bottom-right corner of the work area on the monitor under the cursor,
    /// shows it without taking focus, slides it up into view and starts the countdown.
    /// </summary>
    private void Open()
    {
        Native.GetCursorPos(out var cursor);
        scale = Native.ScaleAt(cursor);
        var area = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cursor.X, cursor.Y)).WorkingArea;
        // Shown off screen first, so the height that fits the text is known before it is placed.
        Show();
        var width = (int)Math.Ceiling(ActualWidth * scale);
        var height = (int)Math.Ceiling(ActualHeight * scale);
        // The card's own margin keeps it off the corner, so the window sits flush in it.
        physical = new Int32Rect(area.Right - width, area.Bottom - height, width, height);
        Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HwndTopmost, physical.X, physical.Y, 0, 0,
            Native.SwpNoSize | Native.SwpNoActivate | Native.SwpShowWindow);
        // The card rises from just below the window's bottom edge, which clips it until it is in.
        if (plan.Animate)
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(ActualHeight, 0,
                TimeSpan.FromMilliseconds(Motion.BloomMilliseconds)) { EasingFunction = new SpringEase() });
        timer.Start();
    }

    /// <summary>
    /// Stops the countdown, slides the card back down and closes. It lets go of current at once,
    /// so a toast that arrives during the slide does not close this one a second time.
    /// </summary>
    private void Dismiss()
    {
        timer.Stop();
        if (current == this) current = null;
        // A toast that Present already closed has nothing left to slide.
        if (!IsVisible) return;
        if (!plan.Animate) { Close(); return; }
        var away = new DoubleAnimation(ActualHeight, TimeSpan.FromMilliseconds(Motion.HoverMilliseconds)) { EasingFunction = new SpringEase() };
        away.Completed += (_, _) => Close();
        slide.BeginAnimation(TranslateTransform.YProperty, away);
    }

    private static Button LinkButton(string text, FontFamily font, double size, Color color)
    {
        // A flat template for the link ink: no border, no resting fill.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(MarginProperty, new Thickness(10, 6, 10, 6));
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var flat = new ControlTemplate(typeof(Button)) { VisualTree = border };

        return new Button
        {
            Content = text, FontFamily = font, FontSize = size,
            Foreground = GlassPalette.Frozen(color), Template = flat,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Focusable = false
        };
    }

    private static void AutomationLabel(UIElement element, string name)
        => AutomationProperties.SetName(element, name);

    /// <summary>
    /// Reveals a path in Explorer: a folder is opened, a file is selected in
    /// its folder.
    /// </summary>
    public static void Reveal(string path, string language)
    {
        try
        {
            // Arguments as a list, not one string, so the path is passed
            // as its own argument.
            var start = new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            // An existing folder is opened as itself; anything else, including a path that no
            // longer exists, is passed after "/select," so Explorer selects it in its parent
            // folder.
            if (Directory.Exists(path)) start.ArgumentList.Add(path);
            else { start.ArgumentList.Add("/select,"); start.ArgumentList.Add(path); }
            System.Diagnostics.Process.Start(start);
        }
        catch (Exception reason)
        {
            // A failed launch turns into an error toast, which through Present replaces the toast
            // that offered the reveal.
            ShowMessage(language, reason.Message, Kind.Error, Strings.Get("failed", language));
        }
    }

    /// <summary>The kind of notice being shown.</summary>
    public enum Kind { Success, Info, Error }
}
