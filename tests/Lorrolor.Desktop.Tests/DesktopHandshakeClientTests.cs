using System.Net;
using System.Net.Sockets;
using System.Text;
using Lorrolor.Desktop.Core;
using Xunit;

namespace Lorrolor.Desktop.Tests;

public sealed class DesktopHandshakeClientTests
{
    const string Good = """{"protocol":1,"version":"2.4.0","capabilities":["desktop.browser.v1","client.recovery.v1"]}""";

    /// <summary>Answers raw HTTP on a free loopback port; a null answer leaves the request hanging.</summary>
    sealed class Server : IDisposable
    {
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        readonly CancellationTokenSource stop = new();
        public readonly List<string> Requests = [];

        public Server(Func<int, string?> answer)
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        using var client = await listener.AcceptTcpClientAsync(stop.Token);
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        var line = await reader.ReadLineAsync() ?? "";
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        int index;
                        lock (Requests) { Requests.Add(line); index = Requests.Count; }
                        var text = answer(index);
                        if (text is null) await Task.Delay(Timeout.Infinite, stop.Token);
                        else try { await stream.WriteAsync(Encoding.UTF8.GetBytes(text)); } catch (IOException) { }
                    }
                }
                catch (OperationCanceledException) { }
                catch (SocketException) { }
            });
        }

        public EngineConnection Connection(EngineConnectionKind kind = EngineConnectionKind.Remote) =>
            EngineConnection.Create("Test", kind, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
        }
    }

    static string Http(string status, string body, string headers = "", bool length = true) =>
        $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nConnection: close\r\n{headers}" +
        (length ? $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n" : "") + "\r\n" + body;

    [Fact]
    public async Task ChecksACompatibleEngine()
    {
        using var server = new Server(_ => Http("200 OK", Good));
        using var client = new DesktopHandshakeClient();
        var result = await client.CheckAsync(server.Connection(), CancellationToken.None);
        Assert.Equal("2.4.0", result.Version);
        Assert.True(result.SupportsBrowser);
        Assert.Equal(["desktop.browser.v1", "client.recovery.v1"], result.Capabilities);
        Assert.Equal("GET /api/lorrolor/desktop/handshake HTTP/1.1", Assert.Single(server.Requests));
    }

    [Theory]
    [InlineData("302 Found", "", "Location: /elsewhere\r\n", DesktopHandshakeFailure.Redirect)]
    [InlineData("404 Not Found", "", "", DesktopHandshakeFailure.HttpStatus)]
    [InlineData("200 OK", "{\"protocol\":1,", "", DesktopHandshakeFailure.InvalidResponse)]
    [InlineData("200 OK", """{"protocol":1,"version":"1","capabilities":"x"}""", "", DesktopHandshakeFailure.InvalidResponse)]
    [InlineData("200 OK", """{"protocol":1,"version":"1","capabilities":[],"version":"2"}""", "", DesktopHandshakeFailure.InvalidResponse)]
    [InlineData("200 OK", """{"protocol":2,"version":"9.0.0","capabilities":[]}""", "", DesktopHandshakeFailure.IncompatibleProtocol)]
    [InlineData("200 OK", "LARGE", "", DesktopHandshakeFailure.BodyTooLarge)]
    public async Task MapsFailures(string status, string body, string headers, DesktopHandshakeFailure expected)
    {
        var large = Good[..^1] + ",\"pad\":\"" + new string('x', 64 * 1024) + "\"}";
        using var server = new Server(_ => body == "LARGE" ? Http(status, large, length: false) : Http(status, body, headers));
        using var client = new DesktopHandshakeClient();
        var error = await Assert.ThrowsAsync<DesktopHandshakeException>(() =>
            client.CheckAsync(server.Connection(), CancellationToken.None));
        Assert.Equal(expected, error.Failure);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task LocalRetryReportsRefusedAttemptsUntilCancelled()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var refused = EngineConnection.Create("Local", EngineConnectionKind.Local, $"http://127.0.0.1:{port}");
        using var client = new DesktopHandshakeClient();
        using var cancel = new CancellationTokenSource();
        var attempts = new List<(int Number, DesktopHandshakeFailure Failure, TimeSpan Elapsed)>();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.CheckLocalWithRetryAsync(refused,
            (number, failure, elapsed) =>
            {
                attempts.Add((number, failure.Failure, elapsed));
                if (number == 3) cancel.Cancel();
            }, cancel.Token));
        Assert.Equal([1, 2, 3], attempts.Select(a => a.Number));
        Assert.All(attempts, a => Assert.Equal(DesktopHandshakeFailure.Network, a.Failure));
    }

    [Fact]
    public async Task LocalRetryRetriesServerErrorsButNotOthers()
    {
        using var server = new Server(n => n == 1 ? Http("503 Service Unavailable", "")
            : Http("200 OK", """{"protocol":1,"version":"2.4.0","capabilities":["client.recovery.v1"]}"""));
        using var client = new DesktopHandshakeClient();
        var reported = new List<DesktopHandshakeFailure>();
        var result = await client.CheckLocalWithRetryAsync(server.Connection(EngineConnectionKind.Local),
            (_, failure, _) => reported.Add(failure.Failure), CancellationToken.None);
        Assert.Equal("2.4.0", result.Version);
        Assert.False(result.SupportsBrowser);
        Assert.Equal([DesktopHandshakeFailure.HttpStatus], reported);

        using var missing = new Server(_ => Http("404 Not Found", ""));
        var error = await Assert.ThrowsAsync<DesktopHandshakeException>(() => client.CheckLocalWithRetryAsync(
            missing.Connection(EngineConnectionKind.Local), (_, failure, _) => reported.Add(failure.Failure), CancellationToken.None));
        Assert.Equal(DesktopHandshakeFailure.HttpStatus, error.Failure);
        Assert.Single(reported);
        Assert.Single(missing.Requests);
    }

    [Fact]
    public async Task CallerCancellationIsNotAHandshakeFailure()
    {
        using var server = new Server(_ => null);
        using var client = new DesktopHandshakeClient();
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var error = await Record.ExceptionAsync(() => client.CheckAsync(server.Connection(), cancel.Token));
        Assert.IsAssignableFrom<OperationCanceledException>(error);
    }
}
