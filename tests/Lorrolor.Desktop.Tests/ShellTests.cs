/*
 * Tests the desktop shell: launch argument parsing, the preferences file store, which saved
 * connection a window resolves to, and waking an already running instance. Each test gets its own
 * temporary directory, which is removed on disposal.
 */
using Lorrolor.Desktop.Core;
using Xunit;

namespace Lorrolor.Desktop.Tests;

public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format makes the directory unique per test instance. It is not created here,
    /// so tests that need it create it themselves or let the code under test do so.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "lorrolor-shell-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Some tests never write to disk, so the directory may not exist.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// With no arguments the profile is "default" and the shell runs in the foreground. "Work-2"
    /// comes back lowercased, and DirectoryName is always "profile-" followed by that lowercased
    /// name.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "default", false)]
    [InlineData(new[] { "--background", "--profile", "Work-2" }, "work-2", true)]
    public void LaunchOptionsReadTheGrammar(string[] args, string profile, bool background)
    {
        var launch = DesktopLaunchOptions.Parse(args);
        Assert.Equal(profile, launch.Profile);
        Assert.Equal(background, launch.Background);
        Assert.Equal("profile-" + profile, launch.DirectoryName);
    }

    /// <summary>
    /// Parse throws for a path-like profile name, a repeated flag, an unknown flag, and a trailing
    /// --profile with no value.
    /// </summary>
    [Theory]
    [InlineData("--profile", "../escape")]
    [InlineData("--background", "--background")]
    [InlineData("--verbose", "--background")]
    [InlineData("--background", "--profile")]
    public void LaunchOptionsRefuseOtherArguments(string first, string second) =>
        Assert.Throws<ArgumentException>(() => DesktopLaunchOptions.Parse([first, second]));

    [Fact]
    public void PreferencesStartAtDefaultsAndSurviveAReload()
    {
        var path = Path.Combine(root, "desktop-settings.json");
        var store = new DesktopPreferencesStore(path);
        Assert.True(store.Writable);
        Assert.Equal(new DesktopPreferences(), store.Value);

        store.Save(store.Value with { CloseToTray = false, CloseNoticeAcknowledged = true });

        // The saved JSON is compact camelCase with every field in a fixed order, including the
        // unchanged checkForUpdates value.
        Assert.Equal("{\"closeToTray\":false,\"checkForUpdates\":true,\"closeNoticeAcknowledged\":true}",
            File.ReadAllText(path));
        var reloaded = new DesktopPreferencesStore(path);
        Assert.True(reloaded.Writable);
        Assert.Equal(store.Value, reloaded.Value);
        // Only the settings file remains after saving, so any temporary file used while writing
        // must be gone.
        Assert.Single(Directory.GetFiles(root));
    }

    /// <summary>
    /// Truncated JSON, a duplicated key and an unknown key each make the store read-only.
    /// </summary>
    [Theory]
    [InlineData("{\"closeToTray\":false")]
    [InlineData("{\"closeToTray\":false,\"closeToTray\":true}")]
    [InlineData("{\"closeToTray\":false,\"theme\":\"dark\"}")]
    public void DamagedPreferencesAreNeverOverwritten(string damaged)
    {
        var path = Path.Combine(root, "desktop-settings.json");
        Directory.CreateDirectory(root);
        File.WriteAllText(path, damaged);

        var store = new DesktopPreferencesStore(path);

        Assert.False(store.Writable);
        Assert.Throws<InvalidOperationException>(() => store.Save(store.Value with { CloseToTray = false }));
        // A refused save must leave the damaged bytes exactly as they were.
        Assert.Equal(damaged, File.ReadAllText(path));
    }

    [Fact]
    public void WindowSelectionFollowsTheSavedConnections()
    {
        var store = new ConnectionStore(Path.Combine(root, "connections.json"), new WindowConnectionRegistry(), "http://127.0.0.1:9");
        var local = store.DefaultConnection;
        var remote = store.Add("Lab", EngineConnectionKind.Remote, "https://lab.example", null);
        var renamed = store.Update(remote.Id, "Lab 2", "https://lab.example", "teal");
        var gone = EngineConnection.Create("Gone", EngineConnectionKind.Remote, "https://gone.example");
        var fallback = EngineConnection.Create("Local", EngineConnectionKind.Local, "http://127.0.0.1:9");
        // Taken after the update, so the list holds the renamed entry under the same Id as remote.
        var saved = store.Connections;
        var active = new WindowConnectionState(Guid.NewGuid(), Guid.NewGuid(), gone);

        // A window's active state wins even when its connection is no longer saved.
        Assert.Same(gone, WindowConnectionSelection.Resolve(active, remote, saved, renamed));
        Assert.Same(renamed, WindowConnectionSelection.Resolve(null, remote, saved, local));
        // A window opened on the fallback Local connection moves to the saved one.
        Assert.Same(local, WindowConnectionSelection.Resolve(null, fallback, saved, renamed));
        // A connection missing from the saved list resolves to the fourth argument.
        Assert.Same(renamed, WindowConnectionSelection.Resolve(null, gone, saved, renamed));
        // With no saved list and no fourth argument, the requested connection is returned
        // unchanged.
        Assert.Same(gone, WindowConnectionSelection.Resolve(null, gone, null, null));
    }

    [Fact]
    public async Task ASecondLaunchWakesTheRunningInstance()
    {
        using var running = new DesktopActivation(root);
        var woken = new TaskCompletionSource();
        running.Listen(() => woken.TrySetResult());

        // The trailing separator must still reach the same instance, so the activation key cannot
        // depend on that separator. WakeAsync returns true once the running listener is reached.
        Assert.True(await new DesktopActivation(root + Path.DirectorySeparatorChar).WakeAsync());
        // The five-second bound makes a lost wake-up fail the test instead of hanging it.
        await woken.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
