/*
 * Shows the download jobs held by the center's manager in a sidebar-filtered grid and lets the
 * user add, resume, pause, open, remove and schedule them. Each visible job is wrapped in a JobRow
 * inside the observable rows collection, which the ListView is bound to. Fill rebuilds that
 * collection from Visible() whenever the filter changes or a toolbar action finishes. Between
 * rebuilds, OnChanged (raised by the center's ListChanged) and a one-second timer refresh existing
 * rows in place. Closing the window unsubscribes from the center and stops the timer.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>
/// إدارة التحميلات: شريط جانبي بشرائح التصفية + شبكة بأعمدة ثابتة العرض (GridView).
/// </summary>
internal sealed class DownloadsWindow : MicaWindow
{
    private readonly App app;
    private readonly DownloadCenter center;
    private readonly ObservableCollection<JobRow> rows = [];
    private readonly ListView list;
    private readonly ListBox nav;
    private readonly TextBlock empty;
    private readonly DispatcherTimer refresh;
    /// <summary>
    /// Holds "all", "unfinished", "finished" or "cat." followed by a Category member name;
    /// Visible() interprets it and the sidebar handler sets it.
    /// </summary>
    private string filter = "all";

    /// <summary>الرأس + شريط الأدوات + (الشريط الجانبي | الشبكة).</summary>
    public DownloadsWindow(App app, DownloadCenter center) : base(
        app.Settings.Language, Strings.Get("dm.title", app.Settings.Language), 960, 700)
    {
        MinWidth = 800;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(Color.FromRgb(238, 241, 236));
        this.app = app;
        this.center = center;

        DockPanel root = new();
        StackPanel header = new()
        {
            Margin = new Thickness(28, 18, 28, 14),
        };
        TextBlock title = Heading(T("dm.title"));
        title.Foreground = new System.Windows.Media.SolidColorBrush(Color.FromRgb(27, 46, 43));
        header.Children.Add(title);
        header.Children.Add(Body(T("dm.subtitle")));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        WrapPanel toolbar = new()
        {
            Margin = new Thickness(28, 0, 28, 6),
            FlowDirection = FlowDirection.RightToLeft,
        };
        // Builds an icon-plus-label button, gives it an automation id and a localized automation
        // name, and appends it to the toolbar. Buttons therefore appear in call order, starting
        // from the right because the toolbar flows right-to-left.
        Button Btn(string glyph, string key, Action click, string id)
        {
            Button b = StudioButton("", Look.Card, Look.Foreground, Look.CardBorder);
            b.MinWidth = 0;
            b.Margin = new Thickness(0, 0, 6, 6);
            b.FontWeight = FontWeights.Normal;
            StackPanel sp = new() { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = GlassPalette.Icons,
                FontSize = 15,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Navy.Accent,
            });
            sp.Children.Add(new TextBlock
            {
                Text = T(key),
                VerticalAlignment = VerticalAlignment.Center,
            });
            b.Content = sp;
            AutomationProperties.SetAutomationId(b, id);
            AutomationProperties.SetName(b, T(key));
            b.Click += (_, _) => click();
            toolbar.Children.Add(b);
            return b;
        }
        // Each add dialog is modal, so the window waits here until it closes.
        Btn("\uE710", "dm.add", () => new AddDownloadWindow(app, center, AddDownloadWindow.Mode.Single).ShowDialog(), "dm.add");
        Btn("\uE8FD", "dm.batch", () => new AddDownloadWindow(app, center, AddDownloadWindow.Mode.Batch).ShowDialog(), "dm.add.batch");
        Btn("\uE90B", "dm.playlist", () => new AddDownloadWindow(app, center, AddDownloadWindow.Mode.Playlist).ShowDialog(), "dm.add.playlist");
        // Resume is followed by Pump, while pause is not; Fill then replaces every row, which also
        // clears the list selection.
        Btn("\uE1CC", "dm.resume", () =>
        {
            foreach (var job in Selected())
            {
                center.Manager.Resume(job);
            }
            center.Pump();
            Fill();
        }, "dm.resume");
        Btn("\uE62E", "dm.pause", () =>
        {
            foreach (var job in Selected())
            {
                center.Manager.Pause(job);
            }
            Fill();
        }, "dm.pause");
        Btn("\uE769", "dm.pauseAll", () =>
        {
            // Iterates a copy, so the loop is unaffected if pausing changes the manager's job
            // collection; only running or queued jobs are paused.
            foreach (var job in center.Manager.Jobs.ToList())
            {
                if (job.State is JobState.Running or JobState.Queued)
                {
                    center.Manager.Pause(job);
                }
            }

            Fill();
        }, "dm.pauseAll");
        Btn("\uE8B7", "dm.open", () =>
        {
            // Only the first selected job is used: a completed job reveals its final file, any
            // other job reveals its folder.
            DownloadJob? job = Selected().FirstOrDefault();
            if (job is not null)
            {
                ResultToast.Reveal(job.State == JobState.Completed ? job.FinalPath : job.Folder, Lang);
            }
        }, "dm.open");
        Btn("\uE823", "dm.scheduler", () => new ScheduleWindow(app, center).ShowDialog(), "dm.scheduler");

        ComboBox speed = new()
        {
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Thickness(0, 0, 14, 6),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 110,
        };
        (string Label, long Bytes)[] limits =
        [
            (T("dm.unlimited"), 0L),
            (T("dm.limit.64k"), 64L * 1024),
            (T("dm.limit.256k"), 256L * 1024),
            (T("dm.limit.1m"), 1L << 20),
            (T("dm.limit.4m"), 4L << 20),
        ];
        speed.ItemsSource = limits.Select(l => l.Label);
        // Preselects the entry whose byte rate equals the limiter's current value, where 0 means
        // unlimited; for example 1L << 20 is 1048576 bytes per second. A value missing from the
        // table, such as 500000, gives -1 and falls back to entry 0.
        speed.SelectedIndex = Array.FindIndex(limits, l => l.Bytes == center.Manager.Limiter.BytesPerSecond);
        if (speed.SelectedIndex < 0)
        {
            speed.SelectedIndex = 0;
        }
        // The handler is attached after the initial index is set, so opening the window neither
        // writes the limiter nor saves.
        speed.SelectionChanged += (_, _) =>
        {
            // Math.Max keeps an index of -1 from reaching the array.
            center.Manager.Limiter.BytesPerSecond = limits[Math.Max(0, speed.SelectedIndex)].Bytes;
            center.Manager.Save();
        };
        toolbar.Children.Add(speed);
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        Grid body = new() { Margin = new Thickness(28, 6, 28, 28) };
        // Fixed 160-pixel sidebar column; the grid column takes the remaining width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        nav = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 0, 12, 0),
        };
        (string Tag, string Label)[] filters =
        [
            ("all", T("dm.all")),
            ("unfinished", T("dm.unfinished")),
            ("finished", T("dm.finished")),
            .. Enum.GetValues<Category>().Select(c => ("cat." + c, T("dm.cat." + c))),
        ];
        // A category tag is "cat." plus the enum name, so Visible() strips the four-character
        // prefix with filter[4..] and compares the rest with the job's Category.ToString().
        foreach (var f in filters)
        {
            nav.Items.Add(new ListBoxItem
            {
                Content = f.Label,
                Tag = f.Tag,
                Foreground = Look.Foreground,
                Padding = new Thickness(10, 9, 10, 9),
                Margin = new Thickness(0, 0, 0, 2),
            });
        }
        // Selection events without a tagged ListBoxItem are ignored, which keeps the previous
        // filter.
        nav.SelectionChanged += (_, _) =>
        {
            if (nav.SelectedItem is ListBoxItem item && item.Tag is string tag)
            {
                filter = tag;
                Fill();
            }
        };
        Grid.SetColumn(nav, 0);
        body.Children.Add(nav);

        // شبكة بأعمدة ثابتة العرض.
        list = new ListView
        {
            Background = new System.Windows.Media.SolidColorBrush(Color.FromRgb(253, 254, 252)),
            BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Extended,
            ItemsSource = rows,
            FlowDirection = FlowDirection.RightToLeft,
            View = new GridView { ColumnHeaderContainerStyle = GlassPalette.Style(typeof(GridViewColumnHeader)) },
        };
        Panel.SetZIndex(list, 2);
        GridView view = (GridView)list.View;
        // Builds a fixed-width column whose cell is a one-way bound TextBlock that trims
        // overflowing text with an ellipsis.
        GridViewColumn Column(string header, string path, double width)
        {
            DataTemplate template = new();
            FrameworkElementFactory text = new(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
            // نثبّت اتجاه الخليّة LTR ضمن شبكة RTL
            text.SetValue(FlowDirectionProperty, FlowDirection.LeftToRight);
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            template.VisualTree = text;
            return new GridViewColumn { Header = T(header), Width = width, CellTemplate = template };
        }
        view.Columns.Add(Column("dm.col.name", nameof(JobRow.Name), 230));
        view.Columns.Add(Column("dm.col.status", nameof(JobRow.Status), 170));
        view.Columns.Add(Column("dm.col.progress", nameof(JobRow.Progress), 150));
        view.Columns.Add(Column("dm.col.size", nameof(JobRow.Size), 100));
        view.Columns.Add(Column("dm.col.speed", nameof(JobRow.Speed), 110));
        view.Columns.Add(Column("dm.col.eta", nameof(JobRow.Eta), 100));
        view.Columns.Add(Column("dm.col.added", nameof(JobRow.Added), 140));
        view.Columns.Add(Column("dm.saveTo", nameof(JobRow.Folder), 220));
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is JobRow row)
            {
                // Opens the details window without blocking, so several can be open beside this
                // one.
                new DownloadDetailsWindow(app, center, row.Job).Show();
            }
        };
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete)
            {
                RemoveSelected();
            }
        };

        empty = Body(T("dm.empty"));
        empty.Margin = new Thickness(28, 80, 28, 0);
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Visibility = Visibility.Collapsed;
        Grid.SetColumn(empty, 1);
        body.Children.Add(empty);
        Grid.SetColumn(list, 1);
        body.Children.Add(list);
        root.Children.Add(body);
        // Selecting "all" runs the sidebar handler and therefore Fill, which uses empty and list;
        // both must already be assigned at this point.
        nav.SelectedIndex = 0;

        AllowDrop = true;
        Drop += (_, e) =>
        {
            WheelPayload? payload = DropData.Read(e.Data);
            if (payload is { IsLink: true })
            {
                // A link that Links.Service recognises is added as video, which the API resolves;
                // otherwise the kind is left null for the center to decide.
                center.Add(payload.Link, Links.Service(payload.Link).Length > 0
                    ? DownloadKind.Video : null);
            }
        };

        center.ListChanged += OnChanged;
        // Every second, only rows whose job is Running are refreshed, so idle rows cost nothing.
        refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        refresh.Tick += (_, _) =>
        {
            foreach (var row in rows)
            {
                if (row.Job.State == JobState.Running)
                {
                    row.Refresh();
                }
            }
        };
        refresh.Start();
        // Detaching from ListChanged keeps the center from calling into a closed window.
        Closed += (_, _) =>
        {
            center.ListChanged -= OnChanged;
            refresh.Stop();
        };
        Fill();
        Content = root;
    }

    /// <summary>
    /// If the visible count differs from the row count, the whole list is rebuilt; otherwise each
    /// existing row just refreshes its displayed values.
    /// </summary>
    private void OnChanged()
    {
        if (rows.Count != Visible().Count())
        {
            Fill();
            return;
        }
        foreach (var row in rows)
        {
            row.Refresh();
        }
    }

    /// <summary>
    /// Applies the current filter and orders jobs newest-added first; any unknown filter value
    /// shows every job.
    /// </summary>
    private IEnumerable<DownloadJob> Visible()
    {
        return center.Manager.Jobs
            .Where(j => filter switch
            {
                "unfinished" => j.State != JobState.Completed,
                "finished" => j.State == JobState.Completed,
                _ when filter.StartsWith("cat.") => j.Category.ToString() == filter[4..],
                _ => true,
            })
            .OrderByDescending(j => j.Added);
    }

    /// <summary>
    /// Replaces every row with a new JobRow and shows the empty message only when no job matches.
    /// </summary>
    private void Fill()
    {
        rows.Clear();
        foreach (var job in Visible())
        {
            rows.Add(new JobRow(job, Lang));
        }
        empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>السجلّات المحدّدة.</summary>
    private List<DownloadJob> Selected()
    {
        // Returns a snapshot list, so callers can change jobs without altering the collection
        // being iterated.
        return list.SelectedItems.Cast<JobRow>().Select(r => r.Job).ToList();
    }

    /// <summary>
    /// Confirms and then removes the selected jobs, deleting files only when the checkbox is
    /// ticked; an empty selection or a cancelled dialog changes nothing.
    /// </summary>
    private void RemoveSelected()
    {
        var jobs = Selected();
        if (jobs.Count == 0)
        {
            return;
        }
        CheckBox deleteFile = new()
        {
            Content = T("dm.removeFile"),
            Foreground = Look.Foreground,
        };
        // The message lists at most the first five jobs, using the URL when a job has no file name
        // yet.
        MicaDialog dialog = new(Lang, T("dm.remove"),
            string.Join("\n", jobs.Take(5).Select(j => j.FileName.Length > 0 ? j.FileName : j.Url)), deleteFile, T("dm.remove"));
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        foreach (var job in jobs)
        {
            center.Manager.Remove(job, deleteFile.IsChecked == true);
        }
        Fill();
    }
}
