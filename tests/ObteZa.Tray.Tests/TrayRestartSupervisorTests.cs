/*
 * Drives TrayRestartSupervisor with a settable clock, counting forced restarts and recording log
 * lines and balloon titles. The tests pin down when the watchdog forces a restart, when it raises
 * an alarm and how a reservation callback can refuse.
 */
using Xunit;

namespace ObteZa.Tray.Tests;

public sealed class TrayRestartSupervisorTests
{
    private static readonly Func<Task<bool>> Down = () => Task.FromResult(false);
    private readonly List<string> _log = new();
    private readonly List<string> _balloons = new();
    private DateTime _now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private int _forced;

    /// <summary>
    /// Uses a three-minute stall. With reserve left null, these tests show that a due tick forces
    /// the restart directly.
    /// </summary>
    private TrayRestartSupervisor NewSupervisor(Func<AutoRestartDecision>? reserve = null) => new(
        _log.Add,
        (title, _) => _balloons.Add(title),
        () =>
        {
            _forced++;
            return Task.CompletedTask;
        },
        TimeSpan.FromMinutes(3),
        () => _now,
        reserve);

    [Fact]
    public async Task ForcesOneRestartPerStallWithOneAlarmPerOutage()
    {
        var supervisor = NewSupervisor();
        supervisor.ObserveDown();
        _now = _now.AddSeconds(179);
        await supervisor.TickAsync(Down);
        // 179 seconds is one second short of the three-minute stall.
        Assert.Equal(0, _forced);

        _now = _now.AddSeconds(1);
        await supervisor.TickAsync(Down);
        Assert.Equal(1, _forced);

        // The forced attempt starts a new stall window.
        _now = _now.AddSeconds(179);
        await supervisor.TickAsync(Down);
        Assert.Equal(1, _forced);
        _now = _now.AddSeconds(1);
        await supervisor.TickAsync(Down);
        Assert.Equal(2, _forced);
        // Two forced restarts within one outage raise only one balloon.
        Assert.Single(_balloons);

        supervisor.ObserveHealthy();
        // A healthy report followed by a down report starts a new outage, which gets its own
        // forced restart and balloon.
        supervisor.ObserveDown();
        _now = _now.AddMinutes(3);
        await supervisor.TickAsync(Down);
        Assert.Equal(3, _forced);
        Assert.Equal(2, _balloons.Count);
    }

    [Fact]
    public async Task RefusedReservationIsLoggedOnceUntilTheReasonChanges()
    {
        var decisions = new Queue<AutoRestartDecision>(new[]
        {
            AutoRestartDecision.LimitReached,
            AutoRestartDecision.LimitReached,
            AutoRestartDecision.InProgress,
            AutoRestartDecision.LimitReached
        });
        // Every tick is already due, so each takes the next queued decision; none is Restart, so
        // nothing is forced.
        var supervisor = NewSupervisor(decisions.Dequeue);
        supervisor.ObserveDown();
        _now = _now.AddMinutes(3);
        for (var i = 0; i < 4; i++)
        {
            await supervisor.TickAsync(Down);
        }

        Assert.Equal(0, _forced);
        var limit = TrayController.DescribeAutoRestartDeferral(AutoRestartDecision.LimitReached, 0);
        var inProgress = TrayController.DescribeAutoRestartDeferral(AutoRestartDecision.InProgress, 0);
        // The second LimitReached repeats the first and is not logged again; after InProgress, the
        // same reason is new once more.
        Assert.Equal(new[] { limit, inProgress, limit }, _log);
        // Only the limit raises the alarm, and only once.
        Assert.Single(_balloons);
        Assert.False(TrayController.ShouldRaiseAutoRestartAlarm(AutoRestartDecision.Cooldown));
        Assert.True(TrayController.ShouldRaiseAutoRestartAlarm(AutoRestartDecision.Backoff));
        Assert.Contains("2 status check", TrayController.DescribeAutoRestartDeferral(AutoRestartDecision.WaitingForFailures, 2));
    }

    [Fact]
    public async Task HealthyProbeClearsTheOutageAndDisposeStopsTheWatchdog()
    {
        var supervisor = NewSupervisor();
        supervisor.ObserveDown();
        _now = _now.AddMinutes(3);
        // The probe answers healthy, so the outage ends and the later down tick has nothing to
        // force.
        await supervisor.TickAsync(() => Task.FromResult(true));
        _now = _now.AddMinutes(3);
        await supervisor.TickAsync(Down);
        Assert.Equal(0, _forced);

        supervisor.ObserveDown();
        // After Dispose, a due tick forces nothing even though the server was reported down.
        supervisor.Dispose();
        _now = _now.AddMinutes(3);
        await supervisor.TickAsync(Down);
        Assert.Equal(0, _forced);
    }
}
