// Stand-in for the Windows service control manager's System.ServiceProcess.ServiceController,
// compiled in only when not building on Windows. A service is defined by a file named after it in
// the folder $WINDOWS_STUB_ROOT/services (default /var/lib/windows-stub/services) that holds the
// shell command starting it. Status is Running while the process this program started is alive.
using System.Diagnostics;

namespace System.ServiceProcess;

internal sealed class ServiceController : IDisposable
{
    private static readonly Dictionary<string, Process> Started = new();
    private readonly string _name;

    public ServiceController(string name) => _name = name;

    private string Definition => Path.Combine(WindowsStub.Root, "services", _name);

    public ServiceControllerStatus Status
    {
        get
        {
            if (!File.Exists(Definition))
                throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
            lock (Started)
                return Started.TryGetValue(_name, out var process) && !process.HasExited
                    ? ServiceControllerStatus.Running
                    : ServiceControllerStatus.Stopped;
        }
    }

    public void Start()
    {
        var command = File.ReadAllText(Definition).Trim();
        lock (Started) Started[_name] = Process.Start("/bin/sh", ["-c", command]);
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desiredStatus && DateTime.UtcNow < deadline) Thread.Sleep(250);
    }

    public void Dispose() { }
}
