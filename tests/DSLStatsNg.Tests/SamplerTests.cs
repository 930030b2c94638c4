/*
 * Exercises SamplingEngine end to end, along with DeltaTracker and SampleBuilder. The engine cases
 * run against a router on the loopback at a one-second interval and poll until an expected file
 * appears. They then read the first line of the day's Stats.log back through StatsSample.TryParse
 * and compare fields by number. The remaining cases cover two things: FEC counters, not RS
 * corrected counts, drive the upstream FEC delta; and a second engine on the same data folder is
 * refused while the first keeps running through failed reads and prunes old daily folders.
 */
using DSLStatsNg.Core.Engine;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Routers.Parsing;
using DSLStatsNg.Core.Stats;
using DSLStatsNg.Core.Upload;

namespace DSLStatsNg.Tests;

public class SamplerTests
{
    [Fact]
    public async Task TheSamplerWritesAStatsLineAndTheSpectraFromTheRouter()
    {
        using var router = Agent.StartRouter();
        using var folder = new TestFolder();
        var store = folder.WriteConfig(config =>
        {
            Agent.UseRouter(config, router);
            config.Sampling.IntervalSeconds = 1;
            config.Sampling.SampleTones = true;
        });
        // GetFilePath gives today's Stats.log, and the tone logs Bitloading.log and HLog.log are
        // looked for in the same daily folder.
        var statsLog = StatsLogReader.GetFilePath(folder.DataPath, DateTime.Now);
        var bitloading = Path.Combine(Path.GetDirectoryName(statsLog)!, "Bitloading.log");

        // The run stops once HLog.log exists, or after the 20 second limit in RunUntilAsync.
        await RunUntilAsync(new SamplingEngine(store, RouterProfileStore.Load(), new StatsUploader("test")),
            () => File.Exists(Path.Combine(Path.GetDirectoryName(statsLog)!, "HLog.log")));

        Assert.True(StatsSample.TryParse(File.ReadLines(statsLog).First(), out var sample));
        Assert.True((DateTime.Now - sample.Timestamp).Duration() < TimeSpan.FromMinutes(1));
        // These values match the sync rate and SNR margin that test --connection prints for the
        // same router: 55000/6000 kbps and 9.1/12.5 dB.
        Assert.Equal("55000,6000,9.1,12.5", Fields(sample, 3, 4, 5, 6));
        Assert.Equal("3.5,10.2,20.1,0,5.1", Fields(sample, 51, 52, 53, 54, 55));
        Assert.Equal("V2,17a,PTM,15", Fields(sample, 112, 83, 11, 132));
        Assert.EndsWith(",0,5,7", File.ReadLines(bitloading).First());
        // Four fields differ from StatsFields.Count, so TryParse returns false before it looks at
        // the date.
        Assert.False(StatsSample.TryParse("2026-12-14,10:00:00,1,2", out _));
    }

    [Fact]
    public async Task ARalinkProfileSendsItsPrefixAsTheCommandAndUsesTheRalinkParser()
    {
        using var router = Agent.StartRouter();
        using var folder = new TestFolder();
        var routers = Directory.CreateDirectory(Path.Combine(folder.Path, "routers")).FullName;
        File.WriteAllText(Path.Combine(routers, "ralink.json"), """{ "id": "rt", "displayName": "Ralink", "family": "Ralink" }""");
        var store = folder.WriteConfig(config =>
        {
            Agent.UseRouter(config, router);
            (config.Router.Profile, config.Router.CommandPrefix) = ("rt", "adslstat");
            (config.Sampling.IntervalSeconds, config.Sampling.SampleTones) = (1, true);
        });
        var statsLog = StatsLogReader.GetFilePath(folder.DataPath, DateTime.Now);

        // Only Stats.log is waited for here, since this run is expected to write nothing else.
        await RunUntilAsync(new SamplingEngine(store, RouterProfileStore.Load(routers), new StatsUploader("test")),
            () => File.Exists(statsLog));

        Assert.True(StatsSample.TryParse(File.ReadLines(statsLog).First(), out var sample));
        Assert.Equal("16000,1000,6.5,8,18000,ADSL2+", Fields(sample, 3, 4, 5, 6, 9, 125));
        // Even with SampleTones on, the Ralink run leaves Stats.log as the only file in the daily
        // folder.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(statsLog)!));
    }

