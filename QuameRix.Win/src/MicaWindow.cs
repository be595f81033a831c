/*
 * Provides a dark, Mica-backed base window for the studio's windows to build their content on. The
 * constructor sets size limits, flow direction, icon and automation id, applies the backdrop, and
 * then writes accent colors and brushes into the window's own resources so that stock controls
 * pick up the studio accent. The protected helpers return pre-styled text blocks, cards, buttons,
 * rows and labelled fields that take their colors from the Look snapshot, and T resolves localized
 * strings for the window's Lang. StudioButton and ApplyStudioAccent are static, so they can also
 * be used outside a MicaWindow.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>Every studio window shares the same frame, theme references and safe text fitting.</summary>
internal class MicaWindow : Window
{
    protected readonly string Lang;
    /// <summary>
    /// Theme snapshot taken once in the constructor; the text, card and toggle helpers below read
    /// their colors from this instance rather than from Theme.Current.
    /// </summary>
    protected readonly Theme Look;

    /// <summary>
    /// Looks up localized text by this window's language code; Lang is fixed at construction, so
    /// every string in one window shares a language.
    /// </summary>
    protected string T(string key) => Strings.Get(key, Lang);

    public MicaWindow(string language, string title, double width, double height)
    {
        Look = Theme.Current;
        Lang = language;
        ThemeMode = ThemeMode.Dark;
        Title = title;
        Width = width; Height = height;
        // The minimum size is capped at 420 by 320 but never exceeds the requested size: width 900
        // gives MinWidth 420, while width 380 gives 380.
        MinWidth = Math.Min(width, 420); MinHeight = Math.Min(height, 320);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = GlassPalette.Text; FontSize = 14;
        Foreground = Look.Foreground;
        // Only the exact code "ar" switches the whole window to right-to-left layout; every other
        // language stays left-to-right.
        FlowDirection = language == "ar" ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        Icon = BrandAssets.AppIcon;
        // The automation id is the runtime subclass name, so each derived window type gets its own
        // id.
        AutomationProperties.SetAutomationId(this, GetType().Name);
        Dwm.Apply(this, Dwm.Backdrop.Mica);
        // Studio accent instead of system blue, via scoped resources.
        ApplyStudioAccent(Resources);
        // PreviewKeyDown tunnels from the window down, so Escape is seen before the focused
        // control handles it; the handler does not set e.Handled.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape && CloseOnEscape) Close();
        };
    }

    /// <summary>
    /// Subclasses override this to return false when Escape should not close them; the value is
    /// read on each key press.
    /// </summary>
    protected virtual bool CloseOnEscape => true;

    /// <summary>
    /// Headings wrap rather than clip and use the display font; unlike Body, they leave line height
    /// to WPF.
    /// </summary>
    protected TextBlock Heading(string text, double size = 28) => new()
    {
        Text = text, FontFamily = GlassPalette.Display, FontSize = size,
        FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        Foreground = Look.Foreground,
    };

    /// <summary>All WPF body copy fits its parent instead of clipping in narrow configurations.</summary>
    protected TextBlock Body(string text, bool secondary = false, double size = 14) => new()
    {
        Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
        Foreground = secondary ? Look.Secondary : Look.Foreground, LineHeight = size * 1.45,
    };

    /// <summary>
    /// Cards have only a 12 px bottom margin, so stacked cards are spaced apart without adding a
    /// gap above the first one.
    /// </summary>
    protected Border Card(UIElement child, double padding = 18) => new()
    {
        Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(12),
        Background = Look.Card, BorderBrush = Look.CardBorder, BorderThickness = new Thickness(1),
        Margin = new Thickness(0, 0, 0, 12),
    };
    /// <summary>
    /// Studio accent across the whole window: frozen and alpha-shaded variants of the selected accent for every
    /// accent resource WPF components resolve, independent of the desktop's Windows accent. Frozen brushes
    /// can be shared safely across windows and threads.
    /// </summary>
    internal static void ApplyStudioAccent(ResourceDictionary resources)
    {
        // Most variants below derive from this one color; Dark2 and Dark3 use fixed RGB values,
        // and the fill tokens use Navy brushes.
        var accent = GlassPalette.Selected;
        // Scales each channel and clamps it to 0..255 before truncating to a byte: factor 1.12 on
        // a channel of 240 gives 268.8, which clamps to 255, and 0.72 on 100 gives 72.
        Color Shade(double factor) => Color.FromRgb(
            (byte)Math.Clamp(accent.R * factor, 0, 255),
            (byte)Math.Clamp(accent.G * factor, 0, 255),
            (byte)Math.Clamp(accent.B * factor, 0, 255));
        // Core AccentColors: default, +1 .., +3 .. -1 .., -3.
        void Pair(ResourceKey colorKey, ResourceKey brushKey, Color color)
        {
            // Stores the color and its frozen brush under paired keys, so a resource lookup for
            // either form resolves to the same shade.
            resources[colorKey] = color;
            resources[brushKey] = GlassPalette.Frozen(color);
        }
        Pair(SystemColors.AccentColorKey, SystemColors.AccentColorBrushKey, accent);
        Pair(SystemColors.AccentColorLight1Key, SystemColors.AccentColorLight1BrushKey, Shade(1.06));
        Pair(SystemColors.AccentColorLight2Key, SystemColors.AccentColorLight2BrushKey, accent);
        Pair(SystemColors.AccentColorLight3Key, SystemColors.AccentColorLight3BrushKey, Shade(1.12));
        Pair(SystemColors.AccentColorDark1Key, SystemColors.AccentColorDark1BrushKey, Shade(0.72));
        Pair(SystemColors.AccentColorDark2Key, SystemColors.AccentColorDark2BrushKey, Color.FromRgb(23, 77, 62));
        Pair(SystemColors.AccentColorDark3Key, SystemColors.AccentColorDark3BrushKey, Color.FromRgb(16, 53, 43));
        // For the string-keyed variants, the three Light keys get the unshaded accent and the
        // three Dark keys all get the same 0.72 shade.
        foreach (var key in new[] { "SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3" })
            resources[key] = accent;
        foreach (var key in new[] { "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3" })
            resources[key] = Shade(0.72);
        // Fluent fill/text accent tokens.
        var fillBrushes = new[]
        {
            "AccentFillColorDefaultBrush", "AccentFillColorSelectedTextBackgroundBrush",
            "AccentControlElevationBorderBrush", "AccentTextFillColorPrimaryBrush",
            "AccentTextFillColorSecondaryBrush", "AccentTextFillColorTertiaryBrush",
        };
        // Each fill and text token in the list gets the same Navy.Accent brush, not a brush built
        // from the selected accent.
        foreach (var key in fillBrushes)
            resources[key] = Navy.Accent;
        // The secondary and tertiary fills keep the accent's RGB at alpha 230 and 204 out of 255,
        // so the background shows through slightly.
        resources["AccentFillColorSecondaryBrush"] = GlassPalette.Frozen(Color.FromArgb(230, accent.R, accent.G, accent.B));
        resources["AccentFillColorTertiaryBrush"] = GlassPalette.Frozen(Color.FromArgb(204, accent.R, accent.G, accent.B));
        resources["TextOnAccentFillColorPrimaryBrush"] = Navy.OnAccent;
        resources["TextOnAccentFillColorSecondaryBrush"] = Navy.OnAccent;
        // Keyboard focus rings follow the studio accent instead of the desktop accent.
        resources["TextControlFocusedBorderBrush"] = Navy.Accent;
    }

    protected Button AccentButton(string text)
    {
        // Passing a null border produces a borderless button with a transparent border brush.
        var button = StudioButton(text, Navy.Accent, Navy.OnAccent, null);
        AutomationProperties.SetAutomationId(button, "Primary"); // the studio's shared "primary action" convention
        return button;
    }
    /// <summary>
    /// Rounded button driven by the studio accent instead of the desktop's system blue: a stock Button's
    /// control template binds the system accent brushes, so a new ControlTemplate replaces it. Its triggers
    /// keep the hover/press/disabled states.
    /// </summary>
    internal static Button StudioButton(string text, Brush fill, Brush foreground, Brush? border = null)
    {
        // Builds the template in code: a Border named "chrome" that holds a centered
        // ContentPresenter, and the triggers below target that name.
        var template = new ControlTemplate(typeof(Button));
        var chrome = new FrameworkElementFactory(typeof(Border), "chrome");
        chrome.SetValue(Border.BackgroundProperty, fill);
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // When no border brush is given, a transparent brush is set here and the thickness below
        // becomes 0.
        chrome.SetValue(Border.BorderBrushProperty, border ?? Brushes.Transparent);
        // A 1 px border only when a border brush is given.
        chrome.SetValue(Border.BorderThicknessProperty, new Thickness(border == null ? 0 : 1));
        chrome.SetValue(Border.PaddingProperty, new Thickness(20, 8, 20, 8));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        chrome.AppendChild(content);
        template.VisualTree = chrome;
        // The triggers change only the chrome's opacity, so fill and foreground stay the same in
        // every state.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        Setter NamedSetter(DependencyProperty property, object value, string target)
        {
            var setter = new Setter(property, value);
            setter.TargetName = target;
            return setter;
        }

        hover.Setters.Add(NamedSetter(UIElement.OpacityProperty, 0.9, "chrome"));
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(NamedSetter(UIElement.OpacityProperty, 0.75, "chrome"));
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(NamedSetter(UIElement.OpacityProperty, 0.45, "chrome"));
        // Order matters because the later trigger wins when several set the same property: pressed
        // (0.75) overrides hover (0.9), and disabled (0.45) overrides both.
        template.Triggers.Add(hover); template.Triggers.Add(pressed); template.Triggers.Add(disabled);
        // MinWidth 120 and an 8 px right margin space buttons placed in a horizontal Row; the
        // padding lives on chrome, not on the Button.
        var button = new Button { Content = text, Template = template, Foreground = foreground, FontWeight = FontWeights.SemiBold, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand };
        return button;
    }
    /// <summary>
    /// Unlike StudioButton, this keeps the control's own template and sets only padding, minimum
    /// width and the same 8 px right margin.
    /// </summary>
    protected Button PlainButton(string text) => new() { Content = text, Padding = new Thickness(16, 7, 16, 7), MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };

    /// <summary>
    /// Children are added in argument order with 6 px above and below; the horizontal panel follows
    /// the window's flow direction.
    /// </summary>
    protected static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Returns a CheckBox typed as its ToggleButton base, so callers read IsChecked without knowing
    /// the concrete control.
    /// </summary>
    protected ToggleButton Toggle(string label, bool value) => new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 6, 0, 6), Foreground = Look.Foreground };

    protected Image MarkImage(double size) => new() { Source = BrandAssets.Mark, Width = size, Height = size, Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

    protected StackPanel Field(string label, UIElement control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 10) };
        // The label is secondary body text at size 12.5, which gives Body a line height of 12.5 ×
        // 1.45 = 18.125.
        panel.Children.Add(Body(label, secondary: true, size: 12.5));
        // Any margin the caller set on a FrameworkElement control is replaced by a 4 px top gap;
        // other UIElements are added unchanged.
        if (control is FrameworkElement element) element.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Shows a modal warning owned by this window, titled with the localized "failed" string, with
    /// a single OK button.
    /// </summary>
    protected void Fail(string message) => System.Windows.MessageBox.Show(this, message, T("failed"), MessageBoxButton.OK, MessageBoxImage.Warning);
}
