/*
 * Checks how TraySettings.Load reads the tray object of config.json. Only positive integers
 * replace the defaults, bad or missing input keeps them, and the file beside the legacy server
 * script is read when the state root has none.
 */
using Xunit;

namespace ObteZa.Tray.Tests;

public sealed class TraySettingsTests : StateRootTests
{
    private TraySettings LoadFromStateRoot(string json)
    {
        File.WriteAllText(Path.Combine(_stateRoot, "config.json"), json);
        // The provider gives no script path, so only the state root's config is read.
        return TraySettings.Load(() => null);
    }

    [Fact]
    public void ReadsPositiveIntegersAndKeepsDefaultsForOtherFields()
    {
        var settings = LoadFromStateRoot("""
            { "tray": { "statusPollIntervalSeconds": 7, "httpTimeoutSeconds": "9", "maxAutoRestartAttempts": 0,
                        "autoRestartWindowSeconds": -5, "autoRestartCooldownSeconds": 2.5 } }
            """);
        Assert.Equal(7, settings.StatusPollIntervalSeconds);
        // "9" is a string rather than a number, so the default 5 stays; likewise 0, -5 and 2.5
        // keep the defaults 3, 120 and 30.
        Assert.Equal(5, settings.HttpTimeoutSeconds);
        Assert.Equal(3, settings.MaxAutoRestartAttempts);
        Assert.Equal(120, settings.AutoRestartWindowSeconds);
        Assert.Equal(30, settings.AutoRestartCooldownSeconds);
        Assert.Equal(90, settings.ServerStartupGraceSeconds);
    }

    [Theory]
    [InlineData("""{ "other": { "statusPollIntervalSeconds": 7 } }""")]
    [InlineData("""{ "tray": { "statusPollIntervalSeconds": 7 """)]
    public void MissingTrayObjectOrMalformedJsonGivesDefaults(string json)
    {
        Assert.Equal(5, LoadFromStateRoot(json).StatusPollIntervalSeconds);
    }

    [Fact]
    public void FallsBackToTheConfigBesideTheLegacyServerScript()
    {
        var scriptDirectory = Directory.CreateDirectory(Path.Combine(_stateRoot, "server")).FullName;
        File.WriteAllText(Path.Combine(scriptDirectory, "config.json"), """{ "tray": { "httpTimeoutSeconds": 11 } }""");
        // The state root holds no config.json here, so the copy beside server.js is used.
        var settings = TraySettings.Load(() => Path.Combine(scriptDirectory, "server.js"));
        Assert.Equal(11, settings.HttpTimeoutSeconds);
    }
}
