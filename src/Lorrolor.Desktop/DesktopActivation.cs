using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Lorrolor.Desktop;

/// <summary>
/// Lets a second launch ask the instance that holds a DataRoot's lock to show its windows,
/// over a named pipe of that DataRoot that only the current user can open.
/// </summary>
internal sealed class DesktopActivation : IDisposable
{
    private const string Request = "show";
    private const string Answer = "shown";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
    private readonly string pipeName;
    private readonly CancellationTokenSource stop = new();
    private Task? serving;

    public DesktopActivation(string dataRoot)
    {
        var root = Path.GetFullPath(dataRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        pipeName = "Lorrolor.Desktop." + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(root)))[..32];
    }

    /// <summary>True once the running instance answered that it shows its windows.</summary>
    public async Task<bool> WakeAsync()
    {
        using var timeout = new CancellationTokenSource(Timeout);
        try
        {
            await using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(timeout.Token);
            await client.WriteAsync(Encoding.ASCII.GetBytes(Request + "\n"), timeout.Token);
            return await ReadLineAsync(client, timeout.Token) == Answer;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            TimeoutException or OperationCanceledException)
        {
            return false;
        }
    }

    public void Listen(Action wake)
    {
        if (serving is not null) throw new InvalidOperationException("Activation is already served.");
        serving = Task.Run(() => ServeAsync(wake, stop.Token));
    }

    private async Task ServeAsync(Action wake, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(token);
                using var request = CancellationTokenSource.CreateLinkedTokenSource(token);
                request.CancelAfter(Timeout);
                if (await ReadLineAsync(server, request.Token) != Request) continue;
                wake();
                await server.WriteAsync(Encoding.ASCII.GetBytes(Answer + "\n"), request.Token);
                // Closing before the client has read would discard the answer.
                _ = await server.ReadAsync(new byte[1], request.Token);
                continue;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                TimeoutException or OperationCanceledException)
            {
            }
            // A pipe that can't be created now is retried without spinning.
            try { await Task.Delay(TimeSpan.FromMilliseconds(250), token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken token)
    {
        var buffer = new byte[16];
        for (var length = 0; length < buffer.Length; length++)
        {
            if (await stream.ReadAsync(buffer.AsMemory(length, 1), token) == 0) return null;
            if (buffer[length] == (byte)'\n') return Encoding.ASCII.GetString(buffer, 0, length);
        }
        return null;
    }

    public void Dispose() => stop.Cancel();
}
