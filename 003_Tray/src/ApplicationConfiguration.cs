/*
 * Turns on visual styles, GDI+ text rendering by default, and system-aware DPI scaling for the
 * WinForms process.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
