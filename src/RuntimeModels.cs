/*
 * Plain data types for the runtime: a launch configuration record, a result that pairs a success
 * flag with a message, update settings, current runtime state, a manifest that describes an
 * archive with its SHA-256 hash, and local runtime metadata. None of them hold logic. Defaults
 * come from property initializers, so an object created without values starts from them.
 */
using System.Text.Json.Serialization;

namespace ObteZa.Tray;

internal sealed record RuntimeLaunchConfiguration(
    string ServerScriptPath,
    string NodePath,
    string WorkingDirectory,
    string RuntimeRoot,
    string StateRoot,
    string Version,
    bool IsLegacy);

internal sealed class RuntimeUpdateResult
{
    /// <summary>
    /// The constructor is private, so every instance comes from Successful or Failed, which set
    /// Success to true or false respectively.
    /// </summary>
    private RuntimeUpdateResult(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }

    public string Message { get; }

    public static RuntimeUpdateResult Successful(string message) => new(true, message);

    public static RuntimeUpdateResult Failed(string message) => new(false, message);
}

internal sealed class RuntimeUpdateSettings
{
    public bool Enabled { get; set; } = true;

    public string Channel { get; set; } = "beta";

    public string ManifestBaseUrl { get; set; } = "https://downloads.example/desktop-connector/runtime";

    public bool CheckOnStartup { get; set; } = true;

    /// <summary>
    /// Defaults to 6 hours, and nothing in these types checks that the value is positive.
    /// </summary>
    public int CheckIntervalHours { get; set; } = 6;
}

internal sealed class RuntimeCurrentState
{
    /// <summary>
    /// Starts as "bootstrap", the same default as RuntimeMetadata.Version, until something assigns
    /// a real version.
    /// </summary>
    public string CurrentVersion { get; set; } = "bootstrap";

    public string Channel { get; set; } = "beta";

    public string? PreviousVersion { get; set; }

    public string? LastHealthyVersion { get; set; }

    public DateTime? LastCheckedAt { get; set; }

    public string? AvailableVersion { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public DateTime? LastHealthyAt { get; set; }

    public bool PendingHealthCheck { get; set; }
}

internal sealed class RuntimeManifest
{
    /// <summary>
    /// Required fields default to an empty string rather than null, while the optional fields
    /// further down stay nullable.
    /// </summary>
    public string Version { get; set; } = "";

    public string Channel { get; set; } = "";

    public string Platform { get; set; } = "";

    public string Arch { get; set; } = "";

    public string ArchiveUrl { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public string BuildId { get; set; } = "";

    public string? PublishedAt { get; set; }

    public string? NotesUrl { get; set; }

    public string? MinHostVersion { get; set; }

    public string? MinRuntimeVersion { get; set; }

    public string? RequiredReason { get; set; }
}

internal sealed class RuntimeMetadata
{
    public string Version { get; set; } = "bootstrap";

    public string Platform { get; set; } = "windows";

    public string Arch { get; set; } = "x64";

    public string? BuildId { get; set; }

    public DateTime? BuiltAt { get; set; }

    public string? NodeVersion { get; set; }

    public string? CloudflaredVersion { get; set; }
}
