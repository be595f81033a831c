using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using QuameRix.Core;
using System.Windows;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace QuameRix.Win;

/// <summary>
/// The one overlay. Two interaction patterns share identical geometry and motion:
///   Drag   — opens at the cursor and hit-tracks it until release (selection mode).
///   Click  — opens at a fixed anchor, follows no one, and stays for the pointer to inspect.
/// In both, the core lives in the middle and the petals bend along its rim.
/// </summary>
internal sealed partial class WheelWindow : Window
{
	private readonly string language;
	private readonly Func<WheelPayload?, WheelMode, IReadOnlyList<ToolAction>> resolve;
	private readonly Action<ToolAction, WheelPayload, WheelWindow> execute;
	private readonly Func<WheelMode?>? liveMode;
	private readonly Canvas canvas = new();
	private readonly List<PetalVisual> visuals = [];
	private GlassBackdrop? backdrop;
	private Native.Point anchor;
	private Int32Rect physical;
	private double scale = 1.0, size;
	private WheelMode mode;
	private WheelPayload? payload;
	private IReadOnlyList<ToolAction> allActions = [], actions = [];
	private int page;
	private readonly MotionPlan plan = SystemLook.Plan;
	private readonly System.Windows.Threading.DispatcherTimer moreDwell = new() { Interval = TimeSpan.FromMilliseconds(550) };
	private IReadOnlyList<Petal> petals = [];
	private CoreVisual? core;
	private int selected = -1;
	private bool delivered, closing;

	public bool ClickMode { get; }
	public bool Delivered => delivered;
	public event Action? CancelRequested;

	private WheelWindow(string language, WheelMode mode, bool clickMode,
		Func<WheelPayload?, WheelMode, IReadOnlyList<ToolAction>> resolve,
		Action<ToolAction, WheelPayload, WheelWindow> execute,
		Func<WheelMode?>? liveMode)
	{
		this.language = language;
		this.mode = mode;
		ClickMode = clickMode;
		this.resolve = resolve;
		this.execute = execute;
		this.liveMode = liveMode;

		WindowStyle = WindowStyle.None;
		ResizeMode = ResizeMode.NoResize;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ShowInTaskbar = false;
		// The wheel must never take focus from the drag source or the foreground app. WindowProc
		// enforces the same rule for clicks.
		ShowActivated = false;
		Topmost = true;
		AllowDrop = !clickMode;
		FontFamily = GlassPalette.Text;
		SizeToContent = SizeToContent.Manual;
		Content = canvas;
		UseLayoutRounding = true;
		SnapsToDevicePixels = true;
		// The window starts far off-screen at 1×1 so nothing flashes before SetWindowPos gives it
		// its real place and size in PlaceCentered.
		Left = Top = -32000;
		Width = Height = 1;

		AutomationProperties.SetAutomationId(this, "TorlefenWheel");
		Title = "QuameRix wheel";
		SourceInitialized += (_, _) =>
		{
			var h = new WindowInteropHelper(this).Handle;
			Native.MakeNoActivateTool(h, false);
			HwndSource.FromHwnd(h)?.AddHook(WindowProc);
		};

		if (!clickMode)
		{
			DragEnter += OnDrag;
			DragOver += OnDrag;
			DragLeave += (_, _) => Select(-1);
			Drop += OnDrop;
		}
		else
		{
			MouseMove += OnMouseMove;
			MouseLeave += (_, _) => Select(-1);
			MouseLeftButtonUp += OnClick;
		}
		Closed += (_, _) =>
		{
			core?.Stop();
			backdrop = null;
			moreDwell.Stop();
		};

		moreDwell.Tick += (_, _) => { moreDwell.Stop(); TurnPage(+1); };

		if (clickMode) MouseWheel += (_, e) => TurnPage(e.Delta < 0 ? +1 : -1);
	}

