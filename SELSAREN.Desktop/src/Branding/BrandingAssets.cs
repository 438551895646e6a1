/*
 * Loads the application icon and two logo images from resources embedded in the running assembly,
 * each on first access through a Lazy, so later reads return the same instance. A resource is
 * found by the first manifest name ending with the given file name, ignoring case. A missing icon
 * falls back to the system application icon, but a missing logo throws InvalidOperationException.
 */
using System.Drawing;
using System.Reflection;

namespace SELSAREN.Desktop.Branding;

internal static class BrandingAssets
{
    /// <summary>
    /// A Lazy built from a factory runs it once even under concurrent first access, and it caches a
    /// factory exception, so a missing logo keeps throwing on every read.
    /// </summary>
    private static readonly Lazy<Icon> AppIconLazy = new(LoadAppIcon);
    private static readonly Lazy<Image> NavLogoLazy = new(
        () => LoadEmbeddedImage("logo-nav.png"));
    private static readonly Lazy<Image> LargeLogoLazy = new(
        () => LoadEmbeddedImage("logo-lg.png"));

    public static Icon AppIcon => AppIconLazy.Value;

    public static Image NavLogo => NavLogoLazy.Value;

    public static Image LargeLogo => LargeLogoLazy.Value;

    private static Icon LoadAppIcon()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
            return SystemIcons.Application;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    private static Image LoadEmbeddedImage(string fileName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                $"Embedded branding asset not found: {fileName}");

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded branding asset stream not found: {fileName}");
        using var image = Image.FromStream(stream);
        // Copying into a new Bitmap lets both the stream and the decoded image be disposed here,
        // since an image from FromStream needs its stream kept open.
        return new Bitmap(image);
    }
}
