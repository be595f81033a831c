/*
 * Edits the schedule and parallel-download limit of the manager's first queue. The fields are
 * filled from the current schedule, or from defaults when none exists. On save the time fields are
 * validated, the queue is updated, the manager saves, Pump runs, and the dialog closes with a true
 * result. Clock and ParseClock format and parse times with the invariant culture, so text means
 * the same in every UI language.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>جدولة قائمة التحميل: وقتا البدء والإيقاف (HH:mm ثابت الثقافة)، الأيام، ما بعد الانتهاء، والتوازي.</summary>
internal sealed class ScheduleWindow : MicaWindow
{
    public ScheduleWindow(App app, DownloadCenter center) : base(
        app.Settings.Language, Strings.Get("dm.scheduler", app.Settings.Language), 520, 520)
    {
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // Only the first queue is edited; other queues are left as they are.
        DownloadQueue queue = center.Manager.Queues[0];
        Schedule? current = queue.Schedule;

        StackPanel panel = new() { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Heading(T("dm.scheduler"), 22));
        ToggleButton enabled = Toggle(T("dm.schedule.enabled"), current is not null);
        panel.Children.Add(enabled);
        // With no schedule, start defaults to 02:00 and stop is left blank.
        TextBox start = Clock(current?.Start ?? new TimeOnly(2, 0));
        TextBox stop = Clock(current?.Stop);
        panel.Children.Add(Field(T("dm.schedule.start"), start));
        panel.Children.Add(Field(T("dm.schedule.stop"), stop));
        WrapPanel days = new();
        List<(CheckBox Box, DayOfWeek Day)> boxes = [];
        foreach (DayOfWeek day in Enum.GetValues<DayOfWeek>())
        {
            // Every day is ticked when there is no schedule or its day list is empty. Labels use
            // the numeric day, from "day.0" for Sunday to "day.6" for Saturday.
            CheckBox box = new()
            {
                Content = T("day." + (int)day),
                IsChecked = current is null || current.Days.Length == 0 || current.Days.Contains(day),
                Margin = new Thickness(0, 0, 10, 0),
                Foreground = Look.Foreground,
            };
            boxes.Add((box, day));
            days.Children.Add(box);
        }
        panel.Children.Add(Field(T("dm.schedule.days"), days));
        AfterQueue[] afters = Enum.GetValues<AfterQueue>();
        ComboBox after = new()
        {
            ItemsSource = afters.Select(a => T("dm.after." + a)).ToArray(),
            SelectedIndex = Array.IndexOf(afters, current?.After ?? AfterQueue.Nothing),
            MinWidth = 220,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        panel.Children.Add(Field(T("dm.schedule.after"), after));
        // The index is MaxParallel minus one, clamped to 0–5: a stored 8 shows "6" and saving
        // writes 6, while 0 shows "1".
        ComboBox parallel = new()
        {
            ItemsSource = new[] { "1", "2", "3", "4", "5", "6" },
            SelectedIndex = Math.Clamp(queue.MaxParallel - 1, 0, 5),
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Left,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
        };
        panel.Children.Add(Field(T("dm.parallel"), parallel));
        Button save = AccentButton(T("save"));
        Button cancel = PlainButton(T("cancel"));
        save.IsDefault = true;
        cancel.IsCancel = true;
        save.Click += (_, _) =>
        {
            TimeOnly? from = ParseClock(start.Text);
            TimeOnly? to = ParseClock(stop.Text);
            // Blank times are allowed and become null, but non-blank text that fails to parse
            // blocks saving. For example, "" passes while "25:00" fails. The check only runs while
            // the schedule is enabled.
            if (enabled.IsChecked == true
                && ((from is null && start.Text.Trim().Length > 0)
                    || (to is null && stop.Text.Trim().Length > 0)))
            {
                Fail("HH:mm");
                return;
            }

            queue.MaxParallel = parallel.SelectedIndex + 1;
            // A disabled toggle clears the schedule entirely. If no day is ticked, the schedule
            // gets an empty day array.
            queue.Schedule = enabled.IsChecked == true
                ? new Schedule(from, to, boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Day).ToArray(),
                    afters[Math.Max(0, after.SelectedIndex)])
                : null;
            center.Manager.Save();
            center.Pump();
            DialogResult = true;
        };
        StackPanel buttons = Row(save, cancel);
        buttons.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(buttons);
        Content = panel;
    }

    internal static TextBox Clock(TimeOnly? t)
    {
        // Formats with two-digit hours, so 2:00 shows as "02:00"; null gives an empty box.
        return new TextBox
        {
            Text = t?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "",
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Left,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            ToolTip = "HH:mm",
        };
    }

    internal static TimeOnly? ParseClock(string t)
    {
        // The "H:mm" pattern accepts "2:05" as well as "02:05" but needs two minute digits, so
        // "2:5" returns null.
        return TimeOnly.TryParseExact(t.Trim(), "H:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out TimeOnly value)
            ? value : null;
    }
}
