using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorrolor.Desktop.Browser;
using Lorrolor.Desktop.Core;
using Microsoft.Web.WebView2.Core;

namespace Lorrolor.Desktop;

public sealed partial class TrustedWebView
{
    // Room for one browser request and the bridge's own fields.
    private const int MaxBridgeMessageLength = BrowserProtocol.MaxRequestLength + 16 * 1024;

    /// <summary>
    /// Page messages arrive here. Anything that fails a check before the grant match gets no reply.
    /// After that, each branch replies once, possibly from an async task.
    /// </summary>
    private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Captured once so every check in this handler compares against the same epoch, even if a
        // navigation starts while the args are read.
        long messageEpoch = epoch;
        string source, json;
        try { source = e.Source; json = e.WebMessageAsJson; }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException) { return; }
        // Size is checked on the raw JSON before parsing, so oversized payloads never reach
        // JsonDocument. The source must also equal the current top-level Source exactly.
        if (!Live(messageEpoch, source) || json.Length > MaxBridgeMessageLength) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement message = document.RootElement;
            // Anything but a message of the live document's current grant is dropped without a reply.
            if (message.ValueKind != JsonValueKind.Object ||
                String(message, "channel", 64) != Channel ||
                String(message, "nonce", 128) is not { } messageNonce ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(messageNonce), Encoding.UTF8.GetBytes(nonce)) ||
                String(message, "documentId", 128) is not { } documentId ||
                String(message, "documentToken", 128) is not { } documentToken ||
                !message.TryGetProperty("epoch", out JsonElement epochValue) ||
                epochValue.ValueKind != JsonValueKind.Number || !epochValue.TryGetInt64(out long grantEpoch) ||
                grantEpoch != messageEpoch ||
                !documentAuthority.IsCurrent(new DocumentBridgeGrant(documentId, documentToken, grantEpoch)) ||
                documentAuthority.Current(grantEpoch) is not { } grant ||
                String(message, "requestId", 200) is not { } requestId)
                return;
            // A missing, non-string or over-long type reads as null and falls to the default
            // unsupported_type reply.
            switch (String(message, "type", 64))
            {
                case "openExternal":
                    // A null url is passed through, and RequestOpenExternal answers it with
                    // invalid_url.
                    RequestOpenExternal(grant, requestId, String(message, "url", 8192), source);
                    break;
                case "localDesktopGrant":
                    // The name is optional. If it is absent or JSON null, no --name argument is
                    // passed. Any other value that String rejects (non-string, empty, over 120
                    // chars, control chars) is an invalid_request.
                    string? name = String(message, "name", 120);
                    if (connection.Kind != EngineConnectionKind.Local) Reply(grant, requestId, null, "local_only");
                    else if (name is null && message.TryGetProperty("name", out JsonElement given) && given.ValueKind != JsonValueKind.Null)
                        Reply(grant, requestId, null, "invalid_request");
                    else _ = ReplyLocalDesktopGrantAsync(grant, requestId, name);
                    break;
                case "recoverLocalEngine":
                    // Uses the current lifetime token, so a navigation, timeout, process failure
                    // or Dispose cancels the recovery.
                    if (connection.Kind != EngineConnectionKind.Local) Reply(grant, requestId, null, "local_only");
                    else _ = RecoverLocalEngineAsync(grant, requestId, localRecoveryLifetime.Token);
                    break;
                // The inner request is re-serialized and bounded by MaxRequestLength. That is why
                // MaxBridgeMessageLength allows 16 KiB above it.
                case "browser":
                    // The adapter is captured so that a later ResetBrowser does not change the
                    // instance serving this request.
                    if (browser is not { } adapter) Reply(grant, requestId, null, "browser_unavailable");
                    else if (!message.TryGetProperty("request", out JsonElement request) || request.ValueKind != JsonValueKind.Object)
                        Reply(grant, requestId, null, "invalid_request");
                    else if (request.GetRawText() is { Length: <= BrowserProtocol.MaxRequestLength } raw)
                        _ = ReplyBrowserAsync(grant, requestId, adapter, raw);
                    else Reply(grant, requestId, null, "request_too_large");
                    break;
                default:
                    Reply(grant, requestId, null, "unsupported_type");
                    break;
            }
        }
        catch (JsonException) { }
    }

    private void RequestOpenExternal(DocumentBridgeGrant grant, string requestId, string? url, string source)
    {
        // Invalid URLs are answered immediately, without queuing the consent dialog.
        if (url is null || !TryHttpUrl(url, out _))
        {
            Reply(grant, requestId, null, "invalid_url");
            return;
        }
        // The consent dialog is modal: show it after this WebView2 callback returns.
        try { _ = owner.Dispatcher.InvokeAsync(() => Reply(grant, requestId, new { opened = OpenExternal(url, grant.Epoch, source, grant) })); }
        catch (InvalidOperationException) { }
    }

    private async Task ReplyLocalDesktopGrantAsync(DocumentBridgeGrant grant, string requestId, string? name)
    {
        string? token = await MintLocalDesktopGrantAsync(name);
        // Every minting failure surfaces as null, so the page only sees grant_failed.
        if (token is null) Reply(grant, requestId, null, "grant_failed");
        else Reply(grant, requestId, new { token });
    }

    private async Task RecoverLocalEngineAsync(DocumentBridgeGrant grant, string requestId, CancellationToken token)
    {
        // Handshake failures map to snake-case codes; for example, SecureConnection becomes
        // "handshake_secure_connection". The engine is started only when a default binding
        // resolves, but the handshake runs either way.
        string error;
        try
        {
            if (LocalEngineController.ResolveDefault(connection) is { } binding)
                await LocalEngineController.EnsureAsync(binding, connection, token);
            using DesktopHandshakeClient handshake = new();
            // Progress reports from the retry loop are discarded.
            var checkedConnection = await handshake.CheckLocalWithRetryAsync(connection, static (_, _, _) => { }, token);
            Reply(grant, requestId, new { version = checkedConnection.Version });
            return;
        }
        catch (OperationCanceledException) { error = "cancelled"; }
        catch (LocalEnginePortConflictException) { error = "port_conflict"; }
        catch (DesktopHandshakeException ex) { error = "handshake_" + JsonNamingPolicy.SnakeCaseLower.ConvertName(ex.Failure.ToString()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or Win32Exception)
        { error = "engine_start_failed"; }
        Reply(grant, requestId, null, error);
    }

    private async Task ReplyBrowserAsync(DocumentBridgeGrant grant, string requestId, WindowsBrowserAdapter adapter, string request)
    {
        // The adapter's answer must be valid JSON, because it is embedded as a JSON value rather
        // than a string.
        string answer = await adapter.HandleAsync(request);
        try
        {
            using JsonDocument document = JsonDocument.Parse(answer);
            // Reply serializes synchronously inside the using, so RootElement is still backed by
            // the live document.
            Reply(grant, requestId, document.RootElement);
        }
        catch (JsonException) { Reply(grant, requestId, null, "browser_failed"); }
    }

    /// <summary>Posts a reply while its grant is still the live document's current one.</summary>
    private void Reply(DocumentBridgeGrant grant, string requestId, object? data, string? error = null)
    {
        // Live is called without a source here, so only the grant check ties a late async reply to
        // the requesting document.
        if (!Live(grant.Epoch) || !documentAuthority.IsCurrent(grant)) return;
        try
        {
            // Live guarantees web is set. Two shapes are used so that a success never carries an
            // error field and a failure never carries a data field.
            web!.PostWebMessageAsJson(error is null
                ? JsonSerializer.Serialize(new
                {
                    channel = Channel, nonce, documentId = grant.DocumentId, documentToken = grant.DocumentToken,
                    epoch = grant.Epoch, requestId, ok = true, data
                })
                : JsonSerializer.Serialize(new
                {
                    channel = Channel, nonce, documentId = grant.DocumentId, documentToken = grant.DocumentToken,
                    epoch = grant.Epoch, requestId, ok = false, error
                }));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
    }
}
