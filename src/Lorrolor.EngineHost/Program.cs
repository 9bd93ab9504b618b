/*
 * Hosts the packaged Engine's two Node services for a Desktop owner that talks to it over stdin
 * and stdout. Main checks the program and state roots, writes a .env once, then takes a named
 * semaphore derived from the state root so only one host runs per state root. While holding it,
 * Main stops any leftover managed Engine found through its lease pipes, starts server.js and then
 * scheduler.js, prints READY, and waits for stdin to end or for either service to exit. On exit
 * paths that reach StopAsync, the services are asked to stop, the job is terminated if they take
 * longer than 10 seconds, and the gate is released.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorrolor.EngineHost;

/// <summary>Identity a running Engine service reports over its lease pipe.</summary>
internal sealed record Lease(int Protocol, string Install, string Program, string Service, int Pid, string Phase);

/// <summary>Strict, install-relative configuration supplied by the Desktop project.</summary>
internal sealed record Options(string ProgramRoot, string StateRoot)
{
    /// <summary>Parses the exact grammar: --program PROGRAM --state STATE.</summary>
    internal static Options Parse(string[] args)
    {
        // The list pattern accepts exactly four arguments in this order; an extra, missing or
        // reordered flag fails.
        if (args is not ["--program", var program, "--state", var state])
            throw new ArgumentException(
                "Usage: Lorrolor.EngineHost --program PROGRAM --state STATE");

        program = Path.GetFullPath(program);
        state = Path.GetFullPath(state);
        // Neither root may contain the other; program C:\A with state C:\A\state is rejected
        // because Inside(state, program) is true.
        if (!Path.IsPathFullyQualified(program) ||
            !Path.IsPathFullyQualified(state) ||
            Program.Inside(program, state) ||
            Program.Inside(state, program))
            throw new ArgumentException("Engine program and state roots must be independent absolute paths.");

        // Forward slashes are converted to the platform separator, and the first missing file
        // aborts startup.
        foreach (string relative in new[]
        {
            "runtime/node.exe", "server.js", "scheduler.js",
            "bin/windows-desktop-service.cjs",
            "bin/windows-service-lease.cjs", "bin/instance-layout.cjs"
        })
            if (!File.Exists(Path.Combine(
                    program, relative.Replace('/', Path.DirectorySeparatorChar))))
                throw new IOException("Packaged Engine is missing " + relative + ".");

        return new Options(program, state);
    }
}

/// <summary>Marks a bind failure as deterministic so the Desktop cannot retry forever.</summary>
internal sealed class PortConflictException(string message) : IOException(message);

/// <summary>Retains only a bounded copy of startup output for a clear diagnostic.</summary>
internal sealed class StartupDiagnostics
{
    /// <summary>
    /// The length is checked before appending, so a chunk that crosses the limit is kept whole and
    /// the text can grow somewhat past 16K characters.
    /// </summary>
    const int Limit = 16 * 1024;
    readonly StringBuilder text = new();

    internal string Text
    {
        get
        {
            // Appends and reads can come from different threads, so both lock the builder.
            lock (text) return text.ToString();
        }
    }

    internal void Append(ReadOnlySpan<byte> bytes)
    {
        lock (text)
        {
            if (text.Length >= Limit) return;
            text.Append(Encoding.UTF8.GetString(bytes));
        }
    }
}

internal static class Program
{
    static async Task<int> Main(string[] args)
    {
        try
        {
            Options options = Options.Parse(args);
            Trace("owner-monitor");
            // The task completes when the Desktop writes a line or closes stdin (ReadLine then
            // returns null), and either case cancels ownerLifetime, aborting any startup step that
            // uses its token.
            Task<string?> owner = Task.Run(Console.In.ReadLine);
            using var ownerLifetime = new CancellationTokenSource();
            _ = owner.ContinueWith(_ => ownerLifetime.Cancel(),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            Directory.CreateDirectory(options.StateRoot);
            Directory.CreateDirectory(Path.Combine(options.StateRoot, "logs"));
            EnsureConfiguration(options.StateRoot);

            // The per-state-root semaphore is polled every 100 ms so an owner that leaves during
            // the wait ends the host with 0; after 20 s the wait fails.
            using var gate = new Semaphore(1, 1, GateName(options.StateRoot));
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (!gate.WaitOne(TimeSpan.FromMilliseconds(100)))
            {
                if (ownerLifetime.IsCancellationRequested)
                {
                    Trace("owner-closed-before-gate");
                    return 0;
                }
                if (DateTime.UtcNow >= deadline)
                    throw new IOException("Another Lorrolor EngineHost is already running for this user.");
            }
            Trace("state-gate");

            try
            {
                using EngineJob job = EngineJob.Create();
                var services = new List<ManagedService>();
                try
                {
                    // Runs before anything is started, so a leftover Engine for this state root is
                    // gone before new services launch.
                    await StopPreviousManagedEngineAsync(options, ownerLifetime.Token);
                    Trace("previous-engine-stopped");
                    ManagedService server = await ManagedService.StartAsync(
                        options, job, "server.js", "stdout.log", "stderr.log", ownerLifetime.Token);
                    services.Add(server);
                    Trace("server-ready");
                    ManagedService scheduler = await ManagedService.StartAsync(
                        options, job, "scheduler.js", "scheduler.log", "scheduler-error.log", ownerLifetime.Token);
                    services.Add(scheduler);
                    Trace("scheduler-ready");
                    Console.WriteLine("READY");
                    Console.Out.Flush();

                    // If the owner task finishes first, the exit code is 0; if a service exits
                    // first, a message goes to stderr and the code is 1.
                    Task completed = await Task.WhenAny(owner, server.Exit, scheduler.Exit);
                    bool expected = ReferenceEquals(completed, owner);
                    if (!expected) Console.Error.WriteLine(
                        ReferenceEquals(completed, server.Exit) ?
                        "Server exited before its Desktop owner." :
                        "Scheduler exited before its Desktop owner.");
                    await StopAsync(job, [.. services]);
                    return expected ? 0 : 1;
                }
                catch (OperationCanceledException) when (owner.IsCompleted)
                {
                    Trace("owner-closed");
                    await StopAsync(job, [.. services]);
                    return 0;
                }
                catch
                {
                    await StopAsync(job, [.. services]);
                    throw;
                }
                finally
                {
                    // Services are disposed in reverse start order, after StopAsync has already
                    // run on every path.
                    for (int index = services.Count - 1; index >= 0; index--)
                        await services[index].DisposeAsync();
                }
            }
            finally
            {
                // Releasing in finally lets a host waiting on the same state root proceed even
                // after a failure.
                gate.Release();
            }
        }
        catch (PortConflictException exception)
        {
            Console.Error.WriteLine("PORT_CONFLICT: " + exception.Message);
            return 1;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.ToString());
            return 1;
        }
    }

    static void Trace(string phase)
    {
        Console.Error.WriteLine("[engine-host] " + phase);
    }

    /// <summary>
    /// Every service is sent "shutdown" first; after 10 s without all exits the job is terminated,
    /// then up to 5 s more is allowed, and a timeout never throws.
    /// </summary>
    static async Task StopAsync(EngineJob job, params ManagedService[] services)
    {
        foreach (ManagedService service in services) service.RequestStop();
        Task exits = Task.WhenAll(services.Select(service => service.Exit));
        if (await Task.WhenAny(exits, Task.Delay(TimeSpan.FromSeconds(10))) != exits)
            job.Terminate();
        await Task.WhenAny(exits, Task.Delay(TimeSpan.FromSeconds(5)));
    }

    static void EnsureConfiguration(string stateRoot)
    {
        string path = Path.Combine(stateRoot, ".env");
        // An existing .env is kept, so the secret and token are generated once per state root.
        if (File.Exists(path)) return;

        // 32 random bytes give a 44-character Base64 secret; 20 bytes give a 40-character
        // lowercase hex token.
        string secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));
        string content =
            "# Lorrolor Configuration\r\n" +
            "PORT=9700\r\n" +
            "AUTH_SECRET=" + secret + "\r\n" +
            "AUTH_TRUST_HOST=true\r\n" +
            "DATA_ROOT=./data\r\n" +
            "SCHEDULER_API_BASE=http://localhost:9700/api/lorrolor\r\n" +
            "SCHEDULER_AUTH_TOKEN=" + token + "\r\n";
        try
        {
            // CreateNew fails if the file already exists; the catch filter swallows only that
            // race, and other IO errors propagate.
            using var stream = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            stream.Write(Encoding.ASCII.GetBytes(content));
            stream.Flush(flushToDisk: true);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another launch created the file after this process checked it.
        }
    }

    static async Task StopPreviousManagedEngineAsync(
        Options options, CancellationToken cancellation)
    {
        foreach (string service in new[] { "server.js", "scheduler.js" })
        {
            cancellation.ThrowIfCancellationRequested();
            // No answer within 350 ms means no managed Engine is running for this service.
            Lease? lease = await ProbeAsync(options.StateRoot, service, 350, cancellation);
            if (lease is null) continue;
            // A lease from this install's own program root is a live Engine without an owner, so
            // the host refuses; only an Engine whose program lies inside the state root is
            // stopped.
            if (SamePath(lease.Program, options.ProgramRoot))
                throw new IOException(
                    "A packaged Lorrolor Engine is already running without its owning Desktop.");
            if (!Inside(lease.Program, options.StateRoot))
                throw new IOException(
                    "The existing Engine lease points outside the Lorrolor state root; nothing was stopped.");
            // Before termination, the pid's executable must be runtime\node.exe under the lease's
            // program root.
            using var process = Process.GetProcessById(lease.Pid);
            string actual = process.MainModule?.FileName ??
                throw new IOException("Cannot verify the existing Engine process.");
            string expected = Path.Combine(lease.Program, "runtime", "node.exe");
            if (!SamePath(actual, expected))
                throw new IOException("The existing Engine process identity could not be verified.");

            using var previousJob = EngineJob.Open(process);
            previousJob.Terminate();
            // Probes until the lease pipe stops answering or 10 s pass, and a final probe decides
            // success.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline &&
                   await ProbeAsync(options.StateRoot, service, 150, cancellation) is not null)
                await Task.Delay(50, cancellation);
            if (await ProbeAsync(options.StateRoot, service, 150, cancellation) is not null)
                throw new IOException("The existing managed Engine did not stop in time.");
        }
    }

    /// <summary>Queries a lease.</summary>
    internal static async Task<Lease?> ProbeAsync(
        string stateRoot, string service, int timeoutMs, CancellationToken cancellation = default)
    {
        using var client = new NamedPipeClientStream(".", PipeName(stateRoot, service),
            PipeDirection.In, PipeOptions.Asynchronous);
        // Connect and read share one timeout linked to the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(timeoutMs);
        string payload;
        try
        {
            await client.ConnectAsync(timeout.Token);
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, false);
            payload = await reader.ReadToEndAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }

        // A response that answers but is empty, over 4096 characters, or for a different protocol,
        // service, pid or state root throws instead of returning null, so the caller stops
        // nothing.
        if (payload.Length is 0 or > 4096)
            throw new IOException("Invalid Engine lease response.");
        Lease lease = JsonSerializer.Deserialize<Lease>(
                          payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
                      throw new IOException("Invalid Engine lease response.");
        string normalizedState = Normalize(stateRoot);
        if (lease.Protocol != 1 || lease.Service != service || lease.Pid <= 0 ||
            Normalize(lease.Install) != normalizedState)
            throw new IOException("Engine lease identity mismatch; nothing was stopped.");
        return lease;
    }

    internal static string PipeName(string stateRoot, string service)
    {
        // The name is the SHA-256 of the normalized state root, a newline and the service, cut to
        // 40 hex characters, so case or a trailing backslash does not change it.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            Normalize(stateRoot) + "\n" + service));
        return "lorrolor-engine-" + Convert.ToHexStringLower(hash)[..40];
    }

    /// <summary>
    /// For example, "C:\Data\" becomes "c:\data".
    /// </summary>
    internal static string Normalize(string value) =>
        Path.GetFullPath(value).TrimEnd('\\').ToLowerInvariant();

    internal static bool SamePath(string left, string right) =>
        Normalize(left) == Normalize(right);

    internal static bool Inside(string child, string parent)
    {
        // The appended separator keeps siblings apart: C:\state2 is not inside C:\state, and a
        // path equal to its parent is not inside it.
        string root = Normalize(parent) + "\\";
        return Normalize(child).StartsWith(root, StringComparison.Ordinal);
    }

    static string GateName(string stateRoot) =>
        "Local\\LorrolorEngineHost-" + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(stateRoot))))[..32];
}

/// <summary>Runs one Engine service attached to the owner's job object.</summary>
internal sealed partial class ManagedService(
    Process process, Task stdout, Task stderr) : IAsyncDisposable
{
    /// <summary>
    /// Created once, so every caller awaits the same exit task.
    /// </summary>
    internal Task Exit { get; } = process.WaitForExitAsync();

    /// <summary>
    /// Asks the service to exit through a "shutdown" line on stdin; IO and invalid-operation errors
    /// from an exited process or closed input are ignored.
    /// </summary>
    internal void RequestStop()
    {
        try
        {
            if (!process.HasExited)
            {
                process.StandardInput.WriteLine("shutdown");
                process.StandardInput.Flush();
            }
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException) { }
    }

    /// <summary>
    /// Copies raw bytes from the underlying stream to the appended log until end of stream, and
    /// also feeds the optional diagnostics buffer.
    /// </summary>
    static async Task PumpAsync(
        StreamReader source, string target, StartupDiagnostics? diagnostics)
    {
        await using var file = new FileStream(target, FileMode.Append,
            FileAccess.Write, FileShare.ReadWrite, 4096, useAsync: true);
        byte[] buffer = new byte[4096];
        while (true)
        {
            int read = await source.BaseStream.ReadAsync(buffer);
            if (read == 0) break;
            diagnostics?.Append(buffer.AsSpan(0, read));
            await file.WriteAsync(buffer.AsMemory(0, read));
        }
        await file.FlushAsync();
    }

    static async Task<string> ReadAvailableAsync(StreamReader source)
    {
        try
        {
            // After 2 s an empty string is returned, though the read it waited on keeps running.
            return await source.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (TimeoutException)
        {
            return "";
        }
    }

    static void Classify(string service, string detail)
    {
        // Any EADDRINUSE in the output becomes a PortConflictException; otherwise the method
        // returns and the caller decides.
        if (detail.Contains("EADDRINUSE", StringComparison.Ordinal))
            throw new PortConflictException(service + " could not bind its port; another program is already using it.");
    }

    static string Excerpt(string detail)
    {
        // Returns "" for blank output, otherwise a leading space plus at most 400 characters, with
        // " [truncated]" appended when longer.
        string trimmed = detail.Trim();
        if (trimmed.Length == 0) return "";
        return " " + (trimmed.Length <= 400 ? trimmed :
            trimmed[..400] + " [truncated]");
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Gives the log pumps up to 2 s to finish, ignores any failure or timeout, then
            // disposes the process.
            await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch { }
        process.Dispose();
    }
}
