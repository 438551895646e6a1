/// <summary>
/// Stands for the WinForms start-up settings that newer SDKs generate: visual styles and GDI+ text.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
