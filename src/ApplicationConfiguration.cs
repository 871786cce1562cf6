/// <summary>
/// Applies process-wide Windows Forms defaults before the UI starts: visual styles, GDI-based text
/// rendering for controls, and system-aware DPI scaling.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // This call throws if a window has already been created, so Initialize must run before the
        // first form is made.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
