/*
 * Loads the installer's window icon and navigation logo from embedded resources, each once and on
 * first use, through Lazy fields. The icon falls back to the system application icon when no
 * resource name ends in "app.ico". A missing logo instead throws InvalidOperationException when
 * NavLogo is first read.
 */
using System.Linq;

namespace SELSAREN.Desktop.Setup;

internal static class BrandingAssets
{
    /// <summary>
    /// With Lazy's default thread-safe mode, an exception thrown by the factory is cached and
    /// rethrown on every later access.
    /// </summary>
    private static readonly Lazy<System.Drawing.Icon> AppIconLazy = new(LoadAppIcon);
    private static readonly Lazy<System.Drawing.Image> NavLogoLazy = new(() => LoadEmbeddedImage("logo-nav.png"));

    public static System.Drawing.Icon AppIcon => AppIconLazy.Value;
    public static System.Drawing.Image NavLogo => NavLogoLazy.Value;

    private static System.Drawing.Icon LoadAppIcon()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Resources are matched by a case-insensitive name suffix, and the first match wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            return System.Drawing.SystemIcons.Application;
        }

        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        return stream is null ? System.Drawing.SystemIcons.Application : new System.Drawing.Icon(stream);
    }

    private static System.Drawing.Image LoadEmbeddedImage(string fileName)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Embedded branding asset not found: {fileName}");

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded branding asset stream not found: {fileName}");
        using var image = System.Drawing.Image.FromStream(stream);

        // Copying into a new Bitmap lets the stream and the decoded image be disposed here. An
        // Image made by FromStream needs its stream kept open for as long as the image lives.
        return new System.Drawing.Bitmap(image);
    }
}
