/*
 * Hosts WebView2 browser tabs on a WPF canvas for one window, driven by JSON command strings.
 * HandleAsync validates a request and bounds it with a timeout. RunAsync then dispatches open,
 * mount, navigate, layout, close and agent grant or revoke, and always turns failures into a
 * failure response string. Each tab's control has a lease number that grows on every rebuild, and
 * initialization, event handlers and crash recovery check Owns before acting, so work for a closed
 * or replaced control stops. Surface layouts position mounted tabs, and events leave through emit
 * as JSON until Dispose.
 */
namespace Lorrolor.Desktop.Browser;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

internal sealed class WindowsBrowserAdapter : IDisposable
{
  /// <summary>
  /// Opening a seventeenth tab fails with too_many_tabs.
  /// </summary>
  private const int MaxTabs = 16;
  private readonly Canvas canvas;
  private readonly Window owner;
  private readonly string windowId;
  private readonly string connectionIdentity;
  private readonly string browserRoot;
  private readonly Action<string> emit;
  private readonly Dictionary<string, Tab> tabs = new(StringComparer.Ordinal);
  /// <summary>
  /// There is one layout per surface id, shared by every tab mounted on that surface.
  /// </summary>
  private readonly Dictionary<string, SurfaceLayout> surfaces = new(StringComparer.Ordinal);
  /// <summary>
  /// One environment creation task is kept per profile directory, with keys compared
  /// case-insensitively, so tabs on the same directory share a browser environment.
  /// </summary>
  private readonly Dictionary<string, Task<CoreWebView2Environment>> environments = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Passed to BrowserAgentGrantPolicy and cleared only by ResetDocument.
  /// </summary>
  private readonly HashSet<string> revokedAgents = new(StringComparer.Ordinal);
  private string? activeAgent, pendingAgent;
  /// <summary>
  /// Grows across all tabs, so leases start at 1 and are never reused within an adapter.
  /// </summary>
  private long nextLease;
  /// <summary>
  /// hostVisible starts false, so no tab is shown until SetHostVisible(true). consenting is true
  /// while the grant dialog is open.
  /// </summary>
  private bool hostVisible, consenting, disposed;

  private sealed class Tab(string id, string? surfaceId, string profileDirectory)
  {
    public string Id { get; } = id;
    public string? SurfaceId { get; } = surfaceId;
    public string ProfileDirectory { get; } = profileDirectory;
    /// <summary>
    /// Holds the last requested or successfully loaded http(s) URL, which recovery reopens.
    /// </summary>
    public string Url { get; set; } = "about:blank";
    /// <summary>
    /// The lease of the current control. Build replaces it, which makes callbacks holding an older
    /// lease fall silent.
    /// </summary>
    public long Lease { get; set; }
    public WebView2CompositionControl Control { get; set; } = null!;
    public Task<CoreWebView2Environment>? Environment { get; set; }
    public Task Initialization { get; set; } = Task.CompletedTask;
  }

  /// <summary>
  /// Position and size are in device-independent units relative to the canvas. A null Clip leaves
  /// the control unclipped.
  /// </summary>
  private sealed record SurfaceLayout(double X, double Y, double Width, double Height, Geometry? Clip);

  public WindowsBrowserAdapter(Canvas canvas, Window owner, string windowId, string connectionIdentity, string browserRoot, Action<string> emit)
  {
    this.canvas = canvas;
    this.owner = owner;
    this.windowId = windowId;
    this.connectionIdentity = connectionIdentity;
    this.browserRoot = browserRoot;
    this.emit = emit;
  }

  internal async Task<string> HandleAsync(string request)
  {
    JsonElement root;
    double timeout;
    try
    {
      // A clone outlives the document when a timed-out command still runs.
      using (JsonDocument document = JsonDocument.Parse(request))
      {
        root = document.RootElement.Clone();
      }
      BrowserProtocol.ValidateRequest(root, windowId);
      // The timeout is in milliseconds and bounds the whole command from here on.
      timeout = BrowserProtocol.RequestTimeout(root);
    }
    catch (JsonException)
    {
      return BrowserProtocol.Failure("invalid_request");
    }
    catch (BrowserFailure failure)
    {
      return BrowserProtocol.Failure(failure.Message);
    }
    using CancellationTokenSource expiry = new(TimeSpan.FromMilliseconds(timeout));
    try
    {
      // WaitAsync answers at expiry even when the command is still running; the command keeps
      // going and its result is dropped.
      return await RunAsync(root, expiry.Token).WaitAsync(expiry.Token);
    }
    catch (OperationCanceledException)
    {
      return BrowserProtocol.Failure("timeout");
    }
  }