    [Fact]
    public void FecUpDeltaComesFromTheFecCounterAndNotFromRsCorr()
    {
        var tracker = new DeltaTracker();
        var data = new ParsedRouterData { FecDown = 100, FecUp = 30, RsCorrDown = 5, RsCorrUp = 1000, CrcDown = 2, CrcUp = 1 };
        // The first Apply only records the counters; deltas come from the second call. Traced:
        // FecDown goes from 100 to 110, giving 10. FecUp goes from 30 to 37, giving 7, while
        // RsCorrUp jumps by 1000 and is not used. CrcDown goes from 2 to 4, giving 2.
        tracker.Apply(data);
        (data.FecDown, data.FecUp, data.RsCorrUp, data.CrcDown) = (110, 37, 2000, 4);

        var deltas = tracker.Apply(data);
        var sample = SampleBuilder.Build(data, deltas, DateTime.Now);

        Assert.Equal((10, 7, 2), (deltas.FecDown, deltas.FecUp, deltas.CrcDown));
        // Field 20 receives the CRC down delta, and fields 21 and 47 the FEC down and up deltas:
        // 2, 10 and 7.
        Assert.Equal("2,10,7", Fields(sample, 20, 21, 47));
    }

    [Fact]
    public async Task ASecondSamplerIsRefusedAndAFailedReadDoesNotStopTheFirstNorTheRetention()
    {
        using var folder = new TestFolder();
        // With DataRetentionDays at 2, the folder from three days back must be deleted and the one
        // from two days back kept.
        var old = Directory.CreateDirectory(StatsLogReader.GetDailyFolder(folder.DataPath, DateTime.Today.AddDays(-3)));
        var kept = Directory.CreateDirectory(StatsLogReader.GetDailyFolder(folder.DataPath, DateTime.Today.AddDays(-2)));
        int closedPort;
        // Starting and disposing a router yields a port with nothing listening, so every read of
        // the engine fails.
        using (var router = Agent.StartRouter()) closedPort = router.Port;
        var store = folder.WriteConfig(config =>
        {
            config.Router.Host = "127.0.0.1";
            config.Router.Port = closedPort;
            config.Sampling.IntervalSeconds = 1;
            config.Sampling.DataRetentionDays = 2;
        });
        Assert.False(SamplingEngine.IsSamplerRunning(folder.DataPath));
        using var stop = new CancellationTokenSource();
        var first = new SamplingEngine(store, RouterProfileStore.Load(), new StatsUploader("test")).RunAsync(stop.Token);
        // The wait gives the engine time to attempt a read at the one-second interval and run
        // retention before the checks.
        await Task.Delay(1500);

        Assert.False(first.IsCompleted);
        Assert.False(Directory.Exists(old.FullName));
        Assert.True(Directory.Exists(kept.FullName));
        Assert.True(SamplingEngine.IsSamplerRunning(folder.DataPath));
        var second = new SamplingEngine(store, RouterProfileStore.Load(), new StatsUploader("test"));
        // While the first engine runs, IsSamplerRunning is true for the folder, and a second
        // RunAsync on it throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => second.RunAsync(CancellationToken.None));

        await stop.CancelAsync();
        // Cancelling ends the first run without an exception, and the folder no longer reports a
        // running sampler afterwards.
        await first;
        Assert.False(SamplingEngine.IsSamplerRunning(folder.DataPath));
    }

    /// <summary>
    /// Polls the condition every 50 ms, then always cancels and awaits the run. A run that never
    /// meets the condition therefore ends after 20 seconds instead of hanging, and the asserts that
    /// follow report what is missing.
    /// </summary>
    private static async Task RunUntilAsync(SamplingEngine engine, Func<bool> done)
    {
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var run = engine.RunAsync(stop.Token);
        while (!done() && !stop.IsCancellationRequested) await Task.Delay(50);
        await stop.CancelAsync();
        await run;
    }

    /// <summary>
    /// Joins the given fields with commas in the order asked for; a null field shows as an empty
    /// value.
    /// </summary>
    private static string Fields(StatsSample sample, params int[] numbers) => string.Join(',', numbers.Select(sample.Get));
}
