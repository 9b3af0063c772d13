/*
 * Reads the tray's tuning values from the "tray" object of a config.json. ResolveConfigPath picks
 * the file, and Load reads each field through GetPositiveInt. A field that is missing, not an
 * Int32 number, or not positive keeps its built-in default. A missing file, an unreadable file or
 * malformed JSON yields all defaults.
 */
using System.Text.Json;

namespace ObteZa.Tray;

internal sealed class TraySettings
{
    /// <summary>
    /// The initializers are the defaults. With private init, only code inside this class, namely
    /// Load, can override them.
    /// </summary>
    public int StatusPollIntervalSeconds { get; private init; } = 5;
    public int HttpTimeoutSeconds { get; private init; } = 5;
    public int StatusFailuresBeforeAutoRestart { get; private init; } = 4;
    public int TimeoutFailuresBeforeAutoRestart { get; private init; } = 3;
    public int MaxAutoRestartAttempts { get; private init; } = 3;
    public int AutoRestartWindowSeconds { get; private init; } = 120;
    public int AutoRestartCooldownSeconds { get; private init; } = 30;
    public int AutoRestartStatusDelaySeconds { get; private init; } = 2;
    public int ServerStartupGraceSeconds { get; private init; } = 90;
    public int ProcessDiscoveryTimeoutMs { get; private init; } = 1500;

    public static TraySettings Load(Func<string?> resolveLegacyServerScript)
    {
        var defaults = new TraySettings();
        var configPath = ResolveConfigPath(resolveLegacyServerScript);
        // If the file is deleted after this check, ReadAllText throws, and the catch below still
        // returns defaults.
        if (configPath is null || !File.Exists(configPath))
        {
            return defaults;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(configPath));
            // A missing "tray" key, or a non-object value such as "tray": [], returns defaults. A
            // JSON root that is not an object makes TryGetProperty throw, which the catch also
            // handles.
            if (!document.RootElement.TryGetProperty("tray", out var root) || root.ValueKind != JsonValueKind.Object)
            {
                return defaults;
            }

            // Fields are validated independently. For
            // {"tray":{"httpTimeoutSeconds":10,"statusPollIntervalSeconds":-1}},
            // HttpTimeoutSeconds becomes 10 and StatusPollIntervalSeconds stays 5.
            return new TraySettings
            {
                StatusPollIntervalSeconds = GetPositiveInt(root, "statusPollIntervalSeconds", defaults.StatusPollIntervalSeconds),
                HttpTimeoutSeconds = GetPositiveInt(root, "httpTimeoutSeconds", defaults.HttpTimeoutSeconds),
                StatusFailuresBeforeAutoRestart = GetPositiveInt(root, "statusFailuresBeforeAutoRestart", defaults.StatusFailuresBeforeAutoRestart),
                TimeoutFailuresBeforeAutoRestart = GetPositiveInt(root, "timeoutFailuresBeforeAutoRestart", defaults.TimeoutFailuresBeforeAutoRestart),
                MaxAutoRestartAttempts = GetPositiveInt(root, "maxAutoRestartAttempts", defaults.MaxAutoRestartAttempts),
                AutoRestartWindowSeconds = GetPositiveInt(root, "autoRestartWindowSeconds", defaults.AutoRestartWindowSeconds),
                AutoRestartCooldownSeconds = GetPositiveInt(root, "autoRestartCooldownSeconds", defaults.AutoRestartCooldownSeconds),
                AutoRestartStatusDelaySeconds = GetPositiveInt(root, "autoRestartStatusDelaySeconds", defaults.AutoRestartStatusDelaySeconds),
                ServerStartupGraceSeconds = GetPositiveInt(root, "serverStartupGraceSeconds", defaults.ServerStartupGraceSeconds),
                ProcessDiscoveryTimeoutMs = GetPositiveInt(root, "processDiscoveryTimeoutMs", defaults.ProcessDiscoveryTimeoutMs)
            };
        }
        catch
        {
            // Covers I/O and access errors as well as JsonException from malformed files; the tray
            // starts with defaults and nothing is logged.
            return defaults;
        }
    }

    /// <summary>
    /// A fractional value such as 2.5, or a number outside the Int32 range, makes TryGetInt32
    /// return false, so the fallback is used. A quoted "10" fails the Number check.
    /// </summary>
    private static int GetPositiveInt(JsonElement element, string name, int fallback)
    {
        // Zero and negatives are rejected so a poll interval or timeout can never be zero; 0 for
        // statusPollIntervalSeconds gives 5.
        // TryGetInt32 throws on a non-number, which would drop every other field to its default.
        return element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var parsed)
            && parsed > 0
                ? parsed
                : fallback;
    }

    /// <summary>
    /// Search order: OBTEZA_STATE_ROOT, then the per-user LocalApplicationData folder, then
    /// beside the legacy server script; the first existing file wins.
    /// </summary>
    private static string? ResolveConfigPath(Func<string?> resolveLegacyServerScript)
    {
        var stateRoot = Environment.GetEnvironmentVariable("OBTEZA_STATE_ROOT");
        // A whitespace-only variable counts as unset. When it is set but has no config.json, the
        // search continues instead of stopping.
        if (!string.IsNullOrWhiteSpace(stateRoot))
        {
            var explicitPath = Path.Combine(stateRoot, "config.json");
            if (File.Exists(explicitPath))
            {
                return explicitPath;
            }
        }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // GetFolderPath returns an empty string when the folder is unavailable, so this location
        // is skipped.
        if (!string.IsNullOrWhiteSpace(local))
        {
            var installedPath = Path.Combine(local, "ObteZa", "config.json");
            if (File.Exists(installedPath))
            {
                return installedPath;
            }
        }

        // The resolver runs only when neither earlier location has a file. A null or blank result
        // skips this step.
        var scriptPath = resolveLegacyServerScript();
        if (!string.IsNullOrWhiteSpace(scriptPath))
        {
            var scriptDirectory = Path.GetDirectoryName(scriptPath);
            if (!string.IsNullOrWhiteSpace(scriptDirectory))
            {
                var configPath = Path.Combine(scriptDirectory, "config.json");
                if (File.Exists(configPath))
                {
                    return configPath;
                }
            }
        }

        // A null result makes Load return the defaults.
        return null;
    }
}
