using System.Text.Json;
using Lorrolor.Desktop.Core;
using Xunit;

namespace Lorrolor.Desktop.Tests;

public sealed class ConnectionStoreTests : IDisposable
{
    const string LocalOrigin = "http://localhost:9700";
    readonly string directory = Directory.CreateTempSubdirectory("lorrolor-store-").FullName;
    string File_ => Path.Combine(directory, "connections.json");

    public void Dispose() => Directory.Delete(directory, true);

    ConnectionStore Open(WindowConnectionRegistry? registry = null) =>
        new(File_, registry ?? new WindowConnectionRegistry(), LocalOrigin);

    static Task<EngineConnection> Save(ConnectionStore store, EngineConnection? editing, string name, string address,
        List<string>? verified = null, string? color = null) =>
        ConnectionEditor.SaveAsync(store, editing, name, address, (proposed, _) =>
        {
            verified?.Add(proposed.Origin.Value);
            return Task.CompletedTask;
        }, CancellationToken.None, color);

    [Fact]
    public async Task KeepsLocalIdAndDefaultAcrossReload()
    {
        var first = Open();
        var local = Assert.Single(first.Connections);
        Assert.Equal(EngineConnectionKind.Local, local.Kind);
        Assert.Equal("Local", local.Name);
        Assert.Same(local, first.DefaultConnection);
        var remote = await Save(first, null, "Work", "https://engine.example.com");
        first.SetDefault(remote.Id);

        var reloaded = Open();
        Assert.Equal(local.Id, reloaded.Connections.Single(c => c.Kind == EngineConnectionKind.Local).Id);
        Assert.Equal(remote, reloaded.DefaultConnection);
        Assert.Equal(remote.Id, reloaded.DefaultConnectionId);

        reloaded.SetDefault(null);
        Assert.Equal(local.Id, Open().DefaultConnection.Id);
    }

    [Fact]
    public async Task EditorAddsEditsAndRemovesWithRefusals()
    {
        var registry = new WindowConnectionRegistry();
        var store = Open(registry);
        var verified = new List<string>();
        var work = await Save(store, null, " Work ", "HTTPS://Engine.Example.com/", verified);
        Assert.Equal(("Work", "https://engine.example.com", "blue"), (work.Name, work.Origin.Value, work.Color));
        Assert.Equal(["https://engine.example.com"], verified);
        await Assert.ThrowsAsync<ArgumentException>(() => Save(store, null, "Again", "https://engine.example.com"));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Save(store, store.Connections.Single(c => c.Kind == EngineConnectionKind.Local), "Mine", "http://127.0.0.1:9"));

