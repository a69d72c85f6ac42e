// Host isolation: the device is cut off from the network except for the gateway. The state is
// persisted, so an isolation outlives a restart of the service and is applied again at start.
namespace Zenrorel.Agent.Service;

/// <summary>The firewall that cuts the device off.</summary>
public interface INetworkFilter
{
    void Isolate();
    void Release();
}

/// <summary>Remembers whether the device is isolated.</summary>
public interface IIsolationStatePersistence
{
    bool Load();
    void Save(bool isolated);
}

/// <summary>The device is isolated while the file exists.</summary>
public sealed class FileIsolationStatePersistence : IIsolationStatePersistence
{
    private readonly string _path;

    public FileIsolationStatePersistence(string path) => _path = path;

    public bool Load() => File.Exists(_path);

    public void Save(bool isolated)
    {
        if (!isolated)
        {
            File.Delete(_path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, DateTimeOffset.UtcNow.ToString("o"));
    }
}

/// <summary>The program's isolation module, and the US2 port the response engine isolates through.</summary>
public sealed class NetworkIsolation : IUs2CommandPort
{
    private readonly INetworkFilter _filter;
    private readonly IIsolationStatePersistence _persistence;
    private readonly object _lock = new();

    public NetworkIsolation(INetworkFilter filter, IIsolationStatePersistence persistence)
    {
        _filter = filter;
        _persistence = persistence;
        if (persistence.Load()) TryIsolate();
    }

    public bool IsIsolated { get; private set; }

    public void Isolate()
    {
        lock (_lock)
        {
            _filter.Isolate();
            _persistence.Save(true);
            IsIsolated = true;
        }
    }

    public void Release()
    {
        lock (_lock)
        {
            _filter.Release();
            _persistence.Save(false);
            IsIsolated = false;
        }
    }

    public IsolationOutcome RequestIsolation(IsolationRequest request) =>
        TryIsolate() ? IsolationOutcome.Isolated : IsolationOutcome.Failed;

    /// <summary>A filter that fails (netsh, or the gateway's name not resolving) leaves the device as it was.</summary>
    private bool TryIsolate()
    {
        try
        {
            Isolate();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>The commands "isolate" and "release" over <see cref="NetworkIsolation"/>.</summary>
public sealed class IsolationCommandExecutor : ICommandExecutor
{
    private readonly NetworkIsolation _isolation;

    public IsolationCommandExecutor(NetworkIsolation isolation) => _isolation = isolation;

    public void Execute(string type, System.Text.Json.JsonElement args)
    {
        switch (type)
        {
            case "isolate": _isolation.Isolate(); break;
            case "release": _isolation.Release(); break;
            default: throw new NotSupportedException($"Unsupported command: {type}");
        }
    }
}
