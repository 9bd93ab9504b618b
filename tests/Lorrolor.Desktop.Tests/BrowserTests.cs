using System.Text.Json;
using Lorrolor.Desktop.Browser;
using Xunit;

namespace Lorrolor.Desktop.Tests;

public sealed class BrowserTests
{
  private const string Window = "w1";

  private static JsonElement Json(string text) => JsonDocument.Parse(text.Replace('\'', '"')).RootElement;

  private static string Code(Action action) => Assert.Throws<BrowserFailure>(action).Message;

  [Fact]
  public void AcceptedRequestTakesTheDefaultTimeout()
  {
    var request = Json("{'protocolVersion':1,'windowId':'w1','requestId':'r','command':'open','tabId':'t-1','args':{}}");
    BrowserProtocol.ValidateRequest(request, Window);
    Assert.Equal(5_000, BrowserProtocol.RequestTimeout(request));
  }

  [Theory]
  [InlineData("{'protocolVersion':1,'protocolVersion':1,'windowId':'w1','requestId':'r','command':'open'}", "invalid_request")]
  [InlineData("{'protocolVersion':2,'windowId':'w1','requestId':'r','command':'open'}", "invalid_request")]
  [InlineData("{'protocolVersion':'1','windowId':'w1','requestId':'r','command':'open'}", "invalid_args")]
  [InlineData("{'protocolVersion':1,'windowId':'other','requestId':'r','command':'open'}", "invalid_request")]
  [InlineData("{'protocolVersion':1,'windowId':'w1','command':'open'}", "invalid_request")]
  [InlineData("{'protocolVersion':1,'windowId':'w1','requestId':'r','command':'open','args':[]}", "invalid_args")]
  [InlineData("{'protocolVersion':1,'windowId':'w1','requestId':'r'}", "invalid_request")]
  [InlineData("{'protocolVersion':1,'windowId':'w1','requestId':'r','command':'open','tabId':'a b'}", "invalid_request")]
  [InlineData("{'protocolVersion':1,'windowId':'w1','requestId':'r','command':'open','timeoutMs':0}", "invalid_timeout")]
  [InlineData("{'protocolVersion':1,'windowId':'w1','requestId':'r','command':'open','timeoutMs':120001}", "invalid_timeout")]
  public void RefusedRequestsCarryTheirCode(string request, string code) =>
    Assert.Equal(code, Code(() => BrowserProtocol.ValidateRequest(Json(request), Window)));

  [Theory]
  [InlineData(true, "{}", "about:blank")]
  [InlineData(false, "{}", "about:blank")]
  [InlineData(false, "{'url':'about:blank'}", "about:blank")]
  [InlineData(false, "{'url':'https://example.com/a?b=1'}", "https://example.com/a?b=1")]
  public void InitialUrlOpensBlankOrAnHttpUrl(bool mount, string args, string expected) =>
    Assert.Equal(expected, BrowserProtocol.InitialUrl(mount, Json(args)));

  [Theory]
  [InlineData(true, "{'url':'https://example.com/'}", "explicit_navigate_required")]
  [InlineData(false, "{'url':'javascript:alert(1)'}", "blocked_scheme")]
  [InlineData(false, "{'url':'https://user:pw@example.com/'}", "blocked_scheme")]
  [InlineData(false, "{'url':5}", "blocked_scheme")]
  public void InitialUrlRefusals(bool mount, string args, string code) =>
    Assert.Equal(code, Code(() => BrowserProtocol.InitialUrl(mount, Json(args))));

  [Fact]
  public void LayoutWithOcclusionsIsAccepted() =>
    BrowserProtocol.ValidateLayout(Json(
      "{'bounds':{'x':-10,'y':20,'width':0,'height':300,'deviceScaleFactor':1.5},'occlusions':[{'x':0,'y':0,'width':5,'height':5}]}"));

  [Theory]
  [InlineData("{'bounds':{'x':0,'y':0,'width':10,'height':10,'deviceScaleFactor':0.05}}", "invalid_bounds")]
  [InlineData("{'bounds':{'x':0,'y':0,'width':-1,'height':10,'deviceScaleFactor':1}}", "invalid_bounds")]
  [InlineData("{'bounds':{'x':0,'y':0,'width':10,'deviceScaleFactor':1}}", "invalid_args")]
  [InlineData("{'bounds':{'x':0,'y':0,'width':10,'height':10,'deviceScaleFactor':1},'occlusions':{}}", "invalid_occlusions")]
  [InlineData("{'bounds':{'x':0,'y':0,'width':10,'height':10,'deviceScaleFactor':1},'occlusions':[{'x':0,'y':0,'width':1,'height':200000}]}", "invalid_bounds")]
  public void LayoutRefusals(string args, string code) =>
    Assert.Equal(code, Code(() => BrowserProtocol.ValidateLayout(Json(args))));