  private async Task<string> RunAsync(JsonElement request, CancellationToken token)
  {
    try
    {
      JsonElement args = BrowserProtocol.Property(request, "args");
      string tabId = BrowserProtocol.Text(request, "tabId");
      // "open" creates a tab with no surface, which therefore stays collapsed. "mount" binds it to
      // a surface that must not be empty.
      return BrowserProtocol.Text(request, "command") switch
      {
        "open" => await OpenAsync(tabId, null, args, token),
        "mount" => await OpenAsync(tabId, Required(BrowserProtocol.Text(request, "surfaceId")), args, token),
        "navigate" => await NavigateAsync(tabId, args, token),
        "layout" => Layout(Required(BrowserProtocol.Text(request, "surfaceId")), args),
        "close" => Close(tabId),
        "grantAgent" => await GrantAsync(args, token),
        "revokeAgent" => Revoke(args),
        _ => BrowserProtocol.Failure("unknown_command"),
      };
    }
    catch (BrowserFailure failure)
    {
      return BrowserProtocol.Failure(failure.Message);
    }
    catch (OperationCanceledException)
    {
      return BrowserProtocol.Failure("timeout");
    }
    // The page is answered, whatever failed natively.
    catch (Exception)
    {
      return BrowserProtocol.Failure("browser_failed");
    }
  }

  /// <summary>
  /// An empty id is rejected as invalid_request.
  /// </summary>
  private static string Required(string id) =>
    id.Length > 0 ? id : throw new BrowserFailure("invalid_request");

  private Tab Find(string tabId) =>
    tabs.TryGetValue(Required(tabId), out Tab? tab) ? tab : throw new BrowserFailure("unknown_tab");

  /// <summary>
  /// True only while the adapter is not disposed and this exact object is still registered. A tab
  /// that was closed and reopened under the same id counts as another tab.
  /// </summary>
  private bool Present(Tab tab) => !disposed && tabs.TryGetValue(tab.Id, out Tab? current) && current == tab;

  /// <summary>
  /// Also requires that no rebuild has happened since the lease was taken.
  /// </summary>
  private bool Owns(Tab tab, long lease) => Present(tab) && tab.Lease == lease;

  private async Task<string> OpenAsync(string tabId, string? surfaceId, JsonElement args, CancellationToken token)
  {
    Required(tabId);
    // The URL and profile are resolved before any tab state changes, so a bad request adds
    // nothing.
    string url = BrowserProtocol.InitialUrl(surfaceId is not null, args);
    string directory;
    try
    {
      directory = BrowserProtocol.ProfileDirectory(browserRoot, connectionIdentity, BrowserProtocol.Text(args, "profileScope"));
    }
    catch (ArgumentException)
    {
      throw new BrowserFailure("invalid_profile");
    }
    // A duplicate tab id fails without touching the existing tab.
    if (tabs.ContainsKey(tabId))
    {
      throw new BrowserFailure("invalid_request");
    }
    if (tabs.Count >= MaxTabs)
    {
      throw new BrowserFailure("too_many_tabs");
    }
    Tab tab = new(tabId, surfaceId, directory) { Url = url };
    tabs.Add(tabId, tab);
    Build(tab);
    long lease = tab.Lease;
    // The policy gets the initialization task bounded by the request token, plus callbacks that
    // read the tab's current presence and lease and that close the tab.
    await BrowserLifecyclePolicy.AwaitInitializationAsync(
      tab.Initialization.WaitAsync(token), lease, () => (Present(tab), tab.Lease), () => CloseTab(tab));
    // If the tab was closed or rebuilt during the wait, this request reports unknown_tab instead
    // of navigating another control.
    if (!Owns(tab, lease))
    {
      throw new BrowserFailure("unknown_tab");
    }
    tab.Control.CoreWebView2.Navigate(url);
    return BrowserProtocol.Success();
  }

  private async Task<string> NavigateAsync(string tabId, JsonElement args, CancellationToken token)
  {
    Tab tab = Find(tabId);
    // The url must be a JSON string before its text is read. Any other value kind is invalid_args.
    if (BrowserProtocol.Property(args, "url").ValueKind != JsonValueKind.String)
    {
      throw new BrowserFailure("invalid_args");
    }
    string url = BrowserProtocol.Text(args, "url");
    if (!BrowserProtocol.IsHttpUrl(url))
    {
      throw new BrowserFailure("blocked_scheme");
    }
    // A failed initialization throws here, and RunAsync answers browser_failed.
    await tab.Initialization.WaitAsync(token);
    if (!Present(tab))
    {
      throw new BrowserFailure("unknown_tab");
    }
    // The URL is recorded before navigating, so a rebuild in progress reopens this address.
    tab.Url = url;
    // A tab being rebuilt has no CoreWebView2 yet; its recovery opens tab.Url.
    tab.Control.CoreWebView2?.Navigate(url);
    return BrowserProtocol.Success();
  }

