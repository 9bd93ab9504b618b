/*
 * Derives per-connection profile directories under a profiles root. A connection's folder name is
 * a SHA-256 hex identity of its ID, kind and origin. Browser data is split further by a hashed
 * scope string.
 */
using System.Text;

namespace Lorrolor.Desktop.Core;

public static class ConnectionProfiles
{
    public static string Identity(EngineConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The ID in N format (32 hex digits, no hyphens), the kind and the canonical origin are
        // joined by newlines and hashed to 64 lowercase hex characters. A connection that keeps
        // its ID but changes origin therefore gets a different directory.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{connection.Id:N}\n{connection.Kind}\n{connection.Origin.Value}")));
    }

    public static string WebClientDirectory(string profilesRoot) =>
        Path.Combine(Path.GetFullPath(profilesRoot), "web-client");

    public static string BrowserDirectory(string profilesRoot, EngineConnection connection, string scope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        if (scope.Length > 4096)
        {
            throw new ArgumentException("Browser scope is too long.", nameof(scope));
        }

        // The scope is hashed, so any text up to 4096 characters becomes one fixed 64-character
        // path segment.
        var scopeIdentity = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
        return Path.Combine(Path.GetFullPath(profilesRoot), Identity(connection), "browser", scopeIdentity);
    }
}
