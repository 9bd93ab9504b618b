namespace Lorrolor.Desktop.Core;

/// <summary>Determines whether the window may be hidden instead of closed.</summary>
public static class DesktopWindowPolicy
{
    /// <summary>
    /// Hiding requires the tray, writable settings and the close-to-tray option, and neither a quit
    /// nor a release in progress.
    /// </summary>
    public static bool HideOnClose(bool quitting, bool released, bool trayAvailable, bool settingsWritable, bool closeToTray) =>
        !quitting && !released && trayAvailable && settingsWritable && closeToTray;
}
