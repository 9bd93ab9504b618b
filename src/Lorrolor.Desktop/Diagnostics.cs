using Lorrolor.Desktop.Core;

namespace Lorrolor.Desktop;

/// <summary>Opens the desktop's operation logs.</summary>
internal static class Diagnostics
{
    // Startup logs before the launch's DataRoot is known, so the folder is shared by all profiles.
    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrolor", "logs");

    public static OperationLog? Begin(string kind)
    {
        try { return new OperationLog(LogDirectory, kind); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }
}
