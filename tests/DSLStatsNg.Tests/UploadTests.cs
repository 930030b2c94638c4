/*
 * Tests uploading samples to a local site started by Agent.StartSiteAsync, which writes each
 * received line to site.log. The tests use both the upload command and
 * SamplingEngine.UploadPendingAsync. They check that the saved upload state advances only when an
 * upload is accepted. They also check that failures are counted and delay the next attempt, and
 * that uploading carries on across per-day sample files.
 */
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Engine;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Upload;

namespace DSLStatsNg.Tests;

public class UploadTests
{
    [Fact]
    public async Task UploadSendsThePendingLinesOnce()
    {
        using var folder = new TestFolder();
        var (site, url) = await Agent.StartSiteAsync(Path.Combine(folder.Path, "site.log"));
        // The site is disposed when the test ends.
        await using var _ = site;
        folder.WriteConfig(config => EnableUploads(config, url, Agent.SiteKey));
        var day = new DateTime(2026, 12, 14, 10, 0, 0);
        folder.AppendSample(day);
        folder.AppendSample(day.AddMinutes(1));

        var (exitCode, output) = await Agent.RunAsync("upload", "-c", folder.ConfigPath);
        Assert.Equal(0, exitCode);
        Assert.Contains("Upload accepted: 2 imported, 0 skipped.", output);
        // Each imported sample adds one line to the site log.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(folder.Path, "site.log")).Length);

        (exitCode, output) = await Agent.RunAsync("upload", "-c", folder.ConfigPath);
        Assert.Equal(0, exitCode);
        Assert.Contains("Nothing to upload", output);
    }

    [Fact]
    public async Task AFailedUploadKeepsThePositionAndBacksOff()
    {
        using var folder = new TestFolder();
        var (site, url) = await Agent.StartSiteAsync(Path.Combine(folder.Path, "site.log"));
        await using var _ = site;
        // The wrong key makes the site reject the upload.
        var store = folder.WriteConfig(config => EnableUploads(config, url, "wrong-key"));
        folder.AppendSample(new DateTime(2026, 12, 14, 10, 0, 0));
        var engine = new SamplingEngine(store, RouterProfileStore.Load(), new StatsUploader("test"));

        var first = await engine.UploadPendingAsync(CancellationToken.None);
        // The first retry time is read back from disk so it can be compared with the second one.
        var firstRetry = UploadStateStore.Load(folder.DataPath).State.NextAttemptUtc;
        var second = await engine.UploadPendingAsync(CancellationToken.None);

        Assert.False(first!.Success);
        Assert.Equal("The upload key is not valid.", second!.Error);
        var state = UploadStateStore.Load(folder.DataPath).State;
        Assert.Equal(2, state.ConsecutiveFailures);
        Assert.Equal("The upload key is not valid.", state.LastError);
        // No upload was accepted, so the saved position never moved from its start.
        Assert.Null(state.File);
        Assert.Equal(0, state.Position);
        // Back-off grows: after the second failure, the next attempt is more than 50 seconds later
        // than after the first.
        Assert.True(state.NextAttemptUtc - firstRetry > TimeSpan.FromSeconds(50));

        // The engine holds this same store, so its next call uses the corrected key.
        store.Config.Upload.UploadKey = Agent.SiteKey;
        var accepted = await engine.UploadPendingAsync(CancellationToken.None);
        Assert.Equal(1, accepted!.Imported);
        state = UploadStateStore.Load(folder.DataPath).State;
        // A success clears the failure count, the retry time and the error.
        Assert.Equal((0, null, null), (state.ConsecutiveFailures, state.NextAttemptUtc, state.LastError));
    }

    [Fact]
    public async Task UploadMovesOnToTheNextDaysFileAndSkipsHeldSamples()
    {
        using var folder = new TestFolder();
        var (site, url) = await Agent.StartSiteAsync(Path.Combine(folder.Path, "site.log"));
        await using var _ = site;
        var store = folder.WriteConfig(config => EnableUploads(config, url, Agent.SiteKey));
        var engine = new SamplingEngine(store, RouterProfileStore.Load(), new StatsUploader("test"));
        // Starting two minutes before midnight makes the sample three minutes later fall into the
        // next day's file.
        var day = new DateTime(2026, 12, 13, 23, 58, 0);
        folder.AppendSample(day);
        Assert.Equal(1, (await engine.UploadPendingAsync(CancellationToken.None))!.Imported);

        folder.AppendSample(day.AddMinutes(1));
        var nextDay = folder.AppendSample(day.AddMinutes(3));
        // The same date and time again: the site already holds it.
        folder.AppendSample(day.AddMinutes(3), speedDown: 1);
        var result = await engine.UploadPendingAsync(CancellationToken.None);

        // Two lines are new, the 23:59 and 00:01 samples, and the duplicate 00:01 line is counted
        // as skipped.
        Assert.Equal((true, 2, 1), (result!.Success, result.Imported, result.Skipped));
        var state = UploadStateStore.Load(folder.DataPath).State;
        Assert.Equal(Path.GetRelativePath(folder.DataPath, nextDay), state.File);
        // The state now points to the end of the next day's file.
        Assert.Equal(new FileInfo(nextDay).Length, state.Position);
        // When nothing is pending, UploadPendingAsync returns null.
        Assert.Null(await engine.UploadPendingAsync(CancellationToken.None));
    }

    private static void EnableUploads(AppConfig config, string url, string key)
    {
        config.Upload.Enabled = true;
        config.Upload.Url = url;
        config.Upload.UploadKey = key;
    }
}
