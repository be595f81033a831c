/*
 * Builds a settings dialog with a navigation list on the left and a page host on the right, where
 * each list entry maps an id to a builder that creates its page from a private copy of the user's
 * settings. Choosing an entry rebuilds that page from the copy, so edits survive switching pages;
 * the controls write straight into the copy through their event handlers. OK validates the copy,
 * hands it to the caller's save callback and closes, while a validation or write failure keeps the
 * window open with a message. The licence page is the exception: its sign-in, activation and
 * sign-out act at once on the application's licence service rather than on the copy, so Cancel
 * does not undo them. Static members publish the modifier combinations offered for shortcuts and a
 * registry through which other code adds pages.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using QuameRix.Core;
using Microsoft.Win32;

namespace QuameRix.Win;

/// <summary>A navigable settings window. Changes apply when you click OK.</summary>
internal sealed class SettingsWindow : MicaWindow
{
    /// <summary>
    /// The working copy every page edits; only Commit passes it on, and closing any other way
    /// simply drops it.
    /// </summary>
    private readonly UserSettings draft;
    /// <summary>
    /// Receives the validated copy; the window itself never stores settings anywhere.
    /// </summary>
    private readonly Action<UserSettings> save;
    /// <summary>
    /// Its content is replaced with a freshly built page on every navigation change.
    /// </summary>
    private readonly ContentControl page = new();
    /// <summary>
    /// Maps a section id to the builder of its page. A later Add with an id already present
    /// replaces the builder, but a second navigation item is still added, so both items then open
    /// the later page.
    /// </summary>
    private readonly Dictionary<string, Func<UIElement>> sections = new();
    /// <summary>
    /// Each item carries its section id in Tag, which the SelectionChanged handler reads back to
    /// find the builder.
    /// </summary>
    private readonly ListBox nav = new() { Width = 160, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };

    /// <summary>
    /// Every page is wrapped in one of these, so a long page scrolls vertically and the scrollbar
    /// appears only when it is needed.
    /// </summary>
    private static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Padding = new Thickness(24, 20, 24, 8)
    };

    /// <summary>Opens on <paramref name="section"/> ("pro" from the tray and the gate) when it names one, otherwise on
    /// General. Every page edits a copy of the settings, so Cancel leaves them as they were.</summary>
    public SettingsWindow(UserSettings settings, Action<UserSettings> save, string? section)
        : base(settings.Language, Strings.Get("settings", settings.Language), 860, 640)
    {
        // A JSON round trip copies the collections too, so nothing the pages change reaches the
        // live settings before Commit.
        draft = System.Text.Json.JsonSerializer.Deserialize<UserSettings>(System.Text.Json.JsonSerializer.Serialize(settings))!;
        // Kept for Commit, which calls it only after the copy has validated.
        this.save = save;

        // Each built-in page is titled by its "section." key and each extension by its own title.
        // A page is built afresh from the draft each time it is chosen.
        void Add(string id, string title, Func<UIElement> build)
        {
            // Indexer assignment rather than Dictionary.Add, so a repeated id overwrites the
            // earlier builder instead of throwing.
            sections[id] = build;
            // Content is the shown, translated title; Tag is the id the selection handler looks
            // up.
            nav.Items.Add(new ListBoxItem { Content = title, Tag = id, Foreground = Look.Foreground, Padding = new Thickness(10, 9, 10, 9), Margin = new Thickness(0, 0, 0, 2) });
        }
        Add("general", T("section.general"), General);
        Add("shortcuts", T("section.shortcuts"), Shortcuts);
        Add("petals", T("section.petals"), Petals);
        Add("downloads", T("section.downloads"), DownloadsSection);
        Add("pro", T("section.pro"), ProSection);
        Add("about", T("section.about"), About);
        // An extension's title is both its section id and the string key passed to T. Its builder
        // gets this window and the same draft, so what it edits is saved by OK and dropped by
        // Cancel like any built-in page.
        foreach (var (title, build) in Extensions) Add(title, T(title), () => build(this, draft));
        // No page is cached: the previous element tree is discarded and the chosen page is
        // rebuilt, which is harmless because every control reads its starting value from the
        // draft.
        nav.SelectionChanged += (_, _) =>
        {
            // A null selection or an item without a string Tag matches nothing, so the current
            // page stays.
            if (nav.SelectedItem is ListBoxItem { Tag: string id }) page.Content = Scroll(sections[id]());
        };

        // OK goes through Commit, which may keep the window open.
        Button ok = AccentButton(T("save"));
        ok.Click += (_, _) => Commit();
        Button cancel = PlainButton(T("cancel"));
        // Closing here drops the draft, so the settings passed in stay exactly as they were.
        cancel.Click += (_, _) => Close();
        StackPanel buttons = Row(ok, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(24, 8, 24, 16);

        // The DockPanel lays children out in the order they are added: the buttons docked at the
        // bottom span the full width, the navigation list then takes the left edge above them, and
        // the page, added last, fills what remains.
        DockPanel root = new();
        // Docking must be set before the buttons are added so they reserve the bottom strip first.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        nav.Margin = new Thickness(12, 20, 0, 12);
        DockPanel.SetDock(nav, Dock.Left);
        root.Children.Add(nav);
        // Added last with no dock, so it receives the remaining space.
        root.Children.Add(page);
        Content = root;

        // An unknown or missing section opens the first page. Selecting fires SelectionChanged,
        // which builds it.
        nav.SelectedItem = nav.Items.Cast<ListBoxItem>().FirstOrDefault(item => (string)item.Tag == section) ?? nav.Items[0];
    }

    /// <summary>Settings that cannot be saved say so rather than close silently.</summary>
    private void Commit()
    {
        // Validate runs first so an invalid draft never reaches save, and Close runs only after
        // save returns, so a save that throws leaves the window open with every edit intact. The
        // exception message goes through T, so messages are treated as string keys. Exceptions of
        // any other type are not caught here.
        try { draft.Validate(); save(draft); Close(); }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { Fail(T(ex.Message)); }
    }

    /// <summary>
    /// Language, on/off switches and the output folder, each writing into the draft as it changes.
    /// </summary>
    private UIElement General()
    {
        StackPanel panel = new();
        panel.Children.Add(Heading(T("section.general")));
        StackPanel group = new();

        // Index 1 stands for "ar" and anything else for "en": a stored code other than "ar" shows
        // as English, and choosing it writes "en".
        ComboBox language = new()
        {
            ItemsSource = new[] { "English", "العربية" },
            SelectedIndex = draft.Language == "ar" ? 1 : 0,
            MinWidth = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The starting SelectedIndex is set in the initializer before this handler exists, so only
        // a real choice writes the draft.
        language.SelectionChanged += (_, _) => draft.Language = language.SelectedIndex == 1 ? "ar" : "en";
        group.Children.Add(Field(T("language"), language));

        // Toggles write on Click rather than on Checked, so setting their starting state never
        // touches the draft; IsChecked == true turns a null state into false.
        ToggleButton enabled = Toggle(T("enabled"), draft.Enabled);
        enabled.Click += (_, _) => draft.Enabled = enabled.IsChecked == true;
        group.Children.Add(enabled);

        ToggleButton startup = Toggle(T("startup"), draft.StartWithWindows);
        startup.Click += (_, _) => draft.StartWithWindows = startup.IsChecked == true;
        group.Children.Add(startup);

        ToggleButton orb = Toggle(T("orb.show"), draft.OrbEnabled);
        orb.Click += (_, _) => draft.OrbEnabled = orb.IsChecked == true;
        group.Children.Add(orb);

        panel.Children.Add(Card(group));

        StackPanel files = new();
        // It is an absolute path, so it gets an absolute flow of its own.
        TextBox output = new() { Text = draft.OutputFolder ?? "", FlowDirection = FlowDirection.LeftToRight, MinWidth = 360 };
        // Empty or whitespace-only text stores null; anything else is stored trimmed, so "  C:\Out
        // " becomes "C:\Out".
        output.TextChanged += (_, _) => draft.OutputFolder = string.IsNullOrWhiteSpace(output.Text) ? null : output.Text.Trim();
        Button browse = PlainButton(T("browse"));
        browse.Click += (_, _) =>
        {
            OpenFolderDialog dialog = new();
            // The dialog only fills the text box; the TextChanged handler above is what carries
            // the folder into the draft.
            if (dialog.ShowDialog(this) == true) output.Text = dialog.FolderName;
        };
        files.Children.Add(Field(T("output"), Row(output, browse)));
        files.Children.Add(Body(T("defaults"), secondary: true, size: 12.5));
        panel.Children.Add(Card(files));

        return panel;
    }

    /// <summary>
    /// Three modifier groups followed by two single-hotkey choices, all written into the draft on
    /// selection.
    /// </summary>
    private UIElement Shortcuts()
    {
        StackPanel panel = new();
        panel.Children.Add(Heading(T("section.shortcuts")));
        StackPanel body = new();

        // Lists every entry of Combinations by its Describe text and selects the current value's
        // index; a value not in the list gives IndexOf -1, so nothing is selected. It adds its own
        // field to the page, and the returned combo is not used by the callers.
        ComboBox Keys(string label, Modifiers selected, Action<Modifiers> set)
        {
            ComboBox combo = new()
            {
                ItemsSource = Combinations.Select(Describe).ToArray(),
                SelectedIndex = Array.IndexOf(Combinations, selected),
                MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight
            };
            // A cleared selection reports -1 and is ignored; otherwise the index maps straight
            // back into Combinations because ItemsSource was built from it in the same order.
            combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) set(Combinations[combo.SelectedIndex]); };
            body.Children.Add(Field(T(label), combo));
            return combo;
        }
        Keys("convert", draft.ConvertKeys, value => draft.ConvertKeys = value);
        Keys("tools", draft.ToolsKeys, value => draft.ToolsKeys = value);
        Keys("sharing", draft.ShareKeys, value => draft.ShareKeys = value);

        body.Children.Add(Body(T("intro"), secondary: true, size: 12.5));
        // An empty preset is shown as the translated "off" label; the array keeps Hotkey.Presets'
        // order, so an index picked in either combo maps back to the matching preset.
        string[] options = Hotkey.Presets.Select(p => p.Length == 0 ? T("hotkey.off") : p).ToArray();

        // An unknown stored hotkey gives IndexOf -1, which Math.Max turns into 0: the first preset
        // is shown, but the draft keeps its old value until the user actually picks one.
        ComboBox clip = new()
        {
            ItemsSource = options, SelectedIndex = Math.Max(0, Array.IndexOf(Hotkey.Presets, draft.ClipboardHotkey)),
            MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight
        };
        clip.SelectionChanged += (_, _) =>
        {
            // Same index mapping as the clipboard combo, writing the orb hotkey instead.
            if (clip.SelectedIndex >= 0) draft.ClipboardHotkey = Hotkey.Presets[clip.SelectedIndex];
        };
        body.Children.Add(Field(T("clipboard.hotkey"), clip));

        ComboBox orbKey = new()
        {
            ItemsSource = options, SelectedIndex = Math.Max(0, Array.IndexOf(Hotkey.Presets, draft.OrbHotkey)),
            MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight
        };
        orbKey.SelectionChanged += (_, _) =>
        {
            if (orbKey.SelectedIndex >= 0) draft.OrbHotkey = Hotkey.Presets[orbKey.SelectedIndex];
        };
        body.Children.Add(Field(T("orb.hotkey"), orbKey));

        panel.Children.Add(Card(body));
        return panel;
    }

    /// <summary>Names a combination as its keys joined by " + " ("Ctrl + Shift").</summary>
    internal static string Describe(Modifiers modifiers)
        => string.Join(" + ", new[] { (Modifiers.Ctrl, "Ctrl"), (Modifiers.Shift, "Shift"), (Modifiers.Alt, "Alt") }
            .Where(part => modifiers.HasFlag(part.Item1)).Select(part => part.Item2));

    /// <summary>The combinations offered for each group of shortcuts.</summary>
    internal static readonly Modifiers[] Combinations = [Modifiers.Shift, Modifiers.Alt, Modifiers.Ctrl, Modifiers.Shift | Modifiers.Alt, Modifiers.Ctrl | Modifiers.Shift, Modifiers.Ctrl | Modifiers.Alt, Modifiers.Ctrl | Modifiers.Shift | Modifiers.Alt];

    /// <summary>
    /// One card per wheel mode, each listing its actions with a favourite star, move arrows and an
    /// on/off toggle.
    /// </summary>
    private UIElement Petals()
    {
        StackPanel panel = new();
        panel.Children.Add(Heading(T("section.petals")));
        panel.Children.Add(Body(T("petals.hint"), secondary: true, size: 12.5));

        // The four modes shown and the order of their cards on the page.
        foreach (WheelMode mode in new[] { WheelMode.Convert, WheelMode.Tools, WheelMode.Share, WheelMode.Download })
        {
            StackPanel group = new();
            // The heading key comes from the mode name in lower case, so WheelMode.Share
            // reads "mode.share".
            group.Children.Add(new TextBlock { Text = T("mode." + mode.ToString().ToLowerInvariant()), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), Foreground = Look.Foreground });
            StackPanel list = new();
            group.Children.Add(list);

            // Rebuilds the rows of this card from scratch; every star and arrow handler changes
            // the draft and then calls it, so the new order and stars show at once.
            void Build()
            {
                list.Children.Clear();
                // The Download mode lists its own actions; every other mode takes the registry's
                // actions whose Mode matches.
                IEnumerable<ToolAction> source = mode == WheelMode.Download ? DownloadActions.All : ActionRegistry.All.Where(a => a.Mode == mode);
                // The displayed order comes from the favourites and the order saved for this mode,
                // both read from the draft.
                IReadOnlyList<ToolAction> ordered = PetalOrdering.Apply(source, draft.Favourites, draft.OrderFor(mode));
                foreach (ToolAction action in ordered)
                {
                    // Copied into a local so each row's handlers keep that row's id.
                    string id = action.Id;
                    DockPanel row = new() { Margin = new Thickness(0, 2, 0, 2) };
                    Button star = IconButton(Icons.Star, T("favourite"), draft.Favourites.Contains(id) ? Navy.Gold : Look.Secondary);
                    // Remove returns false when the id is absent, so one call toggles: a favourite
                    // is removed, anything else is added.
                    star.Click += (_, _) => { if (!draft.Favourites.Remove(id)) draft.Favourites.Add(id); Build(); };
                    Button up = IconButton(Icons.ChevronUp, T("move-up"), Look.Secondary);
                    // Move works on this build's displayed list, so the whole shown sequence, with
                    // this one action shifted by one place, is stored under the mode's enum name
                    // (for example "Share").
                    up.Click += (_, _) => { draft.PetalOrder[mode.ToString()] = PetalOrdering.Move(ordered, id, -1); Build(); };
                    Button down = IconButton(Icons.ChevronDown, T("move-down"), Look.Secondary);
                    down.Click += (_, _) => { draft.PetalOrder[mode.ToString()] = PetalOrdering.Move(ordered, id, 1); Build(); };
                    // Docked right in the order down, up, star: the first docked child takes the
                    // far right, so the row reads star, up, down from left to right, and the
                    // toggle added afterwards fills the space on the left.
                    foreach (Button arrow in new[] { down, up, star }) { DockPanel.SetDock(arrow, Dock.Right); row.Children.Add(arrow); }

                    // Labels of "convert." actions are shown as they are; every other label is a
                    // string key translated through T.
                    string label = action.Id.StartsWith("convert.") ? action.Label : T(action.Label);
                    // The draft keeps a list of disabled ids, so an action missing from it,
                    // including one never seen before, starts switched on.
                    ToggleButton check = Toggle(label, !draft.DisabledPetals.Contains(id));
                    check.Click += (_, _) =>
                    {
                        // No rebuild is needed here because switching a petal on or off changes
                        // neither the order nor the stars.
                        if (check.IsChecked == true) draft.DisabledPetals.Remove(id);
                        else draft.DisabledPetals.Add(id);
                    };
                    row.Children.Add(check);
                    list.Children.Add(row);
                }
            }
            // The first build fills the card before it is added to the page.
            Build();
            panel.Children.Add(Card(group));
        }
        return panel;
    }

    /// <summary>A small flat button whose whole face is a glyph. The name rides along as the button's tooltip and
    /// automation name: a glyph with no accessible name is an unlabelled control to a screen reader.</summary>
    private Button IconButton(string glyph, string name, System.Windows.Media.Brush color)
    {
        // Transparent background, so only the glyph in the given colour is visible.
        Button button = StudioButton(glyph, Brushes.Transparent, color);
        // The glyph is a character drawn in the icon font, which is why the font is set after
        // creation.
        button.FontFamily = GlassPalette.Icons;
        button.FontSize = 14;
        button.MinWidth = 36;
        button.Margin = new Thickness(2, 0, 2, 0);
        button.ToolTip = name;
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>Where downloads land and how many connections each one uses.</summary>
    private UIElement DownloadsSection()
    {
        StackPanel panel = new();
        panel.Children.Add(Heading(T("section.downloads")));
        StackPanel group = new();

        // Same absolute flow as the output folder field; the tooltip shows the default Downloads folder.
        TextBox folder = new() { Text = draft.DownloadFolder, FlowDirection = FlowDirection.LeftToRight, MinWidth = 360, ToolTip = Native.DownloadsFolder() };
        // Stored trimmed; unlike the output folder, blank text is kept as an empty string rather
        // than null.
        folder.TextChanged += (_, _) => draft.DownloadFolder = folder.Text.Trim();
        Button browse = PlainButton(T("browse"));
        browse.Click += (_, _) =>
        {
            OpenFolderDialog dialog = new();
            if (dialog.ShowDialog(this) == true) folder.Text = dialog.FolderName;
        };
        group.Children.Add(Field(T("dm.saveTo"), Row(folder, browse)));

        ToggleButton categories = Toggle(T("dm.categoryFolders"), draft.CategoryFolders);
        categories.Click += (_, _) => draft.CategoryFolders = categories.IsChecked == true;
        group.Children.Add(categories);

        // The only connection counts offered.
        ComboBox connections = new()
        {
            ItemsSource = new[] { "1", "2", "4", "8", "12", "16" }, MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight
        };
        // Matches the stored count by its invariant string form; a count not in the list, say 3,
        // leaves nothing selected.
        connections.SelectedItem = draft.Connections.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // In that case index 3 ("8") is shown, but the draft keeps 3 until the user picks, because
        // the change handler is attached only afterwards.
        if (connections.SelectedIndex < 0) connections.SelectedIndex = 3;
        // Every item is a numeric string, so the parse always receives a number from the list.
        connections.SelectionChanged += (_, _) => draft.Connections = int.Parse((string)connections.SelectedItem, System.Globalization.CultureInfo.InvariantCulture);
        group.Children.Add(Field(T("dm.connections"), connections));

        ToggleButton catcher = Toggle(T("dm.catcher"), draft.ClipboardCatcher);
        catcher.Click += (_, _) => draft.ClipboardCatcher = catcher.IsChecked == true;
        group.Children.Add(catcher);

        ToggleButton protocol = Toggle(T("dm.protocol"), draft.RegisterProtocol);
        // The window only records the choice in the draft.
        protocol.Click += (_, _) => draft.RegisterProtocol = protocol.IsChecked == true;
        group.Children.Add(protocol);

        panel.Children.Add(Card(group));
        return panel;
    }

    /// <summary>
    /// The licence and account page. Unlike the other pages it acts immediately on the
    /// application's licence service, and Refresh keeps every panel, button and text in step with
    /// that service after each action.
    /// </summary>
    private UIElement ProSection()
    {
        App app = App.Instance!;
        LicenseService license = app.License;
        StackPanel panel = new();
        NoticeCards(panel);
        StackPanel group = new();
        Border badge = new() { Background = Navy.Gold, CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = "PRO", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Navy.Page } };
        // A free-for-everyone policy counts only while the user is not Pro; it hides the badge,
        // switches to the free wording and makes the action buttons plain instead of accented.
        bool everythingFree = license.CurrentPolicy.EverythingFree && !license.IsPro;
        if (!everythingFree)
            group.Children.Add(badge);
        TextBlock heading = Heading(T(everythingFree ? "pro.titleFree" : "pro.title"));
        // With no badge above it the heading needs no top gap.
        heading.Margin = new Thickness(0, everythingFree ? 0 : 12, 0, 6);
        group.Children.Add(heading);
        group.Children.Add(Body(T(everythingFree ? "pro.bodyFree" : "pro.body"), secondary: true));
        // Left empty here; Refresh writes the licence state into it.
        TextBlock status = Body("");
        status.Margin = new Thickness(0, 12, 0, 0);

        // Account first, offline licences second: a signed-in installation has no serial to type, and the two share one
        // status line so the user sees one state, not two.
        TextBox serial = new() { FlowDirection = FlowDirection.LeftToRight, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 15, MinWidth = 380, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = T("pro.serialHint") };
        System.Windows.Automation.AutomationProperties.SetAutomationId(serial, "pro.serial");
        Button activate = everythingFree ? PlainButton(T("pro.activate")) : AccentButton(T("pro.activate"));
        activate.Margin = new Thickness(0, 10, 8, 0);
        System.Windows.Automation.AutomationProperties.SetAutomationId(activate, "pro.activate");
        Button deactivate = PlainButton(T("lic.deactivate"));
        deactivate.Margin = new Thickness(0, 10, 8, 0);
        TextBlock message = Body("", secondary: true, size: 12.5);
        Button subscribe = StudioButton(T("pro.subscribe"), Brushes.Transparent, Navy.Gold, Navy.Gold);
        subscribe.Margin = new Thickness(0, 14, 8, 0);
        // OpenLink ignores any address that is not https.
        subscribe.Click += (_, _) => OpenLink(LicenseConfig.Pricing);
        Button manage = PlainButton(T("pro.manage"));
        manage.Margin = new Thickness(0, 14, 8, 0);
        // Refresh hides this button when there is no portal, and the click checks again before
        // opening.
        manage.Click += (_, _) => { if (license.Portal is { } p) OpenLink(p); };
        TextBlock device = Body(Strings.Format("pro.device", Lang, Environment.MachineName), secondary: true, size: 12);

        // The email and password are typed on the site that shows the code: nothing here accepts them, so nothing has
        // to guard or forget them.
        Button signin = everythingFree ? PlainButton(T("acct.signin")) : AccentButton(T("acct.signin"));
        signin.HorizontalAlignment = HorizontalAlignment.Left;
        signin.Margin = new Thickness(0, 12, 0, 0);
        System.Windows.Automation.AutomationProperties.SetAutomationId(signin, "pro.signin");

        TextBlock waiting = Body(T("acct.waiting"), secondary: true, size: 12.5);
        waiting.Margin = new Thickness(0, 10, 0, 4);
        TextBlock code = new()
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = Navy.Gold, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 6)
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(code, "pro.code");
        Button again = PlainButton(T("acct.openAgain"));
        Button cancel = PlainButton(T("cancel"));
        System.Windows.Automation.AutomationProperties.SetAutomationId(cancel, "pro.signinCancel");
        StackPanel codePanel = new() { Visibility = Visibility.Collapsed };
        codePanel.Children.Add(waiting);
        codePanel.Children.Add(code);
        codePanel.Children.Add(Row(again, cancel));
        TextBlock divider = Body(T("acct.or"), secondary: true, size: 12.5);
        divider.Margin = new Thickness(0, 16, 0, 0);
        StackPanel keyPanel = new();
        StackPanel accountPanel = new();
        TextBlock account = Body("", secondary: false, size: 14);
        account.Margin = new Thickness(0, 12, 0, 0);
        System.Windows.Automation.AutomationProperties.SetAutomationId(account, "pro.account");
        Button signout = PlainButton(T("acct.signout"));
        signout.HorizontalAlignment = HorizontalAlignment.Left;
        signout.Margin = new Thickness(0, 8, 0, 0);
        System.Windows.Automation.AutomationProperties.SetAutomationId(signout, "pro.signout");
        accountPanel.Children.Add(account);
        accountPanel.Children.Add(signout);
        StackPanel signinPanel = new();
        signinPanel.Children.Add(signin);
        signinPanel.Children.Add(codePanel);
        signinPanel.Children.Add(divider);

        // Shared by the handlers below: page remembers the verification address for "open again",
        // and flow is the running sign-in's cancellation source, null when no sign-in runs. Every
        // build of this page gets its own pair.
        System.Uri? page = null;
        System.Threading.CancellationTokenSource? flow = null;
        // Recomputes every visibility and text from the licence service; it runs once while
        // building and again in each action's finally block.
        void Refresh()
        {
            LicenseStatus current = license.Status;
            // Account mode means an account email with no serial, and a state of Active or
            // Expired. A serial always wins, so a machine holding both shows the key panel.
            bool signedIn = license.AccountEmail is not null && license.Serial is null && current.State is LicenseState.Active or LicenseState.Expired;
            accountPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            account.Text = license.AccountEmail is { Length: > 0 } mail ? Strings.Format("acct.signedIn", Lang, mail) : T("acct.signedInNoEmail");
            // The sign-in controls appear only when the user is neither in account mode nor Pro,
            // so a Pro serial also hides them.
            signinPanel.Visibility = !signedIn && !current.IsPro ? Visibility.Visible : Visibility.Collapsed;
            // Everyone not signed in through an account sees the key panel, including a Pro serial
            // holder, who sees the serial locked and Deactivate shown.
            keyPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            // Active shows the expiry as a local yyyy-MM-dd date, Expired its own text, and any
            // other state either the all-free text or the remaining free actions against the daily
            // allowance.
            status.Text = current.State switch
            {
                LicenseState.Active => Strings.Format("lic.until", Lang, current.Expires!.Value.LocalDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                LicenseState.Expired => T("lic.expired"),
                _ => license.CurrentPolicy.FreeUnlimited ? T("lic.allFree") : Strings.Format("lic.taste", Lang, license.TasteLeft, license.FreeActionsPerDay)
            };
            status.Foreground = current.IsPro ? Navy.Accent : Look.Foreground;
            // Keeps whatever the user typed until a serial is stored.
            serial.Text = license.Serial ?? serial.Text;
            serial.IsEnabled = !current.IsPro;
            activate.Visibility = current.IsPro ? Visibility.Collapsed : Visibility.Visible;
            // Deactivate only has something to act on when a serial is stored.
            deactivate.Visibility = license.Serial is null ? Visibility.Collapsed : Visibility.Visible;
            manage.Visibility = license.Portal is null ? Visibility.Collapsed : Visibility.Visible;
            // Hidden for Pro users and whenever the policy makes everything free.
            subscribe.Visibility = current.IsPro || license.CurrentPolicy.EverythingFree ? Visibility.Collapsed : Visibility.Visible;
        }

        // Device sign-in: a start call returns a code and a verification page, the code is shown
        // and the page opened, and then the sign-in call waits for the user to finish on that
        // site. Cancel or closing the window cancels the wait, and that cancellation is swallowed
        // without a message; leaving for another page does not cancel it.
        signin.Click += async (_, _) =>
        {
            flow = new System.Threading.CancellationTokenSource();
            // The button stays disabled while a flow runs, so only one flow can be in progress.
            signin.IsEnabled = false; message.Text = "";
            try
            {
                AccountClient client = app.AccountClient;
                DeviceStart start = await client.StartAsync(license.DeviceId, Environment.MachineName, ActionRunner.Version, flow.Token);
                page = start.VerifyUrl;
                code.Text = start.UserCode;
                codePanel.Visibility = Visibility.Visible;
                App.OpenAccountPage(start.VerifyUrl);
                await license.SignInWithDeviceAsync(client, start, null, flow.Token);
                // Lets the application react to the new licence after a successful sign-in.
                app.AfterLicenceChangeAsync();
            }
            catch (OperationCanceledException) { }
            catch (LicenseException ex) { message.Text = ex.Message(Lang); message.Foreground = Navy.Bad; }
            finally { codePanel.Visibility = Visibility.Collapsed; signin.IsEnabled = true; flow?.Dispose(); flow = null; Refresh(); }
        };
        // Does nothing until a sign-in has produced a verification page.
        again.Click += (_, _) => { if (page is not null) App.OpenAccountPage(page); };
        // Does nothing when no sign-in is running.
        cancel.Click += (_, _) => flow?.Cancel();
        // Added on every build of this page, each handler cancelling only the flow of its own
        // build.
        Closed += (_, _) => flow?.Cancel();
        signout.Click += (_, _) =>
        {
            // Sign-out is synchronous, so the page refreshes right after it.
            license.SignOut();
            message.Text = T("acct.signedOut");
            message.Foreground = Look.Secondary;
            Refresh();
        };
        activate.Click += async (_, _) =>
        {
            // A blank or whitespace-only serial is ignored without a message.
            if (serial.Text.Trim().Length == 0) return;
            activate.IsEnabled = false; message.Text = "";
            try
            {
                // Activates online through the licence client, sending the machine name and the
                // application version.
                await license.ActivateAsync(app.LicenseClient, serial.Text, Environment.MachineName, ActionRunner.Version);
                message.Text = T("lic.activated"); message.Foreground = Navy.Accent;
                app.AfterLicenceChangeAsync();
            }
            catch (LicenseException ex) { message.Text = ex.Message(Lang); message.Foreground = Navy.Bad; }
            finally { activate.IsEnabled = true; Refresh(); }
        };
        // Errors show in the shared message line, and the finally block restores the button and
        // the panels whatever happens.
        deactivate.Click += async (_, _) =>
        {
            deactivate.IsEnabled = false;
            try
            {
                await license.DeactivateAsync(app.LicenseClient);
                message.Text = T("lic.deactivated"); message.Foreground = Look.Secondary;
            }
            catch (LicenseException ex) { message.Text = ex.Message(Lang); message.Foreground = Navy.Bad; }
            finally { deactivate.IsEnabled = true; Refresh(); }
        };
        // Order on the page: status, account, sign-in, serial, message, subscribe and manage, a
        // rule, then the device name.
        group.Children.Add(status);
        group.Children.Add(accountPanel);
        group.Children.Add(signinPanel);
        keyPanel.Children.Add(Field(T("pro.serial"), serial));
        keyPanel.Children.Add(Row(activate, deactivate));
        group.Children.Add(keyPanel);
        group.Children.Add(message);
        group.Children.Add(Row(subscribe, manage));
        Border rule = new() { Height = 1, Background = Look.CardBorder, Margin = new Thickness(0, 16, 0, 10) };
        group.Children.Add(rule);
        group.Children.Add(device);
        // Sets the first visibilities before the page is shown.
        Refresh();

        panel.Children.Add(Card(group, 24));
        return panel;
    }

    /// <summary>
    /// Opens an https address with the shell's default handler; any other scheme is dropped
    /// silently, and a failure to start is logged rather than thrown.
    /// </summary>
    private static void OpenLink(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Log.Write("Open link: " + ex.Message); }
    }

    /// <summary>The two notices shown at the top of the licence page: a forced pause and a client older than the minimum
    /// version the licence policy reports. The update card carries exactly one button — Update — which checks for an
    /// update now.</summary>
    private void NoticeCards(StackPanel panel)
    {
        // Each notice is checked on its own, so the page shows both, one or neither.
        App app = App.Instance!;
        if (app.License.IsPaused)
        {
            StackPanel card = new();
            TextBlock heading = Body(T("lic.pausedTitle"), size: 15);
            System.Windows.Automation.AutomationProperties.SetAutomationId(heading, "card.paused");
            card.Children.Add(heading);
            card.Children.Add(Body(T("lic.paused"), secondary: true));
            Button mail = PlainButton(LicenseConfig.SupportEmail);
            mail.HorizontalAlignment = HorizontalAlignment.Left;
            mail.Margin = new Thickness(0, 8, 0, 0);
            mail.Click += (_, _) => OpenMail(LicenseConfig.SupportEmail);
            card.Children.Add(mail);
            panel.Children.Add(Card(card, 16));
        }
        // Compares the running version with the minimum the current policy reports.
        if (app.License.CurrentPolicy.BelowMinVersion(ActionRunner.Version))
        {
            StackPanel card = new();
            TextBlock heading = Body(T("min.title"), size: 15);
            System.Windows.Automation.AutomationProperties.SetAutomationId(heading, "card.minVersion");
            card.Children.Add(heading);
            string? note = app.License.CurrentPolicy.Message(Lang);
            // The policy's own message in the current language is preferred; an empty or missing
            // one falls back to the generic text with the running version.
            card.Children.Add(Body(note is { Length: > 0 } text ? text : Strings.Format("min.text", Lang, ActionRunner.Version), secondary: true));
            Button update = AccentButton(T("min.update"));
            update.HorizontalAlignment = HorizontalAlignment.Left;
            update.Margin = new Thickness(0, 8, 0, 0);
            // With no update service the button does nothing.
            update.Click += async (_, _) => { if (app.Updates is { } updates) await updates.CheckAsync(manual: true); };
            card.Children.Add(update);
            panel.Children.Add(Card(card, 16));
        }
    }

    /// <summary>
    /// Hands a mailto address to the shell; a failure is logged instead of thrown.
    /// </summary>
    private static void OpenMail(string address)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:" + address) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Log.Write("Open mail: " + ex.Message); }
    }

    /// <summary>
    /// The same notices as the licence page, then the version, an immediate update check, the
    /// privacy text and the usage-sharing switch.
    /// </summary>
    private UIElement About()
    {
        StackPanel panel = new();
        NoticeCards(panel);
        panel.Children.Add(MarkImage(72));
        panel.Children.Add(Heading("QuameRix", 26));
        panel.Children.Add(Body(T("version") + " " + ActionRunner.Version, secondary: true, size: 14));
        Button updates = PlainButton(T("upd.check"));
        updates.HorizontalAlignment = HorizontalAlignment.Center;
        updates.Margin = new Thickness(0, 4, 0, 12);
        System.Windows.Automation.AutomationProperties.SetAutomationId(updates, "CheckUpdates");
        // The update check runs at once, unlike the usage switch below, which is saved only by OK.
        updates.Click += async (_, _) => { if (App.Instance?.Updates is { } service) await service.CheckAsync(manual: true); };
        panel.Children.Add(updates);
        panel.Children.Add(Card(Body(T("privacy"), secondary: true)));

        StackPanel telemetry = new();
        ToggleButton share = Toggle(T("telemetry"), draft.ShareUsage);
        System.Windows.Automation.AutomationProperties.SetAutomationId(share, "ShareUsage");
        // Like the other toggles it writes only to the draft.
        share.Click += (_, _) => draft.ShareUsage = share.IsChecked == true;
        telemetry.Children.Add(share);
        telemetry.Children.Add(Body(T("telemetry.note"), secondary: true, size: 12.5));
        panel.Children.Add(Card(telemetry));
        return panel;
    }

    /// <summary>Other assemblies may contribute a settings page: <c>SettingsWindow.Extensions.Add((t, s) => ...)</c>.</summary>
    public static readonly List<(string Title, Func<SettingsWindow, UserSettings, UIElement> Build)> Extensions = new();
}
