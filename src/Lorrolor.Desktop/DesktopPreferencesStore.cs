using System.Text.Json;
using System.Text.Json.Serialization;
using Lorrolor.Desktop.Core;

namespace Lorrolor.Desktop;

internal sealed record DesktopPreferences
{
    public bool CloseToTray { get; init; } = true;
    public bool CheckForUpdates { get; init; } = true;
    public bool CloseNoticeAcknowledged { get; init; }
}

/// <summary>desktop-settings.json. A file that can't be read is left as it is, never overwritten.</summary>
internal sealed class DesktopPreferencesStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private readonly string path;

    public DesktopPreferences Value { get; private set; } = new();
    public bool Writable { get; private set; } = true;

    public DesktopPreferencesStore(string path)
    {
        this.path = path;
        try
        {
            if (!File.Exists(path))
                return;
            if (new FileInfo(path).Length > 16384)
                throw new IOException("Invalid desktop settings size.");
            var bytes = File.ReadAllBytes(path);
            using var json = JsonDocument.Parse(bytes);
            JsonValidation.Validate(json.RootElement);
            Value = JsonSerializer.Deserialize<DesktopPreferences>(bytes, Options)
                ?? throw new JsonException("Invalid desktop settings.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Writable = false;
        }
    }

    public void Save(DesktopPreferences value)
    {
        if (!Writable)
            throw new InvalidOperationException("The desktop settings file could not be read, so it is not replaced.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Options));
            File.Move(temporary, path, true);
            Value = value;
        }
        finally
        {
            File.Delete(temporary);
        }
    }
}
