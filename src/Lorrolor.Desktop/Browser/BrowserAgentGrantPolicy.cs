/*
 * Tracks revoked grant ids. Revoking records the id and reports whether it matches the active or
 * pending id. A grant needs an unrevoked id that equals the pending one.
 */
namespace Lorrolor.Desktop.Browser;

using System.Collections.Generic;

internal static class BrowserAgentGrantPolicy
{
  internal static (bool revokeActive, bool revokePending) Revoke(
    string? requestedId,
    string? activeId,
    string? pendingId,
    ISet<string> revokedIds)
  {
    revokedIds.Add(requestedId!);
    return (activeId == requestedId, pendingId == requestedId);
  }

  internal static bool CanGrant(string? requestedId, string? pendingId, ISet<string> revokedIds) =>
    !revokedIds.Contains(requestedId!) && pendingId == requestedId;
}
