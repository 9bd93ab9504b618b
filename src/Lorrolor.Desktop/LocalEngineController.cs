/*
 * Starts, supervises and stops one EngineHost child process for the local engine. EnsureAsync
 * returns early when the binding does not auto-start, does not match the connection, or the host
 * is still running. Otherwise StartHostAsync launches the packaged executable with redirected
 * streams and waits for a "READY" line, and EnsureAsync retries on failure. The process and its
 * stdout and stderr drain tasks live in static fields that DisposeHost clears. Stop sends
 * "shutdown" on stdin and kills the process tree if the host does not exit. A one-slot semaphore
 * serializes EnsureAsync and Stop.
 */
using System.Diagnostics;
using System.IO;
using Lorrolor.Desktop.Core;

namespace Lorrolor.Desktop;

/// <summary>
/// Raised when the host's stderr reports a port conflict; EnsureAsync rethrows it without retrying.
/// </summary>
internal sealed class LocalEnginePortConflictException(string message) : IOException(message);

/// <summary>
/// Process control point for the Local Engine.
/// It can stop the EngineHost process it started, never an external process.
/// </summary>
internal static class LocalEngineController
{
    /// <summary>
    /// Single permit shared by EnsureAsync and Stop, so the host fields are only changed by one
    /// caller at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly TimeSpan StartRetryDelay =
        TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// An attempt that fails after longer than this is not retried, even if attempts remain.
    /// </summary>
    private static readonly TimeSpan MaxRetryableFailure =
        TimeSpan.FromSeconds(5);
    private const int MaxStartAttempts = 3;
    /// <summary>
    /// Process, stdout drain and stderr drain of the current host; null when none is running.
    /// </summary>
    private static Process? host;
    private static Task? hostOutput;
    private static Task? hostError;

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "lorrolor");

    /// <summary>
    /// Delegates to DefaultLocalEngine.Resolve with the user profile folder and a predicate that
    /// accepts every value.
    /// </summary>
    public static LocalEngineBinding? ResolveDefault(EngineConnection connection)
        => DefaultLocalEngine.Resolve(
            connection,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            static _ => true);

    /// <summary>
    /// Example: attempt 1 fails after 300 ms, onRetry receives its message, a 750 ms delay follows,
    /// and attempt 2 starts. A third failure throws one IOException joining all three messages with
    /// " | ".
    /// </summary>
    public static async Task EnsureAsync(
        LocalEngineBinding binding, EngineConnection connection,
        CancellationToken token, Action<string>? onRetry = null)
    {
        token.ThrowIfCancellationRequested();
        binding.Validate();
        if (!binding.AutoStart || !binding.Matches(connection)) return;
        await Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested();
            // A live host means nothing to do; an exited one is disposed before a new start.
            if (host is { HasExited: false }) return;
            DisposeHost();
            var failures = new List<string>();
            for (var attempt = 1; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                var attemptWatch = Stopwatch.StartNew();
                try { await StartHostAsync(binding, token).ConfigureAwait(false); return; }
                catch (Exception exception) when (exception is not
                    (OperationCanceledException or LocalEnginePortConflictException))
                {
                    failures.Add(
                        $"attempt {attempt} after {attemptWatch.ElapsedMilliseconds}ms: {exception.Message}");
                    if (attempt >= MaxStartAttempts
                        || attemptWatch.Elapsed > MaxRetryableFailure)
                        throw new IOException(
                            string.Join(" | ", failures), exception);
                    // Exceptions from the callback are swallowed so they cannot stop the retry
                    // loop.
                    try { onRetry?.Invoke(failures[^1]); }
                    catch { }
                    await Task.Delay(StartRetryDelay, token)
                        .ConfigureAwait(false);
                }
            }
        }
        finally { Gate.Release(); }
    }

    private static async Task StartHostAsync(
        LocalEngineBinding binding, CancellationToken token)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "Lorrolor.EngineHost.exe");
        var program = Path.Combine(AppContext.BaseDirectory, "engine");
        if (!File.Exists(exe) || !Directory.Exists(program))
            throw new IOException("The packaged Local Engine is incomplete. Reinstall Lorrolor.");
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
        // ArgumentList quotes each argument on its own, so paths containing spaces arrive intact.
        foreach (var argument in new[] { "--program", program, "--state", binding.Directory })
            info.ArgumentList.Add(argument);
        try
        {
            host = Process.Start(info) ?? throw new IOException("Cannot start Lorrolor EngineHost.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Startup may take up to 180 seconds; the source is linked, so caller cancellation
            // also ends the wait.
            timeout.CancelAfter(TimeSpan.FromSeconds(180));
            var line = host.StandardOutput.ReadLineAsync(timeout.Token);
            var ready = line.AsTask();
            var outcome = await Task.WhenAny(
                ready, host.WaitForExitAsync(timeout.Token)).ConfigureAwait(false);
            // Either the process exited first or its first stdout line was not "READY"; stderr is
            // read to explain why.
            if (outcome != ready || await ready.ConfigureAwait(false) != "READY")
            {
                var error = await host.StandardError.ReadToEndAsync(timeout.Token).ConfigureAwait(false);
                if (error.Contains("PORT_CONFLICT:", StringComparison.Ordinal))
                    throw new LocalEnginePortConflictException(
                        "The Local Engine's port is already in use by another program.");
                throw new IOException(
                    string.IsNullOrWhiteSpace(error) ? "Lorrolor EngineHost stopped during startup." : error.Trim());
            }
            // Drain stdout so the host's output cannot back up against the
            // OS pipe buffer and stall the host.
            hostOutput = host.StandardOutput.ReadToEndAsync();
            hostError = DrainHostErrorsAsync(host.StandardError, binding.Directory);
        }
        catch (OperationCanceledException exception) when (!token.IsCancellationRequested)
        {
            ForceStop(); DisposeHost();
            throw new IOException("Lorrolor EngineHost did not start in time.", exception);
        }
        catch { ForceStop(); DisposeHost(); throw; }
    }

    /// <summary>
    /// Ask EngineHost to stop its inner engine and exit gracefully; kill it if
    /// the command cannot be delivered or EngineHost does not exit in time.
    /// </summary>
    public static void Stop()
    {
        // Synchronous wait, so Stop blocks until any in-progress EnsureAsync has finished.
        Gate.Wait();
        try
        {
            if (host is null) return;
            try
            {
                if (!host.HasExited)
                {
                    host.StandardInput.WriteLine("shutdown");
                    host.StandardInput.Flush();
                    // Allows 15 seconds for a graceful exit before killing the whole process tree.
                    if (!host.WaitForExit(15_000)) host.Kill(entireProcessTree: true);
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException
                or System.ComponentModel.Win32Exception)
            {
                ForceStop();
            }
            DisposeHost();
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Drain the host's stderr into the local engine log. Like the stdout
    /// drain, this keeps the pipe buffer from filling and stalling the host.
    /// </summary>
    private static async Task DrainHostErrorsAsync(StreamReader reader, string stateRoot)
    {
        var logDir = Path.Combine(stateRoot, "logs");
        var log = Path.Combine(logDir, "engine-host.log");
        Directory.CreateDirectory(logDir);
        await using var writer = new StreamWriter(
            new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
            new System.Text.UTF8Encoding(false))
        { AutoFlush = true };
        while (await reader.ReadLineAsync() is { } line) await writer.WriteLineAsync(line);
    }

    /// <summary>
    /// Kills the process tree and waits up to 5 seconds; errors raised because the process is
    /// already gone or unavailable are ignored.
    /// </summary>
    private static void ForceStop()
    {
        try { if (host is { HasExited: false }) { host.Kill(entireProcessTree: true); host.WaitForExit(5000); } }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
    }

    /// <summary>
    /// Disposes the process and drops the references to the drain tasks without awaiting them.
    /// </summary>
    private static void DisposeHost()
    {
        if (host is null) return;
        try { if (host.HasExited) host.WaitForExit(); } catch { }
        host.Dispose();
        host = null;
        hostOutput = null;
        hostError = null;
    }
}
