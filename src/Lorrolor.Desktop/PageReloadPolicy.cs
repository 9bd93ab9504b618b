/*
 * Decides where a page reload goes and which key presses trigger one.
 */
namespace Lorrolor.Desktop;

internal static class PageReloadPolicy
{
    /// <summary>
    /// A trusted page reloads its own source. Otherwise, or when there is no source, the reload
    /// goes to the origin's compact-chat page or its root.
    /// </summary>
    public static string Target(string? currentSource, bool currentTrusted, string origin, bool compact)
        => currentTrusted ? currentSource ?? origin + (compact ? "/compact-chat" : "/") : origin + (compact ? "/compact-chat" : "/");

    public static bool IsReloadGesture(string key, bool control, bool alt)
        => !alt && ((key == "R" && control) || key == "F5");
}
