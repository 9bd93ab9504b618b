using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Lorrolor.EngineHost;
using Xunit;

namespace Lorrolor.Desktop.Tests;

/// <summary>
/// Each test runs in its own temporary root with a program tree and a separate state tree. Dispose
/// deletes the whole root.
/// </summary>
public sealed class EngineHostTests : IDisposable
{
    /// <summary>
    /// These are the files Options.Parse requires under the program root. The constructor creates
    /// each one empty.
    /// </summary>
    static readonly string[] Packaged =
    [
        "runtime/node.exe", "server.js", "scheduler.js", "bin/windows-desktop-service.cjs",
        "bin/windows-service-lease.cjs", "bin/instance-layout.cjs"
    ];

    readonly string root = Directory.CreateTempSubdirectory("lorrolor-host-").FullName;
    string ProgramRoot => Path.Combine(root, "program");
    string StateRoot => Path.Combine(root, "state");

    public EngineHostTests()
    {
        foreach (string relative in Packaged)
        {
            string path = Path.Combine(ProgramRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "");
        }
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ParseTakesTheExactGrammar()
    {
        // The "/bin/.." suffix must collapse back to ProgramRoot, so Parse normalizes the path.
        // Flags given in the other order, or a missing --state, throw ArgumentException.
        Options options = Options.Parse(["--program", ProgramRoot + "/bin/..", "--state", StateRoot]);
        Assert.Equal(new Options(ProgramRoot, StateRoot), options);

        string[][] malformed =
        [
            ["--state", StateRoot, "--program", ProgramRoot],
            ["--program", ProgramRoot]
        ];
        foreach (string[] args in malformed)
            Assert.Throws<ArgumentException>(() => Options.Parse(args));
    }

    [Fact]
    public void ParseNamesAMissingPackagedFile()
    {
        File.Delete(Path.Combine(ProgramRoot, "bin", "windows-service-lease.cjs"));
        IOException error = Assert.Throws<IOException>(
            () => Options.Parse(["--program", ProgramRoot, "--state", StateRoot]));
        // The message names the missing file by its relative path.
        Assert.Contains("bin/windows-service-lease.cjs", error.Message);
    }

    [Fact]
    public void PipeNameIsStablePerStateAndService()
    {
        string name = Program.PipeName(StateRoot, "server.js");
        // The name depends on the normalized state root and on the service.
        Assert.Equal(name, Program.PipeName(Path.Combine(StateRoot, "logs", ".."), "server.js"));
        Assert.NotEqual(name, Program.PipeName(StateRoot, "scheduler.js"));
        Assert.NotEqual(name, Program.PipeName(ProgramRoot, "server.js"));
    }

    [Fact]
    public async Task ProbeReturnsTheServedLease()
    {
        Lease? lease = await ServeAndProbe(StateRoot, "server.js");
        Assert.Equal(new Lease(1, StateRoot, ProgramRoot, "server.js", 4242, "ready"), lease);
    }

    [Theory]
    [InlineData("other-state", "server.js")]
    [InlineData("state", "scheduler.js")]
    public async Task ProbeRefusesALeaseOfAnotherInstallOrService(string install, string service)
    {
        await Assert.ThrowsAsync<IOException>(
            () => ServeAndProbe(Path.Combine(root, install), service));
    }

    [Fact]
    public async Task ProbeWithoutServerGivesNull()
    {
        Assert.Null(await Program.ProbeAsync(StateRoot, "server.js", 200));
    }

    async Task<Lease?> ServeAndProbe(string install, string service)
    {
        // The server always listens under the StateRoot and server.js name but writes the given
        // install and service. The probe must refuse a lease whose content does not match the name
        // it asked for.
        await using var server = new NamedPipeServerStream(Program.PipeName(StateRoot, "server.js"),
            PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Task serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                protocol = 1, install, program = ProgramRoot, service, pid = 4242, phase = "ready"
            }));
            await server.WriteAsync(payload);
            server.Disconnect();
        });
        Lease? lease = await Program.ProbeAsync(StateRoot, "server.js", 5000);
        // The serving task is awaited before the server is disposed, so a failure while writing
        // surfaces here.
        await serving;
        return lease;
    }
}
