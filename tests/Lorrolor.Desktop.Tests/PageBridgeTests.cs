using Lorrolor.Desktop.Core;
using Xunit;

namespace Lorrolor.Desktop.Tests;

public sealed class PageBridgeTests
{
    [Fact]
    public void AuthorityIssuesOneGrantPerEpochAndDocument()
    {
        DocumentBridgeAuthority authority = new();
        DocumentBridgeGrant grant = authority.TryIssue(1, "doc-a")!;
        // A token is 64 characters. The same epoch and document give back the same grant instance.
        Assert.Equal(64, grant.DocumentToken.Length);
        Assert.Same(grant, authority.TryIssue(1, "doc-a"));
        Assert.Same(grant, authority.Current(1));
        Assert.Null(authority.Current(2));
        // "with { }" makes a copy, so IsCurrent matches grants by value, not by reference.
        Assert.True(authority.IsCurrent(grant with { }));

        // A new document in the top frame replaces the grant of the previous one.
        DocumentBridgeGrant next = authority.TryIssue(1, "doc-b")!;
        Assert.NotEqual(grant.DocumentToken, next.DocumentToken);
        Assert.False(authority.IsCurrent(grant));
        Assert.True(authority.IsCurrent(next));
    }

    [Fact]
    public void InvalidationEndsOlderEpochs()
    {
        DocumentBridgeAuthority authority = new();
        DocumentBridgeGrant grant = authority.TryIssue(1, "doc")!;
        // Invalidating with epoch 2 retires epoch 1. Its grant, its Current entry and any new
        // issue for it are all refused.
        authority.Invalidate(2);
        Assert.False(authority.IsCurrent(grant));
        Assert.Null(authority.Current(1));
        Assert.Null(authority.TryIssue(1, "doc"));
        DocumentBridgeGrant next = authority.TryIssue(2, "doc")!;
        Assert.True(authority.IsCurrent(next));
    }

    [Fact]
    public void StaleOrForgedGrantIsRefused()
    {
        DocumentBridgeAuthority authority = new();
        DocumentBridgeGrant grant = authority.TryIssue(5, "doc")!;
        // Changing any single field fails the check. An empty document id gets no grant.
        Assert.False(authority.IsCurrent(grant with { DocumentToken = new string('0', 64) }));
        Assert.False(authority.IsCurrent(grant with { DocumentId = "other" }));
        Assert.False(authority.IsCurrent(grant with { Epoch = 4 }));
        Assert.Null(authority.TryIssue(5, ""));
    }

    [Theory]
    [InlineData("https://engine.example/api/lorrolor/files/42/download", true)]
    [InlineData("https://engine.example:443/api/lorrolor/exports/7/download?format=zip", true)]
    [InlineData("https://other.example/api/lorrolor/files/42/download", false)]
    [InlineData("https://engine.example/api/other/files/42/download", false)]
    [InlineData("https://engine.example/api/lorrolor/files/42/downloads", false)]
    [InlineData("https://engine.example/api/lorrolor/../files/download", false)]
    public void EngineDownloadIsOnlyTheEngineRoute(string url, bool expected)
    {
        // Only the engine origin passes, with :443 counted as the https default. The path must
        // also be /api/lorrolor/files or exports, then an id, then exactly "download".
        EngineOrigin origin = EngineOrigin.Parse("https://engine.example", EngineConnectionKind.Remote);
        Assert.Equal(expected, DownloadPolicy.IsFileDownload(origin, url));
    }

    /// <summary>
    /// Leaf names are taken from both \ and / paths. Reserved characters become "_", and trailing
    /// spaces and dots are trimmed. Device names get a "_" prefix even with an extension, a
    /// trailing space or a superscript digit. Empty results become "download".
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\ana\Downloads\report.pdf", "report.pdf")]
    [InlineData("exports/2024/notes.txt", "notes.txt")]
    [InlineData("a<b>:c|d?*\"e\t.txt", "a_b__c_d___e_.txt")]
    [InlineData(" name.txt. . ", "name.txt")]
    [InlineData("CON", "_CON")]
    [InlineData("nul.tar.gz", "_nul.tar.gz")]
    [InlineData("Com1 .log", "_Com1 .log")]
    [InlineData("LPT²", "_LPT²")]
    [InlineData("console.txt", "console.txt")]
    [InlineData("...", "download")]
    [InlineData(null, "download")]
    public void SafeFileNameIsAUsableLeafName(string? suggested, string expected)
    {
        Assert.Equal(expected, DownloadPolicy.SafeFileName(suggested));
    }

    [Fact]
    public void LongFileNameKeepsItsExtension()
    {
        // 300 x's plus ".pdf" are cut to MaxFileNameLength while keeping ".pdf". A 40-character
        // extension still yields exactly that length.
        string name = DownloadPolicy.SafeFileName(new string('x', 300) + ".pdf");
        Assert.Equal(DownloadPolicy.MaxFileNameLength, name.Length);
        Assert.EndsWith("xx.pdf", name);
        Assert.Equal(DownloadPolicy.MaxFileNameLength,
            DownloadPolicy.SafeFileName(new string('y', 300) + "." + new string('z', 40)).Length);
    }
}
