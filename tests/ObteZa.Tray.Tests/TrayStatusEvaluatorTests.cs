/*
 * Maps TrayConnectionStatus to TrayState, reading state and mode without regard to case. Pairing
 * or login states give NotPaired, and a running development server is Online. In the production
 * and cloudflare-only cases, Online needs a hostname and a healthy tunnel; a healthy tunnel
 * without a hostname gives NotPaired.
 */
using Xunit;

namespace ObteZa.Tray.Tests;

public sealed class TrayStatusEvaluatorTests
{
    [Theory]
    [InlineData("STOPPED", null, null, null, null, "Offline")]
    [InlineData("needs_pairing", null, null, null, null, "NotPaired")]
    [InlineData("NEEDS_LOGIN", null, null, null, null, "NotPaired")]
    [InlineData("running", null, "development", null, null, "Online")]
    [InlineData("RUNNING", "cloudflare-only", null, null, true, "NotPaired")]
    [InlineData("RUNNING", null, "production", "host.example", null, "Offline")]
    [InlineData("RUNNING", null, "PRODUCTION", "host.example", false, "Offline")]
    [InlineData("RUNNING", "Cloudflare-Only", null, "host.example", true, "Online")]
    public void EvaluatesStateAndTunnel(string state, string? accessMode, string? mode, string? hostname, bool? tunnelHealthy, string expected)
    {
        // The workspace id is set only together with a hostname, so each case has both or neither.
        var status = new TrayConnectionStatus
        {
            State = state,
            AccessMode = accessMode,
            Mode = mode,
            WorkspaceId = hostname is null ? null : "ws-1",
            Hostname = hostname,
            Cloudflared = tunnelHealthy is null ? null : new CloudflaredConnectionStatus { Running = true, Healthy = tunnelHealthy.Value }
        };
        Assert.Equal(Enum.Parse<TrayState>(expected), TrayStatusEvaluator.Evaluate(status));
        // A missing status always evaluates to Offline.
        Assert.Equal(TrayState.Offline, TrayStatusEvaluator.Evaluate(null));
    }
}
