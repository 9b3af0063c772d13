/*
 * Appends one JSON line per server process exit to logs/server-process-exits.jsonl under the state
 * root, first waiting briefly for the process and then reading its exit code.
 */
using System.Diagnostics;
using System.IO;

namespace ObteZa.Tray;

internal static class ServerExitRecorder
{
    internal static int? RecordExitedProcess(string stateRoot, Process process)
    {
        try
        {
            // Waits at most one second, and any error is ignored so the exit is still recorded.
            process.WaitForExit(1000);
        }
        catch
        {
        }

        int? exitCode;
        try
        {
            // ExitCode throws if the process has not exited; in that case the entry is written
            // with a null exit code.
            exitCode = process.ExitCode;
        }
        catch
        {
            exitCode = null;
        }

        Record(stateRoot, process.Id, exitCode);
        return exitCode;
    }

    internal static void Record(string stateRoot, int pid, int? exitCode)
    {
        var logsDir = Path.Combine(stateRoot, "logs");
        // Creating the directory does nothing if it already exists, so the append below has a
        // folder to write into.
        Directory.CreateDirectory(logsDir);
        var line = System.Text.Json.JsonSerializer.Serialize(new
        {
            ts = DateTimeOffset.UtcNow,
            type = "tray-process-exit",
            pid,
            exitCode
        });
        File.AppendAllText(Path.Combine(logsDir, "server-process-exits.jsonl"), line + Environment.NewLine);
    }
}
