/*
 * Walks the user through router, sampling and upload settings, writing each answer straight into
 * the loaded configuration object and offering the current values as defaults, so re-running it
 * keeps earlier choices. Router profiles come from a routers folder beside the configuration file
 * and supply fallbacks when one is picked. The configuration is saved before the optional
 * connection and upload tests and the optional service install, so the service is installed
 * against a file that already holds the answers. It always returns 0, whatever the tests report.
 */
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Routers;
using JetBrains.Annotations;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     Interactive wizard: asks for the router, sampling and upload details, saves the configuration,
///     optionally tests the router connection and the upload, and optionally installs the service.
/// </summary>
[UsedImplicitly]
public sealed class SetupCommand : AsyncCommand<SetupSettings>
{
    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(
        CommandContext context, SetupSettings settings, CancellationToken cancellationToken)
    {
        var store = ConfigStore.Load(settings.ConfigPath);
        var config = store.Config;
        // When the configuration path has no directory part, the routers folder is looked up under
        // the current directory.
        var profileStore = RouterProfileStore.Load(
            Path.Combine(Path.GetDirectoryName(store.ConfigPath) ?? ".", "routers"));

        AnsiConsole.Write(new FigletText("DSLStats NG").Color(Color.Blue));
        Output.Info("This wizard configures the router connection and the upload to DSLWebStatsOnline.");
        Output.Info($"Configuration file: {store.ConfigPath}");

        Output.Heading("Router");
        // The auto-detect entry is always listed first; picking it leaves the profile null, and
        // every later default then falls back to the existing configuration or built-in values.
        const string AutoDetect = "Auto-detect / other (Broadcom CLI)";
        var choices = new List<string>
        {
            AutoDetect
        };
        choices.AddRange(profileStore.Routers.Select(profile => profile.DisplayName));
        var selected = AnsiConsole.Prompt(new SelectionPrompt<string>()
            .Title("Select your [green]router model[/]:")
            .PageSize(15)
            .AddChoices(choices));
        RouterProfile? profile = null;
        if (selected != AutoDetect)
        {
            // The profile is found again by display name, so if two profiles share a name the
            // first one wins.
            profile = profileStore.Routers.First(p => p.DisplayName == selected);
        }

        // With no profile the stored profile id becomes "auto" and the model is cleared.
        config.Router.Profile = profile?.Id ?? "auto";
        config.Router.Model = profile?.Model;
        config.Router.Host = AnsiConsole.Prompt(new TextPrompt<string>("Router IP address:")
            .DefaultValue(config.Router.Host == "192.168.1.1" ? profile?.DefaultHost ?? "192.168.1.1" : config.Router.Host));
        config.Router.Port = AnsiConsole.Prompt(new TextPrompt<int>("Telnet port:")
            .DefaultValue(config.Router.Port));
        config.Router.Username = AnsiConsole.Prompt(new TextPrompt<string>("Username:")
            .DefaultValue(config.Router.Username ?? profile?.DefaultUser ?? "admin")
            .AllowEmpty());
        // A blank password keeps the stored one; only when none is stored is the profile's default
        // password used, and with no profile the stored value is left as it was.
        var password = AnsiConsole.Prompt(new TextPrompt<string>("Password (leave blank to keep the current one):")
            .Secret()
            .AllowEmpty());
        if (!string.IsNullOrEmpty(password))
        {
            config.Router.Password = password;
        }
        else if (string.IsNullOrEmpty(config.Router.Password))
        {
            config.Router.Password = profile?.DefaultPassword ?? config.Router.Password;
        }

        // The yes/no default comes from the profile's second-stage flag when it has one, otherwise
        // from whether a shell command is already configured.
        var shellCommandPrompt = new ConfirmationPrompt("Does the router need a shell command (e.g. 'sh') after login?")
        {
            DefaultValue =
                profile?.SecondStage ??
                !string.IsNullOrWhiteSpace(config.Router.ShellCommand)
        };
        if (AnsiConsole.Prompt(shellCommandPrompt))
        {
            config.Router.ShellCommand = AnsiConsole.Prompt(new TextPrompt<string>("Shell command:")
                .DefaultValue(config.Router.ShellCommand ?? profile?.ShellCommand ?? "sh"));
        }
        else
        {
            // Answering no clears any stored shell command.
            config.Router.ShellCommand = null;
        }

        config.Router.CommandPrefix = AnsiConsole.Prompt(
            new TextPrompt<string>("DSL command (xdslcmd, adslctl, xdsl, ...):")
                .DefaultValue(config.Router.CommandPrefix ?? profile?.CommandPrefix ?? "xdslcmd"));

        Output.Heading("Sampling");
        config.Sampling.IntervalSeconds = AnsiConsole.Prompt(new TextPrompt<int>(
                "Sample interval in seconds (60 is required for online uploads):")
            .DefaultValue(config.Sampling.IntervalSeconds));
        config.Sampling.DataDirectory = AnsiConsole.Prompt(new TextPrompt<string>(
                "Data directory (Stats.log files):")
            .DefaultValue(config.Sampling.DataDirectory));
        config.Sampling.SaveData = AnsiConsole.Prompt(new ConfirmationPrompt(
            "Save data to the local Stats.log store?")
        {
            DefaultValue = config.Sampling.SaveData
        });
        config.Sampling.SampleTones = AnsiConsole.Prompt(new ConfirmationPrompt(
            "Capture spectrum data (bitloading, SNR per tone, QLN, HLog) periodically?")
        {
            DefaultValue = config.Sampling.SampleTones
        });
        // The spectrum interval is asked only when capture is on; otherwise the stored interval is
        // left untouched.
        if (config.Sampling.SampleTones)
        {
            config.Sampling.ToneIntervalMinutes = AnsiConsole.Prompt(new TextPrompt<int>(
                    "Spectrum capture interval in minutes:")
                .DefaultValue(config.Sampling.ToneIntervalMinutes));
        }

        config.Sampling.DataRetentionDays = AnsiConsole.Prompt(new TextPrompt<int>(
                "Keep local Stats.log data for how many days? (0 = keep forever):")
            .DefaultValue(config.Sampling.DataRetentionDays));

        Output.Heading("Upload to DSLWebStatsOnline");
        config.Upload.Enabled = AnsiConsole.Prompt(new ConfirmationPrompt(
            "Upload statistics to DSLWebStatsOnline?")
        {
            DefaultValue = config.Upload.Enabled
        });
        // URL and key are prompted only when uploads are on, and a blank key keeps the stored one,
        // so disabling uploads keeps both values.
        if (config.Upload.Enabled)
        {
            config.Upload.Url = AnsiConsole.Prompt(new TextPrompt<string>("Site URL:")
                .DefaultValue(config.Upload.Url));
            var uploadKey = AnsiConsole.Prompt(new TextPrompt<string>(
                    "Upload key (from the site's Upload setup page; blank keeps the current one):")
                .Secret()
                .AllowEmpty());
            if (!string.IsNullOrEmpty(uploadKey))
            {
                config.Upload.UploadKey = uploadKey;
            }
        }

        if (config.Upload.Enabled && !config.Sampling.SaveData)
        {
            Output.Info(
                "The daily Stats.log will still be written while uploads are enabled — it is the uploader's buffer.");
        }

        store.Save();
        Output.Success($"Configuration saved to {store.ConfigPath}");

        // NoTest skips the test prompt entirely.
        if (!settings.NoTest)
        {
            Output.Heading("Test");
            var testPrompt = new ConfirmationPrompt("Test the router connection and the upload now?")
            {
                DefaultValue = true
            };
            if (AnsiConsole.Prompt(testPrompt))
            {
                // Both tests get CancellationToken.None rather than the command's token, and their
                // results are not checked.
                await CommandHelpers.TestConnectionAsync(config, profileStore, CancellationToken.None)
                    .ConfigureAwait(false);
                // The upload test is skipped when uploads are off or no key is set.
                if (config.Upload.Enabled && !string.IsNullOrWhiteSpace(config.Upload.UploadKey))
                {
                    await CommandHelpers.TestUploadAsync(config, CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
        }

        Output.Heading("Background service");
        // With the install option set, the prompt is never shown because the condition
        // short-circuits.
        if (settings.InstallService || AnsiConsole.Prompt(new ConfirmationPrompt(
                "Install DSLStats NG as a service so it starts automatically at boot?")
            {
                DefaultValue = false
            }))
        {
            await CommandHelpers.InstallServiceAsync(store.ConfigPath, null)
                .ConfigureAwait(false);
        }

        return 0;
    }
}
