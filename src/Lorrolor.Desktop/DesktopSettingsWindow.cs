/*
 * Builds a settings window in code: a scrolling stack of checkboxes for launch at startup, close
 * to tray and automatic update checks, plus a language picker, an update status line, an error
 * line and a button that opens the system startup-apps page. The controls are filled from the
 * app's preferences, autostart helper, update state and localization when the window is
 * constructed. Save writes preferences first, then changes autostart, then switches the locale and
 * closes. A listed I/O, permission, argument, state or security failure keeps the window open and
 * shows the localized error text instead.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lorrolor.Desktop;

internal sealed class DesktopSettingsWindow : Window
{
    public DesktopSettingsWindow(App app, Localization t)
    {
        Title = t["settingsTitle"];
        Width = 460;
        Height = 340;
        MinWidth = 420;
        MinHeight = 320;
        // Caps the height at 90% of the work area so tall localized content scrolls rather than
        // running off screen; a 1000-pixel work area allows at most 900.
        MaxHeight = SystemParameters.WorkArea.Height * 0.9;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // CenterOwner positions relative to this owner, so the window opens centred on the main
        // window.
        Owner = app.MainWindow;

        var preferences = app.Preferences;
        var autostart = app.Autostart;
        var updateState = app.Update.State;

        var panel = new StackPanel { Margin = new Thickness(18) };
        var header = new TextBlock
        {
            Text = t.ConnectionMode == DesktopConnectionMode.Remote
                ? t.Format("settingsRemoteHeader", t.RemoteHost ?? t["unknownTechnicalHost"])
                : t["settingsHeader"],
            Margin = new Thickness(0, 0, 0, 12)
        };
        var startupHint = new TextBlock { Text = t["launchAtStartupInspector"], Margin = new Thickness(0, 0, 0, 12) };
        var startup = new CheckBox
        {
            Content = t["launchAtStartup"],
            IsChecked = autostart.IsEnabled,
            IsEnabled = autostart.IsSupported,
            ToolTip = autostart.IsSupported ? null : autostart.UnsupportedReason
        };
        var closeToTray = new CheckBox
        {
            Content = t["closeToTray"],
            IsChecked = preferences.Value.CloseToTray,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var automaticUpdates = new CheckBox
        {
            Content = t["automaticUpdates"],
            IsChecked = preferences.Value.CheckForUpdates,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Snapshot of the autostart state at opening; Save compares against it so the autostart
        // helper is only called when the user actually changed the box.
        var initialStartup = startup.IsChecked == true;

        panel.Children.Add(header);
        panel.Children.Add(startupHint);
        panel.Children.Add(startup);
        panel.Children.Add(closeToTray);
        panel.Children.Add(automaticUpdates);

        // IndexOf returns -1 when the current locale is not in Locales, leaving nothing selected;
        // Save then skips the locale change.
        var language = new ComboBox
        {
            ItemsSource = Localization.LanguageNames,
            SelectedIndex = Array.IndexOf(Localization.Locales, t.Locale)
        };
        panel.Children.Add(new TextBlock { Text = t["language"], Margin = new Thickness(0, 12, 0, 4) });
        panel.Children.Add(language);

        // The resource key is built from the phase name, so each phase needs a matching "update" +
        // phase entry.
        var updateText = new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0),
            Text = t[$"update{updateState.Phase}"]
        };
        panel.Children.Add(updateText);

        var error = new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0),
            MaxWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = System.Windows.Media.Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(error);

        var openStartupSettings = new Button { Content = t["openStartupSettings"], HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
        openStartupSettings.Click += (_, _) =>
        {
            try
            {
                // The ms-settings URI is opened through the shell, which needs UseShellExecute;
                // the using statement disposes the returned process handle at once.
                using var process = Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                NativeDialog.Notice(t, "settingsError");
            }
        };
        panel.Children.Add(openStartupSettings);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // IsCancel makes Escape close the window without saving.
        var cancel = new Button { Content = t["cancel"], Width = 90, IsCancel = true };
        var save = new Button { Content = t["save"], Width = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        save.Click += (_, _) =>
        {
            try
            {
                var enableAutostart = startup.IsChecked == true;
                var previous = preferences.Value;
                // The with expression keeps every other field of the previous value and replaces
                // only these two.
                preferences.Save(previous with
                {
                    CloseToTray = closeToTray.IsChecked == true,
                    CheckForUpdates = automaticUpdates.IsChecked == true
                });
                try
                {
                    // A disabled checkbox means autostart is unsupported, so its state is ignored.
                    if (startup.IsEnabled && enableAutostart != initialStartup)
                    {
                        app.Autostart.Set(enableAutostart);
                    }
                }
                catch
                {
                    // Restores the earlier preferences so a failed autostart change does not leave
                    // half the settings saved; the rethrow reaches the outer handler, which shows
                    // the error.
                    preferences.Save(previous);
                    throw;
                }
                if (language.SelectedIndex >= 0)
                {
                    // The locale changes only after both saves succeed, so a failure keeps the
                    // current language.
                    t.SetLocale(Localization.Locales[language.SelectedIndex]);
                }

                Close();
            }
            catch (Exception exception) when (
                exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.Security.SecurityException)
            {
                error.Text = t["settingsError"];
            }
        };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        // Horizontal scrolling is disabled so the content is laid out to the window's width.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = panel
        };
        Content = scroll;
    }
}
