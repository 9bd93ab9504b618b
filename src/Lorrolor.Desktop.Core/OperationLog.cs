/*
 * Writes one JSON object per line to a size-capped diagnostics file, passing every detail through
 * pattern-based redaction. The public constructor checks that the directory path has no reparse
 * points and prunes old logs of the three allowed kinds. It then creates a uniquely named file and
 * writes a begin record. Write, Failure and Dispose all serialize on one lock. Routine records
 * stop before the cap so that critical records still have room. Any I/O failure turns the log off
 * for the rest of its life.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorrolor.Desktop.Core;

/// <summary>A bounded append-only operational log with conservative redaction.</summary>
public sealed class OperationLog : IDisposable
{
    public const int MaxBytes = 1024 * 1024;
    /// <summary>
    /// Routine records may use up to MaxBytes minus this reserve, 1048576 − 65536 = 983040 bytes.
    /// Critical records may use the full MaxBytes.
    /// </summary>
    const int ErrorReserve = 64 * 1024;
    public string FilePath { get; } = "";
    readonly TextWriter writer;
    readonly object gate = new();
    readonly Stopwatch elapsed = Stopwatch.StartNew();
    /// <summary>
    /// Running total of UTF-8 bytes written, counting one byte for each newline.
    /// </summary>
    long bytes;
    bool disposed, truncated;
    public bool IsAvailable { get; private set; } = true;
    /// <summary>
    /// Matches a key whose name ends in a credential word, then ':' or '=', then the value up to
    /// the next whitespace. Group 1 keeps the key, so "db_password=abc" becomes
    /// "db_password=[redacted]".
    /// </summary>
    static readonly Regex CredentialValue = new(
        "(?i)\\b([A-Za-z0-9_.-]*(?:password|passwd|secret|token|authorization|cookie|api[_ -]?key|private[_ -]?key))\\b\\s*[:=]\\s*\\S+",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a credential-named key followed by a quote, then '&gt;', and the text up to the next
    /// '&lt;', covering values inside markup.
    /// </summary>
    static readonly Regex CredentialElement = new(
        "(?i)\\b([A-Za-z0-9_.-]*(?:password|passwd|secret|token|authorization|cookie|api[_ -]?key|private[_ -]?key))\"\\s*>\\s*[^<]*",
        RegexOptions.Compiled);
    /// <summary>
    /// Singleline and lazy matching redact each private key block on its own while keeping its
    /// BEGIN and END labels.
    /// </summary>
    static readonly Regex PrivateKeyBlock = new(
        @"(?is)(BEGIN [A-Z ]*PRIVATE KEY)[\s\S]*?(END [A-Z ]*PRIVATE KEY)",
        RegexOptions.Compiled);
    static readonly Regex KnownSecretShape = new(
        @"(?i)\b(?:bearer\s+[A-Za-z0-9._~+/=-]{8,}|sk-[A-Za-z0-9_-]{16,}|gh[pousr]_[A-Za-z0-9]{16,}|CT[12][.-][A-Za-z0-9._-]+|eyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{5,})",
        RegexOptions.Compiled);

    /// <summary>
    /// Wraps a given writer without touching the disk, writes no begin record, and leaves FilePath
    /// empty.
    /// </summary>
    internal OperationLog(TextWriter writer)
    {
        this.writer = writer;
        FilePath = "";
    }

    public OperationLog(string directory, string kind)
    {
        // Only these kinds are accepted because the pruning pattern and the file name depend on
        // them.
        if (kind is not ("connection" or "startup" or "update"))
            throw new ArgumentException("Invalid operation kind.");
        CheckPath(directory);
        Directory.CreateDirectory(directory);
        AssertPhysical(directory);
        // Only files whose names match the generated naming pattern are candidates for pruning,
        // ordered newest write first.
        var existing = Directory.EnumerateFiles(directory, "*.jsonl")
            .Where(file => Regex.IsMatch(Path.GetFileName(file),
                @"\A(?:connection|startup|update)-[0-9]{17}-[a-f0-9]{32}\.jsonl\z"))
            .OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
        for (var index = 0; index < existing.Length; index++)
        {
            var file = existing[index];
            try
            {
                AssertPhysical(file);
                // The 19 newest files are kept if written within the last 7 days; everything else
                // is deleted. Together with the new file, at most 20 logs remain.
                if (index < 19 && File.GetLastWriteTimeUtc(file) >= DateTime.UtcNow.AddDays(-7))
                    continue;
                // Opening with FileShare.None fails while another process still has the file open,
                // and that file is then skipped by the catch.
                using (File.Open(file, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.None)) { }
                File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The 17-digit millisecond timestamp and the 32 hex digits of the Guid match the pruning
        // pattern above.
        FilePath = Path.Combine(directory,
            $"{kind}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.jsonl");
        // CreateNew refuses an existing file. FileShare.Read lets readers open the file while it
        // is being written. AutoFlush puts each record on disk as soon as it is written.
        writer = new StreamWriter(new FileStream(FilePath,
            FileMode.CreateNew, FileAccess.Write, FileShare.Read),
            new System.Text.UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        Write("begin", $"pid={Environment.ProcessId}; os={Environment.OSVersion}; " +
                      $"version={typeof(OperationLog).Assembly.GetName().Version}");
    }

    static void AssertPhysical(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Unsafe diagnostics path.");
    }

    static void CheckPath(string path)
    {
        // Walks from the full path up to the root, where GetDirectoryName returns null. Components
        // that do not exist yet are skipped.
        for (var current = Path.GetFullPath(path); current != null;
             current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Unsafe diagnostics directory.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Token shapes are replaced first, then key/value and markup credentials, then key blocks, and
    /// every URL is replaced whole. The result is cut to 4096 characters.
    /// </summary>
    public static string Redact(string value)
    {
        value = KnownSecretShape.Replace(value, "[redacted-secret]");
        value = CredentialValue.Replace(value, "$1=[redacted]");
        value = CredentialElement.Replace(value, "$1=[redacted]");
        value = PrivateKeyBlock.Replace(value, "$1 [redacted] $2");
        value = Regex.Replace(value, @"(?i)https?://[^\s<>""']+", "[url]");
        return value.Length <= 4096 ? value : value[..4096] + " [truncated]";
    }
    public void Write(string phase, string? detail = null, bool critical = false)
    {
        lock (gate)
        {
            if (disposed || !IsAvailable) return;
            try
            {
                var record = JsonSerializer.Serialize(new
                { Timestamp = DateTime.UtcNow, ElapsedMs = elapsed.ElapsedMilliseconds,
                    Phase = phase, Detail = Redact(detail ?? "") });
                // The +1 counts the "\n" that WriteLine appends.
                var recordBytes = System.Text.Encoding.UTF8.GetByteCount(record) + 1;
                var limit = critical ? MaxBytes : MaxBytes - ErrorReserve;
                // For example, with 983000 bytes already written, a routine 100-byte record is
                // dropped, but a critical one is still written.
                if (bytes + recordBytes > limit)
                {
                    // The truncation notice is written once, as a critical record so it fits in
                    // the reserve. The nested call takes the same lock again, which Monitor
                    // allows.
                    if (!critical && !truncated)
                    {
                        truncated = true;
                        Write("output-truncated", "Routine output limit reached; " +
                            "final errors are still recorded.", critical: true);
                    }
                    return;
                }
                writer.WriteLine(record);
                bytes += recordBytes;
            }
            catch (IOException) { IsAvailable = false; }
            catch (UnauthorizedAccessException) { IsAvailable = false; }
        }
    }

    public void Failure(string phase, Exception error)
    {
        var count = 0;
        // Records at most 8 exceptions of the inner-exception chain, each as a critical record.
        for (Exception? current = error; current != null && count++ < 8;
             current = current.InnerException)
            Write(phase, $"{current.GetType().Name}; hresult={current.HResult}; {current.Message}", true);
    }
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            // The end record must be written before disposed is set, because Write returns early
            // once disposed is true.
            Write("end", critical: true);
            disposed = true;
            try { writer.Dispose(); }
            catch (IOException) { IsAvailable = false; }
        }
    }
}
