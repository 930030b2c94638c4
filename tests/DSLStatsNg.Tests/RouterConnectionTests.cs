namespace DSLStatsNg.Tests;

public class RouterConnectionTests
{
    [Fact]
    public async Task TestConnectionPrintsTheRawAndParsedStatsThroughTheShellCommand()
    {
        // The same shell name is given to the router and to the agent's config, so the stats
        // command is sent only after entering that shell.
        using var router = Agent.StartRouter(shell: "sh");
        using var folder = new TestFolder();
        folder.WriteConfig(config => Agent.UseRouter(config, router, shell: "sh"));

        // --raw adds the unparsed router text under the Raw stats output heading, ahead of the
        // parsed summary lines checked below.
        var (exitCode, output) = await Agent.RunAsync("test", "--connection", "--raw", "--config", folder.ConfigPath);

        Assert.Equal(0, exitCode);
        Assert.Contains("Raw stats output", output);
        Assert.Contains("Total time = 1 days 2 hours", output);
        Assert.Contains("Sync rate:     55000 / 6000 kbps down/up", output);
        Assert.Contains("Max rate:      68004 / 7005 kbps down/up", output);
        Assert.Contains("SNR margin:    9.1 / 12.5 dB down/up", output);
        Assert.Contains("Firmware:      A2pvbH042j.d26r", output);
        Assert.Contains("DSLAM vendor:  BDCM", output);
    }

    [Fact]
    public async Task TestConnectionUsesTheRalinkParserOfTheProfileBesideTheConfig()
    {
        using var router = Agent.StartRouter();
        using var folder = new TestFolder();
        var routers = Directory.CreateDirectory(Path.Combine(folder.Path, "routers")).FullName;
        // The profile gives only an id, a display name and the Ralink family. The config selects
        // it by the id "rt" and sets adslstat as the command prefix, and the output must name the
        // Ralink parser.
        File.WriteAllText(Path.Combine(routers, "ralink.json"), """{ "id": "rt", "displayName": "Ralink", "family": "Ralink" }""");
        folder.WriteConfig(config =>
        {
            Agent.UseRouter(config, router);
            (config.Router.Profile, config.Router.CommandPrefix) = ("rt", "adslstat");
        });

        var (exitCode, output) = await Agent.RunAsync("test", "--connection", "-c", folder.ConfigPath);

        Assert.Equal(0, exitCode);
        Assert.Contains("Parsed (Ralink parser)", output);
        Assert.Contains("Sync rate:     16000 / 1000 kbps down/up", output);
        Assert.Contains("SNR margin:    6.5 / 8 dB down/up", output);
    }

    [Fact]
    public async Task TestConnectionFailsOnARefusedLoginAndOnAClosedPort()
    {
        using var folder = new TestFolder();
        int port;
        // The router is disposed when this block ends, so the second run finds nothing listening.
        // The port number is kept to match the error text.
        using (var router = Agent.StartRouter())
        {
            folder.WriteConfig(config =>
            {
                Agent.UseRouter(config, router);
                config.Router.Password = "wrong";
            });
            // A refused login gives exit code 1 and names the user that was tried, here the
            // default admin.
            var (exitCode, output) = await Agent.RunAsync("test", "--connection", "-c", folder.ConfigPath);
            Assert.Equal(1, exitCode);
            Assert.Contains("refused the login for user 'admin'", output);
            port = router.Port;
        }

        var (closedExitCode, closedOutput) = await Agent.RunAsync("test", "--connection", "-c", folder.ConfigPath);
        Assert.Equal(1, closedExitCode);
        Assert.Contains($"Could not connect to the router at 127.0.0.1:{port}", closedOutput);
    }
}
