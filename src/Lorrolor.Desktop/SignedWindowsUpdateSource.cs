/*
 * Wraps a Velopack update source so that nothing is offered or downloaded until the release
 * metadata is proven to be signed by the release key. The first call to GetReleaseFeed,
 * DownloadReleaseEntry or GetSetupAssetAsync starts the authentication step. That step fetches
 * release.json and its signature under a size cap and checks an RSA SHA-256 signature over the raw
 * bytes. It then parses the manifest into a Velopack feed, a map from file name to expected size
 * and digest, and a setup asset. Package downloads go through the inner source and are checked
 * against the map both before and after.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Lorrolor.Desktop;

/// <summary>Authenticates release metadata before update packages are downloaded.</summary>
internal sealed partial class SignedWindowsUpdateSource : IUpdateSource
{
    /// <summary>
    /// Caps each metadata file at 2 MiB (2,097,152 bytes), whether the size comes from
    /// Content-Length or is counted while streaming.
    /// </summary>
    private const int MetadataLimit = 2 * 1024 * 1024;
    /// <summary>
    /// Base64url text of the trusted RSA modulus. Create decodes it with Base64Url and pairs it
    /// with the exponent 65537.
    /// </summary>
    private const string Modulus =
        "uGQehM2A7B7skKZx7y4flEnMZllxBh8DCt4jFlXaQw6-7aXpTjAOWM2m8io-hoxbQU3Vd5ig6ftzeXl5N4rXXt-vQz_qRSD-TdSfabpuqZZiJrz7iI2FncEIBO3mkAOMU0zeXhoJTzag92-YpcQLk8ig89YvXIMQaKgqoMfPLsDiIgzZUCIYPkp-3G6MeDfRAVOX2LrZL2uKhE64mIXQQEWE_VlqS-FlPTB_U6EK4UPTxsb1NGK9-IxR5wmwPvlM0k3YquHfUiAflCDwzT6zlYlXrOsUmgxSiJgYob2UIN2TBeGWlcEwWgls6cWtEPsCPDIFIdT02RKSGDshQnmh906rDO33Fn7qWxuuipW6bSmrIJ-zKIW3Xm6poBhI-Vze-IerrF8vhgpCxKvTxX_l1Sxo-tGAKr0FJKG7pol8r42ZHt7i2QLRBNqkb-uzIzwU8tp7CuQB-YB1OVbIIPrHulGkRTvXr0injiulsXDy1KYruajtsmRAKaQiWccAEa-_";

    /// <summary>
    /// Every package file name must start with this prefix, and it is also the PackageId set on
    /// each asset. File names are sliced just after this prefix and its hyphen.
    /// </summary>
    internal const string PackageId = "LorrolorDesktop";

    /// <summary>
    /// One client is shared by all metadata downloads, and each request gives up after 30 seconds.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults match camelCase property names without regard to case. Strict number handling
    /// rejects quoted sizes. The two Respect options turn a missing constructor value, or a null
    /// for a non-nullable string, into a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };
    private readonly Uri baseUri;
    private readonly IUpdateSource inner;
    private readonly Func<Uri, int, Task<byte[]>> downloadMetadata;
    private readonly RSAParameters trustedKey;
    /// <summary>
    /// Holds the authentication task once it has been created. Because the task is reused, a
    /// failure also stays cached for this instance, and later calls see the same exception.
    /// </summary>
    private Task<SignedFeed>? authenticated;

    /// <summary>
    /// Create supplies the production parts: a SimpleWebSource on the same base URI,
    /// DownloadLimitedAsync and the built-in key.
    /// </summary>
    internal SignedWindowsUpdateSource(Uri baseUri, IUpdateSource inner,
        Func<Uri, int, Task<byte[]>> downloadMetadata, RSAParameters trustedKey)
    {
        this.baseUri = baseUri;
        this.inner = inner;
        this.downloadMetadata = downloadMetadata;
        this.trustedKey = trustedKey;
    }

    /// <summary>The release feed at <paramref name="baseUri"/>, trusted through the built-in release key.</summary>
    internal static SignedWindowsUpdateSource Create(Uri baseUri)
        => new(baseUri, new SimpleWebSource(baseUri), DownloadLimitedAsync,
            new RSAParameters { Modulus = Base64Url(Modulus), Exponent = [1, 0, 1] });

    /// <summary>
    /// Returns the signed feed whatever appId, channel, staging id or local release is passed,
    /// because none of those arguments is consulted.
    /// </summary>
    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
        => (await AuthenticateAsync()).Feed;

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry,
        string localFile, Action<int> progress, CancellationToken cancelToken)
    {
        // Before any bytes are fetched, the requested entry must name a signed file with the same
        // size and digest. Digests are compared without regard to case because the asset copy is
        // upper-case.
        if (!(await AuthenticateAsync()).Packages.TryGetValue(releaseEntry.FileName,
            out var expected) || expected.Size != releaseEntry.Size ||
            !string.Equals(expected.Sha256, releaseEntry.SHA256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The update package is not authorized by Lorrolor release metadata.");
        await inner.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
        var info = new FileInfo(localFile);
        // After the inner download, the file on disk is checked again by its length and a fresh
        // SHA-256. This rejects a truncated or substituted transfer even though the request itself
        // was authorized.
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

    /// <summary>
    /// The ??= operator keeps the first task, so the metadata is downloaded and verified only once
    /// per instance.
    /// </summary>
    private Task<SignedFeed> AuthenticateAsync() => authenticated ??= AuthenticateCoreAsync();

    private async Task<SignedFeed> AuthenticateCoreAsync()
    {
        // Relative resolution follows URI rules, so a base URI without a trailing slash loses its
        // last path segment.
        var manifest = await downloadMetadata(new Uri(baseUri, "release.json"), MetadataLimit);
        var signature = await downloadMetadata(new Uri(baseUri, "release.json.sig"), MetadataLimit);
        // The signature file is base64 text, and Trim removes a trailing newline. The raw manifest
        // bytes are verified before any JSON parsing happens.
        if (!Verify(manifest, Encoding.UTF8.GetString(signature).Trim()))
            throw new CryptographicException("Lorrolor release metadata is not signed by the release key.");
        try
        {
            // A JSON literal null deserializes to null and is rejected here as empty metadata.
            var release = JsonSerializer.Deserialize<ReleaseManifest>(manifest, ManifestJson)
                ?? throw new JsonException("Empty release metadata.");
            // The declared version must be stable, with no build suffix. Its package version must
            // equal the value ProductReleaseVersion computes, and a FormatException from that call
            // is caught below.
            if (!StableVersion().IsMatch(release.Version) ||
                release.PackageVersion != ProductReleaseVersion.PackageVersion(release.Version))
                throw new CryptographicException("Lorrolor release metadata names an invalid version.");
            var assets = new List<VelopackAsset>();
            var packages = new Dictionary<string, SignedPackage>(StringComparer.Ordinal);
            foreach (var package in release.Packages)
            {
                // Only the exact strings Full and Delta are accepted, and case matters.
                var type = package.Type switch
                {
                    "Full" => VelopackAssetType.Full,
                    "Delta" => VelopackAssetType.Delta,
                    _ => throw new CryptographicException("Lorrolor release metadata names an invalid package type.")
                };
                // The suffix built here, such as -win-full.nupkg, must end the file name. TryAdd
                // rejects a file name that is listed twice, and sizes below 1 are refused.
                var suffix = $"-win-{package.Type.ToLowerInvariant()}.nupkg";
                if (!PackageName().IsMatch(package.FileName) || !package.FileName.EndsWith(suffix, StringComparison.Ordinal) ||
                    !Digest().IsMatch(package.Sha256) || package.Size < 1 ||
                    !packages.TryAdd(package.FileName, new SignedPackage(package.Size, package.Sha256)))
                    throw new CryptographicException("Lorrolor release metadata lists an invalid package.");
                // The slice drops the prefix, its hyphen and the suffix, so
                // LorrolorDesktop-1.9.102-win-full.nupkg yields 1.9.102. Only full packages must
                // carry the release's own package version.
                var version = package.FileName[(PackageId.Length + 1)..^suffix.Length];
                if (type == VelopackAssetType.Full && version != release.PackageVersion)
                    throw new CryptographicException("Lorrolor release metadata lists a package of another version.");
                assets.Add(new VelopackAsset
                {
                    PackageId = PackageId,
                    Version = SemanticVersion.Parse(version),
                    Type = type,
                    FileName = package.FileName,
                    Size = package.Size,
                    // Velopack compares its own upper-case digest ordinally.
                    SHA256 = package.Sha256.ToUpperInvariant()
                });
            }
            // A relative URL throws UriFormatException, which is a FormatException, so it is
            // reported as invalid metadata.
            var setup = FullSetupUpdate.Validate(new FullSetupAsset(
                new Uri(release.Setup.Url, UriKind.Absolute), release.Setup.Size, release.Setup.Sha256));
            return new SignedFeed(release.Version, release.PackageVersion,
                new VelopackAssetFeed { Assets = assets.ToArray() }, packages, setup);
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentException)
        {
            // Parsing and validation failures are wrapped as CryptographicException. Download
            // errors happen before the try block, and a CryptographicException thrown inside it
            // does not match the filter, so both pass through unchanged.
            throw new CryptographicException("Lorrolor release metadata is invalid.", error);
        }
    }

    private bool Verify(byte[] manifest, string signature)
    {
        byte[] raw;
        // A signature that is not valid base64 counts as unverified instead of throwing, which
        // leads to the not-signed error.
        try { raw = Convert.FromBase64String(signature); }
        catch (FormatException) { return false; }
        using var key = RSA.Create();
        key.ImportParameters(trustedKey);
        return key.VerifyData(manifest, raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Maps base64url to standard base64 and pads the text to a multiple of four; for example, a
    /// 10-character value gets two '=' characters to reach 12.
    /// </summary>
    private static byte[] Base64Url(string value)
        => Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight(
            (value.Length + 3) / 4 * 4, '='));

    private static async Task<byte[]> DownloadLimitedAsync(Uri uri, int limit = MetadataLimit)
    {
        // ResponseHeadersRead lets the Content-Length check run before the body is read.
        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false here, so such responses fall through to the
        // counted read below.
        if (response.Content.Headers.ContentLength > limit)
            throw new IOException("Lorrolor release metadata is too large.");
        await using var input = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await input.ReadAsync(buffer);
            if (read == 0) break;
            // The running total is checked before each write, so no more than the limit is ever
            // kept.
            if (output.Length + read > limit) throw new IOException("Lorrolor release metadata is too large.");
            await output.WriteAsync(buffer.AsMemory(0, read));
        }
        return output.ToArray();
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellation)
    {
        // Opens the file for asynchronous reads with a 1 MiB buffer, and lets other readers share
        // it while it is hashed.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellation));
    }

    /// <summary>
    /// Holds the size and digest for each signed file name, as looked up by DownloadReleaseEntry.
    /// </summary>
    private sealed record SignedPackage(long Size, string Sha256);
    /// <summary>
    /// Shape of release.json; ManifestJson requires every constructor value to be present.
    /// </summary>
    private sealed record ReleaseManifest(string Version, string PackageVersion,
        ManifestPackage[] Packages, ManifestSetup Setup);
    private sealed record ManifestPackage(string FileName, string Type, long Size, string Sha256);
    private sealed record ManifestSetup(string Url, long Size, string Sha256);
    /// <summary>
    /// Result of one authentication: the product and package versions, the Velopack feed, the file
    /// map and the validated setup asset.
    /// </summary>
    private sealed record SignedFeed(string Version, string PackageVersion, VelopackAssetFeed Feed,
        Dictionary<string, SignedPackage> Packages, FullSetupAsset Setup);

    /// <summary>
    /// A stable product version has three or four numeric parts with no leading zeros and no build
    /// suffix. A fourth part, when present, is non-zero.
    /// </summary>
    [GeneratedRegex(@"\A(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:\.[1-9]\d*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex StableVersion();
    /// <summary>
    /// Exactly 64 hex digits in either case, which is the length of a SHA-256 digest.
    /// </summary>
    [GeneratedRegex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Digest();
    /// <summary>
    /// A package file name is the fixed prefix, then a version made of letters, digits, dots and
    /// hyphens, then -win-full or -win-delta.
    /// </summary>
    [GeneratedRegex(@"\ALorrolorDesktop-[A-Za-z0-9.-]+-win-(?:full|delta)\.nupkg\z", RegexOptions.CultureInvariant)]
    private static partial Regex PackageName();
}
