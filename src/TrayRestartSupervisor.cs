namespace ObteZa.Tray;

/// <summary>
/// Automatic-mode watchdog for the connector. A connector that is still
/// unreachable once the stall threshold (about three minutes) has passed
/// since it went down, or since the last restart attempt, gets one
/// tray-forced restart, even when the poll's own logic has not decided
/// to fire.
/// </summary>
internal sealed class TrayRestartSupervisor : IDisposable
{
    private readonly Action<string> _log;
    private readonly Action<string, string> _balloon;
    private readonly Func<Task> _forceRestart;
    private readonly Func<DateTime> _nowUtc;
    private readonly Func<AutoRestartDecision> _reserveAttempt;
    private readonly TimeSpan _stallThreshold;
    /// <summary>
    /// Null means the connector is up; every watchdog path returns early while it is null.
    /// </summary>
    private DateTime? _downSinceUtc;
    private DateTime? _lastAttemptUtc;
    private string? _lastDeferral;
    private bool _alarmShown;
    private bool _disposed;
    /// <summary>
    /// Start time of the confirmation in flight, so overlapping ticks within 30 seconds skip
    /// instead of probing twice.
    /// </summary>
    private DateTime? _watchdogCheckStartedUtc;

    internal TrayRestartSupervisor(
        Action<string> log,
        Action<string, string> balloon,
        Func<Task> forceRestart,
        TimeSpan stallThreshold,
        Func<DateTime>? nowUtc = null)
        : this(log, balloon, forceRestart, stallThreshold, nowUtc, null)
    {
    }

    internal TrayRestartSupervisor(
        Action<string> log,
        Action<string, string> balloon,
        Func<Task> forceRestart,
        TimeSpan stallThreshold,
        Func<DateTime>? nowUtc,
        Func<AutoRestartDecision>? reserveAttempt)
    {
        _log = log;
        _balloon = balloon;
        _forceRestart = forceRestart;
        _stallThreshold = stallThreshold;
        // The clock and reservation hooks default to the wall clock and an always-granted attempt
        // when not supplied.
        _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
        _reserveAttempt = reserveAttempt ?? (() => AutoRestartDecision.Restart);
    }

    /// <summary>Marks the connector as (still) down; idempotent without a transition.</summary>
    internal void ObserveDown()
    {
        // Keeps the first down timestamp, so repeated unhealthy polls do not push the stall window
        // forward.
        _downSinceUtc ??= _nowUtc();
    }

    /// <summary>Marks the connector up and clears any watchdog/retry/alarm state.</summary>
    internal void ObserveHealthy()
    {
        // Clearing all four fields lets the next outage log its first deferral and raise one fresh
        // alarm.
        _downSinceUtc = null;
        _lastAttemptUtc = null;
        _lastDeferral = null;
        _alarmShown = false;
    }

    /// <summary>
    /// Records that a restart attempt (automatic or user-initiated) was
    /// issued, so the watchdog needs a full window after it to confirm.
    /// </summary>
    internal void AttemptStarted()
    {
        // A user-initiated restart while the tray still thought the connector was up also starts
        // the outage clock.
        ObserveDown();
        _lastAttemptUtc = _nowUtc();
        // Clearing the last reason makes the next deferral log again even when it repeats the
        // earlier one.
        _lastDeferral = null;
    }

    /// <summary>
    /// Reports that an unhealthy poll did not start an automatic restart.
    /// The first report per distinct reason is logged, and a repeated
    /// reason is logged again only after another reason (or a restart
    /// attempt) was recorded in between, so a condition stuck for hours
    /// is not re-logged on every poll.
    /// </summary>
    internal void ReportDeferral(string reason, bool alarm = false)
    {
        // Deferrals reported while the connector is up or after disposal are dropped without
        // logging.
        if (_disposed || _downSinceUtc is null)
        {
            return;
        }

        if (_lastDeferral != reason)
        {
            _log(reason);
            _lastDeferral = reason;
        }

        if (alarm)
        {
            RaiseAlarm("Repeated restart attempts failed. ObteZa will retry; use Restart from the tray menu to retry now.");
        }
    }

    internal async Task TickAsync(Func<Task<bool>> confirmHealthy)
    {
        if (_disposed || _downSinceUtc is null)
        {
            return;
        }

        // The stall is measured from the later of outage start and last attempt; with a 180 s
        // threshold, an attempt at 10:05 after an outage from 10:00 means no forced restart before
        // 10:08.
        var stallStartedUtc = _lastAttemptUtc > _downSinceUtc ? _lastAttemptUtc.Value : _downSinceUtc.Value;
        if (_nowUtc() - stallStartedUtc < _stallThreshold)
        {
            return;
        }

        // A confirmation still in flight within the last 30 seconds is not stacked with another one.
        var checkStarted = _nowUtc();
        if (_watchdogCheckStartedUtc is { } inFlight
            && checkStarted - inFlight < TimeSpan.FromSeconds(30))
        {
            return;
        }

        _watchdogCheckStartedUtc = checkStarted;
        try
        {
            // The caller's probe gets the last word; a healthy answer resets all outage state
            // rather than forcing a restart.
            if (await confirmHealthy())
            {
                ObserveHealthy();
                return;
            }

            // The status probe can take seconds; re-check that the connector is still down and
            // still stalled before forcing, so a restart that ran while we were confirming is
            // not stacked with a watchdog restart.
            if (_disposed || _downSinceUtc is null)
            {
                return;
            }

            stallStartedUtc = _lastAttemptUtc > _downSinceUtc ? _lastAttemptUtc.Value : _downSinceUtc.Value;
            if (_nowUtc() - stallStartedUtc < _stallThreshold)
            {
                return;
            }

            // The shared reservation keeps the watchdog within the same attempt limits as
            // poll-driven restarts; a refusal is logged as a deferral.
            var decision = _reserveAttempt();
            if (decision != AutoRestartDecision.Restart)
            {
                ReportDeferral(
                    TrayController.DescribeAutoRestartDeferral(decision, 0),
                    TrayController.ShouldRaiseAutoRestartAlarm(decision));
                return;
            }

            // Recorded before the restart runs so a tick during the await sees a fresh stall
            // window.
            AttemptStarted();
            _log("Auto-restart watchdog: connector remained down for three minutes without a restart attempt; forcing a restart.");
            RaiseAlarm("The Desktop Connector is still offline. ObteZa is forcing another restart attempt.");
            await _forceRestart();
        }
        catch (Exception exception)
        {
            // One failed attempt must not disable the watchdog: the next outage would
            // otherwise never be confirmed.
            _log($"Auto-restart watchdog attempt failed: {exception.GetType().Name}: {exception.Message}; will retry after three minutes.");
        }
        finally
        {
            // Only the tick that set the marker clears it, so a newer check's marker survives an
            // older tick finishing late.
            if (_watchdogCheckStartedUtc is { } startedUtc && startedUtc == checkStarted)
            {
                _watchdogCheckStartedUtc = null;
            }
        }
    }

    private void RaiseAlarm(string message)
    {
        if (_alarmShown)
        {
            return;
        }

        // One balloon per outage stretch so an unattended tray cannot become a
        // notification storm.
        _alarmShown = true;
        _balloon("Desktop Connector offline", message);
    }

    /// <summary>
    /// Disposal only sets a flag; a tick already awaiting sees it after its probe and stops before
    /// forcing.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
    }
}
