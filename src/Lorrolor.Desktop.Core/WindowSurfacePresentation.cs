/*
 * Chains three presentation checks, where each later check needs the earlier result plus its own
 * conditions.
 */
namespace Lorrolor.Desktop.Core;

/// <summary>Native-host and page-document visibility; neither one alone enables rendering.</summary>
public static class WindowSurfacePresentation
{
    public static bool HostCanPresent(bool windowVisible, bool minimized, bool released) =>
        windowVisible && !minimized && !released;
    public static bool TrustedCanPresent(bool hostPresented, bool pageVisible) =>
        hostPresented && pageVisible;
    public static bool BrowserCanPresent(bool trustedPresented, bool liveDocument, bool suspended) =>
        trustedPresented && liveDocument && !suspended;
}
