using DSLStatsNg.Agent.Commands;
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Stats;
using FakeRouter;
using Spectre.Console;
using Spectre.Console.Testing;
using UploadSite;

// The commands write to the shared AnsiConsole, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSLStatsNg.Tests;

/// <summary>
///     A temporary folder for one test's config.json, data and logs.
/// </summary>
internal sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dslstats-test-").FullName;

    public string ConfigPath => System.IO.Path.Combine(Path, "config.json");

    public string DataPath => System.IO.Path.Combine(Path, "data");

    public ConfigStore WriteConfig(Action<AppConfig> change)
    {
        var config = new AppConfig();
        change(config);
        var store = new ConfigStore(ConfigPath, config);
        store.Save();
        return store;
    }

    /// <summary>
    ///     Appends one Stats.log line for the given local time to that day's file.
    /// </summary>
    public string AppendSample(DateTime timestamp, double speedDown = 55000)
    {
        var sample = new StatsSample { Timestamp = timestamp };
        sample.SetNumber(3, speedDown, 0);
        sample.SetNumber(5, 9.1, 3);
        var path = StatsLogReader.GetFilePath(DataPath, timestamp);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.AppendAllText(path, sample + "\n");
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>
///     Runs the agent through Program's app, and starts the stand-ins.
/// </summary>
internal static class Agent
{
    public const string Password = "secret";
    public const string SiteKey = "right-key";

    public static async Task<(int ExitCode, string Output)> RunAsync(params string[] args) =>
        await RunAsync(new TestConsole(), args);

    public static async Task<(int ExitCode, string Output)> RunAsync(TestConsole console, params string[] args)
    {
        console.Profile.Width = 500;
        AnsiConsole.Console = console;
        var exitCode = await Program.CreateApp().RunAsync(args);
        return (exitCode, console.Output);
    }

    /// <summary>
    ///     A FakeRouter on a free loopback port serving the RouterOutputs folder.
    /// </summary>
    public static FakeRouterServer StartRouter(string? shell = null, string? outputs = null)
    {
        var router = new FakeRouterServer(outputs ?? Path.Combine(AppContext.BaseDirectory, "RouterOutputs"),
            "admin", Password, shell);
        router.Start();
        return router;
    }

    public static void UseRouter(AppConfig config, FakeRouterServer router, string? shell = null)
    {
        config.Router.Host = "127.0.0.1";
        config.Router.Port = router.Port;
        config.Router.Username = "admin";
        config.Router.Password = Password;
        config.Router.ShellCommand = shell;
    }

    /// <summary>
    ///     An UploadSite on a free loopback port; returns the site and its URL.
    /// </summary>
    public static async Task<(IAsyncDisposable Site, string Url)> StartSiteAsync(string storePath)
    {
        var site = UploadSiteServer.Build(["--urls", "http://127.0.0.1:0", "--key", SiteKey, "--store", storePath]);
        await site.StartAsync();
        return (site, site.Urls.First());
    }
}
