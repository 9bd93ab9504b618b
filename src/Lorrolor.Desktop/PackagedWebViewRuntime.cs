/*
 * Finds the WebView2 runtime that ships in a webview2 folder beside the executable.
 */
namespace Lorrolor.Desktop;

internal static class PackagedWebViewRuntime
{
    /// <summary>Returns the installed Fixed Version Runtime directory, or null in development.</summary>
    internal static string? DirectoryPath
    {
        get
        {
            var beside = Path.Combine(AppContext.BaseDirectory, "webview2");
            if (File.Exists(Path.Combine(beside, "msedgewebview2.exe"))) return beside;
            // If the build marker is present but the runtime is not, the property throws. If
            // neither is present, it returns null.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "DESKTOP-BUILD.json")))
                throw new IOException("The packaged WebView2 runtime is missing. Reinstall Lorrolor.");
            return null;
        }
    }
}
