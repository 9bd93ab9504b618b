/*
 * Keeps, for each open window, an immutable state of window id, revision and connection, all
 * behind one lock. Open and TrySelect accept only connections that are known. SetKnownConnections
 * refreshes the metadata of open windows without starting a new generation. TrySelect changes a
 * window only when the caller's revision is still current, and Invalidate issues a new revision so
 * that any pending selection fails.
 */
namespace Lorrolor.Desktop.Core;

/// <summary>An immutable generation of one desktop window's Engine binding.</summary>
public sealed record WindowConnectionState(Guid WindowId, Guid Revision, EngineConnection Connection);

/// <summary>Connection-only native-window state; never handles documents or edits.</summary>
public sealed class WindowConnectionRegistry
{
    internal object SyncRoot { get; } = new();
    readonly Dictionary<Guid, WindowConnectionState> windows = [];
    /// <summary>
    /// Stays null until SetKnownConnections is first called; while it is null, every connection
    /// counts as known.
    /// </summary>
    Dictionary<Guid, EngineConnection>? knownConnections;
    internal void SetKnownConnections(IEnumerable<EngineConnection> connections)
    {
        lock (SyncRoot)
        {
            // ToDictionary throws if two connections share an Id.
            knownConnections = connections.ToDictionary(c => c.Id);
            foreach (var (windowId, state) in windows)
            {
                // A window's metadata is replaced only when Id, Kind and Origin all match; its
                // Revision stays the same.
                if (knownConnections.TryGetValue(state.Connection.Id, out var metadata) &&
                    SameIdentity(metadata, state.Connection))
                    windows[windowId] = state with { Connection = metadata };
            }
        }
    }
    /// <summary>
    /// A connection also counts as known when an open window already uses the same identity, even
    /// if it is no longer in the saved list.
    /// </summary>
    bool IsKnown(EngineConnection connection) =>
        knownConnections is null ||
        (knownConnections.TryGetValue(connection.Id, out var metadata) &&
            SameIdentity(metadata, connection)) ||
        windows.Values.Any(state => SameIdentity(state.Connection, connection));
    /// <summary>
    /// Identity is the Id, Kind and Origin value; any other field is metadata that may be
    /// refreshed.
    /// </summary>
    static bool SameIdentity(EngineConnection first, EngineConnection second) =>
        first.Id == second.Id && first.Kind == second.Kind &&
        first.Origin.Value == second.Origin.Value;
    /// <summary>
    /// Uses the saved copy when its identity matches, and otherwise the caller's copy.
    /// </summary>
    EngineConnection CurrentMetadata(EngineConnection connection) =>
        knownConnections is not null && knownConnections.TryGetValue(connection.Id, out var metadata) &&
        SameIdentity(metadata, connection)
            ? metadata
            : connection;
    /// <summary>Opens a window on a saved connection.</summary>
    public WindowConnectionState Open(EngineConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        lock (SyncRoot)
        {
            if (!IsKnown(connection))
                throw new InvalidOperationException("Connection is no longer saved.");
            var state = new WindowConnectionState(Guid.NewGuid(), Guid.NewGuid(),
                CurrentMetadata(connection));
            windows.Add(state.WindowId, state);
            return state;
        }
    }
    public WindowConnectionState? Get(Guid windowId)
    {
        lock (SyncRoot) return windows.GetValueOrDefault(windowId);
    }
    /// <summary>Compare-and-swap a window from the expected generation to the selected service.</summary>
    public bool TrySelect(Guid windowId, Guid expectedRevision, EngineConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        lock (SyncRoot)
        {
            // For example, if the caller read revision A but Invalidate has since set B, this
            // returns false and the window is unchanged.
            if (!IsKnown(connection) || !windows.TryGetValue(windowId, out var current) ||
                current.Revision != expectedRevision)
                return false;
            // A successful select always issues a new revision, even when the same connection is
            // selected again.
            windows[windowId] = new WindowConnectionState(windowId, Guid.NewGuid(),
                CurrentMetadata(connection));
            return true;
        }
    }
    /// <summary>Starts a new generation but keeps the selected service.</summary>
    public WindowConnectionState? Invalidate(Guid windowId)
    {
        lock (SyncRoot)
        {
            if (!windows.TryGetValue(windowId, out var current)) return null;
            var next = current with { Revision = Guid.NewGuid() };
            windows[windowId] = next;
            return next;
        }
    }
    public bool Close(Guid windowId)
    {
        lock (SyncRoot) return windows.Remove(windowId);
    }
    public bool IsActive(Guid connectionId)
    {
        // Matches on Id only, ignoring Kind and Origin.
        lock (SyncRoot) return windows.Values.Any(w => w.Connection.Id == connectionId);
    }
}
