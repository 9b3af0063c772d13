using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObteZa.Tray;

/// <summary>
/// Joins the tray's parts: starts the local server, polls its localhost status, keeps the tray
/// state, and restarts the server through the auto-restart policy and the watchdog.
/// </summary>
internal sealed class TrayController : IDisposable
{
    /// <summary>
    /// Web defaults read the status JSON with camelCase, case-insensitive property names.
    /// </summary>
    private static readonly JsonSerializerOptions StatusJson = new(JsonSerializerDefaults.Web);
    private readonly TraySettings _settings;
    private readonly RuntimeLaunchConfiguration _launch;
    private readonly int _port;
    private readonly Action<string> _log;
    private readonly ServerAutoRestartPolicy _policy;
    private readonly TrayRestartSupervisor _supervisor;
    private readonly HttpClient _http;
    /// <summary>
    /// Guards the policy and the supervisor, which the poll loop and server exits both reach.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One restart at a time; while it is taken, a watchdog reservation answers InProgress.
    /// </summary>
    private readonly SemaphoreSlim _restartGate = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// The server the tray runs; one the tray stops is detached first, so its exit asks the
    /// policy nothing.
    /// </summary>
    private Process? _server;
    private DateTime _serverStartedUtc;
    private DateTime _nextStatusCheckUtc;
    private Task? _pollTask;

    internal TrayController(
        TraySettings settings,
        RuntimeLaunchConfiguration launch,
        int port,
        Action<string> log,
        Action<string, string> balloon)
    {
        _settings = settings;
        _launch = launch;
        _port = port;
        _log = log;
        // The arguments follow the settings in order: status failures, timeouts, attempt cap,
        // window and cooldown, the last two given in seconds.
        _policy = new ServerAutoRestartPolicy(
            settings.StatusFailuresBeforeAutoRestart,
            settings.TimeoutFailuresBeforeAutoRestart,
            settings.MaxAutoRestartAttempts,
            TimeSpan.FromSeconds(settings.AutoRestartWindowSeconds),
            TimeSpan.FromSeconds(settings.AutoRestartCooldownSeconds));
        // The watchdog forces a restart through RestartServerAsync after three minutes of stall.
        // It first asks ReserveWatchdogAttempt, so its attempts meet the same limits as the
        // policy's.
        _supervisor = new TrayRestartSupervisor(
            log,
            balloon,
            RestartServerAsync,
            TimeSpan.FromMinutes(3),
            null,
            ReserveWatchdogAttempt);
        // The timeout bounds each status request. When it fires, the request fails with a
        // TaskCanceledException, which CheckStatusAsync counts as a timeout.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.HttpTimeoutSeconds) };
    }

    /// <summary>
    /// Only the poll loop writes this, and only when the evaluated state changes.
    /// </summary>
    public TrayState State { get; private set; } = TrayState.Offline;

    internal static string DescribeAutoRestartDeferral(AutoRestartDecision decision, int consecutiveFailures)
    {
        // Gives the text that ApplyDecisionAsync passes to the supervisor for any decision other
        // than Restart. For example, WaitingForFailures with 2 gives "Auto-restart waiting: 2
        // status check(s) have failed so far." Restart or an unlisted value falls to the last arm.
        return decision switch
        {
            AutoRestartDecision.WaitingForFailures => $"Auto-restart waiting: {consecutiveFailures} status check(s) have failed so far.",
            AutoRestartDecision.Cooldown => "Auto-restart deferred: the last restart attempt was too recent.",
            AutoRestartDecision.Backoff => "Auto-restart deferred: backing off after repeated failed restart attempts.",
            AutoRestartDecision.InProgress => "Auto-restart deferred: a restart is already in progress.",
            AutoRestartDecision.ShuttingDown => "Auto-restart skipped: the tray is shutting down.",
            AutoRestartDecision.LimitReached => "Auto-restart limit reached: no further attempts for five minutes.",
            _ => $"Auto-restart not started: {decision}."
        };
    }

    internal static bool ShouldRaiseAutoRestartAlarm(AutoRestartDecision decision)
    {
        // Only a reached limit or a running backoff asks for an alarm; waiting, cooldown,
        // in-progress and shutdown are only logged.
        return decision is AutoRestartDecision.LimitReached or AutoRestartDecision.Backoff;
    }

