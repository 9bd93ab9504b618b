using System.Security.Cryptography;
using System.Text;

namespace Lorrolor.Desktop;

internal sealed record DocumentBridgeGrant(string DocumentId, string DocumentToken, long Epoch);

/// <summary>
/// Issues the one bridge grant that the live document of a TrustedWebView holds.
/// A grant lasts for its navigation epoch; a later epoch invalidates it.
/// </summary>
internal sealed class DocumentBridgeAuthority
{
    private readonly Lock gate = new();
    private long floor = long.MinValue;
    private DocumentBridgeGrant? current;

    public DocumentBridgeGrant? TryIssue(long epoch, string documentId)
    {
        if (documentId is not { Length: > 0 and <= 128 }) return null;
        lock (gate)
        {
            if (epoch < floor) return null;
            if (current is { } grant && grant.Epoch == epoch && grant.DocumentId == documentId) return grant;
            // Only one document lives in the top frame: a new one replaces the previous grant.
            floor = epoch;
            current = new(documentId, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), epoch);
            return current;
        }
    }

    public DocumentBridgeGrant? Current(long epoch)
    {
        lock (gate) return current is { } grant && grant.Epoch == epoch ? grant : null;
    }

    public bool IsCurrent(DocumentBridgeGrant grant)
    {
        lock (gate)
        {
            return current is { } live && live.Epoch == grant.Epoch &&
                string.Equals(live.DocumentId, grant.DocumentId, StringComparison.Ordinal) &&
                CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(live.DocumentToken), Encoding.UTF8.GetBytes(grant.DocumentToken));
        }
    }

    /// <summary>Invalidates every grant older than <paramref name="epoch"/>.</summary>
    public void Invalidate(long epoch)
    {
        lock (gate)
        {
            floor = Math.Max(floor, epoch);
            if (current is { } grant && grant.Epoch < floor) current = null;
        }
    }
}
