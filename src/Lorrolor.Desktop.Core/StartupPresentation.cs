namespace Lorrolor.Desktop.Core;

/// <summary>Connection-only busy state for the desktop startup shell.</summary>
public static class StartupPresentation
{
    public static bool IsBusy(string state) => state is "checking" or "startingEngine" or "loading";

    /// <summary>
    /// Any state that is neither loading nor checking, including unknown ones, maps to "starting".
    /// </summary>
    public static string Phase(string state) => state switch
    {
        "loading" => "opening",
        "checking" => "preparing",
        _ => "starting"
    };
}
