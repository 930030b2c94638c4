/*
 * Checks ConfigStore.Load on config files written by hand. It fills in the missing settings and
 * writes the file back. It keeps a plain upload key and puts the data folder in "data" beside the
 * config. A key marked dpapi: comes back as null, and malformed JSON throws.
 */
using System.Text.Json;
using DSLStatsNg.Core.Config;

namespace DSLStatsNg.Tests;

public class ConfigStoreTests
{
    [Fact]
    public void LoadAddsMissingSettingsAndKeepsAPlainKey()
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder.ConfigPath, """{ "router": { "host": "127.0.0.1" }, "upload": { "uploadKey": "typed-key" } }""");

        var store = ConfigStore.Load(folder.ConfigPath);

        Assert.Equal("127.0.0.1", store.Config.Router.Host);
        Assert.Equal("typed-key", store.Config.Upload.UploadKey);
        Assert.Equal(Path.Combine(folder.Path, "data"), store.DataDirectory);
        // Load rewrites the file, so the saved text gains the default interval of 60 seconds that
        // the input lacked and still holds the key exactly as typed.
        var saved = File.ReadAllText(folder.ConfigPath);
        Assert.Contains("\"intervalSeconds\": 60", saved);
        Assert.Contains("\"uploadKey\": \"typed-key\"", saved);
        // On Unix the rewritten file must have owner read and write only, with no group or other
        // bits.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(folder.ConfigPath));
    }

    [Fact]
    public void LoadDropsADpapiKeyOffWindowsAndThrowsOnMalformedJson()
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder.ConfigPath, """{ "upload": { "enabled": true, "uploadKey": "dpapi:AQID" } }""");
        var store = ConfigStore.Load(folder.ConfigPath);
        Assert.True(store.Config.Upload.Enabled);
        Assert.Null(store.Config.Upload.UploadKey);

        // A truncated object must make Load throw a JsonException or a subclass of it, instead of
        // falling back to defaults.
        File.WriteAllText(folder.ConfigPath, "{ \"router\": ");
        Assert.ThrowsAny<JsonException>(() => ConfigStore.Load(folder.ConfigPath));
    }
}
