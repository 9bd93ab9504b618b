using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Lorrolor.Desktop;

/// <summary>Authenticates release metadata before update packages are downloaded.</summary>
internal sealed partial class SignedWindowsUpdateSource : IUpdateSource
{
    private const int MetadataLimit = 2 * 1024 * 1024;
    private const string Modulus =
        "uGQehM2A7B7skKZx7y4flEnMZllxBh8DCt4jFlXaQw6-7aXpTjAOWM2m8io-hoxbQU3Vd5ig6ftzeXl5N4rXXt-vQz_qRSD-TdSfabpuqZZiJrz7iI2FncEIBO3mkAOMU0zeXhoJTzag92-YpcQLk8ig89YvXIMQaKgqoMfPLsDiIgzZUCIYPkp-3G6MeDfRAVOX2LrZL2uKhE64mIXQQEWE_VlqS-FlPTB_U6EK4UPTxsb1NGK9-IxR5wmwPvlM0k3YquHfUiAflCDwzT6zlYlXrOsUmgxSiJgYob2UIN2TBeGWlcEwWgls6cWtEPsCPDIFIdT02RKSGDshQnmh906rDO33Fn7qWxuuipW6bSmrIJ-zKIW3Xm6poBhI-Vze-IerrF8vhgpCxKvTxX_l1Sxo-tGAKr0FJKG7pol8r42ZHt7i2QLRBNqkb-uzIzwU8tp7CuQB-YB1OVbIIPrHulGkRTvXr0injiulsXDy1KYruajtsmRAKaQiWccAEa-_";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Uri baseUri;
    private readonly IUpdateSource inner;
    private readonly Func<Uri, int, Task<byte[]>> downloadMetadata;
    private readonly RSAParameters trustedKey;
    private Task<SignedFeed>? authenticated;

    internal SignedWindowsUpdateSource(Uri baseUri, IUpdateSource inner,
        Func<Uri, int, Task<byte[]>> downloadMetadata, RSAParameters trustedKey)
    {
        this.baseUri = baseUri;
        this.inner = inner;
        this.downloadMetadata = downloadMetadata;
        this.trustedKey = trustedKey;
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
        => (await AuthenticateAsync()).Feed;

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry,
        string localFile, Action<int> progress, CancellationToken cancelToken)
    {
        if (!(await AuthenticateAsync()).Packages.TryGetValue(releaseEntry.FileName,
            out var expected) || expected.Size != releaseEntry.Size ||
            !string.Equals(expected.Sha256, releaseEntry.SHA256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The update package is not authorized by Lorrolor release metadata.");
        await inner.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
        var info = new FileInfo(localFile);
        if (!info.Exists || info.Length != expected.Size ||
            !string.Equals(await HashAsync(localFile, cancelToken), expected.Sha256,
                StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The downloaded update package does not match Lorrolor release metadata.");
    }

    internal async Task<FullSetupAsset> GetSetupAssetAsync(string targetVersion)
    {
        var feed = await AuthenticateAsync();
        if (!string.Equals(feed.PackageVersion, targetVersion, StringComparison.Ordinal))
            throw new CryptographicException("The Windows Setup version does not match the authorized release.");
        return feed.Setup;
    }

    private Task<SignedFeed> AuthenticateAsync() => authenticated ??= AuthenticateCoreAsync();

    private bool Verify(byte[] manifest, string signature)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(signature); }
        catch (FormatException) { return false; }
        using var key = RSA.Create();
        key.ImportParameters(trustedKey);
        return key.VerifyData(manifest, raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private static byte[] Base64Url(string value)
        => Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight(
            (value.Length + 3) / 4 * 4, '='));

    private static async Task<byte[]> DownloadLimitedAsync(Uri uri, int limit = MetadataLimit)
    {
        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > limit)
            throw new IOException("Lorrolor release metadata is too large.");
        await using var input = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await input.ReadAsync(buffer);
            if (read == 0) break;
            if (output.Length + read > limit) throw new IOException("Lorrolor release metadata is too large.");
            await output.WriteAsync(buffer.AsMemory(0, read));
        }
        return output.ToArray();
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellation)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellation));
    }

    private sealed record SignedPackage(long Size, string Sha256);
    private sealed record SignedFeed(string Version, string PackageVersion, VelopackAssetFeed Feed,
        Dictionary<string, SignedPackage> Packages, FullSetupAsset Setup);

    [GeneratedRegex(@"\A(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:\.[1-9]\d*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex StableVersion();
    [GeneratedRegex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Digest();
    [GeneratedRegex(@"\ALorrolorDesktop-[A-Za-z0-9.-]+-win-(?:full|delta)\.nupkg\z", RegexOptions.CultureInvariant)]
    private static partial Regex PackageName();
}
