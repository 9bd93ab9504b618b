/*
 * Builds small modal WPF windows in code and takes their text from a Localization lookup by key.
 * Notice shows a message that belongs to no owner window, centred on the screen, and returns once
 * it is closed. Confirm shows a choice attached to an owner window and reports whether the accept
 * button was pressed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolor.Desktop;

/// <summary>Localized WPF dialogs shown by the native shell.</summary>
internal static class NativeDialog
{
    /// <summary>Shows a localized notice.</summary>
    public static void Notice(Localization text, string key)
    {
        var dialog = new Window
        {
            Title = "Lorrolor",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = text[key],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 20)
        });
        // The button is both default and cancel, so Enter, Esc or a click all close the notice.
        var close = new Button { Content = text["close"], HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        close.Click += (_, _) => dialog.Close();
        panel.Children.Add(close);
        dialog.Content = panel;
        // ShowDialog blocks the caller until the window closes.
        dialog.ShowDialog();
    }

    /// <summary>Shows a confirmation dialog with a localized title and buttons.</summary>
    public static bool Confirm(Window owner, Localization text, string title, string message, string accept = "continue")
    {
        // Only the title is looked up as a key, and the message is shown as given. The window is
        // hidden from the taskbar and centred on its owner.
        var dialog = new Window
        {
            Owner = owner,
            Title = text[title],
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        // MaxHeight 260 clips a long message instead of letting the window grow past that height.
        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 260,
            Margin = new Thickness(0, 0, 0, 20)
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Cancel is both the default and the cancel button, so Enter and Esc both decline. Only a
        // click on the accept button confirms.
        var cancel = new Button { Content = text["cancel"], IsCancel = true, IsDefault = true };
        var ok = new Button { Content = text[accept] };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        ok.Click += (_, _) => dialog.DialogResult = true;
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        panel.Children.Add(actions);
        dialog.Content = panel;
        // Cancel leaves the result false and the title-bar close leaves it null, so both give
        // false here.
        return dialog.ShowDialog() == true;
    }
}
