using Lorrolor.Desktop.Core;

namespace Lorrolor.Desktop;

internal static class DownloadPolicy
{
    public const int MaxFileNameLength = 128;
    public const string FallbackFileName = "download";
    private const int MaxKeptExtensionLength = 16;
    private static readonly char[] InvalidFileNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>An Engine download: a URL on the Engine's own origin under /api/lorrolor/ whose last segment is download.</summary>
    public static bool IsFileDownload(EngineOrigin origin, string? url)
    {
        if (url is null || !origin.AllowsBridge(url, true) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return false;
        string path = uri.AbsolutePath;
        return path.StartsWith("/api/lorrolor/", StringComparison.Ordinal) &&
            path.EndsWith("/download", StringComparison.Ordinal);
    }

    /// <summary>The file name that the save dialog proposes for a suggested path.</summary>
    public static string SafeFileName(string? suggestedPath)
    {
        string name = suggestedPath ?? "";
        // The leaf of either separator: the suggestion may be a Windows or a URL-like path.
        name = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];
        name = string.Concat(name.Select(c => char.IsControl(c) || Array.IndexOf(InvalidFileNameChars, c) >= 0 ? '_' : c));
        name = Trim(name);
        if (name.Length == 0) return FallbackFileName;
        if (IsReservedDeviceName(name)) name = "_" + name;
        if (name.Length > MaxFileNameLength)
        {
            int dot = name.LastIndexOf('.');
            string extension = dot > 0 && name.Length - dot <= MaxKeptExtensionLength ? name[dot..] : "";
            int keep = MaxFileNameLength - extension.Length;
            // Never split a surrogate pair.
            if (char.IsHighSurrogate(name[keep - 1])) keep--;
            string stem = Trim(name[..keep]);
            name = stem.Length == 0 ? FallbackFileName + extension : stem + extension;
        }
        return name;
    }

    // Windows drops trailing dots and spaces, and a leading space hides the name.
    private static string Trim(string name) => name.TrimStart(' ').TrimEnd('.', ' ');

    private static bool IsReservedDeviceName(string name)
    {
        int dot = name.IndexOf('.');
        string stem = (dot < 0 ? name : name[..dot]).TrimEnd(' ').ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) &&
                (char.IsAsciiDigit(stem[3]) || stem[3] is '¹' or '²' or '³'));
    }
}
