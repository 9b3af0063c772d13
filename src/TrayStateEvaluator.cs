/*
 * Maps a snapshot of the local service status to one of three tray states. Evaluate runs its
 * checks in a fixed order, and the first one that matches decides the result. Only State,
 * AccessMode, Mode, WorkspaceId, Hostname and Cloudflared's Running and Healthy affect that
 * result; the other status properties are carried data.
 */
namespace ObteZa.Tray;

/// <summary>
/// Read-only view of the localhost tray service status used to derive the
/// shortcut's own diagnostic.
/// </summary>
internal sealed class TrayConnectionStatus
{
    public string? Mode { get; set; }
    public string? AccessMode { get; set; }
    public string? State { get; set; }
    public string? WorkspaceId { get; set; }
    public string? Hostname { get; set; }
    public string? WebAppUrl { get; set; }
    public LocalServerStatus? LocalServer { get; set; }
    public DesktopConnectorStatus? DesktopConnector { get; set; }
    public CloudflaredConnectionStatus? Cloudflared { get; set; }
}

internal sealed class DesktopConnectorStatus
{
    public string? RuntimeVersion { get; set; }
}

internal sealed class LocalServerStatus
{
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? BaseUrl { get; set; }
    public int RequestedPort { get; set; }
}

internal sealed class CloudflaredConnectionStatus
{
    public bool Running { get; set; }
    public bool Healthy { get; set; }
    public int RestartCount { get; set; }
}

/// <summary>
/// Derives the outer tray shortcut's own diagnostic from localhost-only service
/// state.
/// </summary>
internal static class TrayStatusEvaluator
{
    public static TrayState Evaluate(TrayConnectionStatus? status)
    {
        if (status == null)
        {
            return TrayState.Offline;
        }

        // Pairing states are tested before the RUNNING check, so NEEDS_LOGIN gives NotPaired
        // rather than Offline; all state comparisons ignore case.
        if (string.Equals(status.State, "NEEDS_PAIRING", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status.State, "NEEDS_LOGIN", StringComparison.OrdinalIgnoreCase))
        {
            return TrayState.NotPaired;
        }

        // Any other state, including a null or empty one, counts as Offline.
        if (!string.Equals(status.State, "RUNNING", StringComparison.OrdinalIgnoreCase))
        {
            return TrayState.Offline;
        }

        // Without cloudflare-only access or production mode, RUNNING alone gives Online, even when
        // cloudflared is stopped or missing.
        if (!RequiresRemoteTunnel(status))
        {
            return TrayState.Online;
        }

        // Example: production mode and RUNNING with a blank Hostname gives NotPaired, not Offline,
        // because this check comes before cloudflared health.
        if (string.IsNullOrWhiteSpace(status.WorkspaceId) || string.IsNullOrWhiteSpace(status.Hostname))
        {
            return TrayState.NotPaired;
        }

        // A null Cloudflared object counts as neither running nor healthy, so it yields Offline;
        // both flags must be true.
        if (!(status.Cloudflared?.Running ?? false) || !(status.Cloudflared?.Healthy ?? false))
        {
            return TrayState.Offline;
        }

        return TrayState.Online;
    }

    /// <summary>
    /// Either condition alone requires the tunnel; a null AccessMode or Mode matches neither
    /// string.
    /// </summary>
    private static bool RequiresRemoteTunnel(TrayConnectionStatus status)
    {
        return string.Equals(status.AccessMode, "cloudflare-only", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status.Mode, "production", StringComparison.OrdinalIgnoreCase);
    }
}

internal enum TrayState
{
    Offline,
    NotPaired,
    Online,
}
