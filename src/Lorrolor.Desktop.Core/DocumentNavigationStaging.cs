/*
 * Tracks one pending document navigation and the URLs that frames have started loading, and
 * decides how a request is handled. Begin sets the target and returns the current frame revision.
 * FrameBegin stamps each frame URL with a rising revision. ResetDocument later drops the target
 * and every frame stamped at or before the revision Begin returned.
 */
namespace Lorrolor.Desktop.Core;

public sealed class DocumentNavigationStaging
{
    /// <summary>
    /// Maps a frame resource URL to the revision of its latest start.
    /// </summary>
    readonly Dictionary<string, long> frames = new(StringComparer.Ordinal);
    string? target;
    long frameRevision;

    public long Begin(string url)
    {
        target = ResourceUrl(url);
        return frameRevision;
    }

    public void FrameBegin(string url)
    {
        var resource = ResourceUrl(url);
        if (resource is not null)
        {
            // A repeated URL is restamped with the new, higher revision.
            frames[resource] = ++frameRevision;
        }
    }

    public DocumentStagingDecision Decide(string method, string url)
    {
        var resource = ResourceUrl(url);
        // Only a GET to exactly the target resource qualifies. A non-http(s) target is null, so
        // nothing matches it.
        if (method != "GET" || target is null || target != resource)
        {
            return DocumentStagingDecision.PassThrough;
        }

        return frames.ContainsKey(resource) ? DocumentStagingDecision.PreserveOnly : DocumentStagingDecision.Stage;
    }

    public void End() => target = null;

    public void ResetDocument(long navigationStartedFrameRevision)
    {
        target = null;
        // Frames stamped after Begin survive, since they started during this navigation.
        foreach (var frame in frames.Where(frame => frame.Value <= navigationStartedFrameRevision).Select(frame => frame.Key).ToArray())
        {
            frames.Remove(frame);
        }
    }

    /// <summary>
    /// Keeps the scheme, authority, path and query but drops the fragment, so URLs differing only
    /// by #fragment compare equal.
    /// </summary>
    static string? ResourceUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? uri.GetLeftPart(UriPartial.Query)
            : null;
}
