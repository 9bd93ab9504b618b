/*
 * Keeps, per connection identity, the known handshake failures seen so far as combined flags.
 * Lookups of unrecorded identities return the enum's default value. Identities compare ordinally,
 * so case matters.
 */
namespace Lorrolor.Desktop.Core;

public sealed class ConnectionRecoveryFailures
{
    private readonly Dictionary<string, KnownConnectionFailure> failures = new(StringComparer.Ordinal);

    public KnownConnectionFailure For(string identity) => failures.GetValueOrDefault(identity);

    public void Remember(string identity, DesktopHandshakeFailure failure)
    {
        var flag = failure switch
        {
            DesktopHandshakeFailure.IncompatibleProtocol => KnownConnectionFailure.Incompatible,
            DesktopHandshakeFailure.SecureConnection => KnownConnectionFailure.SecureConnection,
            _ => KnownConnectionFailure.None,
        };
        // Only the two known failures are stored, and they are OR-ed in, so both can accumulate.
        // Other failures leave any entry unchanged.
        if (flag != KnownConnectionFailure.None) failures[identity] = For(identity) | flag;
    }

    public void Clear(string identity) => failures.Remove(identity);
}
