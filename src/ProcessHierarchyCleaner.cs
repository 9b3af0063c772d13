/*
 * Declares immutable value records for a tray process's identity and command line, a cloudflared
 * process's state, and a cleanup decision.
 */
using System.Management;

namespace ObteZa.Tray;

internal sealed record TrayProcessSnapshot(int ProcessId, string Name, string ExecutablePath, string CommandLine);

internal sealed record CloudflaredStateSnapshot(int Pid, string CloudflaredPath, int Port, string Hostname);

internal sealed record CloudflaredCleanupDecision(CloudflaredCleanupAction Action, int Pid);
