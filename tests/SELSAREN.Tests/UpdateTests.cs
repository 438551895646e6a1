using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Update;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// Self-update as the program runs it: the check asks the platform for a newer release, the
/// installer is downloaded into the profile's Updates folder and must match the release's SHA-512.
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class UpdateTests
{
    [Fact]
    public async Task Check_finds_the_newer_release_and_its_download_passes_the_hash()
    {
        using var host = new DesktopHost();
        var offered = Offer(host);
        var updates = await SignInAsync(host);

        var manifest = (await updates.CheckForUpdatesResultAsync()).Value!;
        var downloaded = await updates.DownloadUpdateAsync(manifest.TargetVersionId!);

        Assert.True(manifest.IsUpdateAvailable);
        Assert.Equal("9.9.0", manifest.TargetVersion);
        Assert.Equal(Path.Combine(host.Root, "data", "FlowDesk-dev", "Updates", "FlowDesk.Desktop.Setup-9.9.0.exe"), downloaded);
        Assert.Equal(File.ReadAllBytes(offered), File.ReadAllBytes(downloaded));
        Assert.True(await updates.VerifyUpdateAsync(downloaded));
        Assert.NotNull(await updates.GetLastCheckUtcAsync());
        // Only a program run from the installed app folder launches the installer.
        Assert.Equal("updates_disabled_for_profile", (await updates.ApplyUpdateAsync(manifest)).Error.Code);
    }

    [Fact]
    public async Task A_download_that_is_not_the_checked_release_fails_the_hash()
    {
        using var host = new DesktopHost();
        var offered = Offer(host);
        var updates = await SignInAsync(host);
        var manifest = (await updates.CheckForUpdatesResultAsync()).Value!;

        File.AppendAllText(offered, "changed after the check");
        var downloaded = await updates.DownloadUpdateAsync(manifest.TargetVersionId!);

        Assert.False(await updates.VerifyUpdateAsync(downloaded));
    }

    /// <summary>Puts an installer in the stand-in's downloads under the name its seed releases as 9.9.0.</summary>
    private static string Offer(DesktopHost host)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(host.Root, "downloads")).FullName, "FlowDesk.Desktop.Setup-9.9.0.exe");
        File.WriteAllText(path, "installer " + Guid.NewGuid());
        return path;
    }

    private static async Task<IDesktopUpdateService> SignInAsync(DesktopHost host)
    {
        var login = await host.Get<IAuthenticationService>().LoginAsync("agent@flowdesk.test", "Passw0rd!");
        await host.Get<ISessionService>().ApplyAuthenticationAsync(login.Value!, "agent@flowdesk.test");
        return host.Get<IDesktopUpdateService>();
    }
}
