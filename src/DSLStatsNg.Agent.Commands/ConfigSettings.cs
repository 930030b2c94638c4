using System.ComponentModel;
using Spectre.Console.Cli;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     Settings shared by every command: the configuration file.
/// </summary>
public class ConfigSettings : CommandSettings
{
    /// <summary>
    ///     The configuration file; without it the machine-wide file is used if it exists, else the
    ///     per-user one.
    /// </summary>
    [CommandOption("-c|--config <PATH>")]
    [Description("Path of the configuration file (config.json).")]
    public string? ConfigPath { get; init; }
}

/// <summary>
///     Settings for <c>setup</c>.
/// </summary>
public sealed class SetupSettings : ConfigSettings
{
    /// <summary>
    ///     Skip the connection and upload test step.
    /// </summary>
    [CommandOption("--no-test")]
    [Description("Do not offer to test the router connection and the upload.")]
    public bool NoTest { get; init; }

    /// <summary>
    ///     Install the background service without asking.
    /// </summary>
    [CommandOption("--install-service")]
    [Description("Install the background service at the end without asking.")]
    public bool InstallService { get; init; }
}
