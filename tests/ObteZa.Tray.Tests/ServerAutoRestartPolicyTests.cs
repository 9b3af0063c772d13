/*
 * Drives ServerAutoRestartPolicy with explicit times to pin down its thresholds, cooldown, attempt
 * cap, backoff and resets; each test builds a fresh policy.
 */
using Xunit;
using static ObteZa.Tray.AutoRestartDecision;

namespace ObteZa.Tray.Tests;

public sealed class ServerAutoRestartPolicyTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Sets four status failures, three timeouts, three attempts, a 120-second window and a
    /// 30-second cooldown.
    /// </summary>
    private static ServerAutoRestartPolicy NewPolicy() =>
        new(4, 3, 3, TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(30));

    [Fact]
    public void StatusFailuresAndTimeoutsHaveTheirOwnThresholds()
    {
        var failures = NewPolicy();
        Assert.Equal(new[] { WaitingForFailures, WaitingForFailures, WaitingForFailures, Restart },
            Enumerable.Range(0, 4).Select(_ => failures.OnStatusCheckFailed(T0)));

        var timeouts = NewPolicy();
        Assert.Equal(new[] { WaitingForFailures, WaitingForFailures, Restart },
            Enumerable.Range(0, 3).Select(_ => timeouts.OnStatusChecksTimedOut(T0)));
    }

    [Fact]
    public void CooldownThenLimitStartsABackoffWhoseExpiryClearsHistory()
    {
        var policy = NewPolicy();
        Assert.Equal(Restart, policy.OnServerExited(T0));
        // At 29 seconds after the last attempt the 30-second cooldown is still running; at 30 it
        // has ended.
        Assert.Equal(Cooldown, policy.OnServerExited(T0.AddSeconds(29)));
        Assert.Equal(Restart, policy.OnServerExited(T0.AddSeconds(30)));
        Assert.Equal(Restart, policy.OnServerExited(T0.AddSeconds(60)));
        // Attempts at 0, 30 and 60 reach the cap of three, so this fourth request is refused and a
        // 300-second backoff starts at 90.
        Assert.Equal(LimitReached, policy.OnServerExited(T0.AddSeconds(90)));
        Assert.Equal(Backoff, policy.OnServerExited(T0.AddSeconds(90 + 299)));
        Assert.Equal(Restart, policy.OnServerExited(T0.AddSeconds(90 + 300)));
    }

    [Fact]
    public void AttemptsLeavingTheWindowDoNotLiftTheConsecutiveCap()
    {
        var policy = NewPolicy();
        policy.OnServerExited(T0);
        policy.OnServerExited(T0.AddSeconds(40));
        policy.OnServerExited(T0.AddSeconds(80));
        // At 201 seconds all three attempts are more than 120 seconds old, yet the cap still
        // holds.
        Assert.Equal(LimitReached, policy.OnServerExited(T0.AddSeconds(80 + 121)));
    }

    [Fact]
    public void HealthyStatusAndManualRestartWipeHistory()
    {
        var policy = NewPolicy();
        for (var i = 0; i < 4; i++)
        {
            policy.OnServerExited(T0.AddSeconds(30 * i));
        }

        policy.OnStatusCheckFailed(T0.AddSeconds(90));
        // By now the four exits have reached the limit and one status failure is counted. A
        // healthy status clears both, so an exit one second later restarts despite the backoff.
        policy.OnHealthyStatus();
        Assert.Equal(0, policy.ConsecutiveStatusFailures);
        Assert.Equal(Restart, policy.OnServerExited(T0.AddSeconds(91)));

        policy.OnManualRestart();
        // A manual restart also clears the history, so a restart is allowed one second after the
        // last attempt, inside the cooldown.
        Assert.Equal(Restart, policy.OnServerExited(T0.AddSeconds(92)));
    }
}
