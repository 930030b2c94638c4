using System.Globalization;
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Engine;
using DSLStatsNg.Core.Hosting;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Upload;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using Spectre.Console.Cli;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     The sampler: runs the sampling loop until Ctrl+C or the service manager stops it. Logs go to
///     the console and to a daily file in the log folder.
/// </summary>
[UsedImplicitly]
public sealed class RunCommand : AsyncCommand<ConfigSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, ConfigSettings settings, CancellationToken cancellationToken)
    {
        ConfigStore store;
        using (var startupLogging = LoggerFactory.Create(logging => logging.AddSimpleConsole()))
        {
            store = ConfigStore.Load(settings.ConfigPath, startupLogging.CreateLogger<ConfigStore>());
        }

        // As in setup, the router profiles sit in a "routers" folder beside the configuration file.
        var profiles = RouterProfileStore.Load(
            Path.Combine(Path.GetDirectoryName(store.ConfigPath) ?? ".", "routers"));
        Directory.CreateDirectory(store.LogDirectory);
        using var host = Host.CreateDefaultBuilder()
            .UseWindowsService(options => options.ServiceName = ServiceManager.DefaultName)
            .ConfigureLogging(logging => logging.AddFile(
                Path.Combine(store.LogDirectory, "agent-{0:yyyy-MM-dd}.log"),
                options =>
                {
                    options.Append = true;
                    options.FormatLogFileName = name => string.Format(CultureInfo.InvariantCulture, name, DateTime.Now);
                }))
            .Build();
        var engine = new SamplingEngine(store, profiles, new StatsUploader(CommandHelpers.UserAgent),
            host.Services.GetRequiredService<ILogger<SamplingEngine>>());

        await host.StartAsync(cancellationToken);
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        try
        {
            await engine.RunAsync(stopping.Token);
            return 0;
        }
        catch (InvalidOperationException ex)
        {
            Output.Error(ex.Message);
            return 1;
        }
        finally
        {
            await host.StopAsync(CancellationToken.None);
        }
    }
}
