/*
 * Checks that ServerExitRecorder appends one JSON line per exit to logs/server-process-exits.jsonl
 * under the state root and returns the process's exit code.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace ObteZa.Tray.Tests;

public sealed class ServerExitRecorderTests
{
    [Fact]
    public void AppendsTheExitedProcessAsOneJsonLine()
    {
        var stateRoot = Directory.CreateTempSubdirectory("obteza-exits-").FullName;
        // A first record is written so the test shows that lines are appended, not overwritten.
        ServerExitRecorder.Record(stateRoot, 1, null);
        // Needs a POSIX sh on the path.
        using var process = Process.Start("sh", "-c \"exit 3\"");

        Assert.Equal(3, ServerExitRecorder.RecordExitedProcess(stateRoot, process));

        var lines = File.ReadAllLines(Path.Combine(stateRoot, "logs", "server-process-exits.jsonl"));
        Assert.Equal(2, lines.Length);
        var last = JsonDocument.Parse(lines[1]).RootElement;
        Assert.Equal(process.Id, last.GetProperty("pid").GetInt32());
        Assert.Equal(3, last.GetProperty("exitCode").GetInt32());
        Directory.Delete(stateRoot, recursive: true);
    }
}
