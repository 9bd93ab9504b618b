namespace Lorrolor.Desktop.Core;

public static class DefaultLocalEngine
{
    /// <summary>The binding of the Local connection at the default origin; null for any other connection.</summary>
    public static LocalEngineBinding? Resolve(EngineConnection connection, string userProfile, Func<string, bool> autoStart)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // A Local connection at any other origin gets no binding, exactly like a remote one.
        if (connection.Kind != EngineConnectionKind.Local ||
            connection.Origin.Value != EngineOrigin.DefaultLocalOrigin)
            return null;
        var directory = Path.Combine(userProfile, "lorrolor");
        // autoStart receives the "lorrolor" directory under userProfile.
        return new LocalEngineBinding(1, connection.Id, connection.Origin.Value, directory, autoStart(directory));
    }
}
