/*
 * Helpers that wait for an initialization task and then check that the same owner still holds the
 * lease captured before it, so late work neither navigates nor removes a newer entry.
 */
namespace Lorrolor.Desktop.Browser;

using System;
using System.Threading.Tasks;

internal static class BrowserLifecyclePolicy
{
  internal static async Task<bool> CompleteRecoveryAsync(
    Task initialization,
    long capturedLease,
    Func<(bool present, long lease, bool disposing)> ownership,
    Action navigate)
  {
    await initialization;
    var (present, lease, disposing) = ownership();
    // A missing entry, a changed lease or a disposal in progress means this recovery is stale, so
    // no navigation happens.
    if (!present || lease != capturedLease || disposing)
      return false;
    navigate();
    return true;
  }

  internal static async Task AwaitInitializationAsync(
    Task initialization,
    long capturedLease,
    Func<(bool present, long lease)> ownership,
    Action remove)
  {
    try { await initialization; }
    catch
    {
      var (present, lease) = ownership();
      if (present && lease == capturedLease)
        remove();
      throw;
    }
  }

  internal static bool IsFatalProcessFailure(string? processFailedKind) =>
    processFailedKind is "BrowserProcessExited" or "RenderProcessExited";
}
