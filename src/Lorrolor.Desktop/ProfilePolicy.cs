/*
 * Decides whether two profile directory paths name the same folder.
 */
namespace Lorrolor.Desktop;

internal static class ProfilePolicy
{
    public static bool Matches(string requested, string actual)
    {
        // Relative paths never match. Full forms are compared case-insensitively without trailing
        // separators, so C:\Data\ equals c:\data.
        if (!Path.IsPathFullyQualified(requested) || !Path.IsPathFullyQualified(actual)) return false;
        var trim = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        return string.Equals(Path.GetFullPath(requested).TrimEnd(trim),
            Path.GetFullPath(actual).TrimEnd(trim), StringComparison.OrdinalIgnoreCase);
    }
}
