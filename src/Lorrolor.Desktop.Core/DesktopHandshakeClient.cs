/*
 * Sends a GET to a fixed handshake path on an engine origin and turns the reply into a
 * DesktopHandshakeResult, or into a DesktopHandshakeException carrying a failure kind. CheckAsync
 * bounds each attempt to ten seconds with a linked token, maps redirects, error statuses,
 * oversized bodies, TLS and network errors to their kinds, and hands the body bytes to Parse.
 * CheckLocalWithRetryAsync repeats CheckAsync while the failure looks transient, for about thirty
 * seconds, and reports each failed attempt to a callback. One HttpClient serves all calls and is
 * disposed with the client.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;

namespace Lorrolor.Desktop.Core;

/// <summary>What an Engine answered to the desktop handshake.</summary>
public sealed record DesktopHandshakeResult(string Version, bool SupportsBrowser, IReadOnlyList<string> Capabilities);

/// <summary>
/// Without a message, the text names the failure kind, for example "Engine handshake failed:
/// Timeout.".
/// </summary>
public sealed class DesktopHandshakeException(DesktopHandshakeFailure failure, string? message = null, Exception? inner = null)
    : Exception(message ?? $"Engine handshake failed: {failure}.", inner)
{
    public DesktopHandshakeFailure Failure { get; } = failure;
    /// <summary>
    /// Set only for Redirect and HttpStatus failures. The retry filter reads it to pick out 5xx
    /// answers.
    /// </summary>
    internal int? StatusCode { get; init; }
}

/// <summary>Checks that an origin serves a compatible Lorrolor Engine.</summary>
public sealed class DesktopHandshakeClient : IDisposable
{
    /// <summary>
    /// 64 × 1024 = 65,536 bytes, applied to both the declared Content-Length and the bytes actually
    /// read.
    /// </summary>
    const int MaxBodyBytes = 64 * 1024;
    const string HandshakePath = "/api/lorrolor/desktop/handshake";
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Attempts start only while the elapsed time plus one pause stays below 30 seconds, with 500
    /// ms between attempts.
    /// </summary>
    static readonly TimeSpan LocalRetryLimit = TimeSpan.FromSeconds(30);
    static readonly TimeSpan LocalRetryPause = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Redirects are not followed, so a 3xx reaches CheckAsync and becomes a Redirect failure. The
    /// client timeout is disabled because each call carries its own timeout token.
    /// </summary>
    readonly HttpClient http = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    public async Task<DesktopHandshakeResult> CheckAsync(EngineConnection connection, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The linked source ends on either the caller's cancellation or the ten-second timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(RequestTimeout);
        byte[] body;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(connection.Origin.Uri, HandshakePath));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // ResponseHeadersRead lets the status and length checks run before any body is
            // downloaded.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is >= 300 and < 400)
                throw new DesktopHandshakeException(DesktopHandshakeFailure.Redirect) { StatusCode = status };
            if (!response.IsSuccessStatusCode)
                throw new DesktopHandshakeException(DesktopHandshakeFailure.HttpStatus,
                    $"Engine handshake failed: HTTP {status}.") { StatusCode = status };
            // A missing Content-Length compares as false here, and the bounded read below still
            // enforces the limit.
            if (response.Content.Headers.ContentLength > MaxBodyBytes)
                throw new DesktopHandshakeException(DesktopHandshakeFailure.BodyTooLarge);
            body = await ReadBoundedAsync(response.Content, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException error) when (!token.IsCancellationRequested)
        {
            throw new DesktopHandshakeException(DesktopHandshakeFailure.Timeout, null, error);
        }
        catch (HttpRequestException error)
        {
            throw new DesktopHandshakeException(IsSecureConnection(error)
                ? DesktopHandshakeFailure.SecureConnection
                : DesktopHandshakeFailure.Network, null, error);
        }
        catch (IOException error)
        {
            throw new DesktopHandshakeException(DesktopHandshakeFailure.Network, null, error);
        }
        // Parse runs outside the try, so its own exceptions are not remapped to Network or
        // Timeout.
        return Parse(body);
    }

    /// <summary>
    /// Checks the Local Engine while it comes up: Network, Timeout and 5xx failures are reported
    /// and retried for a bounded time; any other failure ends the check at once.
    /// </summary>
    public async Task<DesktopHandshakeResult> CheckLocalWithRetryAsync(
        EngineConnection connection,
        Action<int, DesktopHandshakeException, TimeSpan> onFailedAttempt,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(onFailedAttempt);
        var elapsed = Stopwatch.StartNew();
        // Attempts are numbered from 1 for the callback, and the loop ends only by a return or a
        // throw.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await CheckAsync(connection, token).ConfigureAwait(false);
            }
            catch (DesktopHandshakeException failure) when (
                failure.Failure is DesktopHandshakeFailure.Network or DesktopHandshakeFailure.Timeout ||
                failure is { Failure: DesktopHandshakeFailure.HttpStatus, StatusCode: >= 500 })
            {
                // The callback sees each retried failure. Redirect, 4xx, BodyTooLarge,
                // SecureConnection, InvalidResponse and IncompatibleProtocol skip the catch and
                // end the check at once.
                onFailedAttempt(attempt, failure, elapsed.Elapsed);
                // With 29.6 s elapsed, 29.6 + 0.5 ≥ 30, so the last failure is rethrown. A single
                // attempt can still run up to ten seconds past the limit.
                if (elapsed.Elapsed + LocalRetryPause >= LocalRetryLimit)
                    throw;
                // A cancellation by the caller during the pause ends the loop with
                // OperationCanceledException.
                await Task.Delay(LocalRetryPause, token).ConfigureAwait(false);
            }
        }
    }

    static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken token)
    {
        await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // The buffer holds one byte more than allowed, so an oversized body is detected after
        // reading only that extra byte. The loop stops when the buffer is full or the stream ends.
        var buffer = new byte[MaxBodyBytes + 1];
        var length = 0;
        int read;
        while (length < buffer.Length &&
               (read = await stream.ReadAsync(buffer.AsMemory(length), token).ConfigureAwait(false)) > 0)
            length += read;
        if (length > MaxBodyBytes)
            throw new DesktopHandshakeException(DesktopHandshakeFailure.BodyTooLarge);
        // Only the filled part is returned, as a new array.
        return buffer[..length];
    }

    static bool IsSecureConnection(HttpRequestException error)
    {
        // A TLS failure is recognized either by the error code or by an AuthenticationException
        // anywhere in the inner exception chain.
        if (error.HttpRequestError == HttpRequestError.SecureConnectionError)
            return true;
        for (Exception? current = error; current is not null; current = current.InnerException)
            if (current is AuthenticationException)
                return true;
        return false;
    }

    static DesktopHandshakeResult Parse(byte[] body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            JsonValidation.Validate(root);
            // A root that is not an object, or a protocol that is not a JSON number, counts as an
            // invalid response.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("protocol", out var protocol) ||
                protocol.ValueKind != JsonValueKind.Number)
                throw Invalid();
            // Any number that is not exactly the Int32 value 1, such as 2 or 1.5, counts as an
            // incompatible protocol instead.
            if (!protocol.TryGetInt32(out var number) || number != 1)
                throw new DesktopHandshakeException(DesktopHandshakeFailure.IncompatibleProtocol);
            // The version must be a non-blank string, and capabilities must be an array whose
            // items are all strings. An empty array is allowed.
            if (!root.TryGetProperty("version", out var version) ||
                version.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(version.GetString()) ||
                !root.TryGetProperty("capabilities", out var capabilities) ||
                capabilities.ValueKind != JsonValueKind.Array ||
                capabilities.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
                throw Invalid();
            // Every name is kept. SupportsBrowser is true only for an exact, case-sensitive
            // "desktop.browser.v1".
            var names = Array.AsReadOnly(capabilities.EnumerateArray().Select(c => c.GetString()!).ToArray());
            return new DesktopHandshakeResult(version.GetString()!,
                names.Contains("desktop.browser.v1", StringComparer.Ordinal), names);
        }
        catch (JsonException error)
        {
            // Malformed JSON and duplicate keys found by Validate land here. A
            // DesktopHandshakeException thrown above passes through untouched.
            throw new DesktopHandshakeException(DesktopHandshakeFailure.InvalidResponse, null, error);
        }
    }

    static DesktopHandshakeException Invalid() => new(DesktopHandshakeFailure.InvalidResponse);

    public void Dispose() => http.Dispose();
}
