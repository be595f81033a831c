/*
 * Runs the tray application, and only one copy of it per session, since a second process hands its
 * arguments to the first and exits. Startup loads settings and then wires licence, policy,
 * telemetry, updates, image and media codecs, the tray menu, the drag monitor, hotkeys, the orb
 * and the download center. All of these share the one settings object, which is replaced through
 * Save. Licence and policy changes are queued onto the UI dispatcher, which rebuilds the menu and
 * reschedules the licence timer. OnExit disposes the services, and StartupRegistration keeps a
 * per-user Run registry value in step with the start-with-Windows switch.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using QuameRix.Core;

namespace QuameRix.Win;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Per-user folder holding settings.json and recent.json; OnStartup's first-run check tests the
    /// same settings path the store uses.
    /// </summary>
    internal static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameRix");
    private readonly SettingsStore store = new(Path.Combine(DataFolder, "settings.json"));
    private readonly RecentStore recent = new(Path.Combine(DataFolder, "recent.json"), 30);
    private UserSettings settings = new();
    private System.Windows.Forms.NotifyIcon? tray;
    private DragMonitor? monitor;
    private HotkeyService? hotkeys;
    private System.Windows.Window? settingsWindow;
    private System.Windows.Window? owner;
    private Mutex? instance;
    private WheelWindow? clickWheel;
    private ActionRunner? runner;
    private OrbWindow? orb;
    private DownloadCenter? downloads;
    internal DownloadCenter? Downloads => downloads;
    private LicenseService? license;
    private PolicyService? policy;
    internal PolicyService? Policy => policy;
    private WindowsLicenseStore? licenseStoreRef;
    internal WindowsLicenseStore? LicenseStore => licenseStoreRef;
    internal LicenseService? License => license;
    private System.Windows.Threading.DispatcherTimer? licenseTimer;
    /// <summary>
    /// One HttpClient is shared by every LicenseClient, every AccountClient and the policy refresh;
    /// OnStartup sets its user agent and OnExit disposes it.
    /// </summary>
    private readonly System.Net.Http.HttpClient licenseHttp = new();
    /// <summary>
    /// A new client is built on each access, all over the shared HttpClient; the relative path
    /// resolves against ApiRoot, which replaces ApiRoot's last segment unless it ends with a slash.
    /// </summary>
    internal LicenseClient LicenseClient
        => new(licenseHttp, new Uri(ApiRoot, "v1/license/"));

    internal AccountClient AccountClient
        => new(licenseHttp, ApiRoot);

    private UpdateService? updates;
    internal UpdateService? Updates => updates;
    private TelemetryService? telemetry;
    internal TelemetryService? Telemetry => telemetry;
    private bool minVersionShown;

    internal static System.Uri ApiRoot { get => LicenseConfig.Root; }

    internal static void OpenAccountPage(System.Uri page)
    {
        // Any page that is not https is ignored silently, so nothing else reaches the shell.
        if (page.Scheme != System.Uri.UriSchemeHttps)
        {
            return;
        }
        try
        {
            // Shell execution hands the URL to the default handler; a failure to launch is only
            // logged and not thrown to the caller.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Write("Open account page: " + e.Message);
        }
    }

    internal static App? Instance => (App?)System.Windows.Application.Current;
    internal UserSettings Settings => settings;
    internal RecentStore Recent => recent;
    internal ActionRunner? Runner => runner;

    /// <summary>
    /// Assigned in OnStartup; until then Resolve treats links as having no actions.
    /// </summary>
    internal static System.Func<string, UserSettings, IReadOnlyList<ToolAction>>? LinkResolver;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // The mutex is requested as owned; first is false when another process in this session
        // already holds the name, and that process then receives the arguments.
        instance = new Mutex(true, @"Local\QuameRix.Windows", out var first);
        if (!first)
        {
            // With no arguments the running instance is asked to show itself; this process quits
            // before touching settings or the tray.
            DownloadCenter.Forward(e.Args.Length > 0 ? e.Args : new[] { "--show" });
            Shutdown();
            return;
        }

        // Tested before Load, so it reflects only whether the file existed; on a first run an
        // Arabic UI culture picks "ar", and any other culture picks "en".
        bool firstRun = !File.Exists(Path.Combine(DataFolder, "settings.json"));
        settings = store.Load();
        if (firstRun)
        {
            settings.Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? "ar" : "en";
        }
        try
        {
            // The Run key, not the saved file, decides StartWithWindows; an existing entry is
            // written again so it points at the current ProcessPath. Registry errors are only
            // logged.
            settings.StartWithWindows = StartupRegistration.IsSet();
            if (settings.StartWithWindows)
            {
                StartupRegistration.Set(true);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Write("Run key: " + ex.Message);
        }

        // Hidden 1x1 window parked off-screen; EnsureHandle gives it a window handle without
        // showing it, and the runner gets it as an owner.
        owner = new System.Windows.Window
        {
            Width = 1, Height = 1, WindowStyle = System.Windows.WindowStyle.None,
            ShowInTaskbar = false, ShowActivated = false, Left = -32000, Top = -32000,
        };
        new System.Windows.Interop.WindowInteropHelper(owner).EnsureHandle();

        var licenseStore = licenseStoreRef = new WindowsLicenseStore();
        license = new LicenseService(licenseStore, DeviceId.Hash(WindowsLicenseStore.MachineGuid()));
        policy = new PolicyService(licenseStore, license.PublicKey, ActionRunner.Version, Log.Write);
        license.Policy = policy;
        // Both Changed events are queued with BeginInvoke, so their handlers run on the UI thread
        // whatever thread raises them.
        policy.Changed += () => Dispatcher.BeginInvoke(new Action(PolicyChanged));
        licenseHttp.DefaultRequestHeaders.UserAgent.ParseAdd("QuameRix-Win/" + ActionRunner.Version);
        license.Changed += () => Dispatcher.BeginInvoke(new Action(BuildMenu));
        runner = new ActionRunner(() => settings, Save, recent, license, () => owner);
        Log.Prune();
        Log.Write($"Start {typeof(App).Assembly.GetName().Version} on {Environment.OSVersion}");
        telemetry = new TelemetryService(DataFolder, () => settings);
        runner.Counted = telemetry.Count;
        // UI-thread exceptions are reported, logged and marked handled so the app keeps running;
        // the toast shows the code the report returned.
        DispatcherUnhandledException += (_, ev) =>
        {
            var code = telemetry.Report(ev.Exception, false, "ui");
            Log.Write($"UI error {code}: {ev.Exception}");
            ev.Handled = true;
            ResultToast.ShowMessage(settings.Language,
                Strings.Format("error.code", settings.Language, code),
                ResultToast.Kind.Error, L("failed"));
        };
        // This event cannot stop the process, so the exception is only logged and, when it is an
        // Exception, reported as fatal.
        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
        {
            Log.Write("Fatal: " + ev.ExceptionObject);
            if (ev.ExceptionObject is Exception ex)
            {
                telemetry.Report(ex, true, "fatal");
            }
        };
        // Only the base exception's type name is logged; SetObserved keeps the exception from
        // being escalated.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            Log.Write("Unobserved: " + ev.Exception.GetBaseException().GetType().Name);
            ev.SetObserved();
        };
        telemetry.Start();
        updates = new UpdateService(this, telemetry);
        // A codec that fails to construct leaves its Platform slot unassigned, and startup goes
        // on.
        try { Platform.ImageCodec = new WicImageCodec(); }
        catch (Exception ex) { Log.Write("WIC unavailable: " + ex.Message); }
        try { Platform.Media = new MediaFoundationEngine(); }
        catch (Exception ex) { Log.Write("Media Foundation unavailable: " + ex.Message); }

        // The one resolver for a download link: ordered, with the disabled petals left off.
        LinkResolver = (link, s) => PetalOrdering.Apply(
            DownloadActions.For(link).Where(a => !s.DisabledPetals.Contains(a.Id)),
            s.Favourites, s.OrderFor(WheelMode.Download));

        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = BrandAssets.TrayIcon(),
            Text = "QuameRix",
            Visible = true,
        };
        // Double-click opens settings, or brings the open settings window forward.
        tray.DoubleClick += (_, _) => OpenSettings();
        // The menu is rebuilt on every right-button press so recent entries and licence state are
        // current when the tray opens it on release.
        tray.MouseDown += (_, ev) =>
        {
            if (ev.Button == System.Windows.Forms.MouseButtons.Right)
            {
                BuildMenu();
            }
        };
        BuildMenu();
        // A user-preference change reloads the tray icon on the UI thread, which lets a changed
        // system theme take effect.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) =>
            Dispatcher.BeginInvoke(new Action(RefreshTrayIcon));

        monitor = new DragMonitor(() => settings, OpenProbe);
        // A left press outside a click-mode wheel that has not yet delivered closes it; the field
        // is read once because a new wheel can replace it.
        monitor.LeftDown += (point) =>
        {
            var w = clickWheel;
            if (w is { ClickMode: true, Delivered: false } && !w.Contains(point))
            {
                w.Dismiss();
            }
        };
        // Failure to start the monitor only shows an error toast; the tray, hotkeys and the rest
        // still start.
        try { monitor.Start(); }
        catch (Exception ex) { ResultToast.ShowMessage(settings.Language, ex.Message, ResultToast.Kind.Error, L("failed")); }

        hotkeys = new HotkeyService();
        RegisterHotkeys();
        UpdateOrb();
        downloads = new DownloadCenter(this);
        downloads.HandleArguments(e.Args);
        // Fire-and-forget: RefreshLicenceAsync catches its own errors, and each timer tick repeats
        // it.
        _ = RefreshLicenceAsync();
        // The first interval comes from the licence, given the policy's RefreshHours as a span;
        // for example 24 hours passes TimeSpan.FromHours(24).
        licenseTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = license.NextRefreshIn(TimeSpan.FromHours(policy.Current.RefreshHours)),
        };
        licenseTimer.Tick += (_, _) => _ = RefreshLicenceAsync();
        licenseTimer.Start();
        // Called directly because a policy already below the minimum at launch would otherwise
        // wait for a Changed event to show the notice.
        if (policy.Current.BelowMinVersion(ActionRunner.Version))
        {
            PolicyChanged();
        }
        updates.Start();

        if (!settings.OnboardingComplete)
        {
            OpenWelcome();
        }
    }

    /// <summary>
    /// Queues a menu rebuild for callers that may not be on the UI thread.
    /// </summary>
    internal void RefreshMenu() => Dispatcher.BeginInvoke(new Action(BuildMenu));

    /// <summary>
    /// The licence is refreshed before the policy; a failure in the licence step skips the policy
    /// step, and only the exception's type name is logged.
    /// </summary>
    private async Task RefreshLicenceAsync()
    {
        try
        {
            await license!.RefreshAsync(LicenseClient);
            await policy!.RefreshAsync(licenseHttp, ApiRoot);
        }
        catch (Exception e)
        {
            Log.Write("Licence refresh: " + e.GetType().Name);
        }
        // Runs after success or failure alike, so the next tick is always rescheduled.
        ScheduleLicenceRefresh();
    }

    private void ScheduleLicenceRefresh()
    {
        // A guard for calls that arrive before OnStartup has created the timer.
        if (licenseTimer is null)
        {
            return;
        }
        licenseTimer.Interval = license!.NextRefreshIn(TimeSpan.FromHours(policy!.Current.RefreshHours));
    }

    /// <summary>
    /// Unlike RefreshLicenceAsync this has no catch, so policy errors reach the caller.
    /// </summary>
    internal async Task AfterLicenceChangeAsync()
    {
        await policy!.RefreshAsync(licenseHttp, ApiRoot);
        ScheduleLicenceRefresh();
    }

    private void PolicyChanged()
    {
        BuildMenu();
        ScheduleLicenceRefresh();
        // The minimum-version notice appears at most once per process; later policy changes only
        // rebuild the menu and reschedule.
        if (!minVersionShown && policy!.Current.BelowMinVersion(ActionRunner.Version))
        {
            minVersionShown = true;
            // The policy's own message for the current language wins when it is non-empty;
            // otherwise a localized default names the running version.
            var message = policy.Current.Message(settings.Language) is { Length: > 0 } m
                ? m : Strings.Format("min.text", settings.Language, ActionRunner.Version);
            ResultToast.ShowAction(settings.Language, message, L("min.update"),
                async () =>
                {
                    if (updates is not null)
                    {
                        await updates.CheckAsync(true);
                    }
                }, L("min.title"));
        }
    }

    /// <summary>
    /// Changes the in-memory language only; nothing is saved, so a later Save persists it with the
    /// rest.
    /// </summary>
    internal void OverrideLanguage(string language)
    {
        settings.Language = language;
        BuildMenu();
    }

    internal void OpenWelcomeWindow() => OpenWelcome();

    private string L(string key) => Strings.Get(key, settings.Language);

    /// <summary>The orb follows its switch; turning it on shows it, off takes it away.</summary>
    private void UpdateOrb()
    {
        if (settings.OrbEnabled && orb is null)
        {
            orb = new OrbWindow(this);
            orb.ShowDocked();
        }
        else if (!settings.OrbEnabled && orb is not null)
        {
            orb.ClosePanel();
            orb.Close();
            orb = null;
        }
    }

    /// <summary>
    /// Creates the orb even when OrbEnabled is off; a later UpdateOrb with the switch off closes it
    /// again.
    /// </summary>
    internal void ToggleOrbPanel()
    {
        if (orb is null)
        {
            orb = new OrbWindow(this);
            orb.ShowDocked();
        }
        orb.TogglePanel();
    }

    /// <summary>
    /// Saved to disk first, so if the store throws, the in-memory settings stay as they were.
    /// </summary>
    internal void Save(UserSettings updated)
    {
        store.Save(updated);
        settings = updated;
    }

    /// <summary>
    /// The new icon is assigned before the old one is disposed, so the tray never holds a disposed
    /// icon.
    /// </summary>
    private void RefreshTrayIcon()
    {
        if (tray is null) return;
        var icon = tray.Icon;
        tray.Icon = BrandAssets.TrayIcon();
        icon?.Dispose();
    }

    private void RegisterHotkeys()
    {
        if (hotkeys is null) { return; }
        // All hotkeys are dropped before registering again, so one left empty stays unregistered;
        // a combination another program holds gets a toast and is skipped.
        hotkeys.Clear();
        if (settings.ClipboardHotkey.Length > 0 && !hotkeys.Register(settings.ClipboardHotkey, ClipboardToWheel))
        {
            ResultToast.ShowMessage(settings.Language,
                Strings.Format("hotkey-taken", settings.Language, settings.ClipboardHotkey),
                ResultToast.Kind.Error, null);
        }
        if (settings.OrbHotkey.Length > 0 && !hotkeys.Register(settings.OrbHotkey, ToggleOrbPanel))
        {
            ResultToast.ShowMessage(settings.Language,
                Strings.Format("hotkey-taken", settings.Language, settings.OrbHotkey),
                ResultToast.Kind.Error, null);
        }
    }

    /// <summary>
    /// A fresh menu is built each time; the previous one is disposed only after the new one is
    /// assigned.
    /// </summary>
    private void BuildMenu()
    {
        if (tray is null) { return; }
        var old = tray.ContextMenuStrip;
        var menu = new System.Windows.Forms.ContextMenuStrip
        {
            RightToLeft = settings.Language == "ar" ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No,
            RenderMode = System.Windows.Forms.ToolStripRenderMode.System,
        };
        // The licence header appears only for Pro, paused, or a policy that is not
        // everything-free. Its title checks paused, then Pro, then free-unlimited, then remaining
        // tastes, then locked; TasteLeft 3 gives the formatted taste text.
        if (license is not null && (license.IsPro || license.IsPaused || !license.CurrentPolicy.EverythingFree))
        {
            var title = license.IsPaused ? L("lic.menuPaused") : license.IsPro ? L("lic.menuPro")
                : license.CurrentPolicy.FreeUnlimited ? L("lic.menuFree")
                : license.TasteLeft > 0 ? Strings.Format("lic.tasteMenu", settings.Language, license.TasteLeft)
                : L("lic.locked");
            var item = menu.Items.Add(title, null, (_, _) => OpenSettings("pro"));
            var bold = new System.Drawing.Font(item.Font, System.Drawing.FontStyle.Bold);
            item.Font = bold;
            // Disposing the menu leaves an item's own font alone, so it goes with the menu here.
            menu.Disposed += (_, _) => bold.Dispose();
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        }
        menu.Items.Add(L("clipboard"), null, (_, _) => ClipboardToWheel());

        var recentMenu = new System.Windows.Forms.ToolStripMenuItem(L("recent"));
        // The submenu shows at most the first 10 entries the store returns.
        var shown = recent.Entries.Take(10).ToList();
        if (shown.Count == 0)
        {
            recentMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem(L("recent.empty")) { Enabled = false });
        }
        foreach (var entry in shown)
        {
            // Entries are matched in the tool registry first and then in the download actions; an
            // unknown id is shown raw and cannot be run again.
            var action = ActionRegistry.Find(entry.ActionId)
                ?? DownloadActions.All.FirstOrDefault(a => a.Id == entry.ActionId);
            // A row names its link if there is one, else the file name of the first output, else
            // of the first input, else nothing.
            var what = entry.Link ?? System.IO.Path.GetFileName(entry.Outputs.FirstOrDefault() ?? entry.Inputs.FirstOrDefault() ?? "");
            var row = new System.Windows.Forms.ToolStripMenuItem(
                (action is null ? entry.ActionId : Strings.Get(action.Label, settings.Language)) + " · " + what);
            // Reveals the first output, and is enabled only when the entry reports its outputs
            // exist.
            row.DropDownItems.Add(L("show"), null, (_, _) => ResultToast.Reveal(entry.Outputs[0], settings.Language)).Enabled = entry.OutputsExist;
            // A rerun rebuilds the payload from the saved link or input files and passes the saved
            // options.
            row.DropDownItems.Add(L("recent.again"), null, async (_, _) =>
            {
                if (action is not null)
                {
                    await runner!.RunAsync(action,
                        entry.Link is null ? WheelPayload.ForFiles(entry.Inputs) : WheelPayload.ForLink(entry.Link),
                        options: entry.Options);
                }
            }).Enabled = entry.CanRerun && action is not null;
            recentMenu.DropDownItems.Add(row);
        }
        if (shown.Count > 0)
        {
            recentMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            recentMenu.DropDownItems.Add(L("recent.clear"), null, (_, _) => recent.Clear());
        }
        menu.Items.Add(recentMenu);
        menu.Items.Add(L("dm.title"), null, (_, _) => downloads?.ShowWindow());
        menu.Items.Add(L("orb.panel"), null, (_, _) => ToggleOrbPanel());
        var orbItem = new System.Windows.Forms.ToolStripMenuItem(L("orb.show"))
        {
            Checked = settings.OrbEnabled,
            CheckOnClick = true,
        };
        // CheckOnClick flips Checked before Click fires, so the handler reads the new state; the
        // same settings object is saved and then applied.
        orbItem.Click += (_, _) =>
        {
            settings.OrbEnabled = orbItem.Checked;
            Save(settings);
            UpdateOrb();
        };
        menu.Items.Add(orbItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(L("settings"), null, (_, _) => OpenSettings());
        // A downloaded update waiting to install shows its version as a disabled line.
        if (updates?.Pending is { } ready)
        {
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(Strings.Format("upd.menuReady", settings.Language, ready.Version)) { Enabled = false });
        }
        menu.Items.Add(L("upd.check"), null, async (_, _) => { if (updates is not null) await updates.CheckAsync(true); });
        menu.Items.Add(L("welcome"), null, (_, _) => OpenWelcome());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(L("exit"), null, (_, _) => Shutdown());
        tray.ContextMenuStrip = menu;
        old?.Dispose();
    }

    /// <summary>
    /// Only one settings window is kept; a second request brings it forward and ignores the
    /// section.
    /// </summary>
    internal void OpenSettings(string? section = null)
    {
        if (settingsWindow is not null)
        {
            settingsWindow.Activate();
            return;
        }
        var window = new SettingsWindow(settings, updated =>
        {
            StartupRegistration.Set(updated.StartWithWindows);
            // Read before Save replaces the settings, so a change to the usage-sharing switch can
            // be detected and passed to telemetry.
            bool shareBefore = settings.ShareUsage;
            Save(updated);
            if (shareBefore != updated.ShareUsage)
            {
                telemetry?.SwitchChanged(updated.ShareUsage);
            }
            BuildMenu();
            RegisterHotkeys();
            UpdateOrb();
            downloads?.Apply(updated);
        }, section);
        settingsWindow = window;
        window.Closed += (_, _) => settingsWindow = null;
        window.Show();
    }

    private void OpenWelcome()
    {
        // On completion the current settings object is marked and written straight to the store.
        new WelcomeWindow(settings.Language, () =>
        {
            settings.OnboardingComplete = true;
            store.Save(settings);
        }).Show();
    }

    /// <summary>
    /// Links go through LinkResolver, or give an empty list when it is unset; files are filtered
    /// and ordered by the registry for the given mode.
    /// </summary>
    internal IReadOnlyList<ToolAction> Resolve(WheelPayload payload, WheelMode mode)
        => payload.IsLink
            ? LinkResolver?.Invoke(payload.Link!, settings) ?? Array.Empty<ToolAction>()
            : ActionRegistry.For(mode, payload.Files, settings.DisabledPetals, settings.Favourites, settings.OrderFor(mode));

    /// <summary>
    /// The probe wheel shares Resolve and the runner with the click wheel.
    /// </summary>
    private WheelWindow? OpenProbe(WheelMode mode, Func<WheelMode?> live)
        => WheelWindow.Probe(settings.Language, mode, live, Resolve, runner!.Run);

    internal void OpenClickWheel(WheelPayload payload, WheelMode? mode = null, Native.Point? at = null)
    {
        // Any earlier click wheel is dismissed, so only one is open at a time; it opens at the
        // given point or else at the cursor.
        clickWheel?.Dismiss();
        Native.Point point;
        if (at is { } given)
        {
            point = given;
        }
        else
        {
            Native.GetCursorPos(out point);
        }
        // Without an explicit mode: links use Download, an all-image selection uses Convert, and
        // anything else uses Tools.
        var wheelMode = mode ?? (payload.IsLink ? WheelMode.Download
                          : FormatMatrix.All(payload.Files, FileKind.Image) ? WheelMode.Convert : WheelMode.Tools);
        clickWheel = WheelWindow.Open(settings.Language, payload, wheelMode, point, Resolve, runner!.Run);
    }

    internal void ClipboardToWheel()
    {
        // A null payload means the clipboard holds nothing usable; an info toast appears and no
        // wheel opens.
        var payload = ClipboardInput.Read();
        if (payload is null)
        {
            ResultToast.ShowMessage(settings.Language, L("clipboard.empty"),
                ResultToast.Kind.Info, null);
            return;
        }
        OpenClickWheel(payload);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Apply(false) runs before the update service is disposed; the HttpClient and telemetry
        // are disposed after the services that use them.
        updates?.Apply(false);
        updates?.Dispose();
        monitor?.Dispose();
        runner?.Dispose();
        hotkeys?.Dispose();
        orb?.Close();
        downloads?.Dispose();
        licenseTimer?.Stop();
        licenseHttp.Dispose();
        telemetry?.Dispose();
        // Hiding the icon first takes it off the notification area; the icon object is disposed
        // separately from the NotifyIcon.
        if (tray is not null)
        {
            tray.Visible = false;
            tray.Icon?.Dispose();
            tray.Dispose();
        }
        // The mutex handle is closed last, so the single-instance name stays held until teardown
        // is done.
        instance?.Dispose();
        base.OnExit(e);
    }
}

internal static class StartupRegistration
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsSet()
    {
        using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
        // True only for a non-empty string value; a missing key, a missing value or another value
        // type all give false.
        return run?.GetValue("QuameRix") is string s && s.Length > 0;
    }

    public static void Set(bool enabled)
    {
        using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
        if (enabled)
        {
            // The path is quoted so spaces survive; --background is the argument the Run entry
            // starts the app with.
            run.SetValue("QuameRix", $"\"{Environment.ProcessPath}\" --background");
        }
        else
        {
            // Turning the switch off succeeds even when no value exists.
            run.DeleteValue("QuameRix", throwOnMissingValue: false);
        }
    }
}
