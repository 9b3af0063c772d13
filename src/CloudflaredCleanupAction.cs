/*
 * Three named cleanup actions for cloudflared: keep state, remove stale state, or stop an owned
 * PID.
 */
namespace ObteZa.Tray;

internal enum CloudflaredCleanupAction
{
    KeepState,
    RemoveStaleState,
    StopOwnedPid
}
