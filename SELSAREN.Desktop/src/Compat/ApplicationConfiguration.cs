/// <summary>
/// Stands for the WinForms start-up settings that newer SDKs generate: visual styles, GDI+ text,
/// the PlaceholderText binding that .NET Framework's TextBox lacks, bindings that follow property
/// changes under Mono, and the ComboBox SelectedItem change event that Mono's binding listens for.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        FrameworkExtensions.RegisterPlaceholderTextBinding();
        PropertyChangedBindings.Register();
        ComboBoxSelectedItemBinding.Register();
    }
}
