/*
 * Holds fixed uppercase string codes that name restart outcomes, from success through failure to
 * an unnamed fallback. Each code is a compile-time constant, so changing a value changes the exact
 * text produced or compared wherever that constant is used.
 */
namespace ObteZa.Tray;

internal static class HostControlRestartCodes
{
    public const string Restarted = "RESTARTED";
    public const string Started = "STARTED";
    public const string NoRestartTarget = "NO_RESTART_TARGET";
    public const string ReplacementFailedToStart = "REPLACEMENT_FAILED_TO_START";
    public const string ShuttingDown = "SHUTTING_DOWN";
    public const string ReplacementNotServing = "REPLACEMENT_NOT_SERVING";
    public const string HealthFromAnotherProcess = "HEALTH_FROM_ANOTHER_PROCESS";
    public const string NotConfirmed = "RESTART_NOT_CONFIRMED";
    public const string HandlerMissing = "RESTART_HANDLER_MISSING";
    public const string Failed = "RESTART_FAILED";
    public const string Unnamed = "RESTART_OUTCOME_UNNAMED";
}
