/*
 * Builds a modal dialog whose controls come from an action's field list, seeded with the action's
 * resolution of the last-used values. Each control writes its string form into Values as it
 * changes, and choice changes re-run UpdateVisibility, which collapses rows whose VisibleWhen
 * key/value pair does not match. On Start, Validate skips hidden fields, trims and stores each
 * visible value, and checks number ranges and the colour field. The first error goes to Fail and
 * the dialog stays open; otherwise DialogResult becomes true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using QuameRix.Core;
using SkiaSharp;

namespace QuameRix.Win;

/// <summary>
/// Modal options dialog generated from the action's declarative field list. Enter ⇒ Start, Esc ⇒ Cancel.
/// Values are kept in <see cref="Values"/> as the controls change and are trimmed and checked on Start.
/// </summary>
internal sealed class OptionsWindow : MicaWindow
{
    private readonly IReadOnlyList<OptionField> fields;
    /// <summary>
    /// Holds the string form of every resolved option, including options whose rows are hidden.
    /// </summary>
    public Dictionary<string, string> Values { get; } = [];
    private readonly Dictionary<string, FrameworkElement> rows = [];

    public OptionsWindow(string language, ToolAction action, IReadOnlyDictionary<string, string> last, int fileCount)
        : base(language, Strings.Get(action.Label, language), 420, 360)
    {
        fields = action.Fields ?? [];
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // Each field's Id must be among the resolved keys, because the controls below read
        // Values[field.Id] with the indexer, which throws on a missing key.
        foreach (var (k, v) in action.Resolve(last)) Values[k] = v;

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Heading(Strings.Get(action.Label, language), 22));
        if (fileCount > 1) panel.Children.Add(Body(Strings.Format("n-files", language, fileCount), secondary: true));

        foreach (var field in fields)
        {
            FrameworkElement control;
            switch (field.Kind)
            {
                case OptionKind.Choice:
                {
                    var choices = field.Choices ?? [];
                    var combo = new ComboBox
                    {
                        ItemsSource = choices.Select(c => T(c.LabelKey)).ToArray(),
                        MinWidth = 300,
                    };
                    // An unknown or stale stored value falls back to the first choice, which Values
                    // then holds too, so Start and visibility see the choice that is shown.
                    combo.SelectedIndex = Math.Max(0, choices.ToList().FindIndex(c => c.Value == Values[field.Id]));
                    if (combo.SelectedIndex >= 0) Values[field.Id] = choices[combo.SelectedIndex].Value;
                    // Only choice changes re-evaluate visibility; toggle and text edits never call
                    // UpdateVisibility.
                    combo.SelectionChanged += (_, _) =>
                    {
                        if (combo.SelectedIndex >= 0)
                        {
                            Values[field.Id] = choices[combo.SelectedIndex].Value;
                            UpdateVisibility();
                        }
                    };
                    control = combo;
                    break;
                }
                case OptionKind.Toggle:
                {
                    var box = new CheckBox
                    {
                        Content = T(field.LabelKey),
                        IsChecked = Values[field.Id] == "true",
                        Foreground = Look.Foreground,
                    };
                    // Stores the same "true"/"false" strings the initial state is read from, where
                    // only an exact "true" counts as checked.
                    box.Click += (_, _) => Values[field.Id] = box.IsChecked == true ? "true" : "false";
                    control = box;
                    break;
                }
                default:
                {
                    var text = new TextBox { Text = Values[field.Id], MinWidth = 300 };
                    // Number fields and the hex, ranges and pattern fields stay left-to-right even
                    // in a right-to-left window, while the rest inherit the window's direction.
                    text.FlowDirection = field.Kind == OptionKind.Number || field.Id is "hex" or "ranges" or "pattern"
                        ? FlowDirection.LeftToRight : FlowDirection;
                    if (field.PlaceholderKey != null) text.ToolTip = T(field.PlaceholderKey);
                    // The raw, untrimmed text is stored; trimming happens only in Validate.
                    text.TextChanged += (_, _) => Values[field.Id] = text.Text;
                    control = text;
                    break;
                }
            }
            // Toggle rows keep their own checkbox label; others get the caption above.
            var wrapped = field.Kind == OptionKind.Toggle ? control : Field(T(field.LabelKey), control);
            // Rows are keyed by Id so UpdateVisibility can find each wrapper; a duplicate Id
            // replaces the earlier entry, whose row is then never shown or hidden.
            rows[field.Id] = wrapped;
            panel.Children.Add(wrapped);
        }

        var start = AccentButton(fileCount > 1 ? Strings.Format("editor.applyAll", language, fileCount) : T("start"));
        // IsDefault makes Enter click Start, and IsCancel lets Esc close the dialog without a true
        // result.
        start.IsDefault = true;
        var cancel = PlainButton(T("cancel"));
        cancel.IsCancel = true;
        var buttons = Row(start, cancel);
        buttons.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(buttons);

        Content = panel;
        // Runs after every row exists, so the initial hidden state matches the seeded values.
        UpdateVisibility();
        start.Click += (_, _) =>
        {
            // On an error the method returns without setting DialogResult, so the window stays
            // open for correction.
            if (Validate() is { } error) { Fail(error); return; }
            DialogResult = true;
        };
    }

    private void UpdateVisibility()
    {
        foreach (var field in fields)
        {
            // Fields without VisibleWhen are never touched and keep their default visibility.
            if (field.VisibleWhen is (var key, var expected) && rows.TryGetValue(field.Id, out var row))
                row.Visibility = Values.GetValueOrDefault(key) == expected ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private string? Validate()
    {
        foreach (var field in fields)
        {
            // Hidden fields are neither trimmed nor checked, so they keep whatever value they
            // already held.
            if (field.VisibleWhen is (var key, var expected) && Values.GetValueOrDefault(key) != expected) continue;
            var value = Values.GetValueOrDefault(field.Id, "").Trim();
            Values[field.Id] = value;
            // Empty input is rejected explicitly because All is true on an empty string; the digit
            // test also rules out signs, decimals and spaces. For example, "12" with Min 1 and Max
            // 10 gives "Label: 1–10 (0-9)".
            if (field.Kind == OptionKind.Number
                && (!value.All(char.IsAsciiDigit) || value.Length == 0
                   || !double.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                   || n < field.Min || n > field.Max))
                return T(field.LabelKey) + ": " + field.Min.ToString(CultureInfo.InvariantCulture) + "–"
                    + field.Max.ToString(CultureInfo.InvariantCulture) + " (0-9)";
            // The sentinel comes back when the text does not parse, so "#12G" yields the "#RRGGBB"
            // hint.
            if (field.Id == "hex" && Imaging.ParseColor(value, SKColorMissing) ==  SKColorMissing) return T(field.LabelKey) + ": #RRGGBB";
        }
        // Null means every visible field passed.
        return null;
    }

    // Sentinel fallback so an unparsable colour can be told apart from a parsed one.
    private static readonly SKColor SKColorMissing = new(1, 2, 3, 4);
}
