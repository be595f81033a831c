/*
 * Shows a live details window for one download job. It has a text block with the job's URL,
 * folder, size, status, speed, ETA, added time and resumability, a row of action buttons, and a
 * scrolling list of per-segment progress bars. A dispatcher timer rebuilds the text and the bars
 * every 600 ms from the job's current state, and closing the window stops the timer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuameRix.Core;

namespace QuameRix.Win;

internal sealed class DownloadDetailsWindow : MicaWindow
{
    public DownloadDetailsWindow(App app, DownloadCenter center, DownloadJob job)
        : base(app.Settings.Language, new JobRow(job, app.Settings.Language).Name, 720, 720)
    {
        var root = new DockPanel { Margin = new Thickness(24, 64, 24, 24) };
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // Builds a localized button, wires its click to the given action and appends it to the
        // button row, so buttons appear in call order.
        Button Btn(string key, Action action)
        {
            var b = new Button { Content = T(key), Margin = new Thickness(0, 0, 8, 0), Height = 32 };
            b.Click += (_, _) => action();
            buttons.Children.Add(b);
            return b;
        }
        Btn("dm.pause", () => center.Manager.Pause(job));
        Btn("dm.resume", () => { center.Manager.Resume(job); center.Pump(); });
        Btn("dm.copyLink", () => Clipboard.SetText(job.Url));
        // A completed job reveals its final file; a job in any other state reveals its target
        // folder.
        Btn("dm.folder", () => ResultToast.Reveal(job.State == JobState.Completed ? job.FinalPath : job.Folder, Lang));
        var segments = new StackPanel(); DockPanel.SetDock(info, Dock.Top); DockPanel.SetDock(buttons, Dock.Bottom);
        // The docked children go in first so the ScrollViewer, as the last child, fills the
        // remaining space.
        root.Children.Add(buttons); root.Children.Add(info); root.Children.Add(new ScrollViewer { Content = segments });
        Content = root;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        void Update()
        {
            var row = new JobRow(job, Lang);
            info.Text = string.Join("\n",
                $"{T("dm.url")}: {job.Url}",
                $"{T("dm.saveTo")}: {job.Folder}",
                $"{T("dm.col.size")}: {row.Size}",
                $"{T("dm.col.status")}: {row.Status}",
                $"{T("dm.col.speed")}: {row.Speed}   {T("dm.col.eta")}: {row.Eta}",
                $"{T("dm.col.added")}: {row.Added}",
                job.Resumable ? T("dm.resumable") : T("dm.notResumable"));
            segments.Children.Clear();
            // Segment bars are rebuilt from scratch on every tick, ordered by start offset and
            // capped at 16.
            foreach (var s in job.Segments.OrderBy(s => s.Start).Take(16))
            {
                var bar = new ProgressBar { Height = 6, Margin = new Thickness(0, 3, 0, 3) };
                // An open-ended segment (End is long.MaxValue) uses its done bytes as the maximum,
                // so its bar reads full. Otherwise the maximum is the range length, at least 1:
                // Start 100, End 600 and Done 250 give Maximum 500 and Value 250.
                bar.Maximum = Math.Max(1, s.End == long.MaxValue ? Math.Max(1, s.Done) : s.End - s.Start);
                bar.Value = Math.Min(s.Done, s.End - s.Start);
                segments.Children.Add(bar);
            }
        }
        // Update also runs once right away, so the window is filled before the first tick.
        timer.Tick += (_, _) => Update(); timer.Start(); Update(); Closed += (_, _) => timer.Stop();
    }
}
