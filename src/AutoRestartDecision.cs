/*
 * Named outcomes for an automatic-restart decision; values only, no logic.
 */
namespace ObteZa.Tray;

internal enum AutoRestartDecision
{
    WaitingForFailures,
    Cooldown,
    Backoff,
    InProgress,
    ShuttingDown,
    Restart,
    LimitReached
}
