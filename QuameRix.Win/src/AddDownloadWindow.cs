using System.Windows;
using System.Windows.Controls;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>Adds downloads from the Downloads window: one link, a batch with one link per line, or a playlist whose
/// every item is added. Each link goes through <see cref="Links.Extract"/> first.</summary>
internal sealed class AddDownloadWindow : MicaWindow
{
    public enum Mode { Single, Batch, Playlist }

    public AddDownloadWindow(App app, DownloadCenter center, Mode mode) : base(
        app.Settings.Language, Strings.Get(TitleKey(mode), app.Settings.Language), 560, 420)
    {
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        StackPanel panel = new() { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Heading(T(TitleKey(mode)), 22));
        // Links read left to right whatever the window's direction. A batch box takes Enter as a
        // new line, so Enter starts only from the one-line boxes.
        TextBox box = new() { MinWidth = 460, FlowDirection = FlowDirection.LeftToRight };
        if (mode == Mode.Batch)
        {
            box.AcceptsReturn = true;
            box.Height = 180;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            box.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        panel.Children.Add(Field(T("dm.url"), box));
        if (mode != Mode.Single)
            panel.Children.Add(Body(T(mode == Mode.Batch ? "dm.batch.hint" : "dm.playlist.hint"), secondary: true, size: 12.5));

        // A playlist needs a media kind, so only single links and batches offer the plain file,
        // which has no API kind.
        bool withFile = mode != Mode.Playlist;
        IReadOnlyList<ToolAction> kinds = DownloadActions.All;
        ComboBox kind = new()
        {
            ItemsSource = (withFile ? new[] { T("dm.kind.file") } : []).Concat(kinds.Select(a => T(a.Label))).ToArray(),
            SelectedIndex = 0, MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left,
        };
        panel.Children.Add(Field(T("dm.kind"), kind));
        DownloadKind? Kind()
        {
            int index = kind.SelectedIndex - (withFile ? 1 : 0);
            return index < 0 ? null : DownloadActions.Kind(kinds[index].Id);
        }

        Button start = AccentButton(T("dm.startNow"));
        start.IsDefault = true;
        Button cancel = PlainButton(T("cancel"));
        cancel.IsCancel = true;
        StackPanel buttons;
        if (mode == Mode.Playlist)
        {
            // Every item of a playlist goes to the Main queue and starts, so there is no queue or
            // later to choose.
            CancellationTokenSource closing = new();
            Closed += (_, _) => closing.Cancel();
            start.Click += async (_, _) =>
            {
                if (Links.Extract(box.Text) is not { } link) { Fail(T("dm.noLink")); return; }
                // The button stays disabled while the list is fetched, so a second click cannot add
                // the playlist twice.
                start.IsEnabled = false;
                try
                {
                    await center.AddPlaylistAsync(link, Kind()!.Value, closing.Token);
                    DialogResult = true;
                }
                // Closing the window cancels the fetch and nothing is added.
                catch (OperationCanceledException) { }
                catch (DownloadException ex) { Fail(ex.Text); start.IsEnabled = true; }
            };
            buttons = Row(start, cancel);
        }
        else
        {
            ComboBox queue = new()
            {
                ItemsSource = center.Manager.Queues.Select(q => q.Name).ToArray(),
                SelectedIndex = 0, MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left,
            };
            panel.Children.Add(Field(T("dm.queue"), queue));
            void Add(bool now)
            {
                // A batch line with no link is skipped. Only a box with no link at all is refused.
                string[] links = (mode == Mode.Batch ? box.Text.Split('\n') : [box.Text]).Select(Links.Extract).OfType<string>().ToArray();
                if (links.Length == 0) { Fail(T("dm.noLink")); return; }
                foreach (string link in links) center.Add(link, Kind(), (string)queue.SelectedItem, now);
                DialogResult = true;
            }
            start.Click += (_, _) => Add(true);
            Button later = PlainButton(T("dm.later"));
            later.Click += (_, _) => Add(false);
            buttons = Row(start, later, cancel);
        }
        buttons.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>The window's title key, which also heads it.</summary>
    private static string TitleKey(Mode mode) => mode switch
    {
        Mode.Batch => "dm.batch",
        Mode.Playlist => "dm.playlist",
        _ => "dm.add",
    };
}
