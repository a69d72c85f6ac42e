using System.Diagnostics;
using System.Net;

namespace Zenrorel.Agent.Service;

/// <summary>
/// Windows Firewall through netsh advfirewall: isolation blocks all traffic in and out, with one
/// allow rule that keeps the gateway's addresses reachable. A netsh that fails throws.
/// </summary>
public sealed class NetshNetworkFilter : INetworkFilter
{
    private const string GatewayRule = "ZenrorelIsolationGateway";
    private readonly string _gatewayHost;

    public NetshNetworkFilter(string gatewayHost) => _gatewayHost = gatewayHost;

    public void Isolate()
    {
        var gateway = string.Join(',', Dns.GetHostAddresses(_gatewayHost).Select(a => a.ToString()));
        Netsh($"advfirewall firewall add rule name={GatewayRule} dir=out action=allow remoteip={gateway}");
        Netsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
    }

    public void Release()
    {
        Netsh("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
        Netsh($"advfirewall firewall delete rule name={GatewayRule}", mustSucceed: false);
    }

    private static void Netsh(string arguments, bool mustSucceed = true)
    {
        using var netsh = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true })!;
        netsh.WaitForExit();
        if (mustSucceed && netsh.ExitCode != 0)
            throw new InvalidOperationException($"netsh {arguments} failed with exit code {netsh.ExitCode}");
    }
}
