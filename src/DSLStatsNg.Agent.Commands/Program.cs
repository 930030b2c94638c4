using Spectre.Console.Cli;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     The start of <c>dslstats-agent</c>.
/// </summary>
public static class Program
{
    public static Task<int> Main(string[] args) => CreateApp().RunAsync(args);

    /// <summary>
    ///     The command-line app with every command registered.
    /// </summary>
    public static CommandApp CreateApp()
    {
        var app = new CommandApp();
        app.Configure(config =>
        {
            config.SetApplicationName("dslstats-agent");
            config.AddCommand<SetupCommand>("setup")
                .WithDescription("Interactive wizard: router, sampling and upload settings, tests and the service.");
            config.AddCommand<RunCommand>("run")
                .WithDescription("Run the sampler in the foreground (the service runs this).");
            config.AddCommand<StatusCommand>("status")
                .WithDescription("Show the configuration, the upload state, the last sample and the service.");
            config.AddCommand<DiagnoseCommand>("diagnose")
                .WithDescription("Support snapshot: paths, sampler lock, uploads, recent log and hints.");
            config.AddCommand<TestCommand>("test")
                .WithDescription("Test the router connection and/or the upload to the site.");
            config.AddCommand<UploadNowCommand>("upload")
                .WithDescription("Upload the pending Stats.log lines now.");
            config.AddCommand<InstallServiceCommand>("install-service")
                .WithDescription("Install and start the background service.");
            config.AddCommand<UninstallServiceCommand>("uninstall-service")
                .WithDescription("Stop and remove the background service.");
            config.AddCommand<ServiceStatusCommand>("service-status")
                .WithDescription("Show whether the background service is installed and running.");
        });
        return app;
    }
}
