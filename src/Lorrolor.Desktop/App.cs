/*
 * Runs the desktop app from entry point to exit and coordinates its windows, tray, single-instance
 * lock and updates. OnStartup resolves launch options and a data folder, then takes an exclusive
 * lock file there; if the lock cannot be taken, it wakes the running instance and exits. It then
 * loads connections and preferences, starts the tray and activation listener, opens the first
 * windows, and starts background update cleanup and an update check. Windows report closing back
 * through ClosingWindow and WindowClosed, which either hide to the tray or quit. The quitting flag
 * and the non-null updateWindows map gate most later callbacks.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Lorrolor.Desktop.Core;
using Velopack;

namespace Lorrolor.Desktop;

public partial class App
{
    /// <summary>
    /// WindowsDevelopmentClient is configured first because its Enabled flag decides whether the
    /// Velopack startup hook runs at all.
    /// </summary>
    [STAThread] private static void Main(string[] args)
    {
        WindowsDevelopmentClient.Configure(args);
        if (!WindowsDevelopmentClient.Enabled)
            VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var application = new App();
        application.InitializeComponent();
        application.Run();
    }

    /// <summary>
    /// Held open with FileShare.None for the whole run, so a second process opening the same file
    /// gets an IOException; OnExit disposes it, which releases the lock.
    /// </summary>
    private FileStream? processLock;
    private EngineConnection? fallback;
    private DesktopActivation? activation;
    private DesktopTray? tray;
    private DesktopSettingsWindow? settings;
    private DesktopUpdateWindow? updates;
    /// <summary>
    /// Non-null exactly while an update is applying, which is what UpdateApplying reads. It maps
    /// every other window to its IsEnabled value from before the update, so EndUpdate can restore
    /// it.
    /// </summary>
    private Dictionary<Window, bool>? updateWindows;
    /// <summary>
    /// Set by Quit and OnSessionEnding and never cleared. Async continuations and deferred
    /// dispatcher work check it, so nothing reopens or prompts during shutdown.
    /// </summary>
    private bool quitting;
    /// <summary>
    /// Keeps the tray notice to once per run even when saving the acknowledgement fails.
    /// </summary>
    private bool closeNoticeShown;
    private OperationLog? startupLog;

    public string DataRoot { get; private set; } = "";
    internal string LaunchProfile { get; private set; } = DesktopLaunchOptions.DefaultProfile;
    public ConnectionStore? Store { get; private set; }
    public WindowConnectionRegistry Registry { get; } = new();
    public Localization Text { get; private set; } = null!;
    public bool SettingsUnavailable => Store is null;
    public event Action? StoreChanged;
    /// <summary>
    /// Cancelled in OnExit; it stops the update check. Cleanup has its own source so
    /// StopUpdateCleanupAsync can stop cleanup alone.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationTokenSource updateCleanupLifetime = new();
    private Task updateCleanupTask = Task.CompletedTask;
    internal DesktopPreferencesStore? Preferences { get; private set; }
    internal DesktopAutostart? Autostart { get; private set; }
    internal bool UpdateApplying => updateWindows is not null;
    internal bool IsQuitting => quitting;
    internal CancellationToken Lifetime => lifetime.Token;
    internal Velopack.UpdateInfo? AvailableUpdate { get; private set; }
    internal DesktopUpdateStatus Update { get; } = new();

    internal void RememberWindowsForUpdate()
    {
        // Only unreleased main windows are saved, by connection id, so OpenInitialWindows can
        // reopen the same connections on the next start.
        var open = Windows.OfType<MainWindow>().Where(w => !w.IsReleased).Select(w => w.Connection.Id).ToArray();
        DesktopUpdateResume.Save(Path.Combine(DataRoot, "update-windows.json"), open);
    }
    internal void ForgetUpdateWindows() => File.Delete(Path.Combine(DataRoot, "update-windows.json"));

    private void OpenInitialWindows()
    {
        if (WindowsDevelopmentClient.Enabled)
        {
            OpenWindow();
            return;
        }
        var file = Path.Combine(DataRoot, "update-windows.json");
        try
        {
            if (Store is not null)
            {
                // At most 16 ids are used, and ids with no matching stored connection are dropped.
                // For example, three saved ids where one connection was deleted open two windows;
                // if none match, startup falls through to one default window.
                var remembered = DesktopUpdateResume.Consume(file)
                    .Take(16).Select(id => Store.Connections.FirstOrDefault(c => c.Id == id))
                    .Where(c => c is not null).ToArray();
                if (remembered.Length > 0)
                {
                    foreach (var connection in remembered) OpenWindow(connection);
                    return;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A malformed recovery list must not prevent normal startup.
        }
        // Reached when there is no store, nothing usable was remembered, or the list could not be
        // read.
        OpenWindow();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // These handlers only log and do not mark the error handled, so the default crash behavior
        // stays the same.
        startupLog = Diagnostics.Begin("startup");
        DispatcherUnhandledException += (_, error) =>
            startupLog?.Failure("unhandled-ui", error.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
        {
            if (error.ExceptionObject is Exception exception)
                startupLog?.Failure("unhandled-runtime", exception);
        };
        base.OnStartup(e);
        DesktopLaunchOptions launch;
        try
        {
            // In development mode the command line is ignored and the default profile is used in
            // the foreground.
            launch = WindowsDevelopmentClient.Enabled
                ? new DesktopLaunchOptions(DesktopLaunchOptions.DefaultProfile, false)
                : DesktopLaunchOptions.Parse(e.Args);
        }
        catch (ArgumentException error)
        {
            startupLog?.Failure("launch-options", error);
            // Invalid launch options end the process with exit code 1 before any data folder is
            // touched.
            Shutdown(1);
            return;
        }
        LaunchProfile = launch.Profile;
        var localRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A development policy may replace the folder. Otherwise the path is
        // LocalApplicationData/Lorrolor/<launch DirectoryName>, and the instance lock lives inside
        // it.
        DataRoot = WindowsDevelopmentClient.Policy?.DataRoot(localRoot) ??
            Path.Combine(localRoot, "Lorrolor", launch.DirectoryName);
        Text = new Localization(DataRoot);
        startupLog?.Write("settings-ready");
        Autostart = new DesktopAutostart(launch);
        // Created before the lock attempt because a second instance needs it to wake the first.
        activation = new DesktopActivation(DataRoot);
        startupLog?.Write("desktop-activation");
        var otherInstance = false;
        try { Directory.CreateDirectory(DataRoot); processLock = new FileStream(Path.Combine(DataRoot, "desktop-instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { otherInstance = true; }
        catch (UnauthorizedAccessException) { NativeDialog.Notice(Text, "settingsError"); Shutdown(); return; }
        if (otherInstance)
        {
            // The losing instance always shuts down; the notice is shown only when waking the
            // running instance fails.
            if (!await activation.WakeAsync()) NativeDialog.Notice(Text, "alreadyRunning");
            Shutdown();
            return;
        }
        Preferences = new DesktopPreferencesStore(Path.Combine(DataRoot, "desktop-settings.json"));
        ReloadSettings();
        // BeginInvoke runs ShowWindows on the UI dispatcher, whichever thread raises the callback.
        activation.Listen(() => Dispatcher.BeginInvoke(ShowWindows));
        // A tray that fails to start stays null. The app then treats the tray as unavailable, so
        // closing does not hide windows and background launch shows them.
        try { if (!WindowsDevelopmentClient.Enabled) tray = new DesktopTray(this); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or System.Runtime.InteropServices.ExternalException) { }
        OpenInitialWindows();
        // Windows are hidden at launch only when the tray exists; otherwise nothing would let the
        // user reach them.
        if (launch.Background && tray?.Available == true)
            foreach (var window in Windows.OfType<MainWindow>()) window.Hide();
        // The task is kept so StopUpdateCleanupAsync can await it; the update check runs
        // fire-and-forget.
        if (!WindowsDevelopmentClient.Enabled)
            updateCleanupTask = CleanupUpdateTemporaryDirectoriesAsync();
        if (!WindowsDevelopmentClient.Enabled) _ = CheckUpdatesAsync();
    }

    internal async Task StopUpdateCleanupAsync()
    {
        // Cancel first so a pending delay ends at once; the cancellation this causes is expected
        // and swallowed.
        updateCleanupLifetime.Cancel();
        try { await updateCleanupTask; }
        catch (OperationCanceledException) { }
    }

    private async Task CleanupUpdateTemporaryDirectoriesAsync()
    {
        // The packages folder is resolved as a sibling of the application's base directory.
        var packages = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "packages"));
        for (var attempt = 0; attempt < 3 && !quitting && !updateCleanupLifetime.IsCancellationRequested; attempt++)
        {
            // The non-short-circuit & runs both cleanups on every attempt. There are up to three
            // attempts, each failure followed by a 10 second wait, and the loop gives up silently
            // after the third.
            if (VelopackCacheCleanup.TryClean(packages, out var removed) &
                DesktopUpdateClient.CleanupInteractiveSetups(DataRoot))
            {
                if (removed > 0) startupLog?.Write("update-temp-cleanup", $"removed={removed}");
                return;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(10), updateCleanupLifetime.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task CheckUpdatesAsync()
    {
        try
        {
            // Returns unless preferences exist, are writable and have update checks turned on.
            if (Preferences is not { Writable: true, Value.CheckForUpdates: true }) return;
            Update.Set(new(DesktopUpdatePhase.Checking));
            var update = await DesktopUpdateClient.CheckAsync(lifetime.Token);
            // Checked after the await because the app may have begun shutting down during the
            // request.
            if (quitting) return;
            AvailableUpdate = update;
            // An applying update owns the status display, so a finished check does not overwrite
            // it.
            if (!UpdateApplying) Update.Set(DesktopUpdateState.Checked(update is null ? null : DesktopUpdateClient.TargetVersion(update)));
            // Raised so listeners pick up the new AvailableUpdate.
            NotifyStoreChanged();
        }
        catch (Exception error)
        {
            // Update discovery is opportunistic and must not affect window use.
            if (!quitting && !UpdateApplying) Update.Set(DesktopUpdateState.CheckFailed(error));
        }
    }

    /// <summary>
    /// Returns false only on file or access errors, leaving Store null so SettingsUnavailable
    /// becomes true. In that case StoreChanged is not raised. Development mode always runs without
    /// a store.
    /// </summary>
    public bool ReloadSettings()
    {
        if (WindowsDevelopmentClient.Enabled)
        {
            Store = null;
            return true;
        }

        try
        {
            Store = new ConnectionStore(Path.Combine(DataRoot, "connections.json"), Registry, EngineOrigin.DefaultLocalOrigin);
            NotifyStoreChanged();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Store = null;
            return false;
        }
    }

    /// <summary>
    /// Tries the development policy's connection, then the store's default, then a local connection
    /// that is created once and cached in fallback.
    /// </summary>
    public EngineConnection InitialConnection =>
        WindowsDevelopmentClient.Policy?.Connection ??
        Store?.DefaultConnection ??
        (fallback ??= EngineConnection.Create("Local", EngineConnectionKind.Local, EngineOrigin.DefaultLocalOrigin, null));

    public void OpenWindow(EngineConnection? connection = null, bool compact = false)
    {
        // Development mode ignores the requested connection.
        if (WindowsDevelopmentClient.Enabled) connection = InitialConnection;
        // No new windows open while an update applies; the update window is brought forward
        // instead.
        if (UpdateApplying)
        {
            updates?.Activate();
            return;
        }
        // Only one live compact window exists; a request for another restores and focuses the
        // existing one.
        if (compact && Windows.OfType<MainWindow>().FirstOrDefault(w =>
            !w.IsReleased && w.IsCompact) is { } existing)
        {
            if (!existing.IsVisible) existing.Show();
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        MainWindow? window = null;
        try
        {
            window = new MainWindow(this, connection ?? InitialConnection, compact);
            window.ShowAdmitted();
        }
        catch (Exception error) when (IsWindowAdmissionFailure(error))
        {
            // Explicit shutdown mode keeps the app from ending when the failed window closes
            // before the notice appears. The prior mode is restored afterwards, and the app quits
            // if no live main window remains.
            var priorShutdownMode = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                if (window is not null)
                {
                    // The window is closed even if releasing its resources throws. Close errors of
                    // the admission types are ignored so the notice still shows.
                    try { window.ReleaseResources(); }
                    finally
                    {
                        try { window.Close(); }
                        catch (Exception cleanupError) when (IsWindowAdmissionFailure(cleanupError))
                        {
                        }
                    }
                }
                NativeDialog.Notice(Text, "settingsError");
            }
            finally
            {
                ShutdownMode = priorShutdownMode;
                if (!Windows.OfType<MainWindow>().Any(w => !w.IsReleased)) Quit();
            }
        }
    }

    /// <summary>
    /// Only these exception types count as a window that failed to open; any other type propagates
    /// out of OpenWindow.
    /// </summary>
    private static bool IsWindowAdmissionFailure(Exception error) =>
        error is InvalidOperationException or IOException or UnauthorizedAccessException or
            ArgumentException or KeyNotFoundException or System.ComponentModel.Win32Exception or
            System.Runtime.InteropServices.COMException or System.Windows.Markup.XamlParseException;

    public void NotifyStoreChanged() => StoreChanged?.Invoke();
    internal void ShowWindows()
    {
        if (quitting) return;
        var open = Windows.OfType<MainWindow>().Where(w => !w.IsReleased).ToArray();
        // With no live window left, an activation request opens a fresh default window.
        if (open.Length == 0) { OpenWindow(); return; }
        foreach (var window in open)
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }
    }

    internal void ShowDesktopSettings()
    {
        if (WindowsDevelopmentClient.Enabled) return;
        if (UpdateApplying)
        {
            updates?.Activate();
            return;
        }
        if (settings is not null) { settings.Activate(); return; }
        // Preferences are reloaded from disk each time so the modal dialog reflects the current
        // file; the settings field is cleared even if the dialog throws.
        Preferences = new DesktopPreferencesStore(Path.Combine(DataRoot, "desktop-settings.json"));
        settings = new DesktopSettingsWindow(this, Text);
        try { settings.ShowDialog(); } finally { settings = null; }
    }

    internal void ShowUpdates()
    {
        if (WindowsDevelopmentClient.Enabled) return;
        if (updates is not null) { updates.Activate(); return; }
        updates = new DesktopUpdateWindow(this);
        // Clearing the field on close lets the next call create a new window.
        updates.Closed += (_, _) => updates = null;
        updates.Show();
    }

    internal void BeginUpdate(Window owner)
    {
        // The owner is left out of the snapshot so the window driving the update stays usable.
        if (UpdateApplying) throw new InvalidOperationException("An update is already applying.");
        updateWindows = Windows.OfType<Window>().Where(w => w != owner)
            .ToDictionary(w => w, w => w.IsEnabled);
        foreach (var window in updateWindows.Keys)
        {
            if (window is MainWindow main) main.SuspendForUpdate(true);
            window.IsEnabled = false;
        }
    }

    internal void EndUpdate()
    {
        // The flag is cleared before restoring. When quitting, windows are left disabled because
        // they are closing anyway.
        var snapshot = updateWindows;
        updateWindows = null;
        if (snapshot is null || quitting) return;
        foreach (var (window, wasEnabled) in snapshot)
        {
            // Released main windows are not resumed, but every window's earlier enabled state is
            // restored.
            if (window is MainWindow main && !main.IsReleased) main.SuspendForUpdate(false);
            window.IsEnabled = wasEnabled;
        }
    }

    internal void ClosingWindow(MainWindow window, CancelEventArgs e)
    {
        // In development mode, closing any window quits the app; Quit is deferred so this Closing
        // handler finishes first.
        if (WindowsDevelopmentClient.Enabled && !quitting)
        {
            e.Cancel = true;
            Dispatcher.BeginInvoke(() => Quit());
            return;
        }
        // While an update applies, windows cannot close unless the app is quitting.
        if (UpdateApplying && !quitting)
        {
            e.Cancel = true;
            return;
        }
        // When the policy says not to hide, the close proceeds and WindowClosed may then quit.
        if (!DesktopWindowPolicy.HideOnClose(
            quitting, window.IsReleased, tray?.Available == true, Preferences?.Writable == true,
            Preferences?.Value.CloseToTray == true)) return;
        e.Cancel = true;
        window.Hide();
        if (closeNoticeShown || Preferences?.Value.CloseNoticeAcknowledged == true) return;
        closeNoticeShown = true;
        // The notice is deferred until the window has hidden. A failed save of the acknowledgement
        // is ignored, and closeNoticeShown still stops repeats in this run.
        Dispatcher.BeginInvoke(() =>
        {
            if (quitting) return;
            NativeDialog.Notice(Text, "closeTrayNotice");
            try { Preferences?.Save(Preferences.Value with { CloseNoticeAcknowledged = true }); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Closing the last live main window quits unless shutdown is already under way.
    /// </summary>
    internal void WindowClosed() { if (!quitting && !Windows.OfType<MainWindow>().Any(w => !w.IsReleased)) Quit(); }
    internal void Quit() => Quit(false);
    internal void Quit(bool updateReady)
    {
        // During an update, an ordinary quit only brings the update window forward; updateReady
        // bypasses this.
        if (UpdateApplying && !updateReady)
        {
            updates?.Activate();
            return;
        }
        quitting = true;
        Shutdown();
    }
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Marking quitting lets windows close at logoff instead of hiding to the tray or being
        // held by an update.
        quitting = true;
        base.OnSessionEnding(e);
    }
    /// <summary>
    /// Local connections with either built-in name show the localized label; every other connection
    /// keeps its stored name.
    /// </summary>
    public string ConnectionName(EngineConnection connection) =>
        connection.Kind is EngineConnectionKind.Local &&
            connection.Name is "This computer" or "Local" ? Text["local"] : connection.Name;

    protected override void OnExit(ExitEventArgs e)
    {
        startupLog?.Write("app-exit", e.ApplicationExitCode.ToString());
        // Both sources are cancelled before the local engine is stopped and handles are disposed;
        // releasing processLock last frees the instance lock.
        lifetime.Cancel();
        updateCleanupLifetime.Cancel();
        if (!WindowsDevelopmentClient.Enabled) LocalEngineController.Stop();
        startupLog?.Dispose();
        tray?.Dispose(); activation?.Dispose(); processLock?.Dispose();
        base.OnExit(e);
    }
}
