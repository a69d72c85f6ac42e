/*
 * Checks that starting the watchdog brings up a stopped agent service, using a stub service script
 * under the root named by WINDOWS_STUB_ROOT.
 */
using Zenrorel.Agent.Watchdog;

namespace Zenrorel.Agent.Tests;

public class WatchdogWorkerTests
{
    [Fact]
    public async Task StartsTheStoppedAgentService()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var pidFile = Path.Combine(root, "agent.pid");
        Directory.CreateDirectory(Path.Combine(root, "services"));
        // The pid is written to a temporary name and then moved, so the test never reads a partial
        // value; exec keeps that pid for the sleeping process.
        File.WriteAllText(Path.Combine(root, "services", "ZenrorelAgent"), $"echo $$ > {pidFile}.new; mv {pidFile}.new {pidFile}; exec sleep 60");
        Environment.SetEnvironmentVariable("WINDOWS_STUB_ROOT", root);

        using var worker = new WatchdogWorker();
        await worker.StartAsync(CancellationToken.None);
        // This polls for the pid file for up to 50 × 100 ms, which is five seconds.
        for (var i = 0; i < 50 && !File.Exists(pidFile); i++) await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);

        using var agent = System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
        // The started process is killed so it does not outlive the test.
        agent.Kill();
    }
}