    public void Start()
    {
        // The server starts before polling. _nextStatusCheckUtc still holds its default, so the
        // first check runs at once, and the startup grace keeps its failures from counting.
        StartServer();
        _pollTask = PollAsync(_stopping.Token);
    }

    /// <summary>
    /// The user's restart: clears the restart history, then restarts at once.
    /// </summary>
    public Task RestartAsync()
    {
        lock (_gate)
        {
            _policy.OnManualRestart();
            _supervisor.AttemptStarted();
        }

        _log("Restart requested.");
        // Waits behind any restart already running rather than skipping it, so two requests give
        // two restarts.
        return RestartServerAsync();
    }

    private AutoRestartDecision ReserveWatchdogAttempt()
    {
        // The checks run in this order: shutdown, then a held restart semaphore, and only then the
        // policy, so a refused reservation never counts as an attempt.
        if (_stopping.IsCancellationRequested)
        {
            return AutoRestartDecision.ShuttingDown;
        }

        if (_restartGate.CurrentCount == 0)
        {
            return AutoRestartDecision.InProgress;
        }

        // A watchdog attempt, like an exit, goes straight to the limits.
        lock (_gate)
        {
            // This call counts as an attempt and is limited like a server exit: only cooldown,
            // attempt cap and backoff apply, with no failure threshold first.
            return _policy.OnServerExited(DateTime.UtcNow);
        }
    }

