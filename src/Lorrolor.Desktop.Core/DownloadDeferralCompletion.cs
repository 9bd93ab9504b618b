/*
 * Completes a deferral by disposing it. It returns false instead of throwing when disposal raises
 * a COM or invalid-operation exception; other exceptions propagate.
 */
namespace Lorrolor.Desktop.Core;

using System.Runtime.InteropServices;

public static class DownloadDeferralCompletion
{
    public static bool TryComplete(IDisposable deferral)
    {
        try
        {
            deferral.Dispose();
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
