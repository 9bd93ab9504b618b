using System.Diagnostics;
using System.Text.Json;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace Lorrolor.Desktop;

/// <summary>The Windows Setup that the feed offers, for copies that Velopack did not install.</summary>
internal sealed record DesktopSetupOffer(string Version, FullSetupAsset Asset);

/// <summary>Velopack updates from the feed named by the packaged build's DESKTOP-BUILD.json.</summary>
internal static class DesktopUpdateClient
{
    private const string Channel = "win";

    /// <summary>A manager on the configured feed; with no usable feed it finds no updates.</summary>
    internal static UpdateManager CreateManager()
    {
        Uri? feed;
        try { feed = Feed(); }
        catch (Exception error) when (IsFeedFailure(error))
        {
            // IsInstalled must still answer for the menus; CheckAsync reports the damaged feed.
            feed = null;
        }
        return new UpdateManager(CreateSource(feed));
    }

    /// <summary>The available update, or null when Velopack did not install this copy, there is no feed, or nothing is newer.</summary>
    internal static async Task<UpdateInfo?> CheckAsync(CancellationToken token)
    {
        if (Feed() is not { } feed) return null;
        var manager = new UpdateManager(CreateSource(feed));
        if (!manager.IsInstalled) return null;
        return await manager.CheckForUpdatesAsync().WaitAsync(token);
    }

    /// <summary>The Windows Setup of the feed's latest release, or null when there is no feed or no release.</summary>
    internal static async Task<DesktopSetupOffer?> FindSetupAsync(CancellationToken token)
    {
        if (Feed() is not { } feed) return null;
        var source = CreateSource(feed);
        var releases = await source.GetReleaseFeed(NullVelopackLogger.Instance, SignedWindowsUpdateSource.PackageId, Channel, null, null).WaitAsync(token);
        if (releases.Assets?.Where(asset => asset.Type == VelopackAssetType.Full)
                .MaxBy(asset => asset.Version) is not { } latest)
            return null;
        var packageVersion = latest.Version.ToString();
        var productVersion = ProductReleaseVersion.ProductVersion(packageVersion);
        var setup = source is SignedWindowsUpdateSource signed
            ? await signed.GetSetupAssetAsync(packageVersion).WaitAsync(token)
            : await FullSetupUpdate.ResolveLoopbackAssetAsync(feed, productVersion, token);
        return new DesktopSetupOffer(productVersion, setup);
    }

    /// <summary>The product version that an update installs.</summary>
    internal static string TargetVersion(UpdateInfo update)
        => ProductReleaseVersion.ProductVersion(update.TargetFullRelease.Version.ToString());

    /// <summary>The product version of this installed copy, or null when Velopack did not install it.</summary>
    internal static string? InstalledVersion(UpdateManager manager)
        => manager.CurrentVersion is { } version ? ProductReleaseVersion.ProductVersion(version.ToString()) : null;

    /// <summary>The arguments that start this launch again (DesktopLaunchOptions' grammar).</summary>
    internal static string[] RestartArguments(string profile)
        => profile == DesktopLaunchOptions.DefaultProfile ? [] : ["--profile", profile];

    /// <summary>Starts Velopack's uninstaller for this install.</summary>
    internal static void StartUninstaller()
    {
        var updateExe = VelopackLocator.Current.UpdateExePath;
        if (updateExe is null || !File.Exists(updateExe))
            throw new InvalidOperationException("Velopack did not install this copy of Lorrolor.");
        using var process = Process.Start(new ProcessStartInfo(updateExe, "--uninstall") { UseShellExecute = false })
            ?? throw new IOException("Windows could not start the Lorrolor uninstaller.");
    }

    /// <summary>Removes downloaded Windows Setups; false while one can't be removed yet.</summary>
    internal static bool CleanupInteractiveSetups(string dataRoot)
        => FullSetupUpdate.Cleanup(Path.Combine(dataRoot, "setup"));

    private static bool IsFeedFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException;

    private static Uri? Feed()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "DESKTOP-BUILD.json");
        if (!File.Exists(path)) return null;
        using var build = JsonDocument.Parse(File.ReadAllBytes(path));
        if (!build.RootElement.TryGetProperty("updateFeed", out var value) ||
            value.ValueKind == JsonValueKind.Null || value.GetString() is not { Length: > 0 } text)
            return null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var feed) ||
            !(feed.Scheme == Uri.UriSchemeHttps || feed.Scheme == Uri.UriSchemeHttp && feed.IsLoopback) ||
            feed.UserInfo.Length > 0 || feed.Query.Length > 0 || feed.Fragment.Length > 0)
            throw new InvalidOperationException("The update feed in DESKTOP-BUILD.json is not trusted.");
        // Relative release files resolve inside the feed only when it ends with a slash.
        return feed.AbsolutePath.EndsWith('/') ? feed : new Uri(feed.AbsoluteUri + "/");
    }

    private static IUpdateSource CreateSource(Uri? feed) => feed switch
    {
        null => NoFeed.Instance,
        { Scheme: "https" } => SignedWindowsUpdateSource.Create(feed),
        _ => new SimpleWebSource(feed)
    };

    private sealed class NoFeed : IUpdateSource
    {
        internal static readonly NoFeed Instance = new();

        public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel,
            Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
            => Task.FromResult(new VelopackAssetFeed { Assets = [] });

        public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
            Action<int> progress, CancellationToken cancelToken)
            => throw new InvalidOperationException("No update feed is configured.");
    }
}
