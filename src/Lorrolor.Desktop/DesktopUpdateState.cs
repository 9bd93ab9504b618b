namespace Lorrolor.Desktop;

/// <summary>Where the update flow stands; the settings window shows it as the text <c>update&lt;Phase&gt;</c>.</summary>
internal enum DesktopUpdatePhase { Idle, Checking, Available, Current, Downloading, Ready, Failed }

/// <param name="Version">The product version on offer, once a check found one.</param>
/// <param name="Progress">Download progress, 0 to 100.</param>
/// <param name="Failure">What failed, as a text key.</param>
/// <param name="Detail">The error's own message.</param>
internal sealed record DesktopUpdateState(DesktopUpdatePhase Phase, string? Version = null, int Progress = 0,
    string? Failure = null, string? Detail = null)
{
    /// <summary>The state after a check: the version on offer, or nothing newer.</summary>
    internal static DesktopUpdateState Checked(string? version)
        => version is null ? new(DesktopUpdatePhase.Current) : new(DesktopUpdatePhase.Available, version);

    internal static DesktopUpdateState CheckFailed(Exception error)
        => new(DesktopUpdatePhase.Failed, Failure: "updateCheckFailed", Detail: error.Message);
}

/// <summary>The update flow's state, shared by App and the update window (UI thread only).</summary>
internal sealed class DesktopUpdateStatus
{
    public DesktopUpdateState State { get; private set; } = new(DesktopUpdatePhase.Idle);
    public event Action? Changed;

    public void Set(DesktopUpdateState state)
    {
        State = state;
        Changed?.Invoke();
    }
}
