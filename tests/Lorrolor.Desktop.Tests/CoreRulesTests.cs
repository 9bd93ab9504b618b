using Lorrolor.Desktop.Core;
using Xunit;

namespace Lorrolor.Desktop.Tests;

public sealed class CoreRulesTests
{
    [Theory]
    [InlineData("HTTP://Engine.Example.COM:80/", EngineConnectionKind.Remote, "http://engine.example.com")]
    [InlineData("https://[0:0:0:0:0:0:0:1]:443", EngineConnectionKind.Local, "https://[::1]")]
    [InlineData("http://127.0.0.2:9700", EngineConnectionKind.Local, "http://127.0.0.2:9700")]
    [InlineData("https://bücher.example", EngineConnectionKind.Remote, "https://xn--bcher-kva.example")]
    public void OriginParseNormalizes(string input, EngineConnectionKind kind, string expected) =>
        Assert.Equal(expected, EngineOrigin.Parse(input, kind).Value);

    [Theory]
    [InlineData("https://engine.example.com/path", EngineConnectionKind.Remote)]
    [InlineData("https://user@engine.example.com", EngineConnectionKind.Remote)]
    [InlineData("ftp://engine.example.com", EngineConnectionKind.Remote)]
    [InlineData("http://0.0.0.0", EngineConnectionKind.Remote)]
    [InlineData("http://1.2.3", EngineConnectionKind.Remote)]
    [InlineData("http://[::ffff:127.0.0.1]", EngineConnectionKind.Remote)]
    [InlineData("http://engine.example.com:65536", EngineConnectionKind.Remote)]
    [InlineData("http://engine .example.com", EngineConnectionKind.Remote)]
    [InlineData("http://engine.example.com", EngineConnectionKind.Local)]
    public void OriginParseRefuses(string input, EngineConnectionKind kind) =>
        Assert.Throws<ArgumentException>(() => EngineOrigin.Parse(input, kind));

    [Theory]
    [InlineData("https://engine.example.com/app?x=1#y", true, true)]
    [InlineData("HTTPS://ENGINE.example.com:443/", true, true)]
    [InlineData("https://engine.example.com/app", false, false)]
    [InlineData("https://engine.example.com:8443/app", true, false)]
    [InlineData("https://u:p@engine.example.com/app", true, false)]
    [InlineData("https://engine.example.com\\@evil.example/", true, false)]
    public void OriginAllowsBridgeOnlyForItsOwnTopDocument(string source, bool mainFrame, bool expected) =>
        Assert.Equal(expected, EngineOrigin.Parse("https://engine.example.com", EngineConnectionKind.Remote)
            .AllowsBridge(source, mainFrame));

    [Fact]
    public void OperationLogRedactsSecrets()
    {
        var text = OperationLog.Redact(
            "password=hunter2 Authorization: Bearer abcdefghijklmnop at https://engine.example.com/x?token=1 " +
            "-----BEGIN RSA PRIVATE KEY-----\nMIIE\n-----END RSA PRIVATE KEY----- " + new string('z', 5000));
        foreach (var secret in new[] { "hunter2", "abcdefghijklmnop", "engine.example.com", "MIIE" })
            Assert.DoesNotContain(secret, text);
        Assert.EndsWith(" [truncated]", text);
    }

