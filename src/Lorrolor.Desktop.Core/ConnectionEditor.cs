/*
 * Validates and saves a remote connection, adding a new one when editing is null or updating the
 * edited one otherwise. It builds a trimmed proposed connection and rejects a duplicate origin. It
 * runs the caller's verify callback only for a new connection or a changed origin, then writes
 * through the store. Cancellation is checked before and after verification, so a cancelled call
 * writes nothing.
 */
namespace Lorrolor.Desktop.Core;

public static class ConnectionEditor
{
    public static async Task<EngineConnection> SaveAsync(
        ConnectionStore store,
        EngineConnection? editing,
        string name,
        string address,
        Func<EngineConnection, CancellationToken, Task> verify,
        CancellationToken token,
        string? color = null)
    {
        token.ThrowIfCancellationRequested();
        if (editing?.Kind == EngineConnectionKind.Local)
            throw new InvalidOperationException("The local connection is read-only.");
        var proposed = EngineConnection.Create(
            name.Trim(),
            EngineConnectionKind.Remote,
            address.Trim(),
            color ?? editing?.Color ?? store.NextColor);
        // The edited connection is excluded, so re-saving at the same address is not a duplicate.
        if (store.Connections.Any(c => c.Id != editing?.Id && c.Origin.Value == proposed.Origin.Value))
            throw new ArgumentException("Duplicate connection address.");
        if (editing is null || proposed.Origin.Value != editing.Origin.Value)
            await verify(proposed, token);
        token.ThrowIfCancellationRequested();
        return editing is null
            ? store.Add(proposed.Name, EngineConnectionKind.Remote, proposed.Origin.Value, proposed.Color)
            : store.Update(editing.Id, proposed.Name, proposed.Origin.Value, proposed.Color);
    }
}