	/// <summary>Opens while a drag is in progress. No payload exists yet — only the kind of
	/// thing being held, which is all the geometry needs (identical formula ⇒ no layout shift).</summary>
	public static WheelWindow Probe(string language, WheelMode mode, Func<WheelMode?> liveMode,
		Func<WheelPayload?, WheelMode, IReadOnlyList<ToolAction>> resolve,
		Action<ToolAction, WheelPayload, WheelWindow> execute)
	{
		var w = new WheelWindow(language, mode, false, resolve, execute, liveMode);
		Native.GetCursorPos(out w.anchor);
		// No payload exists yet, so the backdrop is sampled for a ten-petal layout. Any real
		// layout that follows then falls inside pixels already captured.
		w.CaptureAround(w.anchor, WheelGeometry.WindowSize(WheelGeometry.Layout(WheelGeometry.PageCapacity)));
		w.LayoutCoreOnly(Strings.Get("mode." + mode.ToString().ToLowerInvariant(), language), Strings.Get("loading", language));
		w.Show();
		// The drag probe is not clamped, so it stays centred on the cursor even near a screen
		// edge.
		w.PlaceCentered(w.anchor, clamp: false);
		return w;
	}

	/// <summary>Opens as a click-pattern menu around a fixed anchor. The pointer may have moved
	/// on since the click that asked for this — nothing here may be pointer-relative or track it.</summary>
	public static WheelWindow Open(string language, WheelPayload payload, WheelMode mode, Native.Point anchor,
		Func<WheelPayload?, WheelMode, IReadOnlyList<ToolAction>> resolve,
		Action<ToolAction, WheelPayload, WheelWindow> execute)
	{
		var w = new WheelWindow(language, mode, true, resolve, execute, null) { anchor = anchor, payload = payload };
		w.SetActions(resolve(payload, mode));
		var dip = WheelGeometry.WindowSize(w.petals);
		w.CaptureAround(anchor, dip);
		w.size = dip;
		w.Show();
		// A click menu is clamped into the monitor's working area, because it never moves again
		// after opening.
		w.PlaceCentered(anchor, clamp: true);
		w.BuildPetals();
		return w;
	}

	private void SetActions(IReadOnlyList<ToolAction> list)
	{
		allActions = list;
		page = 0;
		actions = WheelPages.Page(allActions, page);
		petals = WheelGeometry.Layout(actions.Count, rightToLeft: language == "ar");
	}

	private void TurnPage(int delta)
	{
		// A single page never turns. Once an action is delivered, the petals are fixed.
		if (WheelPages.Count(allActions.Count) < 2 || delivered) return;
		// The page is left unbounded here and may go negative. WheelPages.Page and the modulo in
		// BuildPetals map it into range.
		page += delta;
		actions = WheelPages.Page(allActions, page);
		petals = WheelGeometry.Layout(actions.Count, rightToLeft: language == "ar");
		Relayout();
	}

	private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
	{
		// A click on the wheel must not activate it. Answering MA_NOACTIVATE keeps focus, and any
		// drag, with the window below.
		if (msg == Native.WmMouseActivate) { handled = true; return Native.MaNoActivate; }
		return IntPtr.Zero;
	}

	/// <summary>Polled while the drag carries no payload yet: keeps the wheel centred on the cursor.</summary>
	public void FollowProbe()
	{
		if (payload is not null || delivered) return;
		Native.GetCursorPos(out anchor);
		PlaceCentered(anchor, clamp: false);
	}

	public void SetMode(WheelMode next)
	{
		if (mode == next || delivered) return;
		mode = next;
		// Before a payload exists, a mode change only updates the core text, since there are no
		// actions to resolve.
		if (payload is null) { core!.SetText(Strings.Get("mode." + mode.ToString().ToLowerInvariant(), language), Strings.Get("loading", language)); return; }
		SetActions(resolve(payload, mode));
		Relayout();
	}

	/// <summary>Samples the real pixels behind the wheel, so the glass refracts them.</summary>
	private void CaptureAround(Native.Point point, double dipSize)
	{
		scale = Native.ScaleAt(point);
		var rect = PhysicalRect(point, dipSize);
		backdrop = GlassBackdrop.Capture(rect, blurPhysical: 30 * scale);
	}

	private Int32Rect PhysicalRect(Native.Point point, double dipSize)
	{
		var wa = Forms.Screen.FromPoint(new Drawing.Point(point.X, point.Y)).WorkingArea;
		// Ceiling rounds the size up so the physical square always covers the whole DIP size. At
		// 150 % scale, 211 DIP gives 317 px.
		var s = (int)Math.Ceiling(dipSize * scale);
		var (px, py) = WheelGeometry.Place(point.X, point.Y, s, wa.Left, wa.Top, wa.Right, wa.Bottom);
		// Place returns a centre. Halving s turns it into the top-left corner of the square.
		return new Int32Rect((int)Math.Round(px - s / 2.0), (int)Math.Round(py - s / 2.0), s, s);
	}