    [Fact]
    public void OperationLogKeepsRoomForErrorsWithinItsBound()
    {
        var directory = Directory.CreateTempSubdirectory("lorrolor-log-").FullName;
        try
        {
            string path;
            using (var log = new OperationLog(directory, "startup"))
            {
                path = log.FilePath;
                for (var i = 0; i < 300; i++) log.Write("routine", new string('r', 4000));
                log.Failure("final", new InvalidOperationException("secret=abc broke"));
            }
            var lines = File.ReadAllLines(path);
            Assert.True(new FileInfo(path).Length <= OperationLog.MaxBytes);
            Assert.Single(lines, l => l.Contains("\"output-truncated\""));
            Assert.Contains("InvalidOperationException", lines[^2]);
            Assert.DoesNotContain("abc", lines[^2]);
            Assert.Contains("\"end\"", lines[^1]);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void UpdateResumeIsConsumedOnceAndToleratesDamage()
    {
        var directory = Directory.CreateTempSubdirectory("lorrolor-resume-").FullName;
        try
        {
            var path = Path.Combine(directory, "update-windows.json");
            var ids = Enumerable.Range(0, 20).Select(_ => Guid.NewGuid()).ToArray();
            DesktopUpdateResume.Save(path, ids);
            Assert.Equal(ids.Take(16), DesktopUpdateResume.Consume(path));
            Assert.False(File.Exists(path));
            Assert.Empty(DesktopUpdateResume.Consume(path));
            File.WriteAllText(path, "{not json");
            Assert.Empty(DesktopUpdateResume.Consume(path));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void VelopackCleanupRemovesOnlyTemporaryFolders()
    {
        var packages = Directory.CreateTempSubdirectory("lorrolor-velopack-").FullName;
        try
        {
            Assert.True(VelopackCacheCleanup.TryClean(packages, out var none));
            Assert.Equal(0, none);
            var temp = Path.Combine(packages, "VelopackTemp");
            Directory.CreateDirectory(Path.Combine(temp, "tmp_ABCDEFGHijklmnop", "inner"));
            Directory.CreateDirectory(Path.Combine(temp, "tmp_short"));
            Directory.CreateDirectory(Path.Combine(temp, "keep"));
            Assert.True(VelopackCacheCleanup.TryClean(packages, out var removed));
            Assert.Equal(1, removed);
            Assert.Equal(["keep", "tmp_short"], Directory.GetDirectories(temp).Select(Path.GetFileName).Order());
        }
        finally { Directory.Delete(packages, true); }
    }

    [Fact]
    public void NavigationStagingStagesOnlyTheTargetDocument()
    {
        var staging = new DocumentNavigationStaging();
        var started = staging.Begin("https://e.example.com/app?x=1#frag");
        Assert.Equal(DocumentStagingDecision.Stage, staging.Decide("GET", "https://e.example.com/app?x=1"));
        Assert.Equal(DocumentStagingDecision.PassThrough, staging.Decide("POST", "https://e.example.com/app?x=1"));
        Assert.Equal(DocumentStagingDecision.PassThrough, staging.Decide("GET", "https://e.example.com/other"));
        staging.FrameBegin("https://e.example.com/app?x=1");
        Assert.Equal(DocumentStagingDecision.PreserveOnly, staging.Decide("GET", "https://e.example.com/app?x=1"));
        staging.End();
        Assert.Equal(DocumentStagingDecision.PassThrough, staging.Decide("GET", "https://e.example.com/app?x=1"));

        // A reset forgets the frames begun before the navigation started, not those begun after.
        staging.FrameBegin("https://e.example.com/late");
        staging.ResetDocument(started);
        staging.Begin("https://e.example.com/app?x=1");
        Assert.Equal(DocumentStagingDecision.PreserveOnly, staging.Decide("GET", "https://e.example.com/app?x=1"));
        staging.ResetDocument(staging.Begin("https://e.example.com/late"));
        staging.Begin("https://e.example.com/app?x=1");
        Assert.Equal(DocumentStagingDecision.Stage, staging.Decide("GET", "https://e.example.com/app?x=1"));
    }

    [Fact]
    public void DevelopmentClientIsBoundToItsWorkspaceAndEngine()
    {
        string[] args = ["--dev-workspace", "0123456789abcdef", "--dev-engine", "HTTPS://Dev.Example.com/"];
        var policy = new DevelopmentClientPolicy(args);
        var again = new DevelopmentClientPolicy(args);
        Assert.Equal(policy.Connection.Id, again.Connection.Id);
        Assert.Equal("https://dev.example.com", policy.Connection.Origin.Value);
        Assert.Matches("\\A[a-f0-9]{16}\\z", policy.ProfileIdentity);
        Assert.True(policy.Allows(again.Connection));
        Assert.False(policy.Allows(EngineConnection.Create("X", EngineConnectionKind.Remote, "https://dev.example.com")));
        Assert.NotEqual(policy.ProfileIdentity, new DevelopmentClientPolicy(
            ["--dev-workspace", "0123456789abcdef", "--dev-engine", "https://other.example.com"]).ProfileIdentity);
        Assert.Equal(Path.Combine("root", "LorrolorDev", "0123456789abcdef", policy.ProfileIdentity), policy.DataRoot("root"));
    }

    [Theory]
    [InlineData("--dev-workspace", "0123456789ABCDEF", "--dev-engine", "https://dev.example.com")]
    [InlineData("--dev-workspace", "0123456789abcdef", "--dev-engine", "file:///tmp")]
    [InlineData("--dev-engine", "https://dev.example.com", "--dev-workspace", "0123456789abcdef")]
    public void DevelopmentClientRefusesOtherArguments(params string[] args) =>
        Assert.Throws<ArgumentException>(() => new DevelopmentClientPolicy(args));
}
