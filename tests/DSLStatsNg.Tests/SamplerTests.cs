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
        var engine = new SamplingEngine(store, RouterProfileStore.Load(), new StatsUploader("test"));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var run = engine.RunAsync(stop.Token);
        var statsLog = StatsLogReader.GetFilePath(folder.DataPath, DateTime.Now);
        var bitloading = Path.Combine(Path.GetDirectoryName(statsLog)!, "Bitloading.log");
        while (!File.Exists(Path.Combine(Path.GetDirectoryName(statsLog)!, "HLog.log")) && !stop.IsCancellationRequested)
            await Task.Delay(50);
        await stop.CancelAsync();
        await run;

        Assert.True(StatsSample.TryParse(File.ReadLines(statsLog).First(), out var sample));
        Assert.True((DateTime.Now - sample.Timestamp).Duration() < TimeSpan.FromMinutes(1));
        Assert.Equal("55000,6000,9.1,12.5", Fields(sample, 3, 4, 5, 6));
        Assert.Equal("3.5,10.2,20.1,0,5.1", Fields(sample, 51, 52, 53, 54, 55));
        Assert.Equal("V2,17a,PTM,15", Fields(sample, 112, 83, 11, 132));
        Assert.EndsWith(",0,5,7", File.ReadLines(bitloading).First());
        Assert.False(StatsSample.TryParse("2026-12-14,10:00:00,1,2", out _));
    }

    [Fact]
    public void FecUpDeltaComesFromTheFecCounterAndNotFromRsCorr()
    {
        var tracker = new DeltaTracker();
        var data = new ParsedRouterData { FecDown = 100, FecUp = 30, RsCorrDown = 5, RsCorrUp = 1000, CrcDown = 2, CrcUp = 1 };
        tracker.Apply(data);
        (data.FecDown, data.FecUp, data.RsCorrUp, data.CrcDown) = (110, 37, 2000, 4);

        var deltas = tracker.Apply(data);
        var sample = SampleBuilder.Build(data, deltas, DateTime.Now);

        Assert.Equal((10, 7, 2), (deltas.FecDown, deltas.FecUp, deltas.CrcDown));
        Assert.Equal("2,10,7", Fields(sample, 20, 21, 47));
    }

    [Fact]
    public async Task ASecondSamplerOnTheSameFolderIsRefusedAndAFailedReadDoesNotStopTheFirst()
    {
        using var folder = new TestFolder();
        int closedPort;
        using (var router = Agent.StartRouter()) closedPort = router.Port;
        var store = folder.WriteConfig(config =>
        {
            config.Router.Host = "127.0.0.1";
            config.Router.Port = closedPort;
            config.Sampling.IntervalSeconds = 1;
        });
        Assert.False(SamplingEngine.IsSamplerRunning(folder.DataPath));
        using var stop = new CancellationTokenSource();
        var first = new SamplingEngine(store, RouterProfileStore.Load(), new StatsUploader("test")).RunAsync(stop.Token);
        await Task.Delay(1500);

        Assert.False(first.IsCompleted);
        Assert.True(SamplingEngine.IsSamplerRunning(folder.DataPath));
        var second = new SamplingEngine(store, RouterProfileStore.Load(), new StatsUploader("test"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => second.RunAsync(CancellationToken.None));

        await stop.CancelAsync();
        await first;
        Assert.False(SamplingEngine.IsSamplerRunning(folder.DataPath));
    }

    private static string Fields(StatsSample sample, params int[] numbers) => string.Join(',', numbers.Select(sample.Get));
}
