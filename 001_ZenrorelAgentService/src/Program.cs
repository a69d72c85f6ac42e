// Windows Agent — Generic Host entry point.
//
// .NET Worker Service hosted as a Windows Service. Wires the configuration, the network
// isolation module and the hosted agent services.
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Zenrorel.Agent.Protocol;

namespace Zenrorel.Agent.Service;

/// <summary>Agent host.</summary>
[SupportedOSPlatform("windows")]
public static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // The service name only matters when the Service Control Manager starts the process. Run
        // from a console, the host runs as a normal process.
        builder.Services.AddWindowsService(options => { options.ServiceName = "ZenrorelAgent"; });

        // Config is read from the fixed default directory before Build. Isolation state is stored
        // under config.DataDirectory, which can be a different directory.
        var config = AgentConfig.Load(Path.Combine(AgentConfig.DefaultDataDirectory, "agent.json"));
        builder.Services.AddSingleton(config);
        // File-persisted isolation state; the network filter keeps the configured
        // gateway host reachable.
        builder.Services.AddSingleton<NetworkIsolation>(sp =>
        {
            // The factory runs on first resolve. As a singleton, every hosted service shares one
            // isolation state and one filter.
            var persistence = new FileIsolationStatePersistence(
                Path.Combine(config.DataDirectory, "isolation"));
            return new NetworkIsolation(new NetshNetworkFilter(config.GatewayHost), persistence);
        });
        builder.Services.AddHostedService<AgentWorker>();
        builder.Services.AddHostedService<AgentUpdates>();

        var host = builder.Build();
        await host.RunAsync();
    }
}
