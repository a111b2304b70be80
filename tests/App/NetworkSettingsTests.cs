/*
 * Tests NetworkConfigService as the settings page uses it. A parameter is found in
 * NetworkParameterCatalog by key and changed through Apply or ImportJson, and a fresh service from
 * Started then reads back what was saved, as after a restart. Each test begins with
 * RestoreDefaults, so that values left by another test don't carry over.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.App.Services;
using Priretec.RD.Client.Core.Network;
using Xunit;

namespace Priretec.RD.Tests.App;

/// <summary>The network page's edits, as it makes them: a catalog entry applied through NetworkConfigService.</summary>
public class NetworkSettingsTests
{
    /// <summary>A service as a restart builds it, reading the file the last one saved.</summary>
    private static NetworkConfigService Started()
    {
        // The path is set only once per process, so every service here, restarted ones included,
        // reads and writes the same temporary file.
        NetworkConfigService.OverrideFilePath ??= Path.Combine(Path.GetTempPath(), $"network-config-{Guid.NewGuid():N}.json");
        return new NetworkConfigService(NullLogger<NetworkConfigService>.Instance);
    }

    [Fact]
    public void AnEditIsSavedAndSurvivesARestartAndAValueOutOfRangeIsNotKept()
    {
        var config = Started();
        config.RestoreDefaults("test");
        var interval = NetworkParameterCatalog.Find("keepAlive.intervalMs")!;

        Assert.True(config.Apply(c => interval.Set(c, 3_000), "inline-edit"));
        Assert.Equal(3_000, interval.Get(Started().User));

        // Ten times the maximum is still accepted by Apply, but it is stored clamped to Max.
        Assert.True(config.Apply(c => interval.Set(c, interval.Max * 10), "inline-edit"));
        Assert.Equal(interval.Max, interval.Get(Started().User));
        // Every range the page offers is one the configuration keeps.
        Assert.Empty(NetworkParameterCatalog.Validate());
    }

    [Fact]
    public void AnExportImportedAfterAChangeRestoresItAndABrokenOneIsRefused()
    {
        var config = Started();
        config.RestoreDefaults("test");
        var bitrate = NetworkParameterCatalog.Find("video.maxBitrateBps")!;
        var exported = config.ExportJson();

        Assert.True(config.Apply(c => bitrate.Set(c, 2_000_000), "inline-edit"));
        Assert.True(config.ImportJson(exported, out _));
        Assert.Equal(bitrate.Default, bitrate.Get(Started().User));

        // A truncated document fails to import, gives an error message and leaves the current
        // values as they were.
        Assert.False(config.ImportJson("{ \"video\": ", out var error));
        Assert.NotEmpty(error);
        Assert.Equal(bitrate.Default, bitrate.Get(config.User));
    }

    [Fact]
    public void AWeakNetworkProfileOfFewerThan480LinesIsImportedAndTheNextStartRunsIt()
    {
        var config = Started();
        config.RestoreDefaults("test");

        Assert.True(config.ImportJson("""{ "weak_network": { "enabled": true, "max_height": 360 } }""", out var error), error);
        Assert.Equal(360, Started().Effective.Video.MaxHeight);
        // The defaults are restored again so the weak-network profile does not reach other tests
        // sharing the file.
        config.RestoreDefaults("test");
    }
}
