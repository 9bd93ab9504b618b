/*
 * Keeps the saved engine connections in a JSON file and mirrors every accepted state into the
 * window registry. The constructor reads the file, writes it back when it was missing or had no
 * Local entry, and then publishes. Add, Update, SetDefault and Remove each run under
 * registry.SyncRoot, build a new list and pass it to Commit, which writes the file before swapping
 * the in-memory snapshot. A failed write therefore leaves Connections, DefaultConnectionId and the
 * registry unchanged. Reading rejects oversized files, duplicate JSON keys, unknown members, other
 * schemas and inconsistent entries, and reports each as ConnectionSettingsException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrolor.Desktop.Core;

/// <summary>The saved connections (connections.json), always with exactly one Local connection.</summary>
public sealed class ConnectionStore
{
    /// <summary>
    /// The limit is 1,048,576 bytes and is checked against the file length before any byte is read.
    /// </summary>
    const int MaxBytes = 1024 * 1024;
    /// <summary>
    /// These settings reject unknown properties, a null where a non-nullable string is declared,
    /// and missing constructor parameters. Enums must be written by name, so "kind": 1 fails while
    /// "kind": "remote" is accepted.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter<EngineConnectionKind>(allowIntegerValues: false) },
    };

    readonly string path;
    readonly WindowConnectionRegistry registry;
    readonly EngineOrigin localOrigin;

    /// <summary>
    /// This property is replaced as a whole by Publish and never changed in place, so a reader
    /// holding the old list keeps a stable snapshot.
    /// </summary>
    public IReadOnlyList<EngineConnection> Connections { get; private set; } = [];
    public Guid? DefaultConnectionId { get; private set; }
    /// <summary>
    /// Falls back to the Local connection when DefaultConnectionId is null.
    /// </summary>
    public EngineConnection DefaultConnection =>
        Connections.FirstOrDefault(c => c.Id == DefaultConnectionId) ?? Local;
    /// <summary>
    /// Single throws unless exactly one Local entry exists. Read inserts one when it is missing.
    /// Add only accepts Remote, Update always writes Remote, and Find refuses Local ids, so no
    /// mutation can remove it or add a second one.
    /// </summary>
    EngineConnection Local => Connections.Single(c => c.Kind == EngineConnectionKind.Local);

    /// <summary>The first color no remote connection uses; once all are used, the least used one.</summary>
    public string NextColor =>
        ConnectionColors.Names
            .OrderBy(name => Connections.Count(c => c.Kind == EngineConnectionKind.Remote && c.Color == name))
            .First();

    public ConnectionStore(string path, WindowConnectionRegistry registry, string localOrigin)
    {
        ArgumentNullException.ThrowIfNull(registry);
        this.path = path;
        this.registry = registry;
        // The origin is parsed once here, and every Local entry read from the file must equal it.
        this.localOrigin = EngineOrigin.Parse(localOrigin, EngineConnectionKind.Local);
        lock (registry.SyncRoot)
        {
            var (connections, defaultId, complete) = Read();
            // Without this write, a missing or Local-less file would give the Local connection a
            // new random id on every start.
            if (!complete)
                Write(connections, defaultId);
            Publish(connections, defaultId);
        }
    }

    /// <summary>
    /// Only Remote kinds get past the check. The new entry is appended, and the current default is
    /// kept.
    /// </summary>
    public EngineConnection Add(string name, EngineConnectionKind kind, string origin, string? color)
    {
        if (kind != EngineConnectionKind.Remote)
            throw new InvalidOperationException("Only remote connections can be added.");
        var connection = EngineConnection.Create(name, kind, origin, color);
        lock (registry.SyncRoot)
        {
            Commit([.. Connections, connection], DefaultConnectionId);
            return connection;
        }
    }

    /// <summary>
    /// The id is kept and the kind is forced to Remote. Find throws for an unknown id or for the
    /// Local connection.
    /// </summary>
    public EngineConnection Update(Guid id, string name, string origin, string? color)
    {
        lock (registry.SyncRoot)
        {
            var current = Find(id);
            var updated = new EngineConnection(id, name, EngineConnectionKind.Remote,
                EngineOrigin.Parse(origin, EngineConnectionKind.Remote), color);
            // Origins are compared by Value. Name and color may still change while the registry
            // reports the connection active; only a new address is refused.
            if (updated.Origin.Value != current.Origin.Value && registry.IsActive(id))
                throw new InvalidOperationException("The address of a connection in use can't change.");
            Commit(Connections.Select(c => c.Id == id ? updated : c).ToArray(), DefaultConnectionId);
            return updated;
        }
    }

    /// <summary>
    /// Passing null clears the default, after which DefaultConnection resolves to Local.
    /// </summary>
    public void SetDefault(Guid? id)
    {
        lock (registry.SyncRoot)
        {
            if (id is { } value && Connections.All(c => c.Id != value))
                throw new KeyNotFoundException("Unknown connection.");
            Commit(Connections, id);
        }
    }

    public void Remove(Guid id)
    {
        lock (registry.SyncRoot)
        {
            // Find is called only for its checks: an unknown id throws KeyNotFoundException, and
            // the Local id throws InvalidOperationException.
            Find(id);
            if (registry.IsActive(id))
                throw new InvalidOperationException("A connection in use can't be removed.");
            // Removing the default connection also clears DefaultConnectionId, so no default can
            // name a missing id.
            Commit(Connections.Where(c => c.Id != id).ToArray(), DefaultConnectionId == id ? null : DefaultConnectionId);
        }
    }

    EngineConnection Find(Guid id)
    {
        var connection = Connections.FirstOrDefault(c => c.Id == id)
            ?? throw new KeyNotFoundException("Unknown connection.");
        if (connection.Kind == EngineConnectionKind.Local)
            throw new InvalidOperationException("The local connection is read-only.");
        return connection;
    }

    /// <summary>
    /// The write comes first. If Write throws, Publish is skipped and callers still see the
    /// previous state.
    /// </summary>
    void Commit(IReadOnlyList<EngineConnection> connections, Guid? defaultId)
    {
        Write(connections, defaultId);
        Publish(connections, defaultId);
    }

    void Publish(IReadOnlyList<EngineConnection> connections, Guid? defaultId)
    {
        // The list is copied into a new read-only array, so later changes to the caller's list
        // cannot reach the published snapshot.
        Connections = Array.AsReadOnly(connections.ToArray());
        DefaultConnectionId = defaultId;
        registry.SetKnownConnections(Connections);
    }

    (EngineConnection[] Connections, Guid? DefaultId, bool Complete) Read()
    {
        // A missing file yields one fresh Local entry, no default and complete = false, so the
        // constructor creates the file.
        if (!File.Exists(path))
            return ([NewLocal()], null, false);
        if (new FileInfo(path).Length > MaxBytes)
            throw new ConnectionSettingsException("Connection settings are too large.");
        var bytes = File.ReadAllBytes(path);
        try
        {
            // Duplicate keys are checked on the raw document first, because the serializer would
            // otherwise keep only the last value.
            using (var json = JsonDocument.Parse(bytes))
                JsonValidation.Validate(json.RootElement);
            var document = JsonSerializer.Deserialize<ConnectionsDocument>(bytes, Options)
                ?? throw new JsonException("Empty connection settings.");
            // Only schema 1 is accepted. A null element inside "connections" is rejected before
            // any entry is used.
            if (document.Schema != 1 || document.Connections.Any(c => c is null))
                throw new JsonException("Unsupported connection settings.");
            var connections = document.Connections.Select(c => new EngineConnection(
                c.Id, c.Name, c.Kind, EngineOrigin.Parse(c.Origin, c.Kind), c.Color)).ToList();
            // Duplicate ids, more than one Local entry, a Local origin different from the
            // constructor's origin, and a default id naming no entry each make the whole file
            // invalid.
            if (connections.DistinctBy(c => c.Id).Count() != connections.Count ||
                connections.Count(c => c.Kind == EngineConnectionKind.Local) > 1 ||
                connections.Any(c => c.Kind == EngineConnectionKind.Local && c.Origin != localOrigin) ||
                (document.DefaultConnectionId is { } id && connections.All(c => c.Id != id)))
                throw new JsonException("Inconsistent connection settings.");
            // When no Local entry exists, a new one is placed at index 0 and complete is false, so
            // the file is rewritten with it.
            var complete = connections.Any(c => c.Kind == EngineConnectionKind.Local);
            if (!complete)
                connections.Insert(0, NewLocal());
            return ([.. connections], document.DefaultConnectionId, complete);
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            // JsonException and ArgumentException raised anywhere in the block above end up here,
            // with the original kept as the inner exception.
            throw new ConnectionSettingsException("Connection settings are invalid.", error);
        }
    }

    /// <summary>
    /// Each call makes a new Guid, and the entry carries no color.
    /// </summary>
    EngineConnection NewLocal() => new(Guid.NewGuid(), "Local", EngineConnectionKind.Local, localOrigin);

    void Write(IReadOnlyList<EngineConnection> connections, Guid? defaultId)
    {
        // The whole document is serialized before any file is touched, so a serialization failure
        // leaves the file as it was.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new ConnectionsDocument(1, defaultId,
            connections.Select(c => new ConnectionEntry(c.Id, c.Name, c.Kind, c.Origin.Value, c.Color)).ToArray()),
            Options);
        // GetFullPath makes a bare file name resolve to the current directory, so GetDirectoryName
        // has a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The random suffix keeps concurrent writers from sharing a temporary file, and it stays
        // in the target's directory.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            // The target changes only after the complete content is in the temporary file, and
            // overwrite replaces the existing settings.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary file is gone and File.Delete does nothing.
            // After a failed write it removes the leftover.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// With camelCase naming, the file holds schema, defaultConnectionId and connections, each
    /// entry with id, name, kind, origin and color.
    /// </summary>
    sealed record ConnectionsDocument(int Schema, Guid? DefaultConnectionId, ConnectionEntry[] Connections);

    sealed record ConnectionEntry(Guid Id, string Name, EngineConnectionKind Kind, string Origin, string? Color);
}
