/*
 * Tests the agent's status and diagnose commands against a data folder from WriteDataFolder. The
 * folder holds two samples, and its saved upload state marks the older one as sent and records two
 * failed attempts. Each test runs the command through Agent.RunAsync and checks the exit code and
 * the printed lines.
 */
using DSLStatsNg.Core.Upload;

namespace DSLStatsNg.Tests;

public class StatusAndDiagnoseTests
{
    [Fact]
    public async Task StatusShowsTheUploadStatePendingLinesAndTheLastSample()
    {
        using var folder = WriteDataFolder();

        var (exitCode, output) = await Agent.RunAsync("status", "-c", folder.ConfigPath);

        Assert.Equal(0, exitCode);
        Assert.Contains("Failures:      2", output);
        Assert.Contains("Last error:    site down", output);
        // Only the newer sample lies past the saved position, so exactly one line is pending.
        Assert.Contains("Pending:       1 line(s)", output);
        Assert.Matches(@"Recorded:      .* \(5 min ago\)", output);
        // The gap after the slash is expected because the sample sets only the download speed.
        Assert.Contains("Speed:         48000 /  kbps down/up", output);
        Assert.Contains("Service 'dslstats-ng': not installed", output);
    }

    [Fact]
    public async Task DiagnoseShowsTheSamplerStateTheLastSampleAndTheLogTail()
    {
        using var folder = WriteDataFolder();
        var logs = Directory.CreateDirectory(Path.Combine(folder.Path, "logs")).FullName;
        File.WriteAllLines(Path.Combine(logs, "agent-old.log"), ["old line"]);
        // Backdating the old log makes agent-new.log the most recently written file, and that is
        // the file diagnose is expected to tail.
        File.SetLastWriteTimeUtc(Path.Combine(logs, "agent-old.log"), DateTime.UtcNow.AddDays(-1));
        File.WriteAllLines(Path.Combine(logs, "agent-new.log"), Enumerable.Range(1, 20).Select(i => $"log line {i}"));

        var (exitCode, output) = await Agent.RunAsync("diagnose", "-c", folder.ConfigPath);

        Assert.Equal(0, exitCode);
        Assert.Contains("No sampler is running", output);
        Assert.Matches(@"Last sample:   .* \(5 min ago\)", output);
        // A sample that is five minutes old must not be reported as stuck.
        Assert.DoesNotContain("looks stuck", output);
        Assert.Contains("agent-new.log", output);
        Assert.Contains("  log line 6\n", output);
        Assert.Contains("  log line 20", output);
        Assert.DoesNotContain("log line 5\n", output);
    }

    /// <summary>
    ///     Two days of samples, the first day uploaded, and two failed attempts since.
    /// </summary>
    private static TestFolder WriteDataFolder()
    {
        var folder = new TestFolder();
        folder.WriteConfig(_ => { });
        // The sample from three days ago goes to an older file, and that file's path is returned.
        var uploaded = folder.AppendSample(DateTime.Now.AddDays(-3));
        folder.AppendSample(DateTime.Now.AddMinutes(-5), speedDown: 48000);
        var stateStore = UploadStateStore.Load(folder.DataPath);
        // The file is stored relative to the data folder. Position is set to the file's full
        // length, so the file counts as completely uploaded.
        stateStore.State.File = Path.GetRelativePath(folder.DataPath, uploaded);
        stateStore.State.Position = new FileInfo(uploaded).Length;
        stateStore.State.ConsecutiveFailures = 2;
        stateStore.State.LastError = "site down";
        stateStore.Save();
        return folder;
    }
}
