using System.ComponentModel;
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Engine;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Upload;
using JetBrains.Annotations;
using Spectre.Console.Cli;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     Settings shared by the service commands.
/// </summary>
public sealed class ServiceSettings : ConfigSettings
{
    /// <summary>
    ///     The service name.
    /// </summary>
    [CommandOption("--name <NAME>")]
    [Description("Service name (default dslstats-ng).")]
    public string? Name { get; init; }
}

/// <summary>
///     Installs the background service so the samples keep being collected.
/// </summary>
[UsedImplicitly]
public sealed class InstallServiceCommand : AsyncCommand<ServiceSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, ServiceSettings settings, CancellationToken cancellationToken)
    {
        var store = ConfigStore.Load(settings.ConfigPath);
        // A default configuration is written first when none exists, so the installed service has
        // a file to point at.
        if (!File.Exists(store.ConfigPath))
        {
            store.Save();
            Output.Info($"Created a default configuration at {store.ConfigPath}");
        }

        // A null --name leaves the choice of service name to the helper.
        await CommandHelpers.InstallServiceAsync(store.ConfigPath, settings.Name);
        return 0;
    }
}

/// <summary>
///     Removes the background service (the samples stop being collected).
/// </summary>
[UsedImplicitly]
public sealed class UninstallServiceCommand : AsyncCommand<ServiceSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, ServiceSettings settings, CancellationToken cancellationToken)
    {
        // No configuration is loaded here; only the service name is needed.
        await CommandHelpers.UninstallServiceAsync(settings.Name);
        return 0;
    }
}

/// <summary>
///     Shows whether the background service is installed/running.
/// </summary>
[UsedImplicitly]
public sealed class ServiceStatusCommand : AsyncCommand<ServiceSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, ServiceSettings settings, CancellationToken cancellationToken)
    {
        await CommandHelpers.ShowServiceStatusAsync(settings.Name);
        return 0;
    }
}

/// <summary>
///     Uploads the pending lines of the daily <c>Stats.log</c> right now.
/// </summary>
[UsedImplicitly]
public sealed class UploadNowCommand : AsyncCommand<ConfigSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, ConfigSettings settings, CancellationToken cancellationToken)
    {
        var store = ConfigStore.Load(settings.ConfigPath);
        // Router profiles are loaded without an explicit directory here, unlike in setup.
        var engine = new SamplingEngine(
            store, RouterProfileStore.Load(),
            new StatsUploader(CommandHelpers.UserAgent));
        Output.Info("Uploading any pending Stats.log lines...");

        var result = await engine.UploadPendingAsync(cancellationToken);
        // Null means no upload was attempted: no new lines, uploads disabled, or no key. This
        // still counts as success.
        if (result is null)
        {
            Output.Info("Nothing to upload (no new lines, uploads disabled, or no key configured).");
            return 0;
        }

        if (result.Success)
        {
            Output.Success($"Upload accepted: {result.Imported} imported, {result.Skipped} skipped.");
            return 0;
        }

        // A rejected or failed upload returns exit code 1.
        Output.Error($"Upload failed: {result.Error}");
        return 1;
    }
}
