/*
 * Prints a summary of the configuration at the given path, the upload state with any pending
 * backlog, the newest Stats.log sample and the background service status, in that order. It reads
 * the same data-folder files as the diagnose command but adds line speed and SNR from the last
 * sample, and always returns 0.
 */
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Stats;
using DSLStatsNg.Core.Upload;
using JetBrains.Annotations;
using Spectre.Console.Cli;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     Shows the configuration, the sampler/service state and the upload state.
/// </summary>
[UsedImplicitly]
public sealed class StatusCommand : AsyncCommand<ConfigSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, ConfigSettings settings, CancellationToken cancellationToken)
    {
        var store = ConfigStore.Load(settings.ConfigPath);
        var config = store.Config;

        Output.Heading("Configuration");
        Output.Info($"Config file:   {store.ConfigPath}");
        Output.Info($"Router:        {config.Router.Host}:{config.Router.Port} (profile: {config.Router.Profile})");
        Output.Info($"Sample rate:   {config.Sampling.IntervalSeconds} s");
        Output.Info($"Data folder:   {store.DataDirectory}");
        Output.Info($"Upload:        {(config.Upload.Enabled ? "enabled" : "disabled")} -> {config.Upload.Url}");
        Output.Info($"Upload key:    {(string.IsNullOrWhiteSpace(config.Upload.UploadKey) ? "not set" : "set")}");

        Output.Heading("Upload state");
        var state = UploadStateStore.Load(store.DataDirectory).State;
        // A missing last-success time prints as never; stored UTC times are converted to local
        // time for display.
        Output.Info($"Last success:  {state.LastSuccessUtc?.ToLocalTime().ToString("g") ?? "never"}");
        Output.Info($"Failures:      {state.ConsecutiveFailures}");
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

        // Printed only when the pending result exists and counts more than zero bytes.
        if (Diagnostics.GetPending(store.DataDirectory, state) is { Bytes: > 0 } pending)
        {
            Output.Warning($"Pending:       {pending.Lines} line(s), {pending.Bytes:N0} bytes not yet uploaded");
        }

        Output.Heading("Last sample");
        var latest = Diagnostics.GetLatestStatsLog(store.DataDirectory);
        string? lastLine = latest is null ? null : Diagnostics.GetLastLine(latest);
        if (latest is not null && lastLine is not null && StatsSample.TryParse(lastLine, out var sample))
        {
            // A negative age means the sample timestamp is ahead of the local clock, so it is
            // labelled in the future.
            var ago = DateTime.Now - sample.Timestamp;
            Output.Info(
                $"Recorded:      {sample.Timestamp:g} ({(ago >= TimeSpan.Zero ? Diagnostics.Humanize(ago) + " ago" : "in the future")})");
            // Fields 3 and 4 of the parsed sample are shown as down/up speed and fields 5 and 6 as
            // down/up SNR.
            Output.Info($"Speed:         {sample.Get(3)} / {sample.Get(4)} kbps down/up");
            Output.Info($"SNR:           {sample.Get(5)} / {sample.Get(6)} dB");
            Output.Info($"File:          {latest}");
        }
        else
        {
            Output.Info("No Stats.log has been written yet.");
        }

        Output.Heading("Service");
        // Passes no service name, as the service commands do when --name is omitted.
        await CommandHelpers.ShowServiceStatusAsync(null);

        return 0;
    }
}
