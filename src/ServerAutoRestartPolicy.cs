/*
 * Decides whether a failing or exited server should be restarted automatically. Callers report
 * events: a healthy status resets all counters, status failures and timeouts count up to their own
 * thresholds, and a server exit goes straight to the restart check. TryScheduleRestart then
 * applies, in order, a fixed five-minute backoff, a cap on attempts within a sliding window and on
 * consecutive attempts, and a cooldown between attempts. All state lives in instance fields, with
 * no locking.
 */
namespace ObteZa.Tray;

internal sealed class ServerAutoRestartPolicy
{
    private readonly int _statusFailuresBeforeAutoRestart;
    private readonly int _timeoutFailuresBeforeAutoRestart;
    private readonly int _maxAutoRestartAttempts;
    private readonly TimeSpan _autoRestartWindow;
    private readonly TimeSpan _autoRestartCooldown;
    private readonly TimeSpan _autoRestartBackoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Holds the timestamps of granted restarts, oldest first; entries older than the window are
    /// dropped before counting.
    /// </summary>
    private readonly Queue<DateTime> _autoRestartAttemptTimes = new();
    private DateTime _lastAutoRestartAttemptUtc = DateTime.MinValue;
    private DateTime _backoffUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Counts granted restarts since the last reset and is never trimmed by the window, so it also
    /// caps a long run of restarts spaced wider than the window.
    /// </summary>
    private int _consecutiveAutoRestartAttempts;

    public ServerAutoRestartPolicy(
        int statusFailuresBeforeAutoRestart,
        int timeoutFailuresBeforeAutoRestart,
        int maxAutoRestartAttempts,
        TimeSpan autoRestartWindow,
        TimeSpan autoRestartCooldown)
    {
        _statusFailuresBeforeAutoRestart = statusFailuresBeforeAutoRestart;
        _timeoutFailuresBeforeAutoRestart = timeoutFailuresBeforeAutoRestart;
        _maxAutoRestartAttempts = maxAutoRestartAttempts;
        _autoRestartWindow = autoRestartWindow;
        _autoRestartCooldown = autoRestartCooldown;
    }

    public int ConsecutiveStatusFailures { get; private set; }

    public void OnHealthyStatus()
    {
        // Clears the failure count, cooldown, backoff and both attempt counters, so the next
        // failure starts from scratch.
        ConsecutiveStatusFailures = 0;
        _lastAutoRestartAttemptUtc = DateTime.MinValue;
        _backoffUntilUtc = DateTime.MinValue;
        _consecutiveAutoRestartAttempts = 0;
        _autoRestartAttemptTimes.Clear();
    }

    public void OnManualRestart()
    {
        // A manual restart is treated like a healthy status, which also lifts any active backoff.
        OnHealthyStatus();
    }

    public AutoRestartDecision OnStatusCheckFailed(DateTime nowUtc)
    {
        ConsecutiveStatusFailures++;
        // With a threshold of 3, the first two failures return WaitingForFailures and the third
        // reaches the restart check. A Restart decision does not reset this counter, so later
        // failures go straight to the check.
        if (ConsecutiveStatusFailures < _statusFailuresBeforeAutoRestart)
        {
            return AutoRestartDecision.WaitingForFailures;
        }

        return TryScheduleRestart(nowUtc);
    }

    public AutoRestartDecision OnStatusChecksTimedOut(DateTime nowUtc)
    {
        ConsecutiveStatusFailures++;
        if (ConsecutiveStatusFailures < _timeoutFailuresBeforeAutoRestart)
        {
            return AutoRestartDecision.WaitingForFailures;
        }

        return TryScheduleRestart(nowUtc);
    }

    public AutoRestartDecision OnServerExited(DateTime nowUtc)
    {
        // An exit skips the failure thresholds and leaves ConsecutiveStatusFailures unchanged.
        return TryScheduleRestart(nowUtc);
    }

    private AutoRestartDecision TryScheduleRestart(DateTime nowUtc)
    {
        if (_backoffUntilUtc != DateTime.MinValue)
        {
            if (nowUtc < _backoffUntilUtc)
            {
                return AutoRestartDecision.Backoff;
            }
            // Once the backoff expires, both attempt counters are cleared so the limit is measured
            // afresh.
            _backoffUntilUtc = DateTime.MinValue;
            _consecutiveAutoRestartAttempts = 0;
            _autoRestartAttemptTimes.Clear();
        }

        while (_autoRestartAttemptTimes.Count > 0 && nowUtc - _autoRestartAttemptTimes.Peek() > _autoRestartWindow)
        {
            _autoRestartAttemptTimes.Dequeue();
        }

        // With a maximum of 3, the fourth call after three granted restarts sets backoff to now
        // plus five minutes and returns LimitReached; calls before that time return Backoff.
        if (_autoRestartAttemptTimes.Count >= _maxAutoRestartAttempts || _consecutiveAutoRestartAttempts >= _maxAutoRestartAttempts)
        {
            _backoffUntilUtc = nowUtc + _autoRestartBackoff;
            return AutoRestartDecision.LimitReached;
        }

        // Cooldown is checked after the limit, so a call refused for cooldown records no attempt.
        if (_lastAutoRestartAttemptUtc != DateTime.MinValue && nowUtc - _lastAutoRestartAttemptUtc < _autoRestartCooldown)
        {
            return AutoRestartDecision.Cooldown;
        }

        _autoRestartAttemptTimes.Enqueue(nowUtc);
        _consecutiveAutoRestartAttempts++;
        _lastAutoRestartAttemptUtc = nowUtc;
        return AutoRestartDecision.Restart;
    }
}
