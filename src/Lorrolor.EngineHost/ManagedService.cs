using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Lorrolor.EngineHost;

internal sealed partial class ManagedService
{
    // Two services start in turn; both must fit well inside the 180 s the Desktop waits for READY.
    static readonly TimeSpan StartupLimit = TimeSpan.FromSeconds(60);

    /// <summary>Starts one Engine service in the job and returns once its lease reports it ready.</summary>
    internal static async Task<ManagedService> StartAsync(
        Options options, EngineJob job, string service,
        string outputLog, string errorLog, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        string pipe = Program.PipeName(options.StateRoot, service);
        var startInfo = new ProcessStartInfo(
            Path.Combine(options.ProgramRoot, "runtime", "node.exe"))
        {
            WorkingDirectory = options.StateRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (string argument in new[]
        {
            Path.Combine(options.ProgramRoot, "bin", "windows-desktop-service.cjs"),
            "--service", service,
            "--program", options.ProgramRoot,
            "--state", options.StateRoot,
            "--pipe", pipe
        })
            startInfo.ArgumentList.Add(argument);

        var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
            job.Add(process);
        }
        catch
        {
            Kill(process);
            process.Dispose();
            throw;
        }

        string logs = Path.Combine(options.StateRoot, "logs");
        var diagnostics = new StartupDiagnostics();
        Task stdout = PumpAsync(process.StandardOutput, Path.Combine(logs, outputLog), diagnostics);
        Task stderr = PumpAsync(process.StandardError, Path.Combine(logs, errorLog), diagnostics);
        var managed = new ManagedService(process, stdout, stderr);

        bool ready = false;
        try
        {
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            startup.CancelAfter(StartupLimit);
            while (!managed.Exit.IsCompleted)
            {
                startup.Token.ThrowIfCancellationRequested();
                Lease? lease = await Program.ProbeAsync(options.StateRoot, service, 500, startup.Token);
                if (lease is { Phase: "ready" } && lease.Pid == process.Id)
                {
                    ready = true;
                    return managed;
                }
                await Task.WhenAny(managed.Exit, Task.Delay(200, startup.Token));
            }

            // Let the pumps take what the service printed before it exited.
            try
            {
                await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(2), cancellation);
            }
            catch (Exception exception) when (exception is not OperationCanceledException) { }
            string detail = diagnostics.Text;
            Classify(service, detail);
            throw new IOException(service + " exited with code " + process.ExitCode +
                                  " before it was ready." + Excerpt(detail));
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new IOException(service + " was not ready within " +
                                  StartupLimit.TotalSeconds + " seconds." + Excerpt(diagnostics.Text));
        }
        finally
        {
            if (!ready)
            {
                Kill(process);
                await managed.DisposeAsync();
            }
        }
    }

    static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or Win32Exception or NotSupportedException) { }
    }
}
