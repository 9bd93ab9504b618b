using System.Windows;
using Microsoft.Win32;

namespace Lorrolor.Desktop;

/// <summary>The current user's Run entry that starts this executable in the background with the launch's profile.</summary>
internal sealed class DesktopAutostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly DesktopLaunchOptions launch;

    public DesktopAutostart(DesktopLaunchOptions launch) => this.launch = launch;

    // One entry per profile, so that each profile can start with Windows.
    private string EntryName => launch.Profile == DesktopLaunchOptions.DefaultProfile ? "Lorrolor" : "Lorrolor-" + launch.Profile;

    private string? Command => Environment.ProcessPath is { } executable
        ? $"\"{executable}\" --background --profile {launch.Profile}"
        : null;

    public bool IsSupported
    {
        get
        {
            if (Command is null) return false;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
                return key is not null;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                System.Security.SecurityException)
            {
                return false;
            }
        }
    }

    public string? UnsupportedReason => IsSupported ? null : (Application.Current as App)?.Text["autostartUnavailable"];

    public bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
                return Command is { } command && key?.GetValue(EntryName) is string value &&
                    string.Equals(value, command, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                System.Security.SecurityException)
            {
                return false;
            }
        }
    }

    public void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled)
            key.SetValue(EntryName, Command ?? throw new InvalidOperationException("The executable's path is unknown."),
                RegistryValueKind.String);
        else
            key.DeleteValue(EntryName, throwOnMissingValue: false);
    }
}
