/*
 * Deletes leftover temporary update directories under VelopackTemp while holding the package
 * directory's lock file exclusively. It returns false when the lock cannot be taken or the temp
 * directory is a reparse point. Deletions that fail are skipped but do not stop the rest.
 */
namespace Lorrolor.Desktop.Core;

public static partial class VelopackCacheCleanup
{
    [System.Text.RegularExpressions.GeneratedRegex(@"\Atmp_[A-Za-z0-9]{16}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex TemporaryName();

    public static bool TryClean(string packagesDirectory, out int removed)
    {
        removed = 0;
        packagesDirectory = Path.GetFullPath(packagesDirectory);
        var temp = Path.Combine(packagesDirectory, "VelopackTemp");
        // A missing temp directory counts as success, with removed left at 0.
        if (!Directory.Exists(temp)) return true;
        try
        {
            // If another holder has the lock file open, this throws IOException and the method
            // returns false.
            using (new FileStream(Path.Combine(packagesDirectory, ".velopack_lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if ((File.GetAttributes(temp) & FileAttributes.ReparsePoint) != 0) return false;
                foreach (var directory in Directory.EnumerateDirectories(temp))
                {
                    // Only entries named tmp_ plus 16 letters or digits that are not reparse
                    // points are deleted.
                    if (!TemporaryName().IsMatch(Path.GetFileName(directory)) ||
                        (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                        continue;
                    try
                    {
                        Directory.Delete(directory, true);
                        removed++;
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
