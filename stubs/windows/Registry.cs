// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled in only
// when not building on Windows. HKEY_LOCAL_MACHINE is the folder tree
// $WINDOWS_STUB_ROOT/registry/HKEY_LOCAL_MACHINE: a key is a folder, a string value a file holding it.
namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey LocalMachine => new(Path.Combine(WindowsStub.Root, "registry", "HKEY_LOCAL_MACHINE"));
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _folder;

    internal RegistryKey(string folder) => _folder = folder;

    public RegistryKey? OpenSubKey(string name)
    {
        var folder = Path.Combine(_folder, name.Replace('\\', '/'));
        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    public object? GetValue(string name)
    {
        var file = Path.Combine(_folder, name);
        return File.Exists(file) ? File.ReadAllText(file).TrimEnd('\n') : null;
    }

    public void Dispose() { }
}
