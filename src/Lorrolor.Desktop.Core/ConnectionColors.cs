/*
 * Lists the six connection color names and maps each of them to a fixed uint value.
 */
namespace Lorrolor.Desktop.Core;

public static class ConnectionColors
{
    public static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(
        new[] { "blue", "green", "amber", "rose", "lavender", "teal" });

    /// <summary>
    /// Matching is exact and case-sensitive, so any string not in Names, such as "Blue", throws
    /// ArgumentException.
    /// </summary>
    public static uint ColorRef(string name) =>
        name switch
        {
            "blue" => 0x00fceddeu,
            "green" => 0x00def2e0u,
            "amber" => 0x00d1f0fcu,
            "rose" => 0x00e8e3fcu,
            "lavender" => 0x00fce6edu,
            "teal" => 0x00f0f2d9u,
            _ => throw new ArgumentException("Unknown connection color.", nameof(name)),
        };
}
