namespace Lorrolor.Desktop;

using Lorrolor.Desktop.Core;

internal static class WindowsDevelopmentClient
{
internal static bool Enabled =>
#if LORROLOR_WINDOWS_DEV_CLIENT
  true;
#else
  false;
#endif

internal static DevelopmentClientPolicy? Policy { get; private set; }
internal static void Configure(string[] args)
{
if (Enabled)
  Policy = new DevelopmentClientPolicy(args);
}

internal static bool Allows(EngineConnection connection) =>
Enabled
    ? Policy?.Allows(connection) == true
: true;
}