	private void PlaceCentered(Native.Point point, bool clamp)
	{
		scale = Native.ScaleAt(point);
		var s = (int)Math.Ceiling(size * scale);
		// The unclamped rect is centred on the point with integer halving and may extend past the
		// screen edge.
		physical = clamp ? PhysicalRect(point, size) : new Int32Rect(point.X - s / 2, point.Y - s / 2, s, s);
		Width = Height = size;
		Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HwndTopmost,
			physical.X, physical.Y, physical.Width, physical.Height, Native.SwpNoActivate | Native.SwpShowWindow);
		// An unclamped move puts the core over new pixels, so its glass and tint are sampled
		// again.
		if (!clamp) core!.Repaint();
	}

	/// <summary>Colour whose perceived luminance matches what is really behind <paramref name="dip"/>
	/// — the tint a genuine pane would have over that exact backdrop.</summary>
	internal Color TintFor(Rect dip)
	{
		// This fixed faint white is the fallback when no backdrop was captured or the window has
		// no placement yet.
		if (backdrop is null || physical.Width == 0) return Color.FromArgb(36, 255, 255, 255);
		var r = new Rect(physical.X + dip.X * scale, physical.Y + dip.Y * scale, dip.Width * scale, dip.Height * scale);
		return GlassBackdrop.TintFor(backdrop.Luminance(r));
	}

	internal Brush GlassFor(Rect dip)
	{
		var physicalRect = new Rect(physical.X + dip.X * scale, physical.Y + dip.Y * scale, dip.Width * scale, dip.Height * scale);
		if (physical.Width == 0) return Brushes.Transparent;
		if (backdrop is null) return GlassPalette.SolidSurface;

		// The cursor travels with drags outside the opening capture, so a petal can land on pixels never
		// sampled. Recapture around the new position rather than smearing whatever margin was left.
		if (!backdrop.Covers(new Int32Rect((int)physicalRect.X, (int)physicalRect.Y, (int)physicalRect.Width, (int)physicalRect.Height)))
		{
			var recapture = GlassBackdrop.Capture(physical, blurPhysical: 30 * scale);
			if (recapture is not null) backdrop = recapture;
		}

		return backdrop.BrushFor(physicalRect);
	}

	/// <summary>Window pass before there is a payload or any wheel yet (drag opening).</summary>
	private void LayoutCoreOnly(string title, string subtitle)
	{
		size = 210;
		canvas.Width = canvas.Height = size;
		canvas.Children.Clear();
		core = new CoreVisual(this, center: size / 2, plan);
		core.SetText(title, subtitle);
		canvas.Children.Add(core.Root);
	}

	private void Relayout()
	{
		size = WheelGeometry.WindowSize(petals);
		canvas.Width = canvas.Height = size;
		PlaceCentered(anchor, clamp: true);
		BuildPetals();
	}

	private void BuildPetals()
	{
		canvas.Children.Clear();
		visuals.Clear();
		// The old visuals are discarded, so any index held in selected would point at a petal that
		// no longer exists.
		selected = -1;
		canvas.Width = canvas.Height = size;
		var center = size / 2;

		core?.Stop();
		core = new CoreVisual(this, center, plan);
		if (payload is { IsLink: true })
			core.SetText(Strings.Get("mode.download", language), ShortHost(payload!.Link!));
		else if (actions.Count == 0)
			core.SetText("—", Strings.Get("none", language));
		else
		{
			var count = payload!.Files.Count;
			var subject = count == 1 ? Strings.Get("one-file", language) : string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.Get("n-files", language), count);
			var pages = WheelPages.Count(allActions.Count);
			// The double modulo keeps negative pages positive. With page -1 and 3 pages, ((-1 % 3)
			// + 3) % 3 + 1 shows "3 / 3".
			core.SetText(WheelGeometry.Size(payload.TotalBytes()), pages > 1 ? $"{subject} · {Strings.Format("page", language, ((page % pages) + pages) % pages + 1, pages)}" : subject);
		}
		// Both counts bound the loop, so a layout with fewer slots than actions never indexes past
		// petals.
		for (var i = 0; i < actions.Count && i < petals.Count; i++)
		{
			var visual = new PetalVisual(this, actions[i], petals[i], center, language, plan);
			visuals.Add(visual);
			canvas.Children.Add(visual.Root);
			visual.Bloom(Motion.StaggerDelay(i, actions.Count));
		}
		// The core must develop above what it overlaps, or it reads as hidden behind the petals.
		canvas.Children.Add(core.Root);
		core.StartPulse();
	}

	private static string ShortHost(string link)
	{
		try { return new Uri(link).Host.Replace("www.", "", StringComparison.OrdinalIgnoreCase); }
		catch (UriFormatException) { return link; }
	}

	private int HitAt(Point p) => WheelGeometry.HitTest(petals, p.X - size / 2, p.Y - size / 2);

	/// <summary>The whole wheel — core and, until an action is delivered, its petals — is the grab surface.</summary>
	public bool Contains(Native.Point screen)
	{
		if (!IsVisible) return false;
		// This converts physical screen pixels to DIPs measured from the wheel's centre, the frame
		// that HitsCore and HitTest use.
		var x = (screen.X - physical.X) / scale - size / 2;
		var y = (screen.Y - physical.Y) / scale - size / 2;
		// After delivery only the core counts as a grab surface, because the petals have folded
		// away.
		return WheelGeometry.HitsCore(x, y) || (!delivered && WheelGeometry.HitTest(petals, x, y) >= 0);
	}

	private void Select(int index)
	{
		if (index == selected) return;
		moreDwell.Stop();
		// Hovering on "more" turns the page after 550 ms, but only while dragging, because a drag
		// cannot click. Click mode turns pages by clicking or scrolling.
		if (index is >= 0 && index < actions.Count && actions[index].Id == "more" && !ClickMode) moreDwell.Start();
		if (selected is >= 0 && selected < visuals.Count) visuals[selected].SetSelected(false);
		selected = index;
		if (selected is >= 0 && selected < visuals.Count) visuals[selected].SetSelected(true);
	}

	// --- Pointer interaction -----------------------------------------------

	private void OnDrag(object? sender, DragEventArgs e)
	{
		e.Handled = true;
		// Effects start as None, so the drag shows no-drop unless a petal is under the cursor.
		e.Effects = DragDropEffects.None;
		var live = liveMode?.Invoke();
		// A null live mode means the drag is no longer valid, and Escape cancels it. In both cases
		// the selection clears and nothing is accepted.
		if (delivered || !live.HasValue || Native.Down(Native.VkEscape)) { Select(-1); return; }

		if (payload is null)
		{
			var read = DropData.Read(e.Data);
			// The drop data may not be readable on the first events. The wheel waits in probe
			// state until it is.
			if (read is null) return;
			payload = read;
			mode = live.Value;
			// A link always opens in Download mode. Later live mode changes apply only to file
			// payloads.
			var initial = read.IsLink ? WheelMode.Download : mode;
			SetActions(resolve(payload, initial));
			Relayout();
		}
		else if (!payload.IsLink)
		{
			SetMode(live.Value);
		}

		var index = HitAt(e.GetPosition(canvas));
		Select(index);

		// A link accepts Copy or Link, while files need Copy. Copy is preferred whenever the
		// source allows it.
		var needed = payload.IsLink ? (DragDropEffects.Copy | DragDropEffects.Link) : DragDropEffects.Copy;
		if (index >= 0 && (e.AllowedEffects & needed) != 0)
			e.Effects = (e.AllowedEffects & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.Link;
	}

	private void OnDrop(object? sender, DragEventArgs e)
	{
		// Running the drag logic first refreshes the payload, mode and hover state for the drop
		// position.
		OnDrag(sender, e);
		if (e.Effects == DragDropEffects.None || delivered || payload is null) return;
		var index = HitAt(e.GetPosition(canvas));
		var read = DropData.Read(e.Data);
		// The dropped data must match the payload read during the drag, or the drop is refused
		// rather than running an action on different items.
		if (index < 0 || read is null || !read.SameAs(payload)) { e.Effects = DragDropEffects.None; return; }
		Deliver(index);
	}

	private void OnMouseMove(object? sender, MouseEventArgs e)
	{
		if (delivered) return;
		Select(HitAt(e.GetPosition(canvas)));
	}

	private void OnClick(object? sender, MouseButtonEventArgs e)
	{
		var point = e.GetPosition(canvas);
		if (WheelGeometry.HitsCore(point.X - size / 2, point.Y - size / 2))
		{
			// Once an action is running, a click on the core asks for cancellation instead of
			// closing the wheel.
			if (delivered) CancelRequested?.Invoke();
			else Dismiss();
			return;
		}
		if (delivered) return;
		var index = HitAt(point);
		if (index < 0) return;
		Select(index);
		Deliver(index);
	}

	private void Invoke(PetalVisual visual)
	{
		var i = visuals.IndexOf(visual);
		if (i < 0 || delivered || payload is null) return;
		Select(i);
		Deliver(i);
	}

	private void Deliver(int index)
	{
		// "more" is a paging control, not an action. It never sets delivered.
		if (actions[index].Id == "more")
		{
			TurnPage(+1);
			return;
		}
		// Setting delivered first locks out further selection, paging, mode changes and drops
		// while the action runs.
		delivered = true;
		var action = actions[index];
		var snapshot = payload!;

		for (var i = 0; i < visuals.Count; i++)
			visuals[i].FoldAway(chosen: i == index, delayMs: Motion.StaggerDelay(visuals.Count - 1 - i, visuals.Count) / 2);
		var word = Strings.Get(action.Label, language);
		// Arabic labels are not upper-cased, matching the petal labels.
		core!.SetText(language == "ar" ? word : word.ToUpperInvariant(), Strings.Get("working", language));
		core.SetProgress(null); // indeterminate until a task reports otherwise

		// Let the fold animation start before the action raises a dialog — deleting from
		// a frozen wheel reads as stuck, not decided.
		Dispatcher.BeginInvoke(() => execute(action, snapshot, this));
	}

	public void SetProgress(double? fraction, string? subtitle = null)
	{
		// After closing begins, late progress reports from the task are ignored.
		if (closing) return;
		core!.SetProgress(fraction);
		if (subtitle is not null) core.SetSubtitle(subtitle);
	}

	/// <summary>Resolves the wheel into its outcome in place — the core stays put; nothing reopens.</summary>
	public void Finish(bool success, string? message = null)
	{
		if (closing) return;
		core!.Done(success, message ?? Strings.Get(success ? "saved" : "failed", language));
		// A failure stays on screen longer than a success so its message can be read.
		var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(success ? 650 : 1400) };
		timer.Tick += (_, _) => { timer.Stop(); Dismiss(); };
		timer.Start();
	}

	/// <summary>Puts the wheel away: folds what is left of the petals and the core, and closes.
	/// A wheel put away before anything was delivered was cancelled, and says so.</summary>
	public void Dismiss()
	{
		if (closing) return;
		closing = true;
		// Nothing more may be picked, clicked or dropped while the wheel folds.
		IsHitTestVisible = false;
		if (!delivered)
		{
			foreach (var visual in visuals) visual.FoldAway(chosen: false, delayMs: 0);
			CancelRequested?.Invoke();
		}
		if (core is not null) Tween(plan, core.Root, OpacityProperty, 0, FoldMilliseconds);
		if (!plan.Animate) { Close(); return; }
		var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FoldMilliseconds) };
		timer.Tick += (_, _) => { timer.Stop(); Close(); };
		timer.Start();
	}

	/// <summary>A fold takes half a bloom: going away should read as decided, not linger.</summary>
	private const int FoldMilliseconds = Motion.BloomMilliseconds / 2;

	/// <summary>Moves one value to <paramref name="to"/> on the spring over <paramref name="ms"/>,
	/// after <paramref name="delayMs"/>. A <paramref name="from"/> is also taken as the value at
	/// rest, so a delayed start shows it until the motion begins. With motion off the value is
	/// simply set.</summary>
	private static void Tween<T>(MotionPlan plan, T target, DependencyProperty property, double to, int ms, int delayMs = 0, double? from = null)
		where T : DependencyObject, IAnimatable
	{
		if (!plan.Animate) { target.BeginAnimation(property, null); target.SetValue(property, to); return; }
		if (from is { } start) target.SetValue(property, start);
		target.BeginAnimation(property, new DoubleAnimation
		{
			From = from, To = to, Duration = TimeSpan.FromMilliseconds(ms),
			BeginTime = TimeSpan.FromMilliseconds(delayMs), EasingFunction = new SpringEase(),
		});
	}

	/// <summary>Owns one petal end-to-end. The hit target and the art are the same object, so the
	/// shape you see is the shape that takes the click.</summary>
	private sealed partial class PetalVisual
	{
		public Grid Root { get; }
		private readonly SolidColorBrush tint;
		private readonly Color baseTint;
		private readonly Petal slot;
		private readonly MotionPlan plan;
		private readonly ScaleTransform scaleT = new(1, 1);
		private readonly RotateTransform rotate = new(0);
		private readonly TranslateTransform translate = new();

		public PetalVisual(WheelWindow owner, ToolAction action, Petal slot, double center, string language, MotionPlan plan)
		{
			this.slot = slot;
			this.plan = plan;
			var size = slot.Size;
			// Glass lens sized to the petal, not the core.
			var corner = WheelGeometry.CornerFor(size);
			var x0 = center + slot.X - size / 2;
			var y0 = center + slot.Y - size / 2;
			baseTint = owner.TintFor(new Rect(x0, y0, size, size));
			tint = new SolidColorBrush(baseTint);
			var label = Strings.Get(action.Label, language);
			if (language != "ar") label = label.ToUpperInvariant();

			var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
			stack.Children.Add(new TextBlock
			{
				Text = action.Glyph, FontFamily = GlassPalette.Icons,
				FontSize = size >= 108 ? 28 : 25, Foreground = Brushes.White,
				HorizontalAlignment = HorizontalAlignment.Center,
			});
			stack.Children.Add(new TextBlock
			{
				Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
				Foreground = Brushes.White, TextAlignment = TextAlignment.Center,
				TextWrapping = TextWrapping.Wrap, MaxWidth = size - 14, Margin = new Thickness(0, 8, 0, 0),
				TextTrimming = TextTrimming.CharacterEllipsis,
				MaxHeight = 30,
				FlowDirection = language == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
			});

			var lens = new Border { CornerRadius = new CornerRadius(corner), Background = owner.GlassFor(new Rect(x0, y0, size, size)) };
			var body = new Border
			{
				CornerRadius = new CornerRadius(corner),
				Background = tint,
				BorderBrush = GlassPalette.PetalBorder, BorderThickness = new Thickness(1),
			};
			var edge = new Border
			{
				CornerRadius = new CornerRadius(corner),
				Background = GlassPalette.Highlight, IsHitTestVisible = false,
			};

			Root = new PetalHost(() => owner.Invoke(this))
			{
				Width = size, Height = size,
				RenderTransformOrigin = new Point(0.5, 0.5),
				Effect = GlassPalette.Shadow(28, depth: 10, opacity: 0.28),
				ToolTip = label,
			};
			AutomationProperties.SetAutomationId(Root, "petal." + action.Id);
			Root.Children.Add(lens);
			Root.Children.Add(body);
			Root.Children.Add(edge);
			Root.Children.Add(stack);
			var group = new TransformGroup();
			group.Children.Add(scaleT); group.Children.Add(rotate); group.Children.Add(translate);
			Root.RenderTransform = group;

			AutomationProperties.SetName(Root, label);
			Canvas.SetLeft(Root, x0);
			Canvas.SetTop(Root, y0);
		}

		/// <summary>Grows the petal out of the core: from the core's centre, at half size, turned
		/// back and clear, to its own place, after <paramref name="delayMs"/>.</summary>
		public void Bloom(int delayMs)
		{
			Tween(plan, Root, OpacityProperty, 1, Motion.BloomMilliseconds, delayMs, from: 0);
			Tween(plan, scaleT, ScaleTransform.ScaleXProperty, 1, Motion.BloomMilliseconds, delayMs, from: Motion.BloomStartScale);
			Tween(plan, scaleT, ScaleTransform.ScaleYProperty, 1, Motion.BloomMilliseconds, delayMs, from: Motion.BloomStartScale);
			Tween(plan, rotate, RotateTransform.AngleProperty, 0, Motion.BloomMilliseconds, delayMs, from: Motion.BloomStartRotation);
			Tween(plan, translate, TranslateTransform.XProperty, 0, Motion.BloomMilliseconds, delayMs, from: -slot.X);
			Tween(plan, translate, TranslateTransform.YProperty, 0, Motion.BloomMilliseconds, delayMs, from: -slot.Y);
		}

		/// <summary>The hovered petal swells a little and takes the selection colour; let go, it
		/// returns to its size and the tint measured behind it.</summary>
		public void SetSelected(bool on)
		{
			var size = on ? Motion.HoverScale : 1;
			Tween(plan, scaleT, ScaleTransform.ScaleXProperty, size, Motion.HoverMilliseconds);
			Tween(plan, scaleT, ScaleTransform.ScaleYProperty, size, Motion.HoverMilliseconds);
			var color = on ? Color.FromArgb(Motion.SelectedAlpha, GlassPalette.Selected.R, GlassPalette.Selected.G, GlassPalette.Selected.B) : baseTint;
			tint.BeginAnimation(SolidColorBrush.ColorProperty, plan.Animate ? new ColorAnimation(color, TimeSpan.FromMilliseconds(Motion.HoverMilliseconds)) : null);
			tint.Color = color;
		}

		/// <summary>Folds the petal away after <paramref name="delayMs"/>: the chosen one is drawn
		/// into the core, the others shrink, turn back and fade where they stand.</summary>
		public void FoldAway(bool chosen, int delayMs)
		{
			Tween(plan, Root, OpacityProperty, 0, FoldMilliseconds, delayMs);
			Tween(plan, scaleT, ScaleTransform.ScaleXProperty, Motion.BloomStartScale, FoldMilliseconds, delayMs);
			Tween(plan, scaleT, ScaleTransform.ScaleYProperty, Motion.BloomStartScale, FoldMilliseconds, delayMs);
			if (chosen)
			{
				Tween(plan, translate, TranslateTransform.XProperty, -slot.X, FoldMilliseconds, delayMs);
				Tween(plan, translate, TranslateTransform.YProperty, -slot.Y, FoldMilliseconds, delayMs);
			}
			else Tween(plan, rotate, RotateTransform.AngleProperty, Motion.BloomStartRotation, FoldMilliseconds, delayMs);
		}
	}

	/// <summary>The wheel's center: a glass lens of its own holding the title, the subtitle
	/// and the progress ring.</summary>
	private sealed partial class CoreVisual
	{
		private readonly WheelWindow owner;
		private readonly Border glass, coreTint;
		private readonly Ellipse pulse, ring;
		private readonly MotionPlan plan;
		/// <summary>
		/// Starting at -90° puts the ring's stroke origin at the top instead of the right.
		/// </summary>
		private readonly RotateTransform spin = new(-90);
		private readonly TextBlock title = new()
		{
			FontFamily = GlassPalette.Display, FontSize = 24, FontWeight = FontWeights.Bold,
			Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 112,
		};
		private readonly TextBlock subtitle = new()
		{
			FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
			HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
			TextWrapping = TextWrapping.Wrap, MaxWidth = 108, MaxHeight = 34,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		public Grid Root { get; }
		private readonly double center;

		public CoreVisual(WheelWindow owner, double center, MotionPlan plan)
		{
			this.owner = owner;
			this.plan = plan;
			this.center = center;
			var size = 154d;
			const double glassSize = 130;
			Root = new Grid { Width = size, Height = size };
			pulse = new Ellipse
			{
				Width = glassSize, Height = glassSize,
				Stroke = new SolidColorBrush(GlassPalette.Selected),
				StrokeThickness = 2, Opacity = 0,
				RenderTransformOrigin = new Point(0.5, 0.5),
				RenderTransform = new ScaleTransform(1, 1),
				IsHitTestVisible = false,
			};
			glass = new Border
			{
				Width = glassSize, Height = glassSize, CornerRadius = new CornerRadius(glassSize / 2),
				Effect = GlassPalette.Shadow(32, depth: 10, opacity: 0.30),
			};
			coreTint = new Border
			{
				Width = glassSize, Height = glassSize, CornerRadius = new CornerRadius(glassSize / 2),
				Background = GlassPalette.CoreTint, BorderBrush = GlassPalette.CoreBorder, BorderThickness = new Thickness(1),
			};
			var edge = new Border
			{
				Width = glassSize, Height = glassSize, CornerRadius = new CornerRadius(glassSize / 2),
				Background = GlassPalette.Highlight, IsHitTestVisible = false,
			};
			ring = new Ellipse
			{
				Width = glassSize + 12, Height = glassSize + 12,
				Stroke = new SolidColorBrush(GlassPalette.Selected), StrokeThickness = 4, StrokeDashCap = PenLineCap.Round,
				Visibility = Visibility.Collapsed, RenderTransformOrigin = new Point(0.5, 0.5),
				RenderTransform = spin, IsHitTestVisible = false,
			};
			var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
			text.Children.Add(title);
			text.Children.Add(subtitle);
			Root.Children.Add(pulse);
			Root.Children.Add(glass);
			Root.Children.Add(coreTint);
			Root.Children.Add(edge);
			Root.Children.Add(ring);
			Root.Children.Add(text);
			Canvas.SetLeft(Root, center - size / 2);
			Canvas.SetTop(Root, center - size / 2);

			AutomationProperties.SetName(Root, "QuameRix");
			AutomationProperties.SetAutomationId(glass, "TorlefenCore");
			Repaint();
		}

		public void Repaint()
		{
			// These 130-DIP bounds match glassSize around the centre, so the sampled pixels are
			// those under the core lens.
			var bounds = new Rect(center - 65, center - 65, 130, 130);
			glass.Background = owner.GlassFor(bounds);
			var tint = owner.TintFor(bounds);
			// A tint whose red channel is 255 is replaced by a fixed translucent dark grey. Any
			// other tint keeps its colour, with alpha raised by 20 and capped at 230.
			coreTint.Background = GlassPalette.Frozen(tint.R == 255 ? Color.FromArgb(89, 32, 32, 32) : Color.FromArgb((byte)Math.Min(230, tint.A + 20), tint.R, tint.G, tint.B));
		}

		public void SetText(string top, string bottom)
		{
			title.Text = top;
			subtitle.Text = bottom;
			// Titles longer than 8 characters drop to 17 pt so they fit the 112-DIP width.
			title.FontSize = top.Length > 8 ? 17 : 24;
		}

		public void SetSubtitle(string text) => subtitle.Text = text;

		public void Stop()
		{
			pulse.BeginAnimation(OpacityProperty, null);
			pulse.Opacity = 0;
			spin.BeginAnimation(RotateTransform.AngleProperty, null);
		}

		/// <summary>Resolves to the outcome in place: a glyph replaces the title and the ring
		/// settles, full and still, in the outcome's colour.</summary>
		public void Done(bool success, string message)
		{
			// Stop ends the pulse and spin, so the outcome ring stays still.
			Stop();
			ring.Visibility = Visibility.Visible;
			ring.StrokeDashArray = null;
			ring.Stroke = new SolidColorBrush(success ? GlassPalette.Selected : Color.FromRgb(248, 113, 113));
			title.FontFamily = GlassPalette.Icons;
			title.Text = success ? Icons.Checkmark : Icons.ErrorCircle;
			title.FontSize = 30;
			subtitle.Text = message;
		}

		/// <summary>The ring around the lens breathes while the wheel waits for a choice. Battery
		/// saver, like motion off, keeps it still; <see cref="Stop"/> ends it.</summary>
		public void StartPulse()
		{
			if (!plan.Pulse) return;
			pulse.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.8, TimeSpan.FromMilliseconds(Motion.PulseMilliseconds / 2))
			{
				AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SpringEase(),
			});
		}

		/// <summary>Shows the ring. A fraction fills that share of it from the top; null is
		/// indeterminate, a quarter arc that spins (and stands still with motion off).</summary>
		public void SetProgress(double? fraction)
		{
			// Dash lengths count in stroke widths, so one full turn of the ring's centre line is
			// its circumference over the thickness.
			var turn = Math.PI * (ring.Width - ring.StrokeThickness) / ring.StrokeThickness;
			ring.Visibility = Visibility.Visible;
			ring.StrokeDashArray = new DoubleCollection { turn * (fraction ?? 0.25), turn };
			if (fraction is not null) spin.BeginAnimation(RotateTransform.AngleProperty, null);
			// A spin already running carries on, so repeated indeterminate reports do not restart it.
			else if (plan.Animate && !spin.HasAnimatedProperties)
				spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(-90, 270, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
		}
	}
}
