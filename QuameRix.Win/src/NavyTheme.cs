using System.Windows;
using System.Windows.Media;

namespace QuameRix.Win;
/// <summary>
/// Navy theme (dark navy background, emerald green accent). Colors the tool
/// views cannot reference from XAML and cannot inherit through a resource theme.
/// </summary>
internal static class Navy
{
    // Frozen once and shared.
    private static SolidColorBrush B(byte a, byte r, byte g, byte b) => GlassPalette.Frozen(Color.FromArgb(a, r, g, b));

    /// <summary>
    /// The opaque page colour. WindowTint and GlassTint use the same navy at lower alpha.
    /// </summary>
    public static readonly Brush Page = B(0xFF, 0x0B, 0x12, 0x20);
    /// <summary>The window's own ground: the page at acrylic weight. Transparency off falls back
    /// to the solid <see cref="Page"/>.</summary>
    public static readonly Brush WindowTint = B(0xD6, 0x0B, 0x12, 0x20);
    public static readonly Brush Header = B(0xFF, 0x11, 0x1A, 0x2E);
    public static readonly Brush Surface = B(0xB3, 0x13, 0x1E, 0x33);
    public static readonly Brush SurfaceHover = B(0xCC, 0x17, 0x24, 0x3D);
    public static readonly Brush Field = B(0xFF, 0x0E, 0x17, 0x29);
    /// <summary>
    /// Hairline separators are white at low alpha, so they stay visible over any navy layer.
    /// </summary>
    public static readonly Brush Line = B(0x17, 0xFF, 0xFF, 0xFF);
    public static readonly Brush Line2 = B(0x24, 0xFF, 0xFF, 0xFF);
    public static readonly Brush Text = B(0xFF, 0xEE, 0xF2, 0xF8);
    public static readonly Brush Muted = B(0xFF, 0xA6, 0xB3, 0xC9);
    public static readonly Brush Faint = B(0xFF, 0x81, 0x90, 0xA8);
    public static readonly Brush Accent = GlassPalette.Frozen(GlassPalette.Selected);
    public static readonly Brush OnAccent = B(0xFF, 0x04, 0x24, 0x1A);
    public static readonly Brush Gold = GlassPalette.Frozen(GlassPalette.Gold);
    public static readonly Brush Bad = B(0xFF, 0xFF, 0xB3, 0xB3);
    public static readonly Brush GlassTint = B(166, 11, 18, 32);
}

/// <summary>
/// The theme switch, pinned to always-dark navy.
/// </summary>
internal sealed class Theme
{
    /// <summary>
    /// Always true. The theme does not switch.
    /// </summary>
    public bool Dark => true;
    public System.Windows.Media.Brush Foreground => Navy.Text;
    public System.Windows.Media.Brush Secondary => Navy.Muted;
    public System.Windows.Media.Brush Card => Navy.Surface;
    public System.Windows.Media.Brush CardBorder => Navy.Line;
    public System.Windows.Media.Brush Accent => Navy.Accent;
    /// <summary>
    /// One shared instance. Every brush it returns is a frozen Navy brush.
    /// </summary>
    public static Theme Current { get; } = new();
}
