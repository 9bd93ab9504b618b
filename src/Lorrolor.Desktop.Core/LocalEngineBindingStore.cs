/*
 * Loads one local Engine binding from a JSON file and writes changes back only if the file has not
 * changed since this instance last read or wrote it. The constructor validates the file and
 * records a SHA-256 fingerprint of its exact bytes. Save compares the file against that
 * fingerprint under an exclusive lock file. It then deletes the file or replaces it atomically and
 * refreshes the fingerprint and Value.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrolor.Desktop.Core;

public sealed class LocalEngineBindingStore
{
    private readonly string path;
    private string? fingerprint;

    public LocalEngineBinding? Value { get; private set; }

    public LocalEngineBindingStore(string path)
    {
        this.path = path;
        if (!File.Exists(path))
            return;
        // The size cap is checked before any bytes are read, so a file larger than 16384 bytes is
        // never loaded.
        if (new FileInfo(path).Length > 16384)
            throw new IOException("Invalid Engine binding size.");
        var bytes = File.ReadAllBytes(path);
        using var json = JsonDocument.Parse(bytes);
        JsonValidation.Validate(json.RootElement);
        // Unknown JSON properties are rejected, and a literal JSON null deserializes to null and
        // throws.
        Value = JsonSerializer.Deserialize<LocalEngineBinding>(bytes,
            new JsonSerializerOptions
            { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
            ?? throw new IOException("Invalid Engine binding.");
        Value.Validate();
        fingerprint = Hash(bytes);
    }

    public void Save(LocalEngineBinding? value)
    {
        value?.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The lock file is held with FileShare.None, so a second Save on the same path waits or
        // fails until this one ends. The lock file itself is left in place.
        using var writeLock = new FileStream(path + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var current = File.Exists(path) ? Hash(File.ReadAllBytes(path)) : null;
        // For example, a store built when no file existed has a null fingerprint; if another
        // writer has since created the file, current is a hash, not null, and Save throws.
        if (current != fingerprint)
            throw new IOException("Engine binding changed.");
        if (value == null)
        {
            File.Delete(path);
            fingerprint = null;
            Value = null;
            return;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            // The fingerprint and Value change only after the move succeeds, so a failed write
            // leaves both matching the file on disk.
            File.Move(temporary, path, true);
            fingerprint = Hash(bytes);
            Value = value;
        }
        finally
        {
            // After a successful move the temporary file is gone, and deleting a missing file does
            // not throw. After a failure this removes the leftover.
            File.Delete(temporary);
        }
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
