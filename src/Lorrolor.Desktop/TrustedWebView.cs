/*
 * Hosts the engine's web page in a WebView2 control, injects a bridge script with a per-instance
 * config, and decides which navigations, permissions, downloads and external links the page may
 * trigger. The usual order is constructor, then InitializeAsync, then LoadAsync;
 * NavigationCompleted checks the loaded page, sets `ready`, settles `loaded` and hands the page a
 * document grant through SignalReadyAsync. Every trusted top-level navigation start, timeout,
 * process failure and Dispose increments `epoch` and invalidates `documentAuthority`. Work that
 * finishes later captures the epoch (and often `web.Source`) and re-checks it with Live before
 * acting, so a stale page never gets a dialog, download or message. Downloads run either in the
 * main view or in hidden, script-disabled popup views, each ending in a save dialog on the
 * dispatcher.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Lorrolor.Desktop.Browser;
using Lorrolor.Desktop.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Lorrolor.Desktop;

public sealed partial class TrustedWebView : IDisposable
{
    /// <summary>
    /// Sent in every message posted to the page, together with `nonce`, by SignalReadyAsync and
    /// EmitBrowserEvent.
    /// </summary>
    private const string Channel = "lorrolor.desktop.v1";
    private readonly MainWindow owner;
    private readonly App app;
    private readonly Guid windowId;
    private readonly EngineConnection connection;
    private readonly bool compact;
    private readonly bool expectsClientMarker;
    private readonly Canvas browserCanvas;
    private readonly bool browserAvailable;
    private WindowsBrowserAdapter? browser;
    private bool browserSuspended;
    /// <summary>
    /// Becomes true after the first accepted navigation; until then DocumentRequested lets every
    /// request through untouched.
    /// </summary>
    private bool hasConnectedDocument;
    private bool certificateRejected;
    /// <summary>
    /// Compared with the id of each newly completed document; a missing or different id resets the
    /// navigation staging and the browser adapter.
    /// </summary>
    private string? connectedDocumentId;
    /// <summary>
    /// The adapter's event callback reads this field each time it fires, so a later completion
    /// re-targets browser events to the new epoch without recreating the adapter.
    /// </summary>
    private long browserDocumentEpoch;
    /// <summary>
    /// 32 random bytes as hex, giving a 64-character string per instance; it goes into the injected
    /// config and is echoed in each posted message.
    /// </summary>
    private readonly string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private readonly DocumentBridgeAuthority documentAuthority = new();
    /// <summary>
    /// Replaced by CancelLocalRecovery after each cancel, so anything that takes a token later gets
    /// an uncancelled one.
    /// </summary>
    private CancellationTokenSource localRecoveryLifetime = new();
    private readonly DocumentNavigationStaging navigationStaging = new();
    /// <summary>
    /// Value returned by `navigationStaging.Begin` for the current navigation; handed back to
    /// ResetDocument when the completed page is a different document.
    /// </summary>
    private long navigationStartedFrameRevision;
    /// <summary>
    /// Readonly and only settled through TrySet* calls, so only the first success, failure or
    /// cancel counts; continuations run asynchronously instead of inside the WebView2 event that
    /// settles it.
    /// </summary>
    private readonly TaskCompletionSource loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Save-dialog downloads mapped to their StateChanged handlers so they can be unsubscribed;
    /// HandleDownloadStarting refuses a new one once 8 are tracked.
    /// </summary>
    private readonly Dictionary<CoreWebView2DownloadOperation, EventHandler<object>> downloads = [];
    /// <summary>
    /// 30-second watchdog, restarted by each trusted top-level navigation and stopped by its
    /// completion.
    /// </summary>
    private readonly DispatcherTimer navigationTimeout;
    private CoreWebView2? web;
    private CoreWebView2Environment? environment;
    /// <summary>
    /// Rises on each trusted navigation start, timeout, process failure and Dispose; a captured
    /// value that no longer matches makes Live fail.
    /// </summary>
    private long epoch;
    /// <summary>
    /// Id of the latest top-level navigation; NavigationCompleted drops any completion with another
    /// id.
    /// </summary>
    private ulong navigationId;
    /// <summary>
    /// `promptOpen` allows one native dialog at a time; the browser overlay is suspended while it
    /// is set.
    /// </summary>
    private bool ready, disposed, pageVisible, hostPresented, promptOpen;
    /// <summary>
    /// Id of the injected bridge script, removed again in Dispose.
    /// </summary>
    private string? registration;
    /// <summary>
    /// Hidden download views with their state; CreateDownloadPopupAsync allows at most 8 at once.
    /// </summary>
    private readonly Dictionary<WebView2CompositionControl, DownloadPopupState> downloadPopups = [];
    /// <summary>
    /// Each popup closes itself when `Lifetime` ticks (2 minutes, raised to 1 hour once a download
    /// starts); `Operation` and `StateChanged` are kept so CloseDownloadPopup can unsubscribe.
    /// </summary>
    private sealed class DownloadPopupState(DispatcherTimer lifetime)
    {
        public DispatcherTimer Lifetime { get; } = lifetime;
        public CoreWebView2DownloadOperation? Operation { get; set; }
        public EventHandler<object>? StateChanged { get; set; }
    }
    internal long NavigationEpoch => epoch;
    /// <summary>
    /// Before initialization `web` is null, so the policy gets a null source and a false trust
    /// flag.
    /// </summary>
    internal string ReloadUrl => PageReloadPolicy.Target(
        web?.Source,
        web != null && Trusted(web.Source),
        connection.Origin.Value,
        compact);
    public WebView2CompositionControl Control { get; }
    public Grid Surface { get; }

    /// <summary>
    /// Builds the surface grid with the WebView first and the clipping canvas second, so the canvas
    /// draws above the page; both stay collapsed until RefreshPresentation shows them.
    /// </summary>
    public TrustedWebView(MainWindow owner, App app, Guid windowId, EngineConnection connection, bool supportsBrowser, bool compact = false, bool expectsClientMarker = false)
    {
        this.owner = owner; this.app = app; this.windowId = windowId; this.connection = connection; this.compact = compact; this.expectsClientMarker = expectsClientMarker; browserAvailable = supportsBrowser;
        browserCanvas = new Canvas { ClipToBounds = true };
        Control = new() { Visibility = Visibility.Collapsed };
        Surface = new() { Visibility = Visibility.Collapsed };
        Surface.Children.Add(Control);
        Surface.Children.Add(browserCanvas);
        // Created stopped; NavigationStarting starts it.
        navigationTimeout = new(){Interval=TimeSpan.FromSeconds(30)};
        navigationTimeout.Tick+=NavigationTimedOut;
    }

    /// <summary>
    /// Must finish before LoadAsync. The profile folder is checked against the expected one twice,
    /// once on the environment and once on the core's environment, and a mismatch throws.
    /// </summary>
    public async Task InitializeAsync(CancellationToken token)
    {
        string directory = ConnectionProfiles.WebClientDirectory(Path.Combine(app.DataRoot, "profiles"));
        environment = await CoreWebView2Environment.CreateAsync(PackagedWebViewRuntime.DirectoryPath, directory).WaitAsync(token);
        token.ThrowIfCancellationRequested();
        if (!ProfilePolicy.Matches(directory, environment.UserDataFolder)) throw new InvalidOperationException("WebView2 profile override rejected.");
        await Control.EnsureCoreWebView2Async(environment).WaitAsync(token);
        token.ThrowIfCancellationRequested();
        web = Control.CoreWebView2;
        if (!ProfilePolicy.Matches(directory, web.Environment.UserDataFolder)) throw new InvalidOperationException("WebView2 profile override rejected.");
        // The main view gets no host objects, dev tools, context menus, status bar, built-in error
        // page, password or autofill saving.
        web.Settings.AreHostObjectsAllowed = false; web.Settings.AreDevToolsEnabled = false; web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.IsStatusBarEnabled = false; web.Settings.IsBuiltInErrorPageEnabled = false; web.Settings.IsPasswordAutosaveEnabled = false;
        web.Settings.IsGeneralAutofillEnabled = false;
        web.NavigationStarting += NavigationStarting; web.NavigationCompleted += NavigationCompleted;
        // Routes document-level requests from any URL to DocumentRequested; subresources are not
        // filtered.
        web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document, CoreWebView2WebResourceRequestSourceKinds.Document);
        web.WebResourceRequested += DocumentRequested; web.FrameNavigationStarting += FrameNavigationStarting;
        web.WebMessageReceived += WebMessageReceived;
        web.NewWindowRequested += NewWindowRequested; web.PermissionRequested += PermissionRequested;
        web.LaunchingExternalUriScheme += LaunchingExternalUriScheme;
        web.ServerCertificateErrorDetected += ServerCertificateErrorDetected;
        web.ProcessFailed += ProcessFailed;
        web.DownloadStarting += DownloadStarting;
        using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorrolor.Desktop.Resources.desktop-bridge.js")
            ?? throw new InvalidOperationException("Missing embedded desktop bridge.");
        using StreamReader reader = new(resource);
        string source = await reader.ReadToEndAsync(token);
        // Build metadata after '+' is dropped, so "1.4.0+abc" gives "1.4.0"; without that
        // attribute the assembly version is used, and "0.0.0" is the last fallback.
        string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        string config = JsonSerializer.Serialize(new { origin = connection.Origin.Value, nonce, windowId = windowId.ToString(), version, mode = connection.Kind == EngineConnectionKind.Local ? "local" : "remote", presentationMode = compact ? "compact" : "standard", browser = browserAvailable });
        // The JSON config replaces the placeholder by ordinal match, and the script runs on each
        // new document in this view.
        registration = await web.AddScriptToExecuteOnDocumentCreatedAsync(source.Replace("__LORROLOR_CONFIG__", config, StringComparison.Ordinal)).WaitAsync(token);
    }

    /// <summary>
    /// Navigates to the given page or to the origin root ("/compact-chat" in compact mode), adding
    /// the desktop header to the request. It waits up to 35 seconds for `loaded`, 5 more than the
    /// navigation watchdog, so the watchdog's TimeoutException normally arrives first.
    /// </summary>
    public async Task LoadAsync(CancellationToken token, string? pageUrl = null)
    {
        if (web is null) throw new InvalidOperationException("WebView is not initialized.");
        string url = pageUrl ?? connection.Origin.Value + (compact ? "/compact-chat" : "/");
        // Refuses any start URL that the origin does not allow, before a navigation is made.
        if (!Trusted(url)) throw new InvalidOperationException("Untrusted navigation.");
        CoreWebView2WebResourceRequest request = environment!.CreateWebResourceRequest(
            url, "GET", null, "X-Lorrolor-Desktop-Navigation: 1\r\n");
        web.NavigateWithWebResourceRequest(request);
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(35), token);
    }
    public void Activate()
    {
        if (disposed) return;
        SetVisible(true);
        Control.Focus();
        // Both calls return right away unless the page is live, so calling Activate early does no
        // harm.
        _ = SignalReadyAsync();
        _ = SyncLocaleAsync(epoch);
    }
    private bool Trusted(string? url) => connection.Origin.AllowsBridge(url, true);
    /// <summary>
    /// Live requires: not disposed, a validated page, an unchanged epoch, this view being the
    /// owner's current one, and a trusted current source. When a captured source is given, it must
    /// also be trusted and equal `web.Source` by ordinal comparison.
    /// </summary>
    private bool Live(long expectedEpoch, string? source = null) => !disposed && ready && epoch == expectedEpoch && owner.IsCurrent(this) && web is not null && Trusted(web.Source) && (source is null || (Trusted(source) && string.Equals(source, web.Source, StringComparison.Ordinal)));
    /// <summary>
    /// Cancels the current token, then puts a fresh source in place so later recovery work is not
    /// born cancelled.
    /// </summary>
    internal void CancelLocalRecovery()
    {
        localRecoveryLifetime.Cancel();
        localRecoveryLifetime.Dispose();
        localRecoveryLifetime = new();
    }
    /// <summary>
    /// Three outcomes: a file-download URL on a live page is cancelled here and opened in a hidden
    /// popup; an untrusted URL is cancelled and may be offered externally; any other URL opens a
    /// new epoch. Only user-initiated, non-redirected requests lead to a popup or prompt.
    /// </summary>
    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (DownloadPolicy.IsFileDownload(connection.Origin, e.Uri) && Live(epoch))
        {
            e.Cancel = true;
            if (e.IsUserInitiated && !e.IsRedirected) QueueDownloadNavigation(e.Uri, epoch);
            return;
        }
        if (!Trusted(e.Uri))
        {
            e.Cancel = true;
            if (e.IsUserInitiated && !e.IsRedirected) QueueExternal(e.Uri, epoch);
            return;
        }
        // The epoch rises before the authority is invalidated, so grants from the old page stop
        // working as the navigation begins.
        epoch++;
        navigationStartedFrameRevision = navigationStaging.Begin(e.Uri);
        owner.InvalidatePageNavigation(this);
        certificateRejected = false;
        documentAuthority.Invalidate(epoch);
        CancelLocalRecovery();
        // Cleared before RefreshPresentation so the browser overlay hides while the new page
        // loads.
        ready = false;
        RefreshPresentation();
        navigationId = e.NavigationId;
        navigationTimeout.Stop();
        navigationTimeout.Start();
    }
    /// <summary>
    /// Every frame navigation is recorded in staging, even ones cancelled next. about:blank and
    /// about:srcdoc are allowed; anything that is not http or https is cancelled.
    /// </summary>
    private void FrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        navigationStaging.FrameBegin(e.Uri);
        if (e.Uri is "about:blank" or "about:srcdoc") return;
        if (!TryHttpUrl(e.Uri, out _)) e.Cancel = true;
    }
    /// <summary>
    /// After the first accepted document, staging decides per request. Anything not passed through
    /// is answered with an empty 204, no-store reply, so the current document stays. A dispatcher
    /// callback then asks the owner to navigate or reports a failure, unless the epoch or current
    /// view changed first.
    /// </summary>
    private void DocumentRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (disposed || !hasConnectedDocument || !owner.IsCurrent(this) || environment is null || !Trusted(e.Request.Uri))
            return;
        DocumentStagingDecision decision = navigationStaging.Decide(e.Request.Method, e.Request.Uri);
        if (decision == DocumentStagingDecision.PassThrough) return;
        e.Response = environment.CreateWebResourceResponse(null, 204, "No Content", "Cache-Control: no-store\r\n");
        string target = e.Request.Uri;
        long requestedEpoch = epoch;
        _ = owner.Dispatcher.InvokeAsync(async () =>
        {
            if (disposed || epoch != requestedEpoch || !owner.IsCurrent(this)) return;
            if (decision == DocumentStagingDecision.Stage)
                await owner.NavigatePageAsync(this, target, requestedEpoch);
            else owner.PageFailed(this);
        });
    }
    /// <summary>
    /// `ready` stays false across the awaits, so Live fails while the page is being checked. After
    /// each await the epoch and navigation id are checked again, and a newer navigation ends this
    /// handler.
    /// </summary>
    private async void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (disposed || e.NavigationId != navigationId) return; // A superseded native callback must not open the live epoch.
        navigationStaging.End();
        navigationTimeout.Stop();
        long completedEpoch = epoch; ulong completedNavigation = navigationId;
        ready = false;
        // A failed navigation, a status of 400 or more, or an untrusted final source fails the
        // page.
        bool valid = e.IsSuccess && e.HttpStatusCode < 400 && web is not null && Trusted(web.Source);
        if (valid)
        {
            // The page fails if it shows a recovery marker or the "lorrolor start" command; when
            // `expectsClientMarker` is set, the root element must also carry
            // data-lorrolor-client="1". The script's JSON result must be exactly "true".
            try { valid = await web.ExecuteScriptAsync("(!document.querySelector('[data-lorrolor-recovery], .commands [data-cmd=\"lorrolor start\"]')) && (" + (expectsClientMarker ? "true" : "false") + " ? document.documentElement.getAttribute('data-lorrolor-client') === '1' : true)") == "true"; }
            catch (Exception ex) when (ex is InvalidOperationException or COMException) { valid = false; }
        }
        if (disposed || epoch != completedEpoch || navigationId != completedNavigation) return;
        ready = valid;
        if (!ready)
        {
            // A certificate error on a trusted URL during this navigation turns the failure into a
            // SecureConnection handshake error and the "secureConnection" reason.
            loaded.TrySetException(certificateRejected ? new DesktopHandshakeException(DesktopHandshakeFailure.SecureConnection) : new InvalidOperationException("Engine navigation failed."));
            owner.PageFailed(this, certificateRejected ? "secureConnection" : null);
            return;
        }
        string? documentId;
        try
        {
            documentId = JsonSerializer.Deserialize<string>(await web.ExecuteScriptAsync("window.__LORROLOR_DOCUMENT_ID__ || null"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or COMException) { documentId = null; }
        if (disposed || epoch != completedEpoch || navigationId != completedNavigation) return;
        // A page without an id, or with a different one, is a new document: staging restarts from
        // this navigation's frame revision and the old browser adapter is dropped.
        if (documentId is null || documentId != connectedDocumentId)
        {
            navigationStaging.ResetDocument(navigationStartedFrameRevision);
            ResetBrowser();
        }
        connectedDocumentId = documentId;
        hasConnectedDocument = true;
        browserDocumentEpoch = epoch;
        // The adapter is created lazily, only when browsing is supported, and again after each
        // ResetBrowser.
        if (browserAvailable && browser is null)
            browser = new WindowsBrowserAdapter(browserCanvas, owner, windowId.ToString(), ConnectionProfiles.Identity(connection), Path.Combine(app.DataRoot, "browser-profiles"), json => EmitBrowserEvent(json, browserDocumentEpoch));
        loaded.TrySetResult();
        owner.PageRecovered(this);
        _ = SignalReadyAsync();
        _ = SyncLocaleAsync(epoch);
    }

    /// <summary>
    /// Reopens the page that is already loaded without navigating, when it is still the connected
    /// document, and then dispatches 'lorrolor:engine-interrupted' with the reason (JSON null when
    /// none). It returns false on any mismatch, script or JSON error, or if the epoch moved
    /// meanwhile.
    /// </summary>
    internal async Task<bool> PreserveConnectedDocumentAsync(string? reason = null)
    {
        if (!hasConnectedDocument || disposed || web is null || !Trusted(web.Source)) return false;
        long currentEpoch = epoch;
        try
        {
            // Returns the document id only if the root still carries the client marker, so a page
            // without it never matches.
            string? documentId = JsonSerializer.Deserialize<string>(await web.ExecuteScriptAsync("document.documentElement.getAttribute('data-lorrolor-client') === '1' ? window.__LORROLOR_DOCUMENT_ID__ : null"));
            if (disposed || epoch != currentEpoch || connectedDocumentId is null || documentId != connectedDocumentId || !owner.IsCurrent(this))
                return false;
            ready = true;
            browserDocumentEpoch = currentEpoch;
            if (browserAvailable && browser is null)
                browser = new WindowsBrowserAdapter(browserCanvas, owner, windowId.ToString(), ConnectionProfiles.Identity(connection), Path.Combine(app.DataRoot, "browser-profiles"), json => EmitBrowserEvent(json, browserDocumentEpoch));
            owner.PageRecovered(this);
            await SignalReadyAsync();
            if (disposed || epoch != currentEpoch || !owner.IsCurrent(this))
                return false;
            await web.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('lorrolor:engine-interrupted', {detail:{reason:" + JsonSerializer.Serialize(reason) + "}}))");
            return !disposed && epoch == currentEpoch;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or COMException)
        {
            return false;
        }
    }
    /// <summary>
    /// Does the same invalidation as a navigation start but opens no new page: it stops loading,
    /// fails `loaded` if it is still pending, and tells the owner the page failed.
    /// </summary>
    private void NavigationTimedOut(object? sender, EventArgs e)
    {
        navigationStaging.End();
        navigationTimeout.Stop();
        ready = false;
        epoch++;
        documentAuthority.Invalidate(epoch);
        CancelLocalRecovery();
        RefreshPresentation();
        try { web?.Stop(); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
        loaded.TrySetException(new TimeoutException("Engine navigation timed out."));
        owner.PageFailed(this);
    }
    /// <summary>
    /// Only browser exit, renderer exit and unresponsive renderer count; other failure kinds change
    /// nothing. Unlike a timeout, it also drops the browser adapter.
    /// </summary>
    private void ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive))
            return;
        ready = false;
        epoch++;
        documentAuthority.Invalidate(epoch);
        CancelLocalRecovery();
        ResetBrowser();
        navigationTimeout.Stop();
        loaded.TrySetException(new InvalidOperationException("WebView process failed."));
        owner.PageFailed(this);
    }
    /// <summary>
    /// Only a user-initiated microphone request from a trusted URL on a live page gets Default,
    /// which leaves the decision to WebView2's usual handling; every other request is denied.
    /// Nothing is saved to the profile. Download popups share this handler, so the same rule
    /// applies there.
    /// </summary>
    private void PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        e.State = e.PermissionKind == CoreWebView2PermissionKind.Microphone &&
            e.IsUserInitiated && Trusted(e.Uri) && Live(epoch)
            ? CoreWebView2PermissionState.Default : CoreWebView2PermissionState.Deny;
        e.SavesInProfile = false; e.Handled = true;
    }
    /// <summary>
    /// Every external-scheme launch is blocked, both in the main view and in popups.
    /// </summary>
    private static void LaunchingExternalUriScheme(object? sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e) => e.Cancel = true;
    /// <summary>
    /// Every certificate error cancels the request; only a trusted URL sets the flag that
    /// NavigationCompleted reports as a secure-connection failure.
    /// </summary>
    private void ServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        if (Trusted(e.RequestUri)) certificateRejected = true;
    }
    /// <summary>
    /// Marking the request handled means no window opens unless NewWindow is set. User-initiated
    /// download links on a live page go to a hidden popup under a deferral; other user-initiated
    /// links go to the external-open prompt.
    /// </summary>
    private void NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (e.IsUserInitiated && DownloadPolicy.IsFileDownload(connection.Origin, e.Uri) && Live(epoch))
        {
            CoreWebView2Deferral deferral = e.GetDeferral();
            long operationEpoch = epoch;
            string? source = web!.Source;
            _ = CompleteDownloadPopupAsync(e, deferral, operationEpoch, source);
        }
        else if (e.IsUserInitiated) QueueExternal(e.Uri, epoch);
    }
    /// <summary>
    /// The deferral is completed on every path in `finally`. If completing it fails, the popup is
    /// closed and a failure reported even after a success.
    /// </summary>
    private async Task CompleteDownloadPopupAsync(CoreWebView2NewWindowRequestedEventArgs request, CoreWebView2Deferral deferral, long operationEpoch, string? source)
    {
        WebView2CompositionControl? popup = null;
        try
        {
            popup = await CreateDownloadPopupAsync(operationEpoch, source);
            // Checked again after the await; a page that changed in the meantime gets no popup,
            // and the unused one is closed.
            if (popup is not null && Live(operationEpoch, source))
                request.NewWindow = popup.CoreWebView2;
            else if (popup is not null) CloseDownloadPopup(popup);
        }
        // COM or initialization failure only cancels the transient popup.
        catch (Exception ex) when (ex is InvalidOperationException or COMException or TimeoutException or IOException or UnauthorizedAccessException)
        {
            if (popup is not null)
                QueueCloseDownloadPopup(popup);
            if (Live(operationEpoch, source)) QueueDownloadFailure();
        }
        finally
        {
            if (!DownloadDeferralCompletion.TryComplete(deferral))
            {
                if (popup is not null) QueueCloseDownloadPopup(popup);
                if (Live(operationEpoch, source)) QueueDownloadFailure();
            }
        }
    }
    /// <summary>
    /// Runs on the dispatcher because it is called from inside NavigationStarting; the source is
    /// captured now so a later page change stops the popup from navigating.
    /// </summary>
    private void QueueDownloadNavigation(string url, long operationEpoch)
    {
        string? source = web!.Source;
        _ = owner.Dispatcher.InvokeAsync(async () =>
        {
            WebView2CompositionControl? popup = null;
            try
            {
                popup = await CreateDownloadPopupAsync(operationEpoch, source);
                if (popup is not null && Live(operationEpoch, source)) popup.CoreWebView2.Navigate(url);
                else if (popup is not null) CloseDownloadPopup(popup);
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException or TimeoutException or IOException or UnauthorizedAccessException)
            {
                if (popup is not null)
                    QueueCloseDownloadPopup(popup);
                if (Live(operationEpoch, source)) QueueDownloadFailure();
            }
        });
    }
    /// <summary>
    /// Returns null when the page is not live, the environment is missing or 8 popups already
    /// exist. The popup goes in at index 0, under the main view, collapsed. Its 2-minute timer
    /// starts before initialization, so a popup that never finishes still gets closed.
    /// </summary>
    private async Task<WebView2CompositionControl?> CreateDownloadPopupAsync(long operationEpoch, string? source)
    {
        if (!Live(operationEpoch, source) || environment is null || downloadPopups.Count >= 8)
            return null;
        WebView2CompositionControl popup = new() { Visibility = Visibility.Collapsed };
        DispatcherTimer lifetime = new() { Interval = TimeSpan.FromMinutes(2) };
        DownloadPopupState popupState = new(lifetime);
        downloadPopups.Add(popup, popupState);
        Surface.Children.Insert(0, popup);
        lifetime.Tick += (_, _) =>
        {
            CloseDownloadPopup(popup);
        };
        lifetime.Start();
        try
        {
            await popup.EnsureCoreWebView2Async(environment)
                .WaitAsync(TimeSpan.FromSeconds(15));
            if (!Live(operationEpoch, source))
            {
                CloseDownloadPopup(popup);
                return null;
            }
            CoreWebView2 popupWeb = popup.CoreWebView2;
            // The popup must share the main view's profile folder; otherwise it is rejected.
            if (!ProfilePolicy.Matches(environment.UserDataFolder, popupWeb.Environment.UserDataFolder))
                throw new InvalidOperationException("Download profile override rejected.");
            // Minimal inert shell: no scripts, authority, or legacy dialogs.
            popupWeb.Settings.IsScriptEnabled = false;
            popupWeb.Settings.IsWebMessageEnabled = false;
            popupWeb.Settings.AreHostObjectsAllowed = false;
            popupWeb.Settings.AreDevToolsEnabled = false;
            popupWeb.Settings.AreDefaultContextMenusEnabled = false;
            popupWeb.Settings.AreDefaultScriptDialogsEnabled = false;
            popupWeb.Settings.IsPasswordAutosaveEnabled = false;
            popupWeb.Settings.IsGeneralAutofillEnabled = false;
            // The popup may only navigate to download URLs, and only while the page that opened it
            // is still live.
            popupWeb.NavigationStarting += (_, e) => e.Cancel = !Live(operationEpoch, source) || !DownloadPolicy.IsFileDownload(connection.Origin, e.Uri);
            popupWeb.NewWindowRequested += (_, e) => e.Handled = true;
            popupWeb.PermissionRequested += PermissionRequested;
            popupWeb.LaunchingExternalUriScheme += LaunchingExternalUriScheme;
            popupWeb.ServerCertificateErrorDetected += ServerCertificateErrorDetected;
            // A download from a page that went stale is cancelled and the popup closed. Otherwise
            // the lifetime is raised to one hour and restarted, and a handler closes the popup
            // once the download leaves InProgress. The shared HandleDownloadStarting then runs
            // with this popup so its failure paths close it too.
            popupWeb.DownloadStarting += (_, e) =>
            {
                if (!Live(operationEpoch, source))
                {
                    TryCancelDownload(e); e.Handled = true; QueueCloseDownloadPopup(popup); return;
                }
                lifetime.Interval = TimeSpan.FromHours(1);
                lifetime.Stop(); lifetime.Start();
                try
                {
                    CoreWebView2DownloadOperation operation = e.DownloadOperation;
                    popupState.Operation = operation;
                    EventHandler<object?> changed = (_, _) =>
                    {
                        try { if (operation.State != CoreWebView2DownloadState.InProgress) QueueCloseDownloadPopup(popup); }
                        catch (Exception ex) when (ex is COMException or InvalidOperationException) { QueueCloseDownloadPopup(popup); }
                    };
                    popupState.StateChanged = changed;
                    operation.StateChanged += changed;
                    HandleDownloadStarting(e, popup);
                }
                catch (Exception ex) when (ex is COMException or InvalidOperationException)
                {
                    TryCancelDownload(e); QueueDownloadFailure();
                    QueueCloseDownloadPopup(popup);
                }
            };
            return popup;
        }
        catch
        {
            // Removes the popup from the dictionary and surface before rethrowing; the caller's
            // `popup` variable stays null in this case, since the assignment never happened.
            CloseDownloadPopup(popup);
            throw;
        }
    }
    private void CloseDownloadPopup(WebView2CompositionControl popup)
    {
        // Safe to call more than once: only the first call finds the popup in the dictionary.
        if (!downloadPopups.Remove(popup, out DownloadPopupState? popupState)) return;
        popupState.Lifetime.Stop();
        if (popupState.Operation is not null && popupState.StateChanged is not null)
        {
            try { popupState.Operation.StateChanged -= popupState.StateChanged; }
            catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
        }
        Surface.Children.Remove(popup);
        try { popup.Dispose(); }
        catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
    }
    /// <summary>
    /// Closing runs on the dispatcher after the current callback returns; if queueing fails, the
    /// popup is left for its lifetime timer or Dispose.
    /// </summary>
    private void QueueCloseDownloadPopup(WebView2CompositionControl popup)
    {
        try
        {
            _ = owner.Dispatcher.BeginInvoke(() => CloseDownloadPopup(popup));
        }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// The owner is told only if, when the callback runs, this view is not disposed and is still
    /// the current one.
    /// </summary>
    private void QueueDownloadFailure()
    {
        try { _ = owner.Dispatcher.BeginInvoke(() => { if (!disposed && owner.IsCurrent(this)) owner.DownloadFailed(); }); }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Runs the bundled node runtime with admin-cli's local-desktop-grant command; ArgumentList
    /// passes each value as its own argument without quoting. Stderr is read asynchronously and
    /// discarded. After 25 seconds the whole process tree is killed. Any failure gives null.
    /// </summary>
    private static async Task<string?> MintLocalDesktopGrantAsync(string? name)
    {
        string stateRoot = LocalEngineController.DefaultDirectory;
        string engineDirectory = Path.Combine(AppContext.BaseDirectory, "engine");
        ProcessStartInfo start = new(Path.Combine(engineDirectory, "runtime", "node.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = stateRoot
        };
        start.ArgumentList.Add(Path.Combine(engineDirectory, "bin", "admin-cli.js"));
        start.ArgumentList.Add("local-desktop-grant");
        start.ArgumentList.Add("--state-root");
        start.ArgumentList.Add(stateRoot);
        if (name is not null)
        {
            start.ArgumentList.Add("--name");
            start.ArgumentList.Add(name);
        }
        try
        {
            using Process? process = Process.Start(start);
            if (process is null) return null;
            process.BeginErrorReadLine();
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(25));
            using CancellationTokenRegistration stop = timeout.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
            string output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            // A non-zero exit or more than 1024 characters of output is rejected before parsing.
            if (process.ExitCode != 0 || output.Length > 1024) return null;
            using JsonDocument document = JsonDocument.Parse(output);
            string? token = String(document.RootElement, "token", 64);
            // Accepted only when "token" is exactly 64 hex characters.
            return token is { Length: 64 } && token.All(Uri.IsHexDigit) ? token : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Reads the page's lang attribute and, when it is a string, applies it to the app's text; the
    /// epoch is checked again after the await.
    /// </summary>
    private async Task SyncLocaleAsync(long operationEpoch)
    {
        if (!Live(operationEpoch)) return;
        try
        {
            string raw = await web!.ExecuteScriptAsync("document.documentElement.lang");
            if (!Live(operationEpoch)) return;
            string? locale = JsonSerializer.Deserialize<string>(raw);
            if (locale is not null) app.Text.SetLocale(locale);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or COMException) { }
    }
    /// <summary>
    /// Only http or https links from a live page are queued, and the current source is captured so
    /// the prompt is skipped if the page changes first.
    /// </summary>
    private void QueueExternal(string url, long operationEpoch)
    {
        if (!Live(operationEpoch) || !TryHttpUrl(url, out _)) return;
        string? source = web!.Source;
        _ = owner.Dispatcher.BeginInvoke(() => OpenExternal(url, operationEpoch, source));
    }
    /// <summary>
    /// Returns true only when the user confirmed and the link was launched. A grant, when given,
    /// must still be the current one both before and after the modal dialog. The page is re-checked
    /// after the dialog because it may have navigated while the dialog was open.
    /// </summary>
    private bool OpenExternal(string url, long operationEpoch, string? source, DocumentBridgeGrant? grant = null)
    {
        if (promptOpen || !Live(operationEpoch, source) ||
            (grant is not null && !documentAuthority.IsCurrent(grant)) ||
            !TryHttpUrl(url, out Uri? uri)) return false;
        promptOpen = true; SuspendBrowser(true);
        try
        {
            // This consent is requested only for the already-live origin.
            if (!NativeDialog.Confirm(owner, app.Text, "openExternal", uri.AbsoluteUri, "open") ||
                !Live(operationEpoch, source) ||
                (grant is not null && !documentAuthority.IsCurrent(grant))) return false;
            // Launches the normalized AbsoluteUri through the shell, not the raw input string.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        // Browser launch failure is transient and leaves the live window usable.
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
        finally { promptOpen = false; SuspendBrowser(false); }
    }
    private static bool TryHttpUrl(string input, out Uri uri)
    {
        uri = null!;
        return input.Length <= 8192 && !input.Any(char.IsControl) && Uri.TryCreate(input, UriKind.Absolute, out uri!) &&
            (uri.Scheme is "https" or "http") && uri.UserInfo.Length == 0 && uri.Host.Length > 0;
    }
    /// <summary>
    /// Gives null for a missing, non-string, empty or over-long value, or one with control
    /// characters.
    /// </summary>
    private static string? String(JsonElement element, string key, int maxLength) => element.TryGetProperty(key, out JsonElement value)
        && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text
        && text.Length <= maxLength && !text.Any(char.IsControl) ? text : null;
    private void DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        HandleDownloadStarting(e, null);
    }
    private void HandleDownloadStarting(CoreWebView2DownloadStartingEventArgs e, WebView2CompositionControl? popup)
    {
        e.Handled = true;
        long operationEpoch = epoch;
        string? source = web?.Source;
        if (promptOpen || downloads.Count >= 8 || !Live(operationEpoch, source))
        {
            TryCancelDownload(e);
            if (popup is not null) QueueCloseDownloadPopup(popup);
            return;
        }
        try
        {
            CoreWebView2DownloadOperation operation = e.DownloadOperation;
            string? downloadUrl = operation.Uri.StartsWith("blob:", StringComparison.Ordinal) ? operation.Uri[5..] : operation.Uri;
            if (!Trusted(downloadUrl))
            {
                TryCancelDownload(e);
                if (popup is not null) QueueCloseDownloadPopup(popup);
                return;
            }
            CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                _ = owner.Dispatcher.BeginInvoke(() => ShowDownloadDialog(e, operation, deferral, operationEpoch, source, popup));
            }
            // Queueing may fail during owner shutdown. Complete the deferral on this WebView2 callback thread.
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            {
                // If queueing fails, the download is cancelled and the deferral completed here so
                // it is not left pending.
                TryCancelDownload(e);
                if (!DownloadDeferralCompletion.TryComplete(deferral)) QueueDownloadFailure();
                if (popup is not null) QueueCloseDownloadPopup(popup);
            }
        }
        // COM failures fail just this renderer-initiated handoff.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or COMException or ArgumentException)
        {
            TryCancelDownload(e); QueueDownloadFailure();
            if (popup is not null) QueueCloseDownloadPopup(popup);
        }
    }
    /// <summary>
    /// Runs on the dispatcher. `activated` records whether tracking began; `finally` always
    /// completes the deferral. The popup is closed here only when nothing was activated or
    /// completion failed; otherwise the popup's own state handler closes it when the download ends.
    /// </summary>
    private void ShowDownloadDialog(CoreWebView2DownloadStartingEventArgs e, CoreWebView2DownloadOperation operation, CoreWebView2Deferral deferral, long operationEpoch, string? source, WebView2CompositionControl? popup)
    {
        bool activated = false;
        try
        {
            // A user may navigate while the queued callback waits for the UI thread. Never show a stale document's dialog.
            if (!Live(operationEpoch, source) || promptOpen) { e.Cancel = true; return; }
            promptOpen = true; SuspendBrowser(true);
            try
            {
                Microsoft.Win32.SaveFileDialog dialog = new()
                {
                    Title = app.Text["download"],
                    FileName = DownloadPolicy.SafeFileName(e.ResultFilePath),
                    Filter = app.Text["allFiles"] + "|*.*",
                    AddExtension = false,
                    OverwritePrompt = true,
                    CheckPathExists = true,
                    ValidateNames = true
                };
                // A cancelled dialog, or a page that changed while it was open, cancels the
                // download.
                if (dialog.ShowDialog(owner) != true || !Live(operationEpoch, source)) { e.Cancel = true; return; }
                e.ResultFilePath = dialog.FileName;
                // Declared first so the lambda can unsubscribe itself once the download is no
                // longer in progress.
                EventHandler<object?> changed = null!;
                changed = (_, _) =>
                {
                    if (disposed) return;
                    try
                    {
                        CoreWebView2DownloadState state = operation.State;
                        if (state == CoreWebView2DownloadState.InProgress) return;
                        operation.StateChanged -= changed;
                        downloads.Remove(operation);
                        // Any end state other than Completed, such as an interruption, is reported
                        // as a failed download.
                        if (state != CoreWebView2DownloadState.Completed) QueueDownloadFailure();
                    }
                    catch (Exception ex) when (ex is COMException or InvalidOperationException)
                    { RemoveDownload(operation); QueueDownloadFailure(); }
                };
                downloads.Add(operation, changed);
                // If subscribing throws, the entry is removed so `downloads` never holds a handler
                // that is not attached.
                try { operation.StateChanged += changed; }
                catch { downloads.Remove(operation); throw; }
                activated = true;
            }
            finally { promptOpen = false; SuspendBrowser(false); }
        }
        // This was just an attempted native save activation.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or COMException or ArgumentException)
        {
            TryCancelDownload(e); QueueDownloadFailure(); return;
        }
        finally
        {
            bool completed = DownloadDeferralCompletion.TryComplete(deferral);
            if (!completed)
            {
                RemoveDownload(operation); TryCancelDownload(e); QueueDownloadFailure();
            }
            if (!activated || !completed)
            {
                if (popup is not null) QueueCloseDownloadPopup(popup);
            }
        }
    }
    private void RemoveDownload(CoreWebView2DownloadOperation operation)
    {
        // Does nothing for an operation that is not tracked.
        if (!downloads.Remove(operation, out EventHandler<object>? changed)) return;
        try { operation.StateChanged -= changed; } catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
    }
    private static void TryCancelDownload(CoreWebView2DownloadStartingEventArgs e)
    {
        try { e.Cancel = true; }
        catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
    }
    public void SetVisible(bool visible)
    {
        pageVisible = visible;
        RefreshPresentation();
    }
    public void SetHostPresented(bool presented)
    {
        hostPresented = presented;
        RefreshPresentation();
    }
    /// <summary>
    /// Does nothing once disposed, which is why Dispose calls it before setting `disposed`. The
    /// browser overlay's visibility also depends on the page being live and not suspended.
    /// </summary>
    private void RefreshPresentation()
    {
        if (disposed) return;
        bool trustedVisible = WindowSurfacePresentation.TrustedCanPresent(
            hostPresented, pageVisible);
        Control.Visibility = trustedVisible ? Visibility.Visible : Visibility.Collapsed;
        Surface.Visibility = trustedVisible ? Visibility.Visible : Visibility.Collapsed;
        browser?.SetHostVisible(WindowSurfacePresentation.BrowserCanPresent(
            trustedVisible, Live(epoch), browserSuspended));
    }
    /// <summary>
    /// Called around native dialogs so the overlay is hidden while one is open.
    /// </summary>
    public void SuspendBrowser(bool suspend)
    {
        browserSuspended = suspend;
        RefreshPresentation();
    }
    /// <summary>
    /// Cleared to null so the next accepted navigation creates a new adapter.
    /// </summary>
    private void ResetBrowser()
    {
        browser?.ResetDocument();
        browser?.Dispose();
        browser = null;
    }
    /// <summary>
    /// Asks the page for its document id, but only in the top window and only when location.origin
    /// equals the trusted origin, which is embedded as a JSON-quoted string literal. The authority
    /// may refuse to issue a grant; otherwise the page receives the channel, nonce and grant for
    /// this epoch.
    /// </summary>
    private async Task SignalReadyAsync()
    {
        long operationEpoch = epoch;
        if (!Live(operationEpoch)) return;
        string? source = web!.Source;
        try
        {
            string trustedOrigin = JsonSerializer.Serialize(
                connection.Origin.Value);
            string script = "(() => window === window.top && location.origin === "
                + trustedOrigin + " ? window.__LORROLOR_DOCUMENT_ID__ : null)()";
            string raw = await web.ExecuteScriptAsync(script);
            if (!Live(operationEpoch, source)) return;
            string? documentId = JsonSerializer.Deserialize<string>(raw);
            if (documentId is null) return;
            DocumentBridgeGrant? grant = documentAuthority.TryIssue(operationEpoch, documentId);
            if (grant is null) return;
            web.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                channel = Channel, nonce, ready = true,
                documentId = grant.DocumentId,
                documentToken = grant.DocumentToken,
                epoch = grant.Epoch
            }));
        }
        catch (Exception ex) when (ex is JsonException or COMException or InvalidOperationException) { }
    }
    /// <summary>
    /// Forwards a browser-adapter event with the current grant for that epoch; JSON that fails to
    /// parse is dropped.
    /// </summary>
    private void EmitBrowserEvent(string json, long eventEpoch)
    {
        if (!Live(eventEpoch)) return;
        DocumentBridgeGrant? grant = documentAuthority.Current(eventEpoch);
        if (grant is null) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            web!.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                channel = Channel, nonce,
                documentId = grant.DocumentId,
                documentToken = grant.DocumentToken,
                epoch = grant.Epoch,
                message = document.RootElement
            }));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or COMException) { }
    }
    /// <summary>
    /// Order matters: the surfaces are collapsed while RefreshPresentation still runs, then the
    /// epoch rises and the authority is invalidated so queued callbacks fail Live. After that,
    /// tracked downloads are unsubscribed and cancelled if still in progress, popups are closed,
    /// handlers detached and the injected script removed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        // Never release the remote WebView while still present: its native
        // child window can remain focusable after container handles are freed.
        hostPresented = false;
        pageVisible = false;
        RefreshPresentation();
        disposed = true; ready = false; epoch++;
        documentAuthority.Invalidate(epoch);
        CancelLocalRecovery();
        localRecoveryLifetime.Dispose();
        ResetBrowser();
        navigationTimeout.Stop();
        navigationTimeout.Tick -= NavigationTimedOut;
        loaded.TrySetCanceled();
        foreach (KeyValuePair<CoreWebView2DownloadOperation, EventHandler<object>> retained in downloads)
        {
            CoreWebView2DownloadOperation operation = retained.Key;
            EventHandler<object> changed = retained.Value;
            try
            {
                operation.StateChanged -= changed;
                if (operation.State == CoreWebView2DownloadState.InProgress)
                    operation.Cancel();
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
        }
        downloads.Clear();
        // Iterates over a copy because CloseDownloadPopup removes entries from the dictionary.
        foreach (WebView2CompositionControl popup in downloadPopups.Keys.ToArray())
            CloseDownloadPopup(popup);
        if (web is not null)
        {
            web.NavigationStarting -= NavigationStarting; web.NavigationCompleted -= NavigationCompleted;
            web.WebResourceRequested -= DocumentRequested; web.FrameNavigationStarting -= FrameNavigationStarting;
            web.WebMessageReceived -= WebMessageReceived;
            web.NewWindowRequested -= NewWindowRequested; web.PermissionRequested -= PermissionRequested;
            web.LaunchingExternalUriScheme -= LaunchingExternalUriScheme;
            web.ServerCertificateErrorDetected -= ServerCertificateErrorDetected;
            web.ProcessFailed -= ProcessFailed;
            web.DownloadStarting -= DownloadStarting;
            try { if (registration is not null) web.RemoveScriptToExecuteOnDocumentCreated(registration); }
            catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
        }
        Control.Dispose();
        web = null;
    }
}
