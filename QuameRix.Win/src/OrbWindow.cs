using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using QuameRix.Core;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace QuameRix.Win;

/// <summary>
/// The floating orb: a small glass disc docked on a screen edge that tucks itself into that edge
/// when left alone. A click toggles the orb panel, a drag docks it on another edge, and files or
/// a link dropped on it open the click wheel. It never takes focus from the app in front.
/// </summary>
internal sealed class OrbWindow : Window
{
    private readonly App app;
    private readonly DispatcherTimer hide = new() { Interval = TimeSpan.FromMilliseconds(OrbGeometry.AutoHideMilliseconds) };
    private OrbPanel? panel;
    /// <summary>The orb's top-left corner in physical pixels, and the scale of the monitor it is on.</summary>
    private Native.Point at;
    private double scale = 1;

    public OrbWindow(App app)
    {
        this.app = app;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        AllowDrop = true;
        Title = "QuameRix";
        Width = Height = OrbGeometry.Size;
        Left = Top = -32000;                                     // off-screen until ShowDocked places it
        AutomationProperties.SetAutomationId(this, "OrbWindow");
        AutomationProperties.SetName(this, Strings.Get("orb.panel", app.Settings.Language));
        // The disc is the dark glass tint under the specular edge light, with the brand mark on
        // top. Only the disc takes the mouse; the square's corners are clear and click through.
        var round = new CornerRadius(OrbGeometry.Size / 2);
        Content = new Grid
        {
            Children =
            {
                new Border { CornerRadius = round, Background = Navy.GlassTint, BorderBrush = GlassPalette.CoreBorder, BorderThickness = new Thickness(1) },
                new Border { CornerRadius = round, Background = GlassPalette.Highlight, IsHitTestVisible = false },
                new Image { Source = BrandAssets.Mark, Width = 30, Height = 30, IsHitTestVisible = false },
            },
        };
        SourceInitialized += (_, _) => Native.MakeNoActivateTool(new WindowInteropHelper(this).Handle, false);

        // Left alone, the orb tucks into its edge; it stays out while its panel is open.
        hide.Tick += (_, _) => { hide.Stop(); if (panel is null) Move(Spot(hidden: true)); };
        MouseEnter += (_, _) => Reveal();
        MouseLeave += (_, _) => hide.Start();
        // A drag carries the mouse with it, so a drag arriving over the orb reveals it as well.
        DragEnter += (_, _) => Reveal();
        DragLeave += (_, _) => hide.Start();
        DragOver += (_, e) => { e.Effects = DropData.Read(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        Drop += (_, e) =>
        {
            hide.Start();
            if (DropData.Read(e.Data) is { } payload) app.OpenClickWheel(payload);
        };
        MouseLeftButtonDown += (_, _) =>
        {
            Native.GetCursorPos(out var from);
            // DragMove returns once the button is released; a press that barely moved is a click.
            DragMove();
            Native.GetCursorPos(out var to);
            int dx = to.X - from.X, dy = to.Y - from.Y;
            if (Math.Abs(dx) <= SystemParameters.MinimumHorizontalDragDistance * scale
                && Math.Abs(dy) <= SystemParameters.MinimumVerticalDragDistance * scale)
                TogglePanel();
            else
                Snap(at.X + dx, at.Y + dy);
        };
        Closed += (_, _) => hide.Stop();
    }

    /// <summary>Shows the orb out on its edge; it tucks away once the auto-hide time passes.</summary>
    public void ShowDocked()
    {
        Show();
        Move(Spot(hidden: false));
        hide.Start();
    }

    /// <summary>Opens the panel off the orb, toward the middle of the work area, or closes it when
    /// it is open. A hidden orb comes out first, so the panel opens beside what can be seen.</summary>
    public void TogglePanel()
    {
        if (panel is not null) { ClosePanel(); return; }
        Reveal();
        var edge = app.Settings.OrbEdge;
        var opened = panel = new OrbPanel(app, edge);
        opened.Closed += (_, _) => { panel = null; hide.Start(); };
        // The panel is shown off screen first, so its height is known before it is placed.
        opened.Show();
        var area = Forms.Screen.FromPoint(new Drawing.Point(at.X, at.Y)).WorkingArea;
        var (x, y) = OrbGeometry.Panel(edge, at.X, at.Y, OrbGeometry.Size * scale,
            opened.ActualWidth * scale, opened.ActualHeight * scale, area.Left, area.Top, area.Right, area.Bottom);
        Native.SetWindowPos(new WindowInteropHelper(opened).Handle, Native.HwndTopmost,
            (int)Math.Round(x), (int)Math.Round(y), 0, 0, Native.SwpNoSize | Native.SwpShowWindow);
        opened.Activate();
    }

    public void ClosePanel() => panel?.CloseAnimated();

    private void Reveal()
    {
        hide.Stop();
        Move(Spot(hidden: false));
    }

    /// <summary>
    /// Where the orb goes, in physical pixels: its edge and place along it, on the monitor of the
    /// spot it was last dragged to (the primary monitor until it has been dragged). Also takes
    /// that monitor's scale.
    /// </summary>
    private (double X, double Y) Spot(bool hidden)
    {
        var s = app.Settings;
        var screen = s.OrbScreenX == int.MinValue || s.OrbScreenY == int.MinValue
            ? Forms.Screen.PrimaryScreen!
            : Forms.Screen.FromPoint(new Drawing.Point(s.OrbScreenX, s.OrbScreenY));
        var area = screen.WorkingArea;
        scale = Native.ScaleAt(new Native.Point { X = area.Left + area.Width / 2, Y = area.Top + area.Height / 2 });
        return OrbGeometry.Place(s.OrbEdge, s.OrbAlong, OrbGeometry.Size * scale,
            area.Left, area.Top, area.Right, area.Bottom, hidden);
    }

    private void Move((double X, double Y) spot)
    {
        at = new Native.Point { X = (int)Math.Round(spot.X), Y = (int)Math.Round(spot.Y) };
        var side = (int)Math.Ceiling(OrbGeometry.Size * scale);
        Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HwndTopmost,
            at.X, at.Y, side, side, Native.SwpNoActivate | Native.SwpShowWindow);
    }

    /// <summary>A dragged orb docks on the edge nearest to where it was let go, on that monitor,
    /// and keeps that place: the edge, the place along it and the spot itself.</summary>
    private void Snap(int x, int y)
    {
        ClosePanel();
        var half = OrbGeometry.Size * scale / 2;
        var centre = new Drawing.Point((int)Math.Round(x + half), (int)Math.Round(y + half));
        var area = Forms.Screen.FromPoint(centre).WorkingArea;
        var s = app.Settings;
        (s.OrbEdge, s.OrbAlong) = OrbGeometry.Snap(centre.X, centre.Y, area.Left, area.Top, area.Right, area.Bottom);
        (s.OrbScreenX, s.OrbScreenY) = (centre.X, centre.Y);
        app.Save(s);
        Move(Spot(hidden: false));
        hide.Start();
    }
}
