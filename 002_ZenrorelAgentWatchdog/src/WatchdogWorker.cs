using Microsoft.Extensions.Hosting;
using System.ServiceProcess;

namespace Zenrorel.Agent.Watchdog;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WatchdogWorker : BackgroundService
{
    private const string AgentServiceName = "ZenrorelAgent";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Runs once at startup before any delay; because this call can block up to 30 seconds,
            // checks may be up to 40 seconds apart.
            EnsureAgentRunning();
            await Task.Delay(CheckInterval, stoppingToken);
        }
    }

    private static void EnsureAgentRunning()
    {
        try
        {
            using var service = new ServiceController(AgentServiceName);

            // Reading Status throws InvalidOperationException when the agent isn't installed, and
            // WaitForStatus a TimeoutException when it isn't Running within 30 seconds; the catch
            // below swallows both, so the watchdog keeps checking.
            if (service.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
        catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
        }
    }
}
