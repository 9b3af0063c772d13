/*
 * Runs the real tray end to end against a Node stub server on Linux. The test kills or freezes the
 * server, then waits for its exit record and for a new server answering /status. A base class
 * gives each test its own state root through the environment.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Tests that set OBTEZA_STATE_ROOT share the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObteZa.Tray.Tests;

/// <summary>
/// Points OBTEZA_STATE_ROOT at a fresh folder for each test.
/// </summary>
public abstract class StateRootTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets a
    /// fresh folder.
    /// </summary>
    protected readonly string _stateRoot = Directory.CreateTempSubdirectory("obteza-tray-").FullName;

    protected StateRootTests()
    {
        Environment.SetEnvironmentVariable("OBTEZA_STATE_ROOT", _stateRoot);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OBTEZA_STATE_ROOT", null);
        Directory.Delete(_stateRoot, recursive: true);
    }
}

public sealed class TrayJobTests : StateRootTests
{

    // A killed server's exit asks the policy at once; a stopped one is restarted after the status
    // checks time out.
    [Theory]
    [InlineData("KILL")]
    [InlineData("STOP")]
    public async Task TrayShowsOnlineAndRestartsAKilledOrHungServer(string signal)
    {
        // A one-second poll interval, timeout and grace make failures count within seconds.
        File.WriteAllText(Path.Combine(_stateRoot, "config.json"), """
            { "tray": { "statusPollIntervalSeconds": 1, "httpTimeoutSeconds": 1, "serverStartupGraceSeconds": 1 } }
            """);
        File.WriteAllText(Path.Combine(_stateRoot, "connector-status.json"), """{ "state": "RUNNING" }""");
        // Binding to port 0 lets the system pick a free port, which is released again so the
        // server can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The path climbs five levels from the test output folder.
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/connector-server.js"));

        using var controller = Program.StartTray("node", script, port, _ => { }, (_, _) => { });
        await WaitFor(() => Task.FromResult(controller.State == TrayState.Online));

        // The server is this test's own child process named node.
        using var server = Process.GetProcessesByName("node").Single(process =>
            File.ReadAllText($"/proc/{process.Id}/stat").Split(") ")[1].Split(' ')[1] == Environment.ProcessId.ToString());
        // The server was found by its parent pid, read as the second field after the closing
        // parenthesis in /proc/<pid>/stat. Its pid is kept to find its exit record.
        var killedPid = server.Id;
        Process.Start("kill", $"-{signal} {killedPid}").WaitForExit();

        var exits = Path.Combine(_stateRoot, "logs", "server-process-exits.jsonl");
        // Under STOP the frozen process is killed by the restart, and its exit is still recorded
        // under the same pid.
        await WaitFor(() => Task.FromResult(File.Exists(exits) && File.ReadAllText(exits).Contains($"\"pid\":{killedPid}")));
        using var http = new HttpClient();
        // This succeeds only once a new server answers on the same port.
        await WaitFor(async () =>
        {
            try
            {
                return (await http.GetAsync($"http://127.0.0.1:{port}/status")).IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        });
    }

    private static async Task WaitFor(Func<Task<bool>> condition)
    {
        // Polls every 100 ms and fails the test after 20 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the tray.");
            await Task.Delay(100);
        }
    }
}
