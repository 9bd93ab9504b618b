/*
 * Resolves, downloads, verifies and launches a full Windows Setup executable. A loopback
 * development feed yields an asset descriptor: the digest comes from a sibling ".sha256" file and
 * the size from a HEAD request. DownloadAsync streams the asset into a uniquely named temporary
 * file while hashing it, and moves it into place only if the byte count and SHA-256 match.
 * LaunchAsync hashes the file again before starting it through the shell. Every entry point passes
 * the asset through Validate, and paths go through AssertPhysicalPath, which rejects any reparse
 * point along them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorrolor.Desktop;

/// <summary>
/// Download descriptor: the URL, the expected byte length and a 64-digit hex SHA-256, all
/// constrained by Validate.
/// </summary>
internal sealed record FullSetupAsset(Uri Url, long Size, string Sha256);
/// <summary>
/// Keeps the downloaded file's location with the asset it was checked against, so LaunchAsync can
/// verify the same size and hash again.
/// </summary>
internal sealed record PreparedFullSetup(string Path, FullSetupAsset Asset);

internal static partial class FullSetupUpdate
{
    /// <summary>
    /// Largest accepted setup, 8 GiB (8 × 1024³ bytes), enforced in Validate.
    /// </summary>
    private const long MaximumSetupBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Byte limit for a checksum file, checked against Content-Length and again while reading the
    /// body.
    /// </summary>
    private const int ChecksumLimit = 4096;
    /// <summary>
    /// Redirects are disabled, so a 3xx response is not followed and EnsureSuccessStatusCode throws
    /// on it; the 30-minute timeout allows for large setup downloads.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    }) { Timeout = TimeSpan.FromMinutes(30) };
    internal static async Task<FullSetupAsset> ResolveLoopbackAssetAsync(
        Uri feed, string version, CancellationToken cancellation, HttpClient? client = null)
    {
        // Callers may pass their own client; otherwise the shared one is used.
        client ??= Client;
        if (!feed.IsLoopback || feed.Scheme is not ("http" or "https") || !Version().IsMatch(version))
            throw new InvalidOperationException("The development Setup feed is invalid.");
        var fileName = $"Lorrolor-{version}-windows-x64-Setup.exe";
        // Relative resolution: if the feed path has no trailing slash, its last segment is
        // replaced by the file name.
        var url = new Uri(feed, fileName);
        using var response = await client.GetAsync(
            new Uri(url.AbsoluteUri + ".sha256"),
            HttpCompletionOption.ResponseHeadersRead,
            cancellation);
        response.EnsureSuccessStatusCode();
        // Rejects early on the announced length; ReadLimitedTextAsync still enforces the limit
        // when the header is absent or understated.
        if (response.Content.Headers.ContentLength is > ChecksumLimit)
            throw new IOException("The Windows Setup checksum is too large.");
        var checksum = await ReadLimitedTextAsync(response.Content, cancellation);
        // Group 1 is the 64-digit digest and group 2 the file name, which may carry a leading '*'
        // as in sha256sum binary-mode output.
        var match = Checksum().Match(checksum.Trim());
        if (!match.Success || !string.Equals(
            match.Groups[2].Value, fileName, StringComparison.Ordinal))
            throw new CryptographicException("The Windows Setup checksum is invalid.");
        // The HEAD request supplies the size; a missing Content-Length throws instead of guessing.
        using var head = await client.SendAsync(
            new HttpRequestMessage(HttpMethod.Head, url),
            HttpCompletionOption.ResponseHeadersRead,
            cancellation);
        head.EnsureSuccessStatusCode();
        return Validate(new FullSetupAsset(
            url,
            head.Content.Headers.ContentLength
                ?? throw new IOException("The Windows Setup size is unavailable."),
            match.Groups[1].Value.ToLowerInvariant()));
    }
    internal static async Task<PreparedFullSetup> DownloadAsync(
        FullSetupAsset asset, string directory, IProgress<int> progress,
        CancellationToken cancellation, HttpClient? client = null)
    {
        client ??= Client;
        asset = Validate(asset);
        // Checked both before and after CreateDirectory, because the first pass skips components
        // that do not exist yet and CreateDirectory may create them.
        AssertPhysicalPath(directory);
        Directory.CreateDirectory(directory);
        AssertPhysicalPath(directory);
        // The name is the URL's last path segment, which Validate has matched against SetupName,
        // so it holds no separators.
        var target = Path.Combine(directory, Path.GetFileName(asset.Url.LocalPath));
        AssertPhysicalPath(target);
        // The 32-hex suffix matches SetupDownloadName, which lets Cleanup find abandoned partial
        // files.
        var temporary = target + ".download-" + Guid.NewGuid().ToString("N");
        // Set once the move succeeds; the catch block then also deletes the final file if marking
        // the zone or reporting progress throws.
        var committed = false;
        try
        {
            using var response = await client.GetAsync(
                asset.Url, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // A server-announced length that differs from the metadata aborts before any byte is
            // written; a missing length is allowed and checked while streaming.
            if (response.Content.Headers.ContentLength is { } announced
                && announced != asset.Size)
                throw new CryptographicException(
                    "The Windows Setup size does not match release metadata.");
            var total = 0L;
            string actualHash;
            await using (var input = await response.Content.ReadAsStreamAsync(cancellation))
            await using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            using (var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1024 * 1024];
                while (await input.ReadAsync(buffer, cancellation) is > 0 and var read)
                {
                    total += read;
                    // Checked before writing, so no more than Size bytes ever reach the temporary
                    // file.
                    if (total > asset.Size)
                        throw new CryptographicException(
                            "The Windows Setup is larger than release metadata.");
                    digest.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    // Capped at 99 until the commit. For example, with Size 200, a total of 150
                    // reports 75, and a total of 200 computes 100 but reports 99; 100 is sent only
                    // after the move.
                    progress.Report((int)Math.Min(99, total * 100 / asset.Size));
                }
                await output.FlushAsync(cancellation);
                actualHash = Convert.ToHexStringLower(digest.GetHashAndReset());
            }
            // Also catches a short body, since the loop only guards against excess bytes.
            if (total != asset.Size || !string.Equals(
                actualHash, asset.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException(
                    "The Windows Setup does not match release metadata.");
            // Replaces any file already at the target.
            File.Move(temporary, target, true);
            committed = true;
            // Writes the Zone.Identifier alternate data stream next to the committed file.
            MarkInternetZone(target, asset.Url);
            progress.Report(100);
            return new(target, asset);
        }
        catch
        {
            // Delete failures are swallowed so that the original exception is the one rethrown.
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (committed)
            {
                try { File.Delete(target); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            throw;
        }
    }
    /// <summary>
    /// The file stream stays open until the method returns. With FileShare.Read, no other handle
    /// can write the file between hashing and Process.Start.
    /// </summary>
    internal static async Task LaunchAsync(
        PreparedFullSetup setup,
        IReadOnlyList<string> restartArguments,
        CancellationToken cancellation)
    {
        var asset = Validate(setup.Asset);
        var path = Path.GetFullPath(setup.Path);
        AssertPhysicalPath(path);
        // The file must match the setup name pattern and the asset URL's name, must exist, and
        // must not be a reparse point.
        if (!SetupName().IsMatch(Path.GetFileName(path))
            || !string.Equals(
                Path.GetFileName(path),
                Path.GetFileName(asset.Url.LocalPath),
                StringComparison.Ordinal)
            || !File.Exists(path)
            || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The downloaded Windows Setup is missing.");
        // Rewrites the zone stream, because it may have been removed since the download.
        MarkInternetZone(path, asset.Url);
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (stream.Length != asset.Size
            || !string.Equals(Convert.ToHexStringLower(
                    await SHA256.HashDataAsync(stream, cancellation)),
                asset.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The Windows Setup changed after download.");
        if (Process.Start(CreateStartInfo(path, restartArguments)) is null)
            throw new IOException("Windows could not open the Lorrolor Setup.");
    }

    /// <summary>
    /// Uses shell execution. Restart arguments follow a "--" separator: ["--open", "x"] becomes "--
    /// --open x", and with no arguments no separator is added.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(
        string path,
        IReadOnlyList<string> restartArguments)
    {
        var info = new ProcessStartInfo(path) { UseShellExecute = true };
        if (restartArguments.Count > 0)
        {
            info.ArgumentList.Add("--");
            foreach (var argument in restartArguments)
                info.ArgumentList.Add(argument);
        }
        return info;
    }

    /// <summary>
    /// Returns true when the directory is absent or no setup or partial-download file remains. An
    /// error on one file skips that file; an I/O or access error elsewhere returns false. Matching
    /// reparse-point files are left in place, so their presence yields false.
    /// </summary>
    internal static bool Cleanup(string directory)
    {
        try
        {
            AssertPhysicalPath(directory);
            if (!Directory.Exists(directory)) return true;
            foreach (var path in Directory.EnumerateFiles(directory))
            {
                try
                {
                    var setupFile = SetupName().IsMatch(Path.GetFileName(path))
                        || SetupDownloadName().IsMatch(Path.GetFileName(path));
                    if (!setupFile || (File.GetAttributes(path)
                            & FileAttributes.ReparsePoint) != 0)
                        continue;
                    File.Delete(path);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return !Directory.EnumerateFiles(directory).Any(path =>
                SetupName().IsMatch(Path.GetFileName(path))
                || SetupDownloadName().IsMatch(Path.GetFileName(path)));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Walks from the full path up to the root; GetDirectoryName returns null at the root. It
    /// throws if any existing component is a reparse point, and skips missing ones, so a path not
    /// yet created passes.
    /// </summary>
    internal static void AssertPhysicalPath(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null;
             current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current)
                        & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(
                        "The Windows Setup path is not safe.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
    /// <summary>
    /// Allows https on any host, or http only on loopback. Rejects user info, query, fragment,
    /// names not matching SetupName, sizes outside 1 to 8 GiB, and digests that are not 64 hex
    /// characters. Returns the same instance so calls can chain.
    /// </summary>
    internal static FullSetupAsset Validate(FullSetupAsset asset)
    {
        if (asset.Url.Scheme != Uri.UriSchemeHttps
            && (!asset.Url.IsLoopback || asset.Url.Scheme != Uri.UriSchemeHttp))
            throw new CryptographicException(
                "The Windows Setup URL is not trusted.");
        if (!string.IsNullOrEmpty(asset.Url.UserInfo)
            || !string.IsNullOrEmpty(asset.Url.Query)
            || !string.IsNullOrEmpty(asset.Url.Fragment)
            || !SetupName().IsMatch(Path.GetFileName(asset.Url.LocalPath))
            || asset.Size is < 1 or > MaximumSetupBytes
            || !Digest().IsMatch(asset.Sha256))
            throw new CryptographicException("The Windows Setup metadata is invalid.");
        return asset;
    }
    /// <summary>
    /// Text of the Zone.Identifier stream, with the source URL recorded as HostUrl.
    /// </summary>
    internal static string ZoneIdentifier(Uri source) =>
        $"[ZoneTransfer]\r\nZoneId=3\r\nHostUrl={source.AbsoluteUri}\r\n";
    private static void MarkInternetZone(string path, Uri source)
        => File.WriteAllText($"{path}:Zone.Identifier", ZoneIdentifier(source), new UTF8Encoding(false));
    /// <summary>
    /// Reads in 1 KiB chunks and throws as soon as a chunk would push the total past 4096 bytes:
    /// 4096 bytes pass, 4097 fail.
    /// </summary>
    private static async Task<string> ReadLimitedTextAsync(
        HttpContent content, CancellationToken cancellation)
    {
        await using var input = await content.ReadAsStreamAsync(cancellation);
        await using var output = new MemoryStream();
        var buffer = new byte[1024];
        while (await input.ReadAsync(buffer, cancellation) is > 0 and var read)
        {
            if (output.Length + read > ChecksumLimit)
                throw new IOException("The Windows Setup checksum is too large.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
        }
        // GetBuffer avoids a copy; the stream length bounds the valid bytes.
        return Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
    }
    /// <summary>
    /// Three numeric parts, an optional fourth part without a leading zero, and an optional
    /// hyphenated suffix.
    /// </summary>
    [GeneratedRegex(@"\A\d+\.\d+\.\d+(?:\.[1-9]\d*)?(?:-[0-9A-Za-z.-]+)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex Version();
    [GeneratedRegex(@"\A([a-f0-9]{64})\s+\*?(Lorrolor-[0-9A-Za-z.-]+-windows-x64-Setup\.exe)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Checksum();
    [GeneratedRegex(@"\ALorrolor-[0-9A-Za-z.-]+-windows-x64-Setup\.exe\z", RegexOptions.CultureInvariant)]
    private static partial Regex SetupName();
    /// <summary>
    /// Matches the temporary names created in DownloadAsync.
    /// </summary>
    [GeneratedRegex(@"\ALorrolor-[0-9A-Za-z.-]+-windows-x64-Setup\.exe\.download-[a-f0-9]{32}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SetupDownloadName();
    [GeneratedRegex(@"\A[a-f0-9]{64}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Digest();
}
