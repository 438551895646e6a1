/// <summary>
/// Stands for the WinForms start-up settings that newer SDKs generate: visual styles, GDI+ text,
/// the PlaceholderText binding that .NET Framework's TextBox lacks, and the change events Mono's
/// data binding follows on view models.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        FrameworkExtensions.RegisterPlaceholderTextBinding();
        PropertyChangedBindingEvents.Register();
    }
}
