// Shared by the Windows stand-ins in this folder: where they keep their state on this machine,
// $WINDOWS_STUB_ROOT (default /var/lib/windows-stub).
internal static class WindowsStub
{
    internal static string Root => Environment.GetEnvironmentVariable("WINDOWS_STUB_ROOT") ?? "/var/lib/windows-stub";
}
