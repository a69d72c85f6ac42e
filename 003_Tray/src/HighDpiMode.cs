// .NET Framework 4.8 lacks Application.SetHighDpiMode; on Windows it makes the process DPI aware.
#if NETFRAMEWORK
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

internal enum HighDpiMode { SystemAware = 1 }

internal static class HighDpiModeExtensions
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }
}
#endif
