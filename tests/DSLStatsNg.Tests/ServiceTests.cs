/*
 * On Linux only, runs install-service, service-status and uninstall-service with a generated name;
 * other systems return at once and pass. It checks the unit file under /etc/systemd/system, the
 * run command written into it and the status text. systemctl is resolved from the repository's
 * stubs/bin folder by putting that folder first on PATH, with SYSTEMCTL_STUB_DIR inside the test
 * folder. The finally block restores PATH and deletes the unit even when an assertion fails.
 */
namespace DSLStatsNg.Tests;

public class ServiceTests
{
    [Fact]
    public async Task InstallWritesAndStartsTheUnitAndUninstallRemovesIt()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var folder = new TestFolder();
        // The N format gives 32 hex digits. Cutting to 24 characters keeps 10 of them after the
        // 14-character prefix, so repeated runs get distinct unit names.
        var name = $"dslstats-test-{Guid.NewGuid():N}"[..24];
        var unit = $"/etc/systemd/system/{name}.service";
        var path = Environment.GetEnvironmentVariable("PATH");
        // The systemctl stand-in of stubs/bin goes first on PATH.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DSLStatsNg.slnx"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PATH", $"{Path.Combine(root, "stubs", "bin")}:{path}");
        Environment.SetEnvironmentVariable("SYSTEMCTL_STUB_DIR", Path.Combine(folder.Path, "systemctl"));
        try
        {
            var (exitCode, output) = await Agent.RunAsync("install-service", "-c", folder.ConfigPath, "--name", name);
            Assert.Equal(0, exitCode);
            Assert.Contains($"Service '{name}' installed and started", output);
            Assert.True(File.Exists(folder.ConfigPath));
            var text = File.ReadAllText(unit);
            Assert.Contains($" run --config {folder.ConfigPath}", text);
            Assert.Contains("WantedBy=multi-user.target", text);
            // A pid file named after the service in SYSTEMCTL_STUB_DIR is what shows that the
            // service was started.
            Assert.True(File.Exists(Path.Combine(folder.Path, "systemctl", $"{name}.pid")));
            Assert.DoesNotContain("not installed", (await Agent.RunAsync("service-status", "--name", name)).Output);

            (exitCode, output) = await Agent.RunAsync("uninstall-service", "--name", name);
            Assert.Equal(0, exitCode);
            Assert.Contains($"Service '{name}' stopped and removed", output);
            Assert.False(File.Exists(unit));
            // After uninstall, service-status must report the name as not installed, the exact
            // text that was absent before.
            Assert.Contains($"Service '{name}': not installed", (await Agent.RunAsync("service-status", "--name", name)).Output);
        }
        finally
        {
            File.Delete(unit);
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