        // A window follows a rename; the address of a connection in use can't change.
        var window = registry.Open(work);
        var renamed = await Save(store, work, "Office", "https://engine.example.com", verified, "teal");
        Assert.Single(verified);
        Assert.Equal(("Office", "teal"), (registry.Get(window.WindowId)!.Connection.Name, registry.Get(window.WindowId)!.Connection.Color));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Save(store, renamed, "Office", "https://other.example.com"));
        Assert.Throws<InvalidOperationException>(() => store.Remove(work.Id));

        registry.Close(window.WindowId);
        var moved = await Save(store, renamed, "Office", "https://other.example.com", verified);
        Assert.Equal("https://other.example.com", moved.Origin.Value);
        Assert.Equal(2, verified.Count);
        store.SetDefault(work.Id);
        Assert.Throws<KeyNotFoundException>(() => store.SetDefault(Guid.NewGuid()));
        Assert.Throws<InvalidOperationException>(() =>
            store.Remove(store.Connections.Single(c => c.Kind == EngineConnectionKind.Local).Id));
        store.Remove(work.Id);
        Assert.Equal(EngineConnectionKind.Local, store.DefaultConnection.Kind);
        Assert.Null(store.DefaultConnectionId);
        Assert.Single(Open().Connections);
        // A removed connection is no longer one a window may open.
        Assert.Throws<InvalidOperationException>(() => registry.Open(moved));
    }

    [Fact]
    public void NextColorTakesFirstUnusedThenCycles()
    {
        var store = Open();
        store.Add("A", EngineConnectionKind.Remote, "https://a.example.com", "green");
        Assert.Equal("blue", store.NextColor);
        foreach (var (color, index) in ConnectionColors.Names.Select((c, i) => (c, i)).Where(x => x.c != "green"))
            store.Add("R" + index, EngineConnectionKind.Remote, $"https://r{index}.example.com", color);
        Assert.Equal("blue", store.NextColor);
        store.Add("Z", EngineConnectionKind.Remote, "https://z.example.com", "blue");
        Assert.Equal("green", store.NextColor);
        Assert.Throws<InvalidOperationException>(() =>
            store.Add("L", EngineConnectionKind.Local, "http://127.0.0.1:1", null));
    }

    [Theory]
    [InlineData("{")]
    [InlineData("""{"schema":1,"schema":1,"defaultConnectionId":null,"connections":[]}""")]
    [InlineData("""{"schema":2,"defaultConnectionId":null,"connections":[]}""")]
    [InlineData("""{"schema":1,"defaultConnectionId":"6f9619ff-8b86-d011-b42d-00cf4fc964ff","connections":[]}""")]
    [InlineData("""{"schema":1,"defaultConnectionId":null,"connections":[{"id":"6f9619ff-8b86-d011-b42d-00cf4fc964ff","name":"x","kind":"Remote","origin":"ftp://x","color":null}]}""")]
    [InlineData("""{"schema":1,"defaultConnectionId":null,"connections":[{"id":"6f9619ff-8b86-d011-b42d-00cf4fc964ff","name":"L","kind":"Local","origin":"http://localhost:9701","color":null}]}""")]
    [InlineData("""{"schema":1,"defaultConnectionId":null,"connections":[],"extra":true}""")]
    public void DamagedFileIsRefusedAndKept(string text)
    {
        File.WriteAllText(File_, text);
        var error = Assert.Throws<ConnectionSettingsException>(() => Open());
        Assert.IsAssignableFrom<IOException>(error);
        Assert.Equal(text, File.ReadAllText(File_));
    }

    [Fact]
    public void FileWithoutLocalGainsOne()
    {
        File.WriteAllText(File_, """{"schema":1,"defaultConnectionId":null,"connections":[]}""");
        var local = Assert.Single(Open().Connections);
        Assert.Equal(local.Id, Open().DefaultConnection.Id);
    }

    [Fact]
    public void RegistrySelectsOnlyFromTheExpectedRevision()
    {
        var registry = new WindowConnectionRegistry();
        var store = Open(registry);
        var first = store.Add("A", EngineConnectionKind.Remote, "https://a.example.com", null);
        var second = store.Add("B", EngineConnectionKind.Remote, "https://b.example.com", null);
        var window = registry.Open(first);
        Assert.False(registry.TrySelect(window.WindowId, Guid.NewGuid(), second));
        var next = registry.Invalidate(window.WindowId)!;
        Assert.False(registry.TrySelect(window.WindowId, window.Revision, second));
        Assert.True(registry.TrySelect(window.WindowId, next.Revision, second));
        Assert.Equal(second, registry.Get(window.WindowId)!.Connection);
        Assert.False(registry.TrySelect(window.WindowId, next.Revision, first));
        Assert.True(registry.IsActive(second.Id));
        Assert.False(registry.IsActive(first.Id));

        // A removed connection is no longer one a window may select.
        store.Remove(first.Id);
        Assert.False(registry.TrySelect(window.WindowId, registry.Get(window.WindowId)!.Revision, first));
        Assert.True(registry.Close(window.WindowId));
        Assert.False(registry.IsActive(second.Id));
    }

    [Fact]
    public void LocalEngineBindingStoreRefusesDuplicateKeys()
    {
        var path = Path.Combine(directory, "binding.json");
        File.WriteAllText(path, """{"Schema":1,"ConnectionId":"6f9619ff-8b86-d011-b42d-00cf4fc964ff","Origin":"http://localhost:9700","Directory":"C:\\a","AutoStart":true,"AutoStart":false}""");
        Assert.Throws<JsonException>(() => new LocalEngineBindingStore(path));
    }

    [Fact]
    public void DefaultLocalEngineBindsOnlyTheDefaultLocalConnection()
    {
        var local = Open().DefaultConnection;
        string? asked = null;
        var binding = DefaultLocalEngine.Resolve(local, "C:\\Users\\me", d => { asked = d; return false; });
        Assert.NotNull(binding);
        Assert.Equal(Path.Combine("C:\\Users\\me", "lorrolor"), binding.Directory);
        Assert.Equal(asked, binding.Directory);
        Assert.False(binding.AutoStart);
        Assert.True(binding.Matches(local));
        binding.Validate();
        Assert.Null(DefaultLocalEngine.Resolve(
            EngineConnection.Create("L", EngineConnectionKind.Local, "http://127.0.0.1:9700"), "C:\\Users\\me", _ => true));
        Assert.Null(DefaultLocalEngine.Resolve(
            EngineConnection.Create("R", EngineConnectionKind.Remote, LocalOrigin), "C:\\Users\\me", _ => true));
    }
}
