using System.ComponentModel;
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Routers;
using JetBrains.Annotations;
using Spectre.Console.Cli;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     Settings for <c>test</c>.
/// </summary>
public sealed class TestSettings : ConfigSettings
{
    /// <summary>
    ///     Only test the router connection.
    /// </summary>
    [CommandOption("--connection")]
    [Description("Test only the router connection.")]
    public bool Connection { get; init; }

    /// <summary>
    ///     Only test the upload connection.
    /// </summary>
    [CommandOption("--upload")]
    [Description("Test only the upload connection.")]
    public bool Upload { get; init; }

    /// <summary>
    ///     Also print the raw command output before parsing it.
    /// </summary>
    [CommandOption("--raw")]
    [Description("Print the raw stats output from the router (for diagnosing parsing).")]
    public bool Raw { get; init; }
}

/// <summary>
///     Tests the router connection and/or the upload to the site, with full error details.
/// </summary>
[UsedImplicitly]
public sealed class TestCommand : AsyncCommand<TestSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, TestSettings settings, CancellationToken cancellationToken)
    {
        var store = ConfigStore.Load(settings.ConfigPath);
        var config = store.Config;
        // As in setup, the router profiles sit in a "routers" folder beside the configuration file.
        var profiles = RouterProfileStore.Load(
            Path.Combine(Path.GetDirectoryName(store.ConfigPath) ?? ".", "routers"));
        // With neither flag, or with both, both tests run.
        var both = !settings.Connection && !settings.Upload;
        var ok = true;

        if (both || settings.Connection)
        {
            Output.Heading("Router connection");
            // The plain &= does not short-circuit, so the upload test still runs after a router
            // failure. A single failure is enough to make ok false.
            ok &= await CommandHelpers.TestConnectionAsync(config, profiles, cancellationToken, settings.Raw);
        }

        if (both || settings.Upload)
        {
            Output.Heading("Upload");
            // Disabled uploads only warn and leave the exit code at success.
            if (!config.Upload.Enabled)
            {
                Output.Warning("Uploads are disabled in the configuration.");
            }
            else if (string.IsNullOrWhiteSpace(config.Upload.UploadKey))
            {
                // Uploads are enabled here but have no key, which counts as a failure.
                Output.Warning("No upload key is configured.");
                ok = false;
            }
            else
            {
                // This runs with CancellationToken.None, not the command's token.
                ok &= await CommandHelpers.TestUploadAsync(config, CancellationToken.None);
            }
        }

        // The exit code is 0 only when every test that ran succeeded.
        return ok ? 0 : 1;
    }
}
