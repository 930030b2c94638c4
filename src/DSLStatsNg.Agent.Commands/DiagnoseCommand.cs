/*
 * Prints a one-screen support snapshot built from the configuration at the given path. It covers
 * the resolved paths, whether the data folder lock shows a running sampler, and the age of the
 * newest Stats.log sample. It also shows the upload state and pending backlog, the tail of the
 * newest log file, and some follow-up commands. Every section only reads files from the store's
 * data or log folders and writes to the console, and the command always returns 0.
 */
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Engine;
using DSLStatsNg.Core.Stats;
using DSLStatsNg.Core.Upload;
using JetBrains.Annotations;
using Spectre.Console.Cli;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     Support snapshot: everything useful when asking for help, in one screen.
/// </summary>
[UsedImplicitly]
public sealed class DiagnoseCommand : AsyncCommand<ConfigSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, ConfigSettings settings, CancellationToken cancellationToken)
    {
        var store = ConfigStore.Load(settings.ConfigPath);
        var config = store.Config;

        Output.Heading("Paths");
        Output.Info($"Config file:   {store.ConfigPath}");
        Output.Info($"Data folder:   {store.DataDirectory}");
        Output.Info($"Log folder:    {store.LogDirectory}");

        Output.Heading("Sampler");
        // The sampler result is kept because the staleness warning below applies only while a
        // sampler holds the lock; an old sample with no sampler is already explained by this
        // warning.
        var sampling = SamplingEngine.IsSamplerRunning(store.DataDirectory);
        if (sampling)
        {
            Output.Success("A sampler is running (the data folder lock is held).");
        }
        else
        {
            Output.Warning(
                "No sampler is running (the data folder lock is free). Start the service or run 'dslstats-agent run'.");
        }

        var latest = Diagnostics.GetLatestStatsLog(store.DataDirectory);
        string? lastLine = latest is null ? null : Diagnostics.GetLastLine(latest);
        if (latest is not null && lastLine is not null && StatsSample.TryParse(lastLine, out var sample))
        {
            // The sample timestamp is compared with local time; a negative span means the
            // timestamp is ahead of this clock and is shown as "in the future" instead of a
            // humanized negative age.
            var ago = DateTime.Now - sample.Timestamp;
            var agoText = ago >= TimeSpan.Zero ? Diagnostics.Humanize(ago) + " ago" : "in the future";
            Output.Info($"Last sample:   {sample.Timestamp:g} ({agoText})");
            Output.Info($"Stats.log:     {latest}");
            // A sample counts as stale after twice the sampling interval, but never under 120
            // seconds: an interval of 30 s gives 120 s, while 300 s gives 600 s.
            var freshness = TimeSpan.FromSeconds(Math.Max(120, config.Sampling.IntervalSeconds * 2));
            if (sampling && ago > freshness)
            {
                Output.Warning(
                    $"No sample for {Diagnostics.Humanize(ago)} - the sampler looks stuck on the router or its data folder.");
            }
        }
        else
        {
            Output.Warning("No Stats.log sample found yet (the sampler may never have completed a poll).");
        }

        Output.Heading("Uploads");
        var state = UploadStateStore.Load(store.DataDirectory).State;
        Output.Info($"Enabled:       {config.Upload.Enabled}");
        Output.Info($"URL:           {config.Upload.Url}");
        Output.Info($"Upload key:    {(string.IsNullOrWhiteSpace(config.Upload.UploadKey) ? "not set" : "set")}");
        Output.Info($"Last success:  {state.LastSuccessUtc?.ToLocalTime().ToString("g") ?? "never"}");
        Output.Info($"Failures:      {state.ConsecutiveFailures}");
        // The property pattern binds the next-attempt time only when one is recorded; a time
        // already reached prints as due now.
        if (state.NextAttemptUtc is { } next)
        {
            var wait = next - DateTime.UtcNow;
            Output.Info(wait > TimeSpan.Zero
                ? $"Next attempt:  {next.ToLocalTime():g} (in {Diagnostics.Humanize(wait)})"
                : $"Next attempt:  {next.ToLocalTime():g} (due now)");
        }

        if (!string.IsNullOrEmpty(state.LastError))
        {
            Output.Warning($"Last error:    {state.LastError}");
        }

        // Shown only when the pending result is not null and has at least one byte waiting.
        if (Diagnostics.GetPending(store.DataDirectory, state) is { Bytes: > 0 } pending)
        {
            Output.Warning($"Pending:       {pending.Lines} line(s), {pending.Bytes:N0} bytes waiting to upload");
        }

        Output.Heading("Recent log");
        var file = Diagnostics.GetNewestLogFile(store.LogDirectory);
        if (file is null)
        {
            Output.Info("No log files found.");
        }
        else
        {
            Output.Info(file);
            // Only the last 15 lines of the newest log file are printed, each indented under its
            // path.
            foreach (var line in Diagnostics.Tail(file, 15))
            {
                Output.Info($"  {line}");
            }
        }

        Output.Heading("Try this");
        Output.Info("dslstats-agent test --connection    # is the router reachable now?");
        Output.Info("dslstats-agent test --upload        # is the site's API reachable?");
        Output.Info("dslstats-agent upload               # flush any pending lines now");
        Output.Info("journalctl -u dslstats-ng -n 100 --no-pager    # Linux service log");

        return 0;
    }
}