  [Fact]
  public void LayoutRefusesMoreOcclusionsThanTheLimit()
  {
    var rects = string.Join(',', Enumerable.Repeat("{'x':0,'y':0,'width':1,'height':1}", BrowserProtocol.MaxOcclusions + 1));
    Assert.Equal("invalid_occlusions", Code(() => BrowserProtocol.ValidateLayout(
      Json("{'bounds':{'x':0,'y':0,'width':10,'height':10,'deviceScaleFactor':1},'occlusions':[" + rects + "]}"))));
  }

  [Theory]
  [InlineData(0, 0, 1, 1, 1)]
  [InlineData(100, 50, 2, 200, 100)]
  [InlineData(10_000, 10, 2, 16_384, 20)]
  [InlineData(double.PositiveInfinity, 10, 1, 1, 10)]
  public void SurfaceSizeIsClampedInDevicePixels(double width, double height, double scale, double expectedWidth, double expectedHeight) =>
    Assert.Equal((expectedWidth, expectedHeight), BrowserProtocol.ArrangedSurfaceSize(width, height, scale));

  [Fact]
  public void ProfileFoldersDifferByConnectionAndScope()
  {
    var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "browser-profiles"));
    var a = BrowserProtocol.ProfileDirectory(root, "conn-a", "work");
    Assert.Equal(a, BrowserProtocol.ProfileDirectory(root, "conn-a", "work"));
    Assert.Equal(Path.Combine(root, "Profiles"), Path.GetDirectoryName(a));
    Assert.NotEqual(a, BrowserProtocol.ProfileDirectory(root, "conn-b", "work"));
    Assert.NotEqual(a, BrowserProtocol.ProfileDirectory(root, "conn-a", "personal"));
    // The joined form cannot collide across the connection/scope boundary.
    Assert.NotEqual(BrowserProtocol.ProfileDirectory(root, "a\"", "b"), BrowserProtocol.ProfileDirectory(root, "a", "\"b"));
  }

  [Theory]
  [InlineData("browser-profiles", "c", "work")]
  [InlineData(null, " ", "work")]
  [InlineData(null, "c", "anonymous")]
  [InlineData(null, "c", "a\nb")]
  [InlineData(null, "c", "")]
  public void ProfileFolderRefusals(string? root, string connection, string scope) =>
    Assert.Throws<ArgumentException>(() => BrowserProtocol.ProfileDirectory(root ?? Path.GetTempPath(), connection, scope));

  [Fact]
  public void GrantHoldsOnlyForThePendingUnrevokedAgent()
  {
    var revoked = new HashSet<string>();
    Assert.True(BrowserAgentGrantPolicy.CanGrant("a", "a", revoked));
    Assert.False(BrowserAgentGrantPolicy.CanGrant("a", "b", revoked));
    Assert.False(BrowserAgentGrantPolicy.CanGrant("a", null, revoked));
    // A revoke during consent blocks the grant for good.
    Assert.Equal((false, true), BrowserAgentGrantPolicy.Revoke("a", "old", "a", revoked));
    Assert.False(BrowserAgentGrantPolicy.CanGrant("a", "a", revoked));
    Assert.Equal((true, false), BrowserAgentGrantPolicy.Revoke("old", "old", null, revoked));
    Assert.True(BrowserAgentGrantPolicy.CanGrant("b", "b", revoked));
  }

  [Theory]
  [InlineData(true, 7, false, true)]
  [InlineData(true, 8, false, false)]
  [InlineData(true, 7, true, false)]
  [InlineData(false, 7, false, false)]
  public async Task RecoveryNavigatesOnlyWhileTheLeaseHolds(bool present, long currentLease, bool disposing, bool restored)
  {
    var navigated = false;
    var done = await BrowserLifecyclePolicy.CompleteRecoveryAsync(
      Task.CompletedTask, 7, () => (present, currentLease, disposing), () => navigated = true);
    Assert.Equal(restored, done);
    Assert.Equal(restored, navigated);
  }

  [Theory]
  [InlineData(true, 3, true)]
  [InlineData(true, 4, false)]
  [InlineData(false, 3, false)]
  public async Task FailedInitializationRemovesOnlyTheSameTab(bool present, long lease, bool removed)
  {
    var wasRemoved = false;
    await Assert.ThrowsAsync<InvalidOperationException>(() => BrowserLifecyclePolicy.AwaitInitializationAsync(
      Task.FromException(new InvalidOperationException()), 3, () => (present, lease), () => wasRemoved = true));
    Assert.Equal(removed, wasRemoved);
  }

  [Theory]
  [InlineData("BrowserProcessExited", true)]
  [InlineData("RenderProcessExited", true)]
  [InlineData("RenderProcessUnresponsive", false)]
  public void OnlyProcessExitsRebuildATab(string kind, bool fatal) =>
    Assert.Equal(fatal, BrowserLifecyclePolicy.IsFatalProcessFailure(kind));
}
