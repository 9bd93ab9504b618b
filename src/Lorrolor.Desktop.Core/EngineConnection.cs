/*
 * Holds a validated engine connection: a non-empty ID, a trimmed name, a kind, a parsed origin,
 * and a color only for remote connections. Create assigns a new random ID and parses the origin
 * for the given kind.
 */
namespace Lorrolor.Desktop.Core;

public sealed record EngineConnection
{
    public Guid Id { get; }
    public string Name { get; }
    public EngineConnectionKind Kind { get; }
    public EngineOrigin Origin { get; }
    public string? Color { get; }

    internal EngineConnection(Guid id, string name, EngineConnectionKind kind, EngineOrigin origin, string? color = null)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Connection ID must not be empty.", nameof(id));
        }

        // The length and control-character checks run on the untrimmed name, so surrounding spaces
        // count toward the 120 limit.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name.Any(char.IsControl))
        {
            throw new ArgumentException("Invalid connection name.", nameof(name));
        }

        Id = id;
        Name = name.Trim();
        Kind = kind;
        Origin = origin;
        if (kind == EngineConnectionKind.Local && color is not null)
        {
            throw new ArgumentException("Local connection cannot have a theme color.");
        }

        // A remote connection without a color gets blue, and a local one keeps null. The resulting
        // name is passed to ConnectionColors.ColorRef, whose return value is discarded.
        Color = kind == EngineConnectionKind.Remote ? color ?? "blue" : null;
        if (Color is not null)
        {
            ConnectionColors.ColorRef(Color);
        }
    }

    public static EngineConnection Create(string name, EngineConnectionKind kind, string origin, string? color = null) =>
        new(Guid.NewGuid(), name, kind, EngineOrigin.Parse(origin, kind), color);
}
