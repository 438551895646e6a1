using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SELSAREN.Desktop;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Views;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// The start path: the host AppHost builds resolves what Program asks of it, and with no stored
/// session startup routing lands on the sign-in view.
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class StartTests
{
    [Fact]
    public void Start_without_a_session_routes_to_the_sign_in_view() => DesktopHost.RunOnUiThread(async () =>
    {
        using var host = new DesktopHost();
        await host.Host.StartAsync();
        using var mainForm = host.Get<MainForm>();
        var navigation = host.Get<INavigationService>();
        navigation.Initialize(mainForm.ContentHost);

        await host.Get<IAppStartupService>().InitializeAsync();

        Assert.Equal(typeof(LoginView), navigation.CurrentViewType);
        Assert.True(File.Exists(Path.Combine(host.Root, "data", "FlowDesk-dev", "flowdesk.desktop.db")));
        await host.Host.StopAsync();
    });
}
