/*
 * Defines the kind of an Engine connection and a flags set of known connection failures.
 */
namespace Lorrolor.Desktop.Core;

public enum EngineConnectionKind { Local, Remote }

[Flags]
public enum KnownConnectionFailure
{
    None = 0,
    Incompatible = 1,
    SecureConnection = 2
}