    private async Task PollAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A restart moves the next check, so the wait is measured again after each sleep.
                var wait = _nextStatusCheckUtc - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, token);
                    continue;
                }

                // The next check time is set before the check, so the interval runs from the
                // check's start. With a five-second interval and a four-second check, the next
                // check starts one second after this one ends.
                _nextStatusCheckUtc = DateTime.UtcNow.AddSeconds(_settings.StatusPollIntervalSeconds);
                await CheckStatusAsync(token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private async Task CheckStatusAsync(CancellationToken token)
    {
        TrayConnectionStatus? status = null;
        Exception? failure = null;
        try
        {
            // If the token is cancelled, the exception leaves this method, so PollAsync ends
            // instead of counting a failure.
            status = await GetStatusAsync(token);
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            failure = exception;
        }

        // Evaluate(null) gives Offline, so any failed request shows the tray as Offline.
        var state = TrayStatusEvaluator.Evaluate(status);
        if (state != State)
        {
            State = state;
            _log($"Tray state: {state}.");
        }

        // Any answered request counts as healthy to the policy and the supervisor, even one whose
        // state evaluates to Offline or NotPaired.
        if (failure is null)
        {
            lock (_gate)
            {
                _policy.OnHealthyStatus();
                _supervisor.ObserveHealthy();
            }
        }
        // A server still starting up may not answer yet.
        else if (DateTime.UtcNow - _serverStartedUtc >= TimeSpan.FromSeconds(_settings.ServerStartupGraceSeconds))
        {
            // With a 90-second grace, a failure 60 seconds after launch is ignored entirely, while
            // one at 95 seconds is counted.
            AutoRestartDecision decision;
            lock (_gate)
            {
                _supervisor.ObserveDown();
                // HttpClient reports its own timeout as a cancellation.
                decision = failure is TaskCanceledException
                    ? _policy.OnStatusChecksTimedOut(DateTime.UtcNow)
                    : _policy.OnStatusCheckFailed(DateTime.UtcNow);
            }

            // Called outside the lock, because ApplyDecisionAsync takes _gate itself and may start
            // a restart.
            await ApplyDecisionAsync(decision);
        }

        // Runs after every check, healthy or not; the probe repeats the status request and turns
        // any failure into false.
        await _supervisor.TickAsync(async () =>
        {
            try
            {
                await GetStatusAsync(token);
                return true;
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                return false;
            }
        });
    }

    private Task<TrayConnectionStatus?> GetStatusAsync(CancellationToken token)
    {
        return _http.GetFromJsonAsync<TrayConnectionStatus>($"http://127.0.0.1:{_port}/status", StatusJson, token);
    }

    private Task ApplyDecisionAsync(AutoRestartDecision decision)
    {
        lock (_gate)
        {
            // Decisions other than Restart go to the supervisor as a log line, raising an alarm
            // only for a limit or backoff.
            if (decision != AutoRestartDecision.Restart)
            {
                _supervisor.ReportDeferral(
                    DescribeAutoRestartDeferral(decision, _policy.ConsecutiveStatusFailures),
                    ShouldRaiseAutoRestartAlarm(decision));
                return Task.CompletedTask;
            }

            // Marked under the lock before the restart begins, so the watchdog counts from this
            // attempt.
            _supervisor.AttemptStarted();
        }

        _log("Auto-restart: restarting the server.");
        // Runs outside the lock so the kill, wait and launch never hold _gate.
        return RestartServerAsync();
    }

    private void StartServer()
    {
        // Runs node with the script as its only argument. UseShellExecute must be false for the
        // Environment entries below to be set.
        var startInfo = new ProcessStartInfo(_launch.NodePath)
        {
            WorkingDirectory = _launch.WorkingDirectory,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(_launch.ServerScriptPath);
        startInfo.Environment["OBTEZA_STATE_ROOT"] = _launch.StateRoot;
        startInfo.Environment["OBTEZA_PORT"] = _port.ToString();
        // EnableRaisingEvents is needed for Exited to fire. The handler captures this exact
        // process so OnServerExited can tell it apart from a later one.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Exited += (_, _) => OnServerExited(process);
        // Set before the start so an immediate exit is still seen as the server's own.
        _server = process;
        _serverStartedUtc = DateTime.UtcNow;
        process.Start();
        _log($"Server started (pid {process.Id}).");
    }

    private void StopServer()
    {
        // Detaching first makes this process's Exited handler find a different _server and return,
        // so a deliberate stop never reaches the policy.
        var process = Interlocked.Exchange(ref _server, null);
        if (process is null)
        {
            return;
        }

        try
        {
            // Kills the whole process tree, then waits for the exit before the process is
            // disposed.
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
        catch (InvalidOperationException)
        {
            // The server never started or has already gone.
        }

        process.Dispose();
    }

    private async Task RestartServerAsync()
    {
        await _restartGate.WaitAsync();
        try
        {
            // Checked only after the semaphore is held, so a restart queued behind Dispose does
            // nothing.
            if (_stopping.IsCancellationRequested)
            {
                return;
            }

            StopServer();
            StartServer();
            // Pushes the next status check past the new server's startup; PollAsync sees the new
            // time when it next wakes. If the launch throws, this line is skipped and the old
            // schedule stays.
            _nextStatusCheckUtc = DateTime.UtcNow.AddSeconds(_settings.AutoRestartStatusDelaySeconds);
        }
        catch (Exception exception)
        {
            // Failures are logged rather than thrown, so fire-and-forget callers get no faulted
            // task from a failed stop or launch.
            _log($"Server restart failed: {exception.Message}");
        }
        finally
        {
            _restartGate.Release();
        }
    }

    private void OnServerExited(Process process)
    {
        // Recorded before the identity check, so every exit is written, including the exit of a
        // process the tray stopped itself.
        var exitCode = ServerExitRecorder.RecordExitedProcess(_launch.StateRoot, process);
        AutoRestartDecision decision;
        lock (_gate)
        {
            if (!ReferenceEquals(process, _server))
            {
                return;
            }

            _server = null;
            _log($"Server exited (pid {process.Id}, exit code {exitCode?.ToString() ?? "unknown"}).");
            _supervisor.ObserveDown();
            decision = _policy.OnServerExited(DateTime.UtcNow);
        }

        // Fire-and-forget, so the Exited handler does not wait for a restart to finish.
        _ = ApplyDecisionAsync(decision);
    }

    /// <summary>
    /// Stops the tray: polling ends, then the server is stopped once no restart runs.
    /// </summary>
    public void Dispose()
    {
        // Cancelling first ends the poll loop and makes queued restarts and watchdog reservations
        // decline.
        _stopping.Cancel();
        try
        {
            _pollTask?.Wait();
        }
        catch (AggregateException)
        {
        }

        // Taken and never released, so a restart running now finishes before the server is killed,
        // and no later restart gets past WaitAsync.
        _restartGate.Wait();
        StopServer();
        _supervisor.Dispose();
        _http.Dispose();
    }
}
