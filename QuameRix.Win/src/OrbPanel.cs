using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using QuameRix.Core;
using WinMedia = System.Windows.Media;
using WinPoint = System.Windows.Point;

namespace QuameRix.Win;

/// <summary>
/// The status orb's glass panel: a borderless, topmost window holding a link/download row, a drop zone,
/// the tool grid and the recent results. Its scale origin follows the edge the orb sits on.
/// </summary>
internal sealed partial class OrbPanel : Window
{
    public const double PanelWidth = 360;
    private readonly App app;
    private readonly string lang;
    private readonly Border glass = new() { CornerRadius = new CornerRadius(22) };
    private readonly Border tint;
    private readonly Grid root;
    private readonly WinMedia.ScaleTransform zoom = new(1, 1);
    private readonly MotionPlan plan = SystemLook.Plan;
    /// <summary>
    /// The link box stays left-to-right even when the window is mirrored, because links read left
    /// to right.
    /// </summary>
    private readonly TextBox link = new() { MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
    private readonly ComboBox kind = new() { MinWidth = 120, Margin = new Thickness(8, 0, 0, 0) };
    private readonly StackPanel recentSection = new();
    private readonly TextBlock status = new() { Foreground = Navy.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly ProgressBar busy = new() { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
    private bool closing;
    private bool busyRunning;

    /// <summary>
    /// All visible text goes through the language captured at construction, so a language change
    /// shows on the next panel.
    /// </summary>
    private string T(string key) => Strings.Get(key, lang);

    public OrbPanel(App app, OrbEdge edge)
    {
        this.app = app;
        lang = app.Settings.Language;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        Title = "QuameRix";
        FontFamily = GlassPalette.Text;
        Foreground = Navy.Text;
        // The 400 width is PanelWidth (360) plus the root grid's 20 margin on each side (360 + 20
        // + 20), leaving room for the drop shadow.
        Width = 400;
        SizeToContent = SizeToContent.Height;
        Left = Top = -32000;                                     // off-screen: show instantly, nobody sees the snap
        // Only Arabic mirrors the layout.
        FlowDirection = lang == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        AutomationProperties.SetAutomationId(this, "OrbPanel");
        // Dark theme and the studio accent are applied on the window itself.
        ThemeMode = System.Windows.ThemeMode.Dark;
        MicaWindow.ApplyStudioAccent(Resources);
        UIElement content = Build();
        tint = new Border
        {
            CornerRadius = new CornerRadius(22),
            Background = Navy.GlassTint,                                        // the dark glass tint laid over the glass layer
            BorderBrush = GlassPalette.Frozen(System.Windows.Media.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Child = content,
        };
        root = new Grid
        {
            Margin = new Thickness(20),
            RenderTransform = zoom,
            Effect = GlassPalette.Shadow(28.0, 6.0, 0.45),
        };
        // The zoom grows out of the edge the orb sits on. Any edge other than Left, Right or Top
        // scales from the bottom centre.
        root.RenderTransformOrigin = edge switch
        {
            OrbEdge.Left => new WinPoint(0, 0.5),
            OrbEdge.Right => new WinPoint(1, 0.5),
            OrbEdge.Top => new WinPoint(0.5, 0),
            _ => new WinPoint(0.5, 1),
        };
        // The glass layer goes in first so the tint and content draw on top of it.
        root.Children.Add(glass);
        root.Children.Add(tint);
        Content = root;
        // Light-dismiss: clicking elsewhere closes the panel. Suspended while a file dialog or a download is running.
        Deactivated += (_, _) => { if (!busyRunning) CloseAnimated(); };
        // Escape closes the panel (the Windows convention for a light-dismiss popup).
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) CloseAnimated(); };
    }

    private UIElement Build()
    {
        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };

        // Header: brand mark + wordmark on the left, settings + close on the right.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var close = MicaWindow.StudioButton(Icons.Dismiss, WinMedia.Brushes.Transparent, Navy.Muted);
        close.FontFamily = GlassPalette.Icons;
        close.MinWidth = 32;
        close.Margin = new Thickness(0);
        close.Click += (_, _) => CloseAnimated();
        AutomationProperties.SetName(close, T("close"));
        var settings = MicaWindow.StudioButton(Icons.Settings, WinMedia.Brushes.Transparent, Navy.Muted);
        settings.FontFamily = GlassPalette.Icons;
        settings.MinWidth = 32;
        settings.Margin = new Thickness(0);
        // The panel closes before settings open so the two are never shown together.
        settings.Click += (_, _) => { CloseAnimated(); app.OpenSettings(); };
        AutomationProperties.SetName(settings, T("settings"));
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(settings, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(settings);
        var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        titleRow.Children.Add(new System.Windows.Controls.Image { Source = BrandAssets.Mark, Width = 26, Height = 26, Margin = new Thickness(0, 0, 10, 0) });
        titleRow.Children.Add(new TextBlock
        {
            Text = "QuameRix",
            FontFamily = GlassPalette.Display, FontSize = 18, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight,
        });
        header.Children.Add(titleRow);
        panel.Children.Add(header);

        // Link row: type or paste a link, pick the output, download.
        panel.Children.Add(Label(T("orb.link")));
        link.ToolTip = T("orb.link.placeholder");
        AutomationProperties.SetAutomationId(link, "OrbLink");
        // The download actions, built once and reused by the Download button and Enter below.
        var kinds = DownloadActions.All.ToArray();
        // The picker's items are index-aligned with kinds, which is why SelectedIndex can index
        // kinds directly.
        kind.ItemsSource = kinds.Select(a => T(a.Label)).ToArray();
        kind.SelectedIndex = 0;
        // The picker stays pinned to the right, the link box fills the rest.
        var linkRow = new DockPanel();
        DockPanel.SetDock(kind, Dock.Right);
        linkRow.Children.Add(kind);
        linkRow.Children.Add(link);
        panel.Children.Add(linkRow);
        var downloadButton = MicaWindow.StudioButton(T("orb.download"), Navy.Accent, Navy.OnAccent);
        downloadButton.Margin = new Thickness(0, 8, 0, 0);
        downloadButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetAutomationId(downloadButton, "OrbDownload");
        // SelectedIndex is -1 when nothing is selected, so Math.Max falls back to the first action
        // instead of indexing out of range.
        downloadButton.Click += async (_, _) => await Download(kinds[Math.Max(0, kind.SelectedIndex)]);
        // Enter starts a download — same verb as the Download button, same handler.
        link.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Download(kinds[Math.Max(0, kind.SelectedIndex)]); };
        panel.Children.Add(downloadButton);
        panel.Children.Add(busy);
        panel.Children.Add(status);

        // Drop zone with a dashed border: drop files or a link, or click to pick files.
        var dropZone = new Border
        {
            Margin = new Thickness(0, 14, 0, 0),
            Height = 76,
            CornerRadius = new CornerRadius(14),
            Background = Navy.Surface,
            AllowDrop = true,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // The dashed outline is a VisualBrush of a dashed rounded rectangle.
        dropZone.BorderBrush = new System.Windows.Media.VisualBrush
        {
            Visual = new System.Windows.Shapes.Rectangle
            {
                Width = 300, Height = 76, RadiusX = 14, RadiusY = 14,
                Stroke = Navy.Line2, StrokeDashArray = new WinMedia.DoubleCollection { 4.0, 3.0 },
            },
        };
        dropZone.BorderThickness = new Thickness(1.5);
        dropZone.Child = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = Icons.ArrowDownload, FontFamily = GlassPalette.Icons, FontSize = 22, Foreground = Navy.Accent, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = T("orb.drop"), Foreground = Navy.Muted, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center },
            },
        };
        AutomationProperties.SetAutomationId(dropZone, "OrbDrop");
        // Copy is offered only when DropData can read the payload, so unsupported drags show the
        // no-drop cursor.
        dropZone.DragOver += (_, e) => { e.Effects = DropData.Read(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        dropZone.Drop += (_, e) =>
        {
            var payload = DropData.Read(e.Data);
            // A dropped link opens the wheel in download mode, and dropped files open it with no
            // mode.
            if (payload != null) { CloseAnimated(); app.OpenClickWheel(payload, payload.IsLink ? WheelMode.Download : null); }
        };
        // A cancelled picker returns null and leaves the panel open.
        dropZone.MouseLeftButtonUp += (_, _) => { var paths = PickFiles(); if (paths != null) { CloseAnimated(); app.OpenClickWheel(WheelPayload.ForFiles(paths)); } };
        panel.Children.Add(dropZone);

        // Tools: favourites first (text tools left out), then a fixed default set; six at most.
        panel.Children.Add(Label(T("orb.tools"), 16));
        var toolsGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        var favourites = app.Settings.Favourites;
        var defaults = new[] { "compress", "resize", "convert.pdf", "cutout", "ocr", "merge" };
        // Favourites come in ActionRegistry.All order, not the order saved in settings. Default
        // ids that Find cannot resolve are dropped by OfType. DistinctBy keeps the first
        // occurrence, so a favourite that is also a default shows once, in its favourite position.
        var tools = ActionRegistry.All
            .Where(a => favourites.Contains(a.Id))
            .Concat(defaults.Select(ActionRegistry.Find).OfType<ToolAction>())
            .DistinctBy(a => a.Id);
        // Six tools fill the three-column grid in two rows. Extra favourites push defaults out.
        foreach (var tool in tools.Take(6))
        {
            // Convert tools pass their label into a format string, while other tools use their
            // label as a string key.
            var label = tool.Id.StartsWith("convert.") ? Strings.Format("orb.toFormat", lang, tool.Label) : T(tool.Label);
            var pill = new Button
            {
                Height = 64, Margin = new Thickness(3), Padding = new Thickness(4),
                ToolTip = label, Background = Navy.Surface, BorderBrush = Navy.Line,
                Foreground = Navy.Text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            pill.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = tool.Glyph, FontFamily = GlassPalette.Icons, FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = label, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) },
                },
            };
            AutomationProperties.SetAutomationId(pill, "OrbTool." + tool.Id);
            pill.Click += async (_, _) =>
            {
                var paths = PickFiles();
                if (paths == null) return;
                // When the tool rejects the picked files, the panel stays open and shows the
                // message instead of running.
                if (!tool.Accepts(paths)) { status.Text = T("none"); return; }
                // The panel is dismissed before the run is awaited, so it does not sit over the
                // work.
                CloseAnimated();
                await app.Runner.RunAsync(tool, WheelPayload.ForFiles(paths));
            };
            toolsGrid.Children.Add(pill);
        }
        panel.Children.Add(toolsGrid);

        // Recent results, three at most.
        panel.Children.Add(recentSection);
        recentSection.Children.Add(Label(T("recent"), 8));
        foreach (var e in app.Recent.Entries.Take(3))
        {
            // Download results are not in ActionRegistry, so the lookup falls back to the download
            // actions. A null action leaves the row with only the file name and disables
            // run-again.
            var action = ActionRegistry.Find(e.ActionId) ?? DownloadActions.All.FirstOrDefault(x => x.Id == e.ActionId);
            // This uses the first output, then the link, then an empty string. For a link,
            // GetFileName yields its last path segment.
            var file = Path.GetFileName(e.Outputs.FirstOrDefault() ?? e.Link ?? "");
            // Each row: run-again and show buttons on the right, the action and file name on the left.
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var show = MicaWindow.StudioButton(Icons.FolderOpen, WinMedia.Brushes.Transparent, Navy.Muted);
            show.FontFamily = GlassPalette.Icons;
            show.MinWidth = 30;
            show.Margin = new Thickness(0);
            // Show is enabled only when the outputs still exist, which also guards the Outputs[0]
            // access in its handler.
            show.IsEnabled = e.OutputsExist;
            show.ToolTip = T("show");
            show.Click += (_, _) => ResultToast.Reveal(e.Outputs[0], lang);
            var repeat = MicaWindow.StudioButton(Icons.ArrowClockwise, WinMedia.Brushes.Transparent, Navy.Muted);
            repeat.FontFamily = GlassPalette.Icons;
            repeat.MinWidth = 30;
            repeat.Margin = new Thickness(0);
            repeat.IsEnabled = e.CanRerun && action != null;
            repeat.ToolTip = T("recent.again");
            repeat.Click += async (_, _) =>
            {
                // The panel closes even when action is null, although the button is disabled in
                // that case.
                CloseAnimated();
                if (action != null)
                {
                    // A link result is rerun from its link and a file result from its original
                    // inputs, with the saved options.
                    var payload = e.Link != null ? WheelPayload.ForLink(e.Link) : WheelPayload.ForFiles(e.Inputs);
                    await app.Runner.RunAsync(action, payload, null, e.Options);
                }
            };
            DockPanel.SetDock(repeat, Dock.Right);
            DockPanel.SetDock(show, Dock.Right);
            row.Children.Add(repeat);
            row.Children.Add(show);
            row.Children.Add(new TextBlock { Text = (action == null ? "" : T(action.Label) + " · ") + file, FontSize = 12.5, Foreground = Navy.Text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            recentSection.Children.Add(row);
        }
        // The empty-state line appears only when there are no entries at all. The label above it
        // is always added.
        if (!app.Recent.Entries.Any()) recentSection.Children.Add(new TextBlock { Text = T("recent.empty"), Foreground = Navy.Faint, FontSize = 12.5 });

        // Prefill from the clipboard when it holds a link.
        Loaded += (_, _) =>
        {
            // The box is prefilled only when the clipboard text yields a link, so any other text
            // leaves it empty. Focus goes to the box either way, so Enter works at once.
            if (Clipboard.ContainsText()) { var url = Links.Extract(Clipboard.GetText()); if (url != null) link.Text = url; }
            link.Focus();
        };
        return panel;
    }

    /// <summary>
    /// Zooms the panel back toward the orb's edge and fades it, then closes it. Every way out calls
    /// this, often twice in a row (a button closes the panel, then the focus leaving it does), so it
    /// runs once. With motion off the panel simply closes.
    /// </summary>
    public void CloseAnimated()
    {
        if (closing) return;
        closing = true;
        if (!plan.Animate) { Close(); return; }
        DoubleAnimation To(double value) => new(value, TimeSpan.FromMilliseconds(Motion.HoverMilliseconds)) { EasingFunction = new SpringEase() };
        zoom.BeginAnimation(WinMedia.ScaleTransform.ScaleXProperty, To(Motion.BloomStartScale));
        zoom.BeginAnimation(WinMedia.ScaleTransform.ScaleYProperty, To(Motion.BloomStartScale));
        // The fade alone carries the close, so it happens once rather than once per axis.
        var fade = To(0);
        fade.Completed += (_, _) => Close();
        root.BeginAnimation(OpacityProperty, fade);
    }

    private TextBlock Label(string text, double top = 0) => new()
    {
        Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
        Foreground = Navy.Muted, Margin = new Thickness(0, top, 0, 6),
    };

    private string[]? PickFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, CheckFileExists = true };
        // The dialog takes focus and raises Deactivated. The flag keeps that from closing the
        // panel, and the finally block sets it back to whether a link download still runs and
        // calls Activate so the panel holds focus again once the dialog closes, even if
        // ShowDialog throws.
        busyRunning = true;                 // the dialog steals focus; don't treat that as a click-away
        // Only an OK result returns the picked names. Cancel or close returns null.
        try { return dialog.ShowDialog(this) == true ? dialog.FileNames : null; }
        finally { busyRunning = busy.Visibility == Visibility.Visible; Activate(); }
    }

    private async Task Download(ToolAction action)
    {
        var url = Links.Extract(link.Text);
        // An unparseable link shows an error and starts nothing.
        if (url == null) { status.Text = DownloadErrors.Message("dl.link.invalid", null, lang); return; }
        // This suspends light-dismiss for the whole download. The finally block restores it and
        // hides the bar even when the run throws, but the status and link are cleared only on
        // success, so a failed link stays in the box.
        busyRunning = true;
        busy.Visibility = Visibility.Visible;
        status.Text = T("dl.downloading");
        try
        {
            await app.Runner.RunAsync(action, WheelPayload.ForLink(url));
            status.Text = "";
            link.Text = "";
        }
        finally { busyRunning = false; busy.Visibility = Visibility.Collapsed; }
    }
}
