/*
 * Records a stored binding of one local connection to its origin, installation directory and
 * auto-start flag. Matches checks kind, ID and the exact origin string. Validate checks the
 * schema, ID, canonical origin and directory.
 */
namespace Lorrolor.Desktop.Core;

public sealed record LocalEngineBinding(int Schema, Guid ConnectionId, string Origin, string Directory, bool AutoStart)
{
    public bool Matches(EngineConnection connection) =>
        connection.Kind == EngineConnectionKind.Local &&
        connection.Id == ConnectionId &&
        connection.Origin.Value == Origin;

    public void Validate()
    {
        if (Schema != 1 ||
            ConnectionId == Guid.Empty ||
            Origin != EngineOrigin.Parse(Origin, EngineConnectionKind.Local).Value)
        {
            throw new ArgumentException("Invalid local Engine binding.");
        }

        ValidateDirectory(Directory);
    }

    public static void ValidateDirectory(string directory)
    {
        // The directory must start with a drive letter, a colon and a slash, as in C:\Engine,
        // which guarantees at least three characters for the [2..] slice. Quotes, control
        // characters, a second colon, and any . or .. segment are refused, with both slash kinds
        // treated as separators.
        if (string.IsNullOrWhiteSpace(directory) ||
            directory.Length > 240 ||
            !System.Text.RegularExpressions.Regex.IsMatch(directory, "\\A[A-Za-z]:[\\\\/]", System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
            directory.Any(char.IsControl) ||
            directory.Contains('"') ||
            directory[2..].Contains(':') ||
            directory.Replace('\\', '/').Split('/').Any(part => part is "." or ".."))
        {
            throw new ArgumentException("Choose an absolute local installation directory.");
        }
    }
}
