using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
namespace QuameRix.Win;

/// <summary>Fluent tokens. Brushes are frozen.</summary>
internal static class GlassPalette
{
    /// <summary>
    /// A frozen brush can be shared across threads and skips change tracking.
    /// </summary>
    public static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    // The selection fill matches the on-screen highlight (52, 211, 153).
    public static readonly Color Selected = Color.FromRgb(52, 211, 153);
    public static readonly Color Gold = Color.FromRgb(212, 168, 75);

    /// <summary>Palette colours as frozen SolidColorBrushes, taken through <see cref="Frozen"/>.</summary>
    public static readonly Brush PetalTint = Frozen(Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF));
    public static readonly Brush PetalBorder = Frozen(Color.FromArgb(0x59, 0xFF, 0xFF, 0xFF));
    public static readonly Brush CoreTint = Frozen(Color.FromArgb(0x59, 0x20, 0x20, 0x20));
    public static readonly Brush CoreBorder = Frozen(Color.FromArgb(0x73, 0xFF, 0xFF, 0xFF));
    public static readonly Brush ToastTint = Frozen(Color.FromArgb(0xA6, 0x0B, 0x12, 0x20));
    public static readonly Brush ToastBorder = Frozen(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF));
    public static readonly Brush SolidSurface = Frozen(Color.FromArgb(0xF2, 0x13, 0x1E, 0x33));

    /// <summary>The specular edge light along the top of a glass surface.</summary>
    public static Brush Highlight
    {
        get
        {
            // Runs from 48-alpha white at the top to clear at 55% of the height. Each read builds
            // and freezes a new brush.
            var b = new System.Windows.Media.LinearGradientBrush(
                Color.FromArgb(48, 255, 255, 255), Color.FromArgb(0, 255, 255, 255),
                new(0, 0), new(0, 0.55));
            b.Freeze();
            return b;
        }
    }

    /// <summary>The platform glyph font (FluentSystemIcons-Regular), bundled under
    /// Assets/Fonts.</summary>
    public static readonly FontFamily Icons = new(
        new Uri("pack://application:,,,/"),
        "./Assets/Fonts/#FluentSystemIcons-Regular");

    /// <summary>Segoe UI Variable where present, Segoe UI otherwise.</summary>
    public static readonly FontFamily Text = new("Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// Like Text, this falls back to Segoe UI where the Variable face is missing.
    /// </summary>
    public static readonly FontFamily Display = new("Segoe UI Variable Display, Segoe UI");

    /// <summary>A frozen style for <paramref name="target"/> in the palette's look: the navy
    /// header ground, muted text and a hairline below.</summary>
    public static Style Style(Type target)
    {
        var style = new Style(target);
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Navy.Header));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, Navy.Muted));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, Navy.Line));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.FontFamilyProperty, Text));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
        style.Seal();
        return style;
    }

    /// <param name="blur">Shadow spread for a plate or card.</param>
    /// <param name="depth">Offset below the plate.</param>
    public static DropShadowEffect Shadow(double blur = 28, double depth = 10,
        double opacity = 0.28) => new()
    {
        BlurRadius = blur, ShadowDepth = depth, Direction = 270, Opacity = opacity,
        Color = Colors.Black, RenderingBias = RenderingBias.Performance
    };
}
