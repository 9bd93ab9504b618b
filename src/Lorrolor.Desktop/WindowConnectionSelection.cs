/*
 * Picks a window's connection: the active one, otherwise a saved entry with the offline
 * connection's id, kind and origin.
 */
using Lorrolor.Desktop.Core;

namespace Lorrolor.Desktop;

internal static class WindowConnectionSelection
{
  public static EngineConnection Resolve(
    WindowConnectionState? active,
    EngineConnection offline,
    IReadOnlyList<EngineConnection>? saved,
    EngineConnection? defaultConnection)
  {
    if (active is not null)
      return active.Connection;

    var selected = saved?.FirstOrDefault(c =>
      c.Id == offline.Id && c.Kind == offline.Kind && c.Origin.Value == offline.Origin.Value);
    if (selected is null)
    {
      // A local offline connection next falls back to the first saved local one; otherwise the
      // default, then offline itself, is used.
      selected = offline.Kind == EngineConnectionKind.Local
        ? saved?.FirstOrDefault(c => c.Kind == EngineConnectionKind.Local)
        : null;
      selected ??= defaultConnection ?? offline;
    }

    return selected;
  }
}
