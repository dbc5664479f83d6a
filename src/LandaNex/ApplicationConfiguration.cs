using System.Windows.Forms;

namespace LandaNex;

/// <summary>
/// The application's WinForms start-up settings (the net48 counterpart of the class that
/// .NET 6+ generates). DPI awareness is set in App.config.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This must run before any window exists; WinForms throws once one has been created.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
