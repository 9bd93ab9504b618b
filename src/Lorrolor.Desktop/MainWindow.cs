/*
 * Hosts one connection to a local or remote Engine: the window shows a startup panel or a recovery
 * panel until a web view for that Engine has loaded, and then it reveals the page. ConnectAsync
 * runs each attempt through local Engine start, handshake, web view initialization and page load.
 * It swaps in the new web view only after every step succeeds and the registry accepts the
 * selection. Each attempt is tagged by the attemptId generation counter, so CancelPending, a newer
 * attempt or a stale page navigation stops older attempts from touching shared state. While the
 * recovery panel is shown, a one-shot timer retries with a growing delay, and menu, title and
 * panel text are rebuilt whenever the localization or the connection store changes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Lorrolor.Desktop.Core;

namespace Lorrolor.Desktop;

public sealed class MainWindow : Window
{
    private readonly App app;
    private readonly ConnectionTitleBar titleBar;
    /// <summary>
    /// Registry entry for this window, assigned when the window is admitted; ConnectAsync opens it
    /// again if the registry no longer holds it.
    /// </summary>
    private Guid windowId;
    /// <summary>
    /// Fallback connection passed to the resolver. It starts as the initial connection and is
    /// replaced only after a connection succeeds.
    /// </summary>
    private EngineConnection offlineSelection;
    private readonly Grid content = new();
    private readonly StartupPanel startup = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel recovery = new()
        { MaxWidth = 440, Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock stateTitle = new()
        { FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock stateText = new()
        { FontSize = 14, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 24) };
    private readonly MenuItem fileMenu = new();
    private readonly MenuItem viewMenu = new();
    private readonly MenuItem reloadPage = new() { InputGestureText = "Ctrl+R" };
    private readonly MenuItem toolsMenu = new();
    private readonly MenuItem helpMenu = new();
    private readonly MenuItem manage = new();
    private readonly MenuItem newWindow = new();
    private readonly MenuItem newCompactChat = new();
    private readonly bool compact;
    private readonly MenuItem settings = new();
    private readonly MenuItem quit = new();
    private readonly MenuItem update = new();
    private readonly MenuItem uninstall = new();
    private readonly Button retry = new() { MinHeight = 36, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button connectionPicker = new()
        { Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 12, MinWidth = 160 };
    /// <summary>
    /// Failures remembered per connection identity. A remembered incompatible or secure-connection
    /// failure stops automatic retries and chooses the recovery message until a later connect to
    /// that identity succeeds.
    /// </summary>
    private readonly ConnectionRecoveryFailures connectionFailures = new();
    /// <summary>
    /// Backoff exponent for the recovery timer, reset to zero on success or on page recovery.
    /// </summary>
    private int recoveryFailures;
    private readonly DispatcherTimer recoveryTimer = new();
    /// <summary>
    /// Cancellation source of the attempt in flight. Null means no ConnectAsync is running, because
    /// only the attempt that still owns it clears it.
    /// </summary>
    private CancellationTokenSource? attempt;
    /// <summary>
    /// The web view whose navigation started the current attempt, so InvalidatePageNavigation and
    /// NavigatePageAsync can tell whose attempt it is.
    /// </summary>
    private TrustedWebView? pageNavigationSource;
    private TrustedWebView? view;
    private ConnectionManagerWindow? manager;
    /// <summary>
    /// Generation counter: CancelPending and each new attempt increment it, and an attempt whose
    /// captured number no longer matches treats itself as superseded.
    /// </summary>
    private long attemptId;
    private bool closed;
    /// <summary>
    /// Body key of the last ShowState, kept so RefreshText can present the startup phase again in a
    /// new language.
    /// </summary>
    private string messageKey = "checking";
    private bool incompatible => connectionFailures.For(ConnectionProfiles.Identity(Connection)).HasFlag(KnownConnectionFailure.Incompatible);
    private bool secureConnectionFailure => connectionFailures.For(ConnectionProfiles.Identity(Connection))
        .HasFlag(KnownConnectionFailure.SecureConnection);
    internal bool IsReleased => closed;
    internal bool IsCompact => compact;
    internal bool HasConnectedPage => view is not null && recovery.Visibility == Visibility.Collapsed;
    /// <summary>
    /// Resolved on every read from this window's registry entry, the offline selection and the
    /// store's connections and default; when the store is absent, null is passed for both.
    /// </summary>
    public EngineConnection Connection => WindowConnectionSelection.Resolve(
        app.Registry.Get(windowId), offlineSelection, app.Store?.Connections, app.Store?.DefaultConnection);
    private Localization T => app.Text;

    public MainWindow(App app, EngineConnection initial, bool compact = false)
    {
        this.app = app;
        this.compact = compact;
        offlineSelection = initial;
        titleBar = new ConnectionTitleBar(this, () => Connection);
        // Compact chat windows open at 460 by 720 and may shrink to 360 wide, while full windows
        // open at 1280 by 850.
        Width = compact ? 460 : 1280;
        Height = compact ? 720 : 850;
        MinWidth = compact ? 360 : 720;
        MinHeight = 480;
        var root = new DockPanel();
        var menuBar = new Menu();
        fileMenu.Items.Add(newWindow);
        fileMenu.Items.Add(newCompactChat);
        fileMenu.Items.Add(manage);
        fileMenu.Items.Add(new Separator());
        fileMenu.Items.Add(quit);
        viewMenu.Items.Add(reloadPage);
        toolsMenu.Items.Add(settings);
        toolsMenu.Items.Add(new Separator());
        toolsMenu.Items.Add(uninstall);
        helpMenu.Items.Add(update);
        menuBar.Items.Add(fileMenu);
        menuBar.Items.Add(viewMenu);
        menuBar.Items.Add(toolsMenu);
        menuBar.Items.Add(helpMenu);
        System.Windows.Automation.AutomationProperties.SetAutomationId(menuBar, "DesktopMenu");
        System.Windows.Automation.AutomationProperties.SetAutomationId(fileMenu, "DesktopFileMenu");
        System.Windows.Automation.AutomationProperties.SetAutomationId(manage, "DesktopConnections");
        System.Windows.Automation.AutomationProperties.SetAutomationId(quit, "DesktopQuit");
        System.Windows.Automation.AutomationProperties.SetAutomationId(settings, "DesktopSettings");
        System.Windows.Automation.AutomationProperties.SetAutomationId(viewMenu, "DesktopViewMenu");
        System.Windows.Automation.AutomationProperties.SetAutomationId(reloadPage, "DesktopReloadPage");
        System.Windows.Automation.AutomationProperties.SetAutomationId(toolsMenu, "DesktopToolsMenu");
        System.Windows.Automation.AutomationProperties.SetAutomationId(uninstall, "DesktopUninstall");
        DockPanel.SetDock(menuBar, Dock.Top);
        var menuRow = new DockPanel();
        DockPanel.SetDock(menuRow, Dock.Top);
        // The picker is docked right and added before the menu bar, so the menu fills the rest of
        // the row.
        DockPanel.SetDock(connectionPicker, Dock.Right);
        menuRow.Children.Add(connectionPicker);
        menuRow.Children.Add(menuBar);
        root.Children.Add(menuRow);
        recovery.Children.Add(new TextBlock
        {
            Text = "Lorrolor", FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 32)
        });
        recovery.Children.Add(stateTitle);
        recovery.Children.Add(stateText);
        recovery.Children.Add(retry);
        // Grid children stack in order, so the startup panel covers the recovery panel, and web
        // surfaces inserted at index 0 lie beneath both.
        content.Children.Add(recovery);
        content.Children.Add(startup);
        root.Children.Add(content);
        Content = root;

        manage.Click += (_, _) => ManageConnections();
        connectionPicker.Click += (_, _) => ManageConnections();
        newWindow.Click += (_, _) => app.OpenWindow(Connection, false);
        newCompactChat.Click += (_, _) => app.OpenWindow(Connection, true);
        // Reload is enabled only while a page is shown and no attempt is running, checked each
        // time the View menu opens.
        viewMenu.SubmenuOpened += (_, _) => reloadPage.IsEnabled = CanReloadPage;
        reloadPage.Click += (_, _) => ReloadPage();
        PreviewKeyDown += (_, e) =>
        {
            // This shell gesture must not also reach the web page.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (!PageReloadPolicy.IsReloadGesture(key.ToString(), Keyboard.Modifiers.HasFlag(ModifierKeys.Control),
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))) {
                return;
            }
            // Key events from a WebView2 control other than the current view, such as a candidate
            // still loading, are left alone.
            if (e.OriginalSource is Microsoft.Web.WebView2.Wpf.WebView2CompositionControl source &&
                !ReferenceEquals(source, view?.Control)) {
                return;
            }
            e.Handled = true;
            // Repeats from holding the keys down are swallowed but start no further reload.
            if (!e.IsRepeat) {
                ReloadPage();
            }
        };
        settings.Click += (_, _) =>
        {
            // The settings header names the remote Engine this window is connected to.
            var remote = Connection.Kind == EngineConnectionKind.Remote;
            T.ConnectionMode = remote ? DesktopConnectionMode.Remote : DesktopConnectionMode.Local;
            T.RemoteHost = remote ? Connection.Origin.Uri.Host : null;
            app.ShowDesktopSettings();
        };
        quit.Click += (_, _) => app.Quit();
        update.Click += (_, _) => app.ShowUpdates();
        uninstall.Click += (_, _) =>
        {
            // The browser is suspended while the modal uninstall dialog is open and is resumed
            // even if the dialog throws.
            view?.SuspendBrowser(true);
            try { new DesktopUninstallWindow(app) { Owner = this }.ShowDialog(); }
            finally { view?.SuspendBrowser(false); }
        };
        retry.Click += async (_, _) =>
        {
            // A click during a running attempt is ignored rather than cancelling that attempt.
            if (attempt is not null) {
                return;
            }
            retry.IsEnabled = false;
            try { await ConnectAsync(Connection, false); }
            finally { if (!closed) retry.IsEnabled = true; }
        };
        // Recovery owns its loop. Activation only shortens the interval of a
        // scheduled probe; it never starts a retry by itself.
        recoveryTimer.Tick += async (_, _) =>
        {
            // Stopping first makes each tick a single probe; only ScheduleRecovery arms the next
            // one.
            recoveryTimer.Stop();
            // Remembered incompatible or secure-connection failures are not retried automatically,
            // and nothing is retried once the page or the startup panel is showing.
            if (closed || incompatible || secureConnectionFailure || recovery.Visibility != Visibility.Visible) {
                return;
            }
            // Busy, hidden or minimized windows postpone the probe. ScheduleRecovery returns
            // without arming while an attempt runs, and that attempt's finally block schedules the
            // next probe.
            if (attempt is not null || !IsVisible || WindowState == WindowState.Minimized) {
                ScheduleRecovery();
                return;
            }
            await ConnectAsync(Connection, false);
        };
        Activated += (_, _) =>
        {
            if (!closed && !incompatible && !secureConnectionFailure &&
                attempt is null && recovery.Visibility == Visibility.Visible)
            {
                // The one-millisecond interval lasts only until ScheduleRecovery next sets the
                // backoff interval.
                recoveryTimer.Interval = TimeSpan.FromMilliseconds(1);
            }
        };
        RefreshText();
        // The first attempt starts once the window is loaded, using the connection the window was
        // constructed with.
        Loaded += async (_, _) => await ConnectAsync(initial, false);
        // The web view is told whether the host can present it whenever the window is minimized,
        // restored, shown or hidden.
        StateChanged += (_, _) => RefreshWebSurfaces();
        IsVisibleChanged += (_, _) => RefreshWebSurfaces();
        Closing += (_, e) => app.ClosingWindow(this, e);
        Closed += (_, _) => { ReleaseResources(); app.WindowClosed(); };
    }

    internal void ShowAdmitted()
    {
        // The first callback opens the registry entry and subscribes to text and store changes;
        // ReleaseResources closes the entry and removes both handlers.
        WindowAdmission.Show(() =>
        {
            windowId = app.Registry.Open(offlineSelection).WindowId;
            T.Changed += RefreshText;
            app.StoreChanged += RefreshText;
            RefreshText();
        }, Show, ReleaseResources);
    }

    internal void ReleaseResources()
    {
        // Releasing happens only once. The closed flag also makes every running attempt's Current
        // check fail.
        if (closed) return;
        closed = true;
        recoveryTimer.Stop();
        titleBar.Dispose();
        try {
            CancelPending();
            view?.SetHostPresented(false);
            view?.Dispose();
        } finally {
            view = null;
            app.Registry.Close(windowId);
            T.Changed -= RefreshText;
            app.StoreChanged -= RefreshText;
        }
    }

    public void CancelPending(bool releaseIdleAdmission = true)
    {
        // Bumping the generation makes every in-flight attempt's Current check fail, so a late
        // result is dropped even if that attempt ignores the cancellation.
        attemptId++;
        attempt?.Cancel();
        view?.CancelLocalRecovery();
        // The attempt field is not cleared here, so an attempt being cancelled still counts as in
        // flight; only an idle window with no page gives up its registry entry.
        if (releaseIdleAdmission && attempt is null && view is null) {
            app.Registry.Close(windowId);
        }
        // With a page already shown, cancelling keeps that page on screen instead of switching to
        // the cancelled state.
        if (!closed && view is null) {
            ShowState("cancelled");
        }
    }

    /// <summary>
    /// Returns null when the page was adopted and "cancelled" when the attempt was declined,
    /// superseded or the window closed. Otherwise it returns the phase key naming the step that
    /// failed.
    /// </summary>
    public async Task<string?> ConnectAsync(
        EngineConnection connection, bool confirm, string? pageUrl = null, TrustedWebView? source = null,
        long sourceEpoch = 0)
    {
        if (!WindowsDevelopmentClient.Allows(connection)) {
            return "handshakeError";
        }
        if (closed || app.UpdateApplying) {
            return "cancelled";
        }
        recoveryTimer.Stop();
        // Switching away from a shown page asks first, with the dialog owned by the connection
        // manager when it is open. Declining keeps the page and only rearms recovery.
        if (confirm && view is not null) {
            view.SuspendBrowser(true);
            try {
                var owner = manager is { IsVisible: true } ? (Window)manager : this;
                var proceed = NativeDialog.Confirm(owner, T, "switchTitle",
                    T["switchWarning"], "continue");
                if (!proceed) {
                    ScheduleRecovery();
                    return "cancelled";
                }
            } finally {
                // While the manager dialog is open, the browser stays suspended; ManageConnections
                // resumes it when the dialog closes.
                if (manager is null) view?.SuspendBrowser(false);
            }
        }
        // The previous attempt is cancelled without releasing the registry entry this attempt is
        // about to use. The generation is then bumped again and captured.
        CancelPending(false);
        var operation = ++attemptId;
        var log = Diagnostics.Begin("connection");
        log?.Write("connection", connection.Kind.ToString());
        // An attempt still running after 210 seconds is cancelled by this source's timeout.
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(210));
        attempt = cancellation;
        pageNavigationSource = source;
        var token = cancellation.Token;
        // Current ignores the token, so a timeout leaves it true. CancelPending, a newer attempt,
        // closing, or the source page being replaced or navigating again makes it false.
        bool Current() => !closed && attemptId == operation &&
            (source is null || (IsCurrent(source) && source.NavigationEpoch == sourceEpoch));
        bool Live() => Current() && !token.IsCancellationRequested;
        var operationWindowId = windowId;
        WindowConnectionState? lease = null;
        TrustedWebView? candidate = null;
        // phase names the failure reported if the next step throws. It advances as each step
        // completes: from local startup or handshake, through runtimeError, to pageError.
        string phase = connection.Kind == EngineConnectionKind.Local ? "localStartupError" : "handshakeError";
        if (view is null) ShowState("checking");
        try
        {
            // An idle CancelPending may have closed the window's entry, so it is opened again
            // under this connection.
            if (app.Registry.Get(windowId) is null) windowId = app.Registry.Open(connection).WindowId;
            operationWindowId = windowId;
            // The revision captured here is passed to TrySelect once the page has loaded; a
            // refused selection ends the attempt as cancelled.
            var state = app.Registry.Invalidate(windowId);
            // Hold a temporary route lease while connecting.
            lease = app.Registry.Open(connection);
            if (!WindowsDevelopmentClient.Enabled)
            {
                // Outside the development client, a connection with a local binding first has its
                // Engine started or confirmed running.
                var localBinding = LocalEngineController.ResolveDefault(connection);
                if (localBinding is not null)
                {
                    if (view is null) ShowState("startingEngine");
                    log?.Write("ensure-local-engine");
                    await LocalEngineController.EnsureAsync(localBinding, connection, token,
                        reason => log?.Write("local-engine-retry", reason));
                    log?.Write("local-engine-ready");
                    if (!Live()) return "cancelled";
                }
            }
            if (connection.Kind == EngineConnectionKind.Local) phase = "localHandshakeError";
            using var handshake = new DesktopHandshakeClient();
            log?.Write("handshake");
            // Local connections use the retrying handshake, logging each attempt number, elapsed
            // milliseconds and failure. Remote ones get a single check.
            var checkedConnection = connection.Kind == EngineConnectionKind.Local ?
                await handshake.CheckLocalWithRetryAsync(connection, (attemptNumber, failure, elapsed) =>
                {
                    log?.Write("local-handshake-attempt", $"attempt={attemptNumber} elapsed_ms={elapsed.TotalMilliseconds:F0} failure={failure.Failure}");
                    log?.Failure("local-handshake-attempt-error", failure);
                }, token) : await handshake.CheckAsync(connection, token);
            log?.Write("handshake-ready", checkedConnection.Version);
            if (!Live()) return "cancelled";
            phase = "runtimeError";
            if (view is null) ShowState("loading");
            // Browser support and the client.recovery.v1 capability reported by the handshake are
            // passed to the new web view.
            candidate = new TrustedWebView(this, app, windowId, connection,
                checkedConnection.SupportsBrowser, compact,
                checkedConnection.Capabilities.Contains("client.recovery.v1", StringComparer.Ordinal));
            // Index 0 keeps the candidate's surface beneath the startup and recovery panels while
            // it loads.
            content.Children.Insert(0, candidate.Surface);
            await candidate.InitializeAsync(token);
            log?.Write("webview-ready");
            if (!Live()) return "cancelled";
            phase = "pageError";
            await candidate.LoadAsync(token, pageUrl);
            log?.Write("page-ready");
            if (!Live() || !app.Registry.TrySelect(windowId, state.Revision, connection)) return "cancelled";
            // Preserve the current page until replacement succeeds.
            var previous = view;
            view = candidate;
            offlineSelection = connection;
            // Clearing candidate hands ownership to view, so the finally block no longer disposes
            // it.
            candidate = null;
            if (previous is not null)
            {
                content.Children.Remove(previous.Surface);
                previous.Dispose();
            }
            // A newly adopted page stays suspended while the connection manager is open.
            view.SuspendBrowser(manager is not null);
            RefreshWebSurfaces();
            view.Activate();
            recovery.Visibility = Visibility.Collapsed;
            startup.Visibility = Visibility.Collapsed;
            startup.EndAttempt();
            // Success resets the backoff and forgets failures remembered for this connection's
            // identity.
            recoveryFailures = 0;
            connectionFailures.Clear(ConnectionProfiles.Identity(connection));
            RefreshText();
            return null;
        }
        catch (OperationCanceledException)
        {
            log?.Write("cancelled-or-timeout", phase, true);
            // A timeout is a user-visible failure. Explicit user cancellation
            // remains distinct and preserves the currently ready page.
            if (Current() && view is null) ShowState("unavailable", phase);
            // Current still holds after the 210-second timeout, so the phase is reported. After
            // CancelPending or a newer attempt, the result is cancelled.
            return Current() ? phase : "cancelled";
        }
        catch (Exception error)
        {
            // A port conflict gets its own key. A handshake error other than a timeout is reported
            // as handshakeError whatever phase was reached, while a handshake timeout keeps the
            // current phase.
            if (error is LocalEnginePortConflictException) {
                phase = "localPortConflict";
            }
            if (error is DesktopHandshakeException failure &&
                failure.Failure is not DesktopHandshakeFailure.Timeout) {
                phase = "handshakeError";
            }
            log?.Failure(phase, error);
            // Only handshake failures of the current attempt are remembered, and those are what
            // can later block automatic retries.
            if (Current() && error is DesktopHandshakeException recoveryFailure) {
                connectionFailures.Remember(
                    ConnectionProfiles.Identity(connection), recoveryFailure.Failure);
            }
            if (Current() && view is null) ShowState("unavailable", phase);
            // A failure returns its phase whether or not the attempt is still current; only the
            // recovery panel depends on Current.
            return phase;
        }
        finally
        {
            // A candidate that was never adopted is removed from the grid and disposed.
            if (candidate is not null)
            {
                content.Children.Remove(candidate.Surface);
                candidate.Dispose();
            }
            // The temporary lease is released whatever the outcome.
            if (lease is not null) app.Registry.Close(lease.WindowId);
            // Only the attempt that still owns the attempt field clears the shared state and arms
            // recovery, so a superseded attempt leaves the newer one's state untouched.
            if (ReferenceEquals(attempt, cancellation))
            {
                attempt = null;
                pageNavigationSource = null;
                // Without a page, the window's own registry entry is released too.
                if (view is null) app.Registry.Close(operationWindowId);
                ScheduleRecovery();
            }
            cancellation.Dispose();
            log?.Dispose();
        }
    }

    internal bool IsCurrent(TrustedWebView source) => !closed && ReferenceEquals(view, source);

    internal void InvalidatePageNavigation(TrustedWebView source)
    {
        // Only an attempt started by that web view's navigation is cancelled. One started by
        // retry, the timer or a connection switch is kept.
        if (ReferenceEquals(pageNavigationSource, source)) CancelPending(false);
    }

    private bool CanReloadPage => HasConnectedPage && attempt is null;

    private void ReloadPage()
    {
        // The reload runs as a navigation from the current view to its reload URL, tagged with the
        // view's current epoch.
        if (CanReloadPage && view is { } source) NavigatePageAsync(source, source.ReloadUrl, source.NavigationEpoch);
    }

    internal async Task NavigatePageAsync(TrustedWebView source, string url, long sourceEpoch)
    {
        if (!IsCurrent(source) || source.NavigationEpoch != sourceEpoch) return;
        // Replacing an active web navigation intentionally invalidates the
        // previous page's pending action.
        if (attempt is not null && !ReferenceEquals(pageNavigationSource, source)) return;
        // Page navigation reuses the whole connect path, so the page is loaded into a new web view
        // for the resolved connection.
        var result = await ConnectAsync(Connection, false, pageUrl: url, source: source, sourceEpoch: sourceEpoch);
        // A failure reaches the page only if the same view is still current at the same epoch. A
        // remembered incompatible or secure-connection failure is passed along as the reason.
        if (result is not null and not "cancelled" && IsCurrent(source) && source.NavigationEpoch == sourceEpoch)
        {
            PageFailed(source, incompatible ? "incompatible" :
                secureConnectionFailure ? "secureConnection" : null);
        }
    }

    private void ScheduleRecovery()
    {
        recoveryTimer.Stop();
        if (closed || incompatible || secureConnectionFailure || recovery.Visibility != Visibility.Visible || attempt is not null) {
            return;
        }
        // The delay doubles from 4 seconds and is capped at 30. Failure counts 0, 1 and 2 give 4,
        // 8 and 16 seconds, and 3 or more give 32, capped to 30.
        recoveryTimer.Interval = TimeSpan.FromSeconds(
            Math.Min(4 * Math.Pow(2, Math.Min(recoveryFailures++, 3)), 30));
        recoveryTimer.Start();
    }

    private void RefreshWebSurfaces()
    {
        view?.SetHostPresented(WindowSurfacePresentation.HostCanPresent(
            IsVisible, WindowState == WindowState.Minimized, closed));
    }

    /// <summary>
    /// Because this is async void, callers do not await it; the epoch captured before awaiting
    /// keeps a newer navigation from being covered by this failure.
    /// </summary>
    internal async void PageFailed(TrustedWebView source, string? reason = null)
    {
        if (!IsCurrent(source)) return;
        var failedEpoch = source.NavigationEpoch;
        // If the web view keeps its connected document, no recovery panel is shown.
        if (await source.PreserveConnectedDocumentAsync(reason)) return;
        if (IsCurrent(source) && source.NavigationEpoch == failedEpoch) ShowState("unavailable", "pageError");
    }

    internal void PageRecovered(TrustedWebView source)
    {
        if (!IsCurrent(source)) return;
        recovery.Visibility = Visibility.Collapsed;
        recoveryTimer.Stop();
        recoveryFailures = 0;
        // The picker stays hidden in the development client.
        connectionPicker.Visibility = WindowsDevelopmentClient.Enabled ? Visibility.Collapsed : Visibility.Visible;
        source.SetVisible(true);
    }

    internal void DownloadFailed()
    {
        NativeDialog.Notice(T, "downloadFailed");
    }

    private void ManageConnections()
    {
        if (WindowsDevelopmentClient.Enabled) return;
        // Any running attempt is cancelled, and an idle window without a page gives up its
        // registry entry before the manager opens.
        CancelPending(true);
        if (manager is { IsVisible: true })
        {
            manager.Activate();
            return;
        }
        manager = new ConnectionManagerWindow(app, this);
        // The browser is suspended while the modal manager runs. Clearing manager afterwards lets
        // ConnectAsync resume browsers again.
        view?.SuspendBrowser(true);
        try { manager.ShowDialog(); }
        finally { manager = null; view?.SuspendBrowser(false); }
    }

    internal void SuspendForUpdate(bool suspend)
    {
        // Starting an update cancels any attempt, and the browser stays suspended while the
        // connection manager is open even after the update ends.
        if (suspend) CancelPending(false);
        view?.SuspendBrowser(suspend || manager is not null);
    }

    private void ShowState(string titleKey, string? bodyKey = null)
    {
        messageKey = bodyKey ?? titleKey;
        stateTitle.Text = T.Recovery("title");
        stateText.Text = T.Recovery(incompatible ? "incompatible" :
            secureConnectionFailure ? "secureConnection" :
            Connection.Kind == EngineConnectionKind.Local ? "local" : "remote");
        // Busy keys show the startup panel, hide the picker and disable Manage. Other keys end the
        // startup attempt and show the recovery panel.
        var busy = StartupPresentation.IsBusy(titleKey);
        if (!busy) startup.EndAttempt();
        recovery.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        startup.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        manage.IsEnabled = !busy;
        connectionPicker.Visibility = busy || WindowsDevelopmentClient.Enabled
            ? Visibility.Collapsed : Visibility.Visible;
        if (busy)
        {
            startup.Present(T, Connection.Kind == EngineConnectionKind.Local ? "startupHeading" : "remoteHeading",
                StartupPresentation.Phase(titleKey),
                Connection.Kind == EngineConnectionKind.Remote ? app.ConnectionName(Connection) : null);
        }
        // The page is hidden in every state. ScheduleRecovery then arms the timer only if the
        // recovery panel ended up visible.
        view?.SetVisible(false);
        ScheduleRecovery();
    }

    private void RefreshText()
    {
        var connectionName = app.ConnectionName(Connection);
        Title = (WindowsDevelopmentClient.Enabled ? "Lorrolor Dev" : "Lorrolor") + " | " + connectionName;
        titleBar.Refresh();
        fileMenu.Header = T["menuFile"];
        viewMenu.Header = T["menuView"];
        reloadPage.Header = T["reloadPage"];
        toolsMenu.Header = T["menuTools"];
        helpMenu.Header = T["menuHelp"];
        manage.Header = T["manage"];
        connectionPicker.Content = connectionName + " ▾";
        connectionPicker.ToolTip = connectionName;
        // The picker stays hidden while the startup panel is up, matching ShowState.
        connectionPicker.Visibility = WindowsDevelopmentClient.Enabled || startup.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        newWindow.Header = T["newWindow"];
        newCompactChat.Header = T["newCompactChat"];
        settings.Header = T["desktopSettings"];
        quit.Header = T["quitLorrolor"];
        update.Header = T["checkUpdates"];
        uninstall.Header = T["uninstallLorrolor"];
        // Uninstall is offered only for an installed build outside the development client, and the
        // update manager is queried on every refresh.
        uninstall.IsEnabled = !WindowsDevelopmentClient.Enabled && DesktopUpdateClient.CreateManager().IsInstalled;
        if (WindowsDevelopmentClient.Enabled) {
            toolsMenu.Visibility = helpMenu.Visibility = manage.Visibility = Visibility.Collapsed;
        }
        retry.Content = T.Recovery("retry");
        // A language change during startup presents the panel again with the phase remembered in
        // messageKey; otherwise Manage is enabled again.
        if (startup.Visibility == Visibility.Visible) {
            startup.Present(T, Connection.Kind == EngineConnectionKind.Local ? "startupHeading" : "remoteHeading",
                StartupPresentation.Phase(messageKey),
                Connection.Kind == EngineConnectionKind.Remote ? app.ConnectionName(Connection) : null);
        }
        else if (!manage.IsEnabled) manage.IsEnabled = true;
        stateTitle.Text = T.Recovery("title");
        stateText.Text = T.Recovery(incompatible ? "incompatible" :
            secureConnectionFailure ? "secureConnection" :
            Connection.Kind == EngineConnectionKind.Local ? "local" : "remote");
    }
}
