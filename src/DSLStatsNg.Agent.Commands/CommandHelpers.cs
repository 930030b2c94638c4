using System.ComponentModel;
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Hosting;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Upload;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     The connection, upload and service steps that several commands share.
/// </summary>
public static class CommandHelpers
{
    /// <summary>
    ///     The user agent sent to the statistics site.
    /// </summary>
    public const string UserAgent = "DSLStats NG Agent";

    /// <summary>
    ///     Logs in to the router, reads the statistics and prints what was parsed; with raw the stats
    ///     output is printed first. The configured profile is looked up in profiles, which picks the
    ///     parser. False when the router can't be reached or logged in to, or the output parses to
    ///     nothing.
    /// </summary>
    public static async Task<bool> TestConnectionAsync(
        AppConfig config, RouterProfileStore profiles, CancellationToken cancellationToken, bool raw = false)
    {
        var router = config.Router;
        Output.Info($"Connecting to {router.Host}:{router.Port} (profile: {router.Profile})...");
        try
        {
            var family = RouterReader.ResolveFamily(router, profiles);
            await using var session = await TelnetSession.OpenAsync(router, cancellationToken);
            Output.Success($"Logged in as '{router.Username}'.");
            var data = await RouterReader.ReadAsync(session, router, family, cancellationToken, raw
                ? text =>
                {
                    Output.Heading("Raw stats output");
                    Output.Info(text);
                }
                : null);
            if (data.Status is null && data.ConnectionMode is null && data.SpeedDownKbps is null && data.SnrmDown is null)
            {
                Output.Error("The router's stats output could not be parsed (print it with --raw).");
                return false;
            }

            Output.Heading($"Parsed ({family} parser)");
            Show("Status", data.Status);
            Show("Mode", data.ConnectionMode);
            Show("Profile", data.Profile);
            Show("Sync rate", Pair(data.SpeedDownKbps, data.SpeedUpKbps, "kbps"));
            Show("Max rate", Pair(data.MaxAttainDown, data.MaxAttainUp, "kbps"));
            Show("SNR margin", Pair(data.SnrmDown, data.SnrmUp, "dB"));
            Show("Attenuation", Pair(data.AttnDown, data.AttnUp, "dB"));
            Show("Firmware", data.Firmware);
            Show("DSLAM vendor", data.DslamVendor);
            return true;
        }
        catch (IOException ex)
        {
            Output.Error(ex.Message);
            return false;
        }
    }

    /// <summary>
    ///     Asks the site whether it answers and accepts the upload key, and prints its answer.
    /// </summary>
    public static async Task<bool> TestUploadAsync(AppConfig config, CancellationToken cancellationToken)
    {
        Output.Info($"Checking the upload key with {config.Upload.Url}...");
        var result = await new StatsUploader(UserAgent).CheckAsync(config.Upload, cancellationToken);
        if (result.Success)
        {
            Output.Success($"The site accepted the upload key. {result.Message}".TrimEnd());
            return true;
        }

        Output.Error($"Upload check failed: {result.Error}");
        return false;
    }

    public static Task InstallServiceAsync(string configPath, string? name) =>
        ChangeServiceAsync(name, async manager =>
        {
            await manager.InstallAsync(configPath);
            Output.Success($"Service '{manager.Name}' installed and started (config: {configPath}).");
        });

    public static Task UninstallServiceAsync(string? name) =>
        ChangeServiceAsync(name, async manager =>
        {
            await manager.UninstallAsync();
            Output.Success($"Service '{manager.Name}' stopped and removed.");
        });

    /// <summary>
    ///     Prints the service name and its state; a null name is the default service.
    /// </summary>
    public static async Task ShowServiceStatusAsync(string? name)
    {
        var manager = new ServiceManager(name);
        var text = $"Service '{manager.Name}': ";
        switch (await manager.GetStateAsync())
        {
            case ServiceState.Running:
                Output.Success(text + "running");
                break;
            case ServiceState.Stopped:
                Output.Warning(text + "installed, not running");
                break;
            case ServiceState.NotInstalled:
                Output.Info(text + "not installed");
                break;
            default:
                Output.Warning(text + "state unknown (the service manager did not answer)");
                break;
        }
    }

    private static async Task ChangeServiceAsync(string? name, Func<ServiceManager, Task> change)
    {
        var manager = new ServiceManager(name);
        try
        {
            await change(manager);
        }
        catch (UnauthorizedAccessException)
        {
            Output.Error($"Changing the service '{manager.Name}' needs more rights: run the command as root or administrator.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
        {
            Output.Error(ex.Message);
        }
    }

    private static void Show(string label, object? value)
    {
        if (value is not null) Output.Info($"{label + ":",-15}{value}");
    }

    private static string? Pair(double? down, double? up, string unit) =>
        down is null && up is null ? null : $"{down} / {up} {unit} down/up";
}
