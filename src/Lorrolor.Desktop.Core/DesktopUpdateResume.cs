/*
 * Persists up to 16 GUIDs in a JSON file so they can be read back once. Save writes a .tmp sibling
 * and moves it over the target. Consume reads the file, deletes it and returns the IDs. Both
 * refuse a path where the file or any ancestor is a reparse point.
 */
namespace Lorrolor.Desktop.Core;

using System.Text.Json;

public static class DesktopUpdateResume
{
    public static void Save(string path, IEnumerable<Guid> ids)
    {
        AssertWritablePath(path);
        AssertWritablePath(path + ".tmp");
        // Only the first 16 IDs are written, and the target is replaced only after the temporary
        // file holds the full content.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(ids.Take(16)));
        File.Move(path + ".tmp", path, true);
    }

    public static Guid[] Consume(string path)
    {
        try
        {
            AssertWritablePath(path);
            if (!File.Exists(path))
            {
                return [];
            }

            // A file over 16 KiB is not parsed but is still deleted, and a JSON null yields an
            // empty array.
            var ids = new FileInfo(path).Length > 16 * 1024
                ? []
                : JsonSerializer.Deserialize<Guid[]>(File.ReadAllText(path)) ?? [];
            File.Delete(path);
            return ids.Take(16).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // I/O, access and JSON failures all yield an empty array; this includes the
            // IOException from the reparse-point check. A failure before the delete leaves the
            // file in place.
            return [];
        }
    }

    static void AssertWritablePath(string path)
    {
        // Walks from the full path up through each parent; GetDirectoryName returns null past the
        // root, which ends the loop.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                // Entries that do not exist yet are skipped, so a path whose file is still to be
                // created passes.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Unsafe update resume path.");
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
}
