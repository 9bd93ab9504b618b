/*
 * Builds one development connection from exactly four command-line arguments and allows only that
 * connection. A single hash of the workspace and the canonical origin fixes both the connection ID
 * and the data folder.
 */
namespace Lorrolor.Desktop.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

public sealed class DevelopmentClientPolicy
{
    public string Workspace { get; }
    public string ProfileIdentity { get; }
    public EngineConnection Connection { get; }

    public DevelopmentClientPolicy(string[] args)
    {
        // The arguments must be exactly these four items in this order. The workspace must be 16
        // lowercase hex characters, with \A and \z anchoring the whole string.
        if (args is not ["--dev-workspace", var workspace, "--dev-engine", var engine] ||
            !Regex.IsMatch(workspace, "\\A[a-f0-9]{16}\\z"))
        {
            throw new ArgumentException("Development Client requires an explicit workspace and Engine origin.");
        }

        Workspace = workspace;
        var origin = EngineOrigin.Parse(engine, EngineConnectionKind.Remote);
        // The first 16 hex characters become the profile identity, and the first 16 bytes become
        // the GUID. The same workspace and origin therefore always give the same ID and the same
        // data root.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(workspace + "\n" + origin.Value));
        ProfileIdentity = Convert.ToHexStringLower(hash)[..16];
        Connection = new EngineConnection(new Guid(hash.AsSpan(0, 16)), "Dev " + origin.Value, EngineConnectionKind.Remote, origin);
    }

    /// <summary>
    /// Origin is a record, so == compares its values rather than references.
    /// </summary>
    public bool Allows(EngineConnection connection) =>
        connection.Kind == EngineConnectionKind.Remote &&
        connection.Id == Connection.Id &&
        connection.Origin == Connection.Origin;

    public string DataRoot(string localAppData) =>
        Path.Combine(localAppData, "LorrolorDev", Workspace, ProfileIdentity);
}
