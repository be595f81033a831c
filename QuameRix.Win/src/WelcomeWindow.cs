using System.Windows;
using System.Windows.Controls;
using QuameRix.Core;

namespace QuameRix.Win;

// Welcome, privacy and defaults in one, before anything else.
internal sealed class WelcomeWindow : MicaWindow
{
    public WelcomeWindow(string language, Action complete) : base(language, "QuameRix", 600, 640)
    {
        // Size the height to the content, so the Get started button sits straight
        // under the cards rather than floating alone at the bottom of a tall
        // window. The ScrollViewer still runs as a fallback if the content is
        // ever taller than the screen.
        SizeToContent = SizeToContent.Height;
        // Caps the auto-sized height; beyond 820 the ScrollViewer takes over.
        MaxHeight = 820;

        // Every section goes into one stack so the scroll view below wraps all of it.
        var stack = new StackPanel { Margin = new Thickness(32, 28, 32, 24) };
        stack.Children.Add(MarkImage(84));
        stack.Children.Add(Heading(T("welcome.title"), 30));
        stack.Children.Add(Card(Body(T("intro"))));
        stack.Children.Add(Card(Body(T("privacy"), secondary: true, size: 13)));
        stack.Children.Add(Card(Body(T("defaults"), secondary: true, size: 13)));

        var start = AccentButton(T("start"));
        // IsDefault lets Enter trigger Get started.
        start.IsDefault = true;
        start.HorizontalAlignment = HorizontalAlignment.Left;
        // Wrapped so a settings I/O fault is reported, not thrown up through the
        // click into Application.Run.
        start.Click += (_, _) =>
        {
            // complete runs first, so a failure keeps the window open and the settings unsaved
            // state is reported instead of closing silently.
            try { complete(); Close(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { Fail(e.Message); }
        };
        stack.Children.Add(start);

        // Auto shows the scrollbar only when the stack exceeds MaxHeight.
        var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
    }
}
