/*
 * Runs the interactive setup command end to end against a fake router and a local upload site,
 * feeding scripted keystrokes into a Spectre test console. The keys are consumed strictly in
 * order, so each push must match the next prompt setup asks. The test then checks the exit code,
 * the printed text and the config file setup saved.
 */
using DSLStatsNg.Core.Config;
using Spectre.Console.Testing;

namespace DSLStatsNg.Tests;

public class SetupTests
{
    [Fact]
    public async Task SetupSavesTheAnswersWithTheProfileDefaultsAndRunsTheTests()
    {
        using var router = Agent.StartRouter(shell: "sh");
        using var folder = new TestFolder();
        var (site, url) = await Agent.StartSiteAsync(Path.Combine(folder.Path, "site.log"));
        // The discard keeps the site alive until the test returns; declared after the folder, it
        // is disposed first, before its site.log's folder is deleted.
        await using var _ = site;
        var routers = Directory.CreateDirectory(Path.Combine(folder.Path, "routers")).FullName;
        File.WriteAllText(Path.Combine(routers, "a.json"), """{ "id": "plain", "displayName": "Plain router", "family": "Broadcom" }""");
        // These defaults pre-fill the prompts, which is why plain Enter presses below accept them;
        // the port is absent, so it must be typed.
        File.WriteAllText(Path.Combine(routers, "b.json"), $$"""
            { "id": "vdsl-box", "displayName": "VDSL box", "model": "VB-1", "family": "Broadcom",
              "defaultHost": "127.0.0.1", "defaultUser": "admin", "defaultPassword": "{{Agent.Password}}",
              "secondStage": true, "shellCommand": "sh", "commandPrefix": "xdslcmd" }
            """);
        var console = new TestConsole().Interactive();
        // Router: the second profile, its host, a refused port then the router's, its user and
        // password, its shell command and prefix.
        console.Input.PushKey(ConsoleKey.DownArrow);
        console.Input.PushKey(ConsoleKey.DownArrow);
        console.Input.PushKey(ConsoleKey.Enter);
        console.Input.PushKey(ConsoleKey.Enter);
        console.Input.PushTextWithEnter("abc");
        console.Input.PushTextWithEnter(router.Port.ToString());
        for (var i = 0; i < 5; i++) console.Input.PushKey(ConsoleKey.Enter);
        // Sampling: 30 s, the defaults otherwise.
        console.Input.PushTextWithEnter("30");
        for (var i = 0; i < 4; i++) console.Input.PushKey(ConsoleKey.Enter);
        // Upload: enabled, the site and its key; then the test step, and no service.
        console.Input.PushTextWithEnter("y");
        console.Input.PushTextWithEnter(url);
        console.Input.PushTextWithEnter(Agent.SiteKey);
        console.Input.PushKey(ConsoleKey.Enter);
        console.Input.PushTextWithEnter("n");

        // RunAsync points AnsiConsole at this console and widens it to 500 columns, so output
        // lines are not wrapped and the Contains checks below see them whole.
        var (exitCode, output) = await Agent.RunAsync(console, "setup", "-c", folder.ConfigPath);

        Assert.Equal(0, exitCode);
        Assert.Contains("Plain router", output);
        // This figure can only appear if the test step reached the router through the chosen shell
        // and prefix.
        Assert.Contains("Sync rate:     55000 / 6000 kbps down/up", output);
        Assert.Contains("The site accepted the upload key.", output);
        // Reading the file back checks what setup actually saved, not its in-memory state.
        var config = ConfigStore.Load(folder.ConfigPath).Config;
        Assert.Equal(("vdsl-box", "VB-1", "127.0.0.1", router.Port), (config.Router.Profile, config.Router.Model, config.Router.Host, config.Router.Port));
        Assert.Equal(("admin", Agent.Password, "sh", "xdslcmd"), (config.Router.Username, config.Router.Password, config.Router.ShellCommand, config.Router.CommandPrefix));
        Assert.Equal(30, config.Sampling.IntervalSeconds);
        Assert.Equal((true, url, Agent.SiteKey), (config.Upload.Enabled, config.Upload.Url, config.Upload.UploadKey));
    }
}
