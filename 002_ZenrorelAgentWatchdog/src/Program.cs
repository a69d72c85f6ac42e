using Microsoft.Extensions.Hosting;

namespace Zenrorel.Agent.Watchdog;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // Takes effect only when started by the Windows service control manager; console runs
        // ignore it.
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "ZenrorelWatchdog";
        });

        builder.Services.AddHostedService<WatchdogWorker>();

        var host = builder.Build();
        await host.RunAsync();
    }
}
