/*
 * Tests a Velopack update source that fetches release.json and its RSA signature, verifies the
 * signature against a public key, and turns the manifest into a one-asset feed. Its downloads go
 * through an inner source and are accepted only for listed names with matching bytes. Other tests
 * cover the two-way mapping between product and package versions, checks on setup installer
 * metadata, and cleanup of downloaded setups.
 */
using System.Security.Cryptography;
using System.Text;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;
using Xunit;

namespace Lorrolor.Desktop.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// One key signs every manifest, and only its public half is handed to the source under test.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly byte[] Package = "package bytes"u8.ToArray();
    /// <summary>
    /// Lowercase hex in the manifest; the feed is expected to report it uppercased.
    /// </summary>
    private static readonly string PackageHash = Convert.ToHexStringLower(SHA256.HashData(Package));
    private static readonly string SetupHash = new('a', 64);
    private const string FullName = "LorrolorDesktop-2.2.300-win-full.nupkg";

    /// <summary>
    /// The defaults match the version mapping: product 1.2.3 becomes package 2.2.300, because the
    /// major is raised by one and the patch is multiplied by 100.
    /// </summary>
    private static string Manifest(string packageVersion = "2.2.300", string name = FullName, string? hash = null) =>
        $$"""
        {"version":"1.2.3","packageVersion":"{{packageVersion}}",
         "packages":[{"fileName":"{{name}}","type":"Full","size":{{Package.Length}},"sha256":"{{hash ?? PackageHash}}"}],
         "setup":{"url":"https://example.test/Lorrolor-1.2.3-windows-x64-Setup.exe","size":5,"sha256":"{{SetupHash}}"} }
        """;

    /// <summary>
    /// Signs the exact manifest bytes with PKCS#1 and SHA-256. With forged set, a fresh key signs
    /// instead, so verification with the shared public key must fail.
    /// </summary>
    private static SignedWindowsUpdateSource Source(string manifest, byte[]? served = null, bool forged = false)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        using var signer = forged ? RSA.Create(2048) : null;
        var signature = Convert.ToBase64String((signer ?? Key).SignData(
            bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Requests are answered by the last URI segment, so only these two names resolve. Any
        // other name throws KeyNotFoundException.
        var files = new Dictionary<string, byte[]>
        {
            ["release.json"] = bytes,
            ["release.json.sig"] = Encoding.UTF8.GetBytes(signature + "\n")
        };
        // The trailing slash on the base URI makes relative names resolve under /feed/.
        return new SignedWindowsUpdateSource(new Uri("https://example.test/feed/"), new Inner(served ?? Package),
            (uri, _) => Task.FromResult(files[uri.Segments[^1]]), Key.ExportParameters(false));
    }

    private static Task<VelopackAssetFeed> Feed(SignedWindowsUpdateSource source) =>
        source.GetReleaseFeed(NullVelopackLogger.Instance, "LorrolorDesktop", "win");

    [Fact]
    public async Task SignedManifestBecomesTheFeed()
    {
        var source = Source(Manifest());
        var asset = Assert.Single((await Feed(source)).Assets);
        Assert.Equal((FullName, "2.2.300", VelopackAssetType.Full, Package.Length, PackageHash.ToUpperInvariant()),
            (asset.FileName, asset.Version.ToString(), asset.Type, (int)asset.Size, asset.SHA256));
        var setup = await source.GetSetupAssetAsync("2.2.300");
        Assert.Equal(("https://example.test/Lorrolor-1.2.3-windows-x64-Setup.exe", 5L, SetupHash),
            (setup.Url.AbsoluteUri, setup.Size, setup.Sha256));
        // A setup asset is handed out only for the package version the manifest lists.
        await Assert.ThrowsAsync<CryptographicException>(() => source.GetSetupAssetAsync("2.2.301"));
    }

    [Theory]
    [InlineData("forged")]
    [InlineData("packageVersion")]
    [InlineData("digest")]
    [InlineData("name")]
    public async Task UnverifiedManifestIsRefused(string fault)
    {
        // The manifest is refused for a foreign signature, for a packageVersion that does not map
        // from product 1.2.3, for a malformed digest, and for a file name containing a path
        // separator.
        var source = fault switch
        {
            "forged" => Source(Manifest(), forged: true),
            "packageVersion" => Source(Manifest(packageVersion: "1.2.3")),
            "digest" => Source(Manifest(hash: "xyz")),
            _ => Source(Manifest(name: "LorrolorDesktop/2.2.300-win-full.nupkg"))
        };
        await Assert.ThrowsAsync<CryptographicException>(() => Feed(source));
    }

    /// <summary>
    /// The delta name is not in the manifest and is refused. The altered bytes are refused even
    /// though the name is listed.
    /// </summary>
    [Theory]
    [InlineData(FullName, false, true)]
    [InlineData("LorrolorDesktop-2.2.299-win-delta.nupkg", false, false)]
    [InlineData(FullName, true, false)]
    public async Task DownloadTakesOnlyListedIntactPackages(string name, bool altered, bool accepted)
    {
        var directory = Directory.CreateTempSubdirectory("lorrolor-update-");
        try
        {
            // Changing one letter keeps the length the same, so only the hash check can catch it.
            var served = altered ? "packagE bytes"u8.ToArray() : Package;
            var source = Source(Manifest(), served);
            // The asset always carries the true size and hash, so only the name and the served
            // bytes vary.
            var asset = new VelopackAsset { FileName = name, Size = Package.Length, SHA256 = PackageHash };
            var target = Path.Combine(directory.FullName, "package.nupkg");
            var download = source.DownloadReleaseEntry(NullVelopackLogger.Instance, asset, target, _ => { }, default);
            if (accepted) await download;
            else await Assert.ThrowsAsync<CryptographicException>(() => download);
            // An unlisted name is refused before anything is written. Altered bytes reach the
            // target before they are refused.
            Assert.Equal(name == FullName, File.Exists(target));
        }
        finally { directory.Delete(true); }
    }

    [Theory]
    [InlineData("0.8.3", "0.8.3")]
    [InlineData("0.8.4.2", "1.8.402")]
    [InlineData("0.9.12", "1.9.1200")]
    [InlineData("1.0.0-build.20250102.3", "2.0.0-build.20250102.3")]
    public void ReleaseVersionMapsBothWays(string product, string package)
    {
        Assert.Equal(package, ProductReleaseVersion.PackageVersion(product));
        Assert.Equal(product, ProductReleaseVersion.ProductVersion(package));
    }

    /// <summary>
    /// The product flag selects which direction is called; every listed string must throw
    /// FormatException.
    /// </summary>
    [Theory]
    [InlineData("0.8.3.1", true)]
    [InlineData("0.100.0", true)]
    [InlineData("1.0.0-build.20251301.1", true)]
    [InlineData("0.9.0", false)]
    [InlineData("1.9.0.1", false)]
    public void ReleaseVersionRefusesInvalid(string version, bool product) =>
        Assert.Throws<FormatException>(() => product
            ? ProductReleaseVersion.PackageVersion(version)
            : ProductReleaseVersion.ProductVersion(version));

    /// <summary>
    /// Accepted setups use HTTPS, or plain HTTP only to loopback. A query string, another file name
    /// prefix, or a zero size is refused.
    /// </summary>
    [Theory]
    [InlineData("https://example.test/Lorrolor-1.0.0-windows-x64-Setup.exe", 1, true)]
    [InlineData("http://127.0.0.1:8080/Lorrolor-1.0.0-windows-x64-Setup.exe", 1, true)]
    [InlineData("http://example.test/Lorrolor-1.0.0-windows-x64-Setup.exe", 1, false)]
    [InlineData("https://example.test/Lorrolor-1.0.0-windows-x64-Setup.exe?x=1", 1, false)]
    [InlineData("https://example.test/Other-1.0.0-windows-x64-Setup.exe", 1, false)]
    [InlineData("https://example.test/Lorrolor-1.0.0-windows-x64-Setup.exe", 0, false)]
    public void SetupMetadataIsValidated(string url, long size, bool valid)
    {
        var asset = new FullSetupAsset(new Uri(url), size, SetupHash);
        // On success Validate returns the same instance it was given.
        if (valid) Assert.Same(asset, FullSetupUpdate.Validate(asset));
        else Assert.Throws<CryptographicException>(() => FullSetupUpdate.Validate(asset));
    }

    [Fact]
    public void CleanupRemovesOnlySetups()
    {
        var root = Directory.CreateTempSubdirectory("lorrolor-setup-");
        try
        {
            var setup = Directory.CreateDirectory(Path.Combine(root.FullName, "setup")).FullName;
            string[] names = ["Lorrolor-1.0.0-windows-x64-Setup.exe",
                "Lorrolor-1.0.0-windows-x64-Setup.exe.download-" + new string('0', 32), "notes.txt"];
            foreach (var name in names) File.WriteAllText(Path.Combine(setup, name), "x");
            // Both the installer and its partial ".download-" file are removed, notes.txt is kept,
            // and the call reports true.
            Assert.True(DesktopUpdateClient.CleanupInteractiveSetups(root.FullName));
            Assert.Equal(["notes.txt"], Directory.GetFiles(setup).Select(Path.GetFileName));
        }
        finally { root.Delete(true); }
    }

    /// <summary>
    /// Feed retrieval is unsupported here, so the signed source must build its feed from the
    /// manifest alone. Downloads write the served bytes unchecked, which leaves all verification to
    /// the outer source.
    /// </summary>
    private sealed class Inner(byte[] served) : IUpdateSource
    {
        public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel,
            Guid? stagingId = null, VelopackAsset? latestLocalRelease = null) => throw new NotSupportedException();

        public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
            Action<int> progress, CancellationToken cancelToken) => File.WriteAllBytesAsync(localFile, served, cancelToken);
    }
}