  /// <summary>
  /// The layout is stored even when no tab is mounted yet, and later mounts pick it up through
  /// Build and Place.
  /// </summary>
  private string Layout(string surfaceId, JsonElement args)
  {
    BrowserProtocol.ValidateLayout(args);
    JsonElement bounds = BrowserProtocol.Property(args, "bounds");
    double x = BrowserProtocol.Number(bounds, "x");
    double y = BrowserProtocol.Number(bounds, "y");
    double scale = BrowserProtocol.Number(bounds, "deviceScaleFactor");
    var (deviceWidth, deviceHeight) = BrowserProtocol.ArrangedSurfaceSize(
      BrowserProtocol.Number(bounds, "width"), BrowserProtocol.Number(bounds, "height"), scale);
    // The arranged size is in device pixels. For example, 1500 × 900 at scale 1.5 gives 1000 × 600
    // units.
    double width = deviceWidth / scale, height = deviceHeight / scale;
    Geometry? clip = null;
    JsonElement occlusions = BrowserProtocol.Property(args, "occlusions");
    if (occlusions.ValueKind == JsonValueKind.Array && occlusions.GetArrayLength() > 0)
    {
      GeometryGroup hidden = new();
      foreach (JsonElement rect in occlusions.EnumerateArray())
      {
        // Occlusions arrive in page coordinates and are shifted by the surface origin: (120, 50)
        // on a surface at (100, 40) becomes (20, 10).
        hidden.Children.Add(new RectangleGeometry(new Rect(
          BrowserProtocol.Number(rect, "x") - x, BrowserProtocol.Number(rect, "y") - y,
          BrowserProtocol.Number(rect, "width"), BrowserProtocol.Number(rect, "height"))));
      }
      // The visible region is the surface rectangle minus all occlusions. Freezing makes the
      // geometry immutable, so every tab on the surface can share it.
      clip = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, width, height)), hidden);
      clip.Freeze();
    }
    surfaces[surfaceId] = new SurfaceLayout(x, y, width, height, clip);
    foreach (Tab tab in tabs.Values)
    {
      if (tab.SurfaceId == surfaceId)
      {
        Place(tab);
      }
    }
    return BrowserProtocol.Success();
  }

  private string Close(string tabId)
  {
    CloseTab(Find(tabId));
    return BrowserProtocol.Success();
  }

  private async Task<string> GrantAsync(JsonElement args, CancellationToken token)
  {
    // Only one consent dialog may be open at a time, so a second grant answers consent_pending.
    string agentId = AgentId(args);
    if (consenting)
    {
      throw new BrowserFailure("consent_pending");
    }
    pendingAgent = agentId;
    consenting = true;
    // Refresh with consenting set collapses every tab while the dialog is open.
    Refresh();
    bool accepted;
    try
    {
      // The modal dialog runs after HandleAsync awaits, so the timeout still answers.
      await Task.Yield();
      var text = ((App)Application.Current).Text;
      accepted = NativeDialog.Confirm(owner, text, "grantAgentTitle", text["grantAgentWarning"] + "\n\n" + agentId, "allow");
    }
    finally
    {
      // Tabs become visible again whether the dialog returned or threw.
      consenting = false;
      Refresh();
    }
    // The grant is refused when the user declined, the request timed out meanwhile, or the policy
    // refuses this agent, for example after a revoke during the dialog. pendingAgent is cleared
    // only if it still names this agent.
    if (!accepted || token.IsCancellationRequested || !BrowserAgentGrantPolicy.CanGrant(agentId, pendingAgent, revokedAgents))
    {
      if (pendingAgent == agentId)
      {
        pendingAgent = null;
      }
      throw new BrowserFailure("consent_denied");
    }
    pendingAgent = null;
    // Only one agent is active, and a new grant replaces the previous one. The change is sent as
    // an event and also returned in the response.
    activeAgent = agentId;
    Emit(new { type = "agent", agentId, granted = true });
    return BrowserProtocol.Success(new { agentId, granted = true });
  }

  private string Revoke(JsonElement args)
  {
    string agentId = AgentId(args);
    // The policy decides whether the id matches the active or pending slot. The revoked event is
    // sent whether or not anything matched.
    var (revokeActive, revokePending) = BrowserAgentGrantPolicy.Revoke(agentId, activeAgent, pendingAgent, revokedAgents);
    if (revokeActive)
    {
      activeAgent = null;
    }
    if (revokePending)
    {
      pendingAgent = null;
    }
    Emit(new { type = "agent", agentId, granted = false });
    return BrowserProtocol.Success(new { agentId, granted = false });
  }

  private static string AgentId(JsonElement args)
  {
    string agentId = BrowserProtocol.Text(args, "agentId");
    return BrowserProtocol.IsOpaqueId(agentId) ? agentId : throw new BrowserFailure("invalid_args");
  }

  /// <summary>
  /// Each build takes a new lease and starts with a collapsed control. The initialization task is
  /// stored so that Open and Navigate can await it.
  /// </summary>
  private void Build(Tab tab)
  {
    tab.Lease = ++nextLease;
    tab.Control = new WebView2CompositionControl { Visibility = Visibility.Collapsed };
    canvas.Children.Add(tab.Control);
    Place(tab);
    tab.Initialization = InitializeAsync(tab, tab.Lease);
  }

  private async Task InitializeAsync(Tab tab, long lease)
  {
    // A cached environment task is reused unless it faulted or was canceled, in which case a new
    // one replaces it.
    if (!environments.TryGetValue(tab.ProfileDirectory, out Task<CoreWebView2Environment>? environment)
      || environment.IsFaulted || environment.IsCanceled)
    {
      environment = CoreWebView2Environment.CreateAsync(PackagedWebViewRuntime.DirectoryPath, tab.ProfileDirectory);
      environments[tab.ProfileDirectory] = environment;
    }
    tab.Environment = environment;
    CoreWebView2Environment created = await environment;
    // After each await, a closed or rebuilt tab makes initialization throw instead of configuring
    // a control it no longer owns.
    if (!Owns(tab, lease))
    {
      throw new InvalidOperationException("Browser tab closed.");
    }
    WebView2CompositionControl control = tab.Control;
    await control.EnsureCoreWebView2Async(created);
    if (!Owns(tab, lease))
    {
      throw new InvalidOperationException("Browser tab closed.");
    }
    CoreWebView2 core = control.CoreWebView2;
    // The environment's actual user data folder must match the requested profile directory, or
    // initialization fails.
    if (!ProfilePolicy.Matches(tab.ProfileDirectory, core.Environment.UserDataFolder))
    {
      throw new InvalidOperationException("WebView2 profile override rejected.");
    }
    // Locked as the download popups are, except that web pages keep their scripts.
    core.Settings.IsWebMessageEnabled = false;
    core.Settings.AreHostObjectsAllowed = false;
    core.Settings.AreDevToolsEnabled = false;
    core.Settings.AreDefaultContextMenusEnabled = false;
    core.Settings.AreDefaultScriptDialogsEnabled = false;
    core.Settings.IsPasswordAutosaveEnabled = false;
    core.Settings.IsGeneralAutofillEnabled = false;
    // No new window ever opens. A user-initiated http(s) popup loads in this tab instead, and
    // every other popup is dropped.
    core.NewWindowRequested += (_, e) =>
    {
      e.Handled = true;
      if (Owns(tab, lease) && e.IsUserInitiated && BrowserProtocol.IsHttpUrl(e.Uri))
      {
        core.Navigate(e.Uri);
      }
    };
    // Every permission request is denied, and the denial is not stored in the profile.
    core.PermissionRequested += (_, e) =>
    {
      e.State = CoreWebView2PermissionState.Deny;
      e.SavesInProfile = false;
      e.Handled = true;
    };
    core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
    core.DownloadStarting += (_, e) =>
    {
      e.Cancel = true;
      e.Handled = true;
    };
    // Url changes only after a successful http(s) load, so recovery reopens the last good page.
    // The navigated event is sent on failures too.
    core.NavigationCompleted += (_, e) =>
    {
      if (!Owns(tab, lease))
      {
        return;
      }
      string source = core.Source;
      if (e.IsSuccess && BrowserProtocol.IsHttpUrl(source))
      {
        tab.Url = source;
      }
      Emit(new { type = "navigated", tabId = tab.Id, url = source, ok = e.IsSuccess });
    };
    core.ProcessFailed += (_, e) =>
    {
      string kind = e.ProcessFailedKind.ToString();
      // Only failures the policy calls fatal trigger recovery, and only for the current lease.
      if (Owns(tab, lease) && BrowserLifecyclePolicy.IsFatalProcessFailure(kind))
      {
        // The failed control is not disposed inside its own callback.
        _ = owner.Dispatcher.InvokeAsync(() => RecoverAsync(tab, lease, kind == "BrowserProcessExited"));
      }
    };
  }

  private async Task RecoverAsync(Tab tab, long failedLease, bool browserExited)
  {
    if (!Owns(tab, failedLease))
    {
      return;
    }
    // crashed is sent before the rebuild, so the page hears it even if recovery then closes the
    // tab.
    Emit(new { type = "crashed", tabId = tab.Id });
    // An environment whose browser process exited is created again.
    if (browserExited && environments.TryGetValue(tab.ProfileDirectory, out Task<CoreWebView2Environment>? environment)
      && environment == tab.Environment)
    {
      // Only the cached entry this tab used is dropped. An entry another tab already replaced
      // stays.
      environments.Remove(tab.ProfileDirectory);
    }
    Release(tab.Control);
    // The rebuild takes a new lease, so any late callback for the failed control is ignored.
    Build(tab);
    long lease = tab.Lease;
    try
    {
      if (await BrowserLifecyclePolicy.CompleteRecoveryAsync(
        tab.Initialization, lease, () => (Present(tab), tab.Lease, disposed), () => tab.Control.CoreWebView2.Navigate(tab.Url)))
      {
        // recovered is sent only when the policy reports success for the new lease.
        Emit(new { type = "recovered", tabId = tab.Id, url = tab.Url });
      }
    }
    catch (Exception ex) when (ex is InvalidOperationException or COMException or IOException or UnauthorizedAccessException or ArgumentException)
    {
      // On the listed failures, the tab is closed only if the rebuilt control still owns it. Other
      // exception types are not caught here.
      if (Owns(tab, lease))
      {
        CloseTab(tab);
      }
    }
  }

  private void Place(Tab tab)
  {
    WebView2CompositionControl control = tab.Control;
    // A tab with no surface, or whose surface has no layout yet, stays collapsed.
    if (tab.SurfaceId is null || !surfaces.TryGetValue(tab.SurfaceId, out SurfaceLayout? layout))
    {
      control.Visibility = Visibility.Collapsed;
      return;
    }
    Canvas.SetLeft(control, layout.X);
    Canvas.SetTop(control, layout.Y);
    control.Width = layout.Width;
    control.Height = layout.Height;
    control.Clip = layout.Clip;
    // A control is shown only while the host is visible and no consent dialog is open.
    control.Visibility = hostVisible && !consenting ? Visibility.Visible : Visibility.Collapsed;
  }

  private void Refresh()
  {
    foreach (Tab tab in tabs.Values)
    {
      Place(tab);
    }
  }

  private void CloseTab(Tab tab)
  {
    // Removing the tab first makes Present false for every pending await and handler tied to it.
    tabs.Remove(tab.Id);
    Release(tab.Control);
    Emit(new { type = "closed", tabId = tab.Id });
  }

  /// <summary>
  /// COM and invalid-operation errors from disposing are ignored, so closing and recovery continue.
  /// </summary>
  private void Release(WebView2CompositionControl control)
  {
    canvas.Children.Remove(control);
    try
    {
      control.Dispose();
    }
    catch (Exception ex) when (ex is COMException or InvalidOperationException)
    {
    }
  }

  /// <summary>
  /// After Dispose no event reaches emit.
  /// </summary>
  private void Emit(object message)
  {
    if (!disposed)
    {
      emit(JsonSerializer.Serialize(message));
    }
  }

  public void SetHostVisible(bool visible)
  {
    hostVisible = visible;
    Refresh();
  }

  /// <summary>
  /// Releases every control without sending closed events, and forgets layouts, agent grants,
  /// revocations and cached environments. Pending work then finds its tab missing and stops.
  /// </summary>
  public void ResetDocument()
  {
    foreach (Tab tab in tabs.Values)
    {
      Release(tab.Control);
    }
    tabs.Clear();
    surfaces.Clear();
    activeAgent = null;
    pendingAgent = null;
    revokedAgents.Clear();
    environments.Clear();
  }

  /// <summary>
  /// A repeated call does nothing. disposed is set after the reset, so Present stays false from
  /// then on.
  /// </summary>
  public void Dispose()
  {
    if (disposed)
    {
      return;
    }
    ResetDocument();
    disposed = true;
  }
}
