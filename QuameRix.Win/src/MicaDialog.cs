/*
 * Builds a small fixed-width confirmation dialog whose height follows its content. Only the
 * confirm button sets DialogResult to true, and Enter triggers it. The cancel button is bound to
 * Escape, so any other way of closing leaves ShowDialog without a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuameRix.Win;

/// <summary>حوار تأكيد: عنوان ورسالة وعنصر إضافي اختياري وزرّا تأكيد وإلغاء.</summary>
internal sealed class MicaDialog : MicaWindow
{
    public MicaDialog(string language, string title, string message, UIElement? extra, string primary)
        : base(language, title, 420, 240)
    {
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(Heading(title, 20));
        panel.Children.Add(Body(message, true, 13));
        if (extra is not null)
        {
            // Only a FrameworkElement can take the top margin; any other element is added without
            // spacing.
            if (extra is FrameworkElement element)
            {
                element.Margin = new Thickness(0, 12, 0, 0);
            }
            panel.Children.Add(extra);
        }
        Button confirm = AccentButton(primary);
        confirm.IsDefault = true;
        confirm.Click += (_, _) => DialogResult = true;
        Button cancel = PlainButton(T("cancel"));
        cancel.IsCancel = true;
        StackPanel buttons = Row(confirm, cancel);
        buttons.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(buttons);
        Content = panel;
    }
}
