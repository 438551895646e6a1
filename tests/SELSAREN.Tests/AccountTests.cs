using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SELSAREN.Desktop;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Licensing;
using SELSAREN.Desktop.Services.WhatsApp;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Results;
using SELSAREN.Tests.Support;

namespace SELSAREN.Tests;

/// <summary>
/// The account jobs (sign in, e-mail verification, password reset, session restore, device
/// registration, licence, heartbeat, routing) from the program's start against the stand-in.
/// </summary>
[Collection(DesktopHostCollection.Name)]
public sealed class AccountTests
{
    private const string Agent = "agent@flowdesk.test";
    private const string Password = "Passw0rd!";

    [Fact]
    public void Sign_in_validates_the_email_first_shows_the_servers_refusal_then_goes_on() => Run(async (host, navigation) =>
    {
        var tokens = host.Get<ISecureTokenStore>();
        // An empty address puts the error on EmailError while ErrorMessage, which carries the
        // server's refusal in the next step, stays null.
        var empty = await SignInAsync(host, string.Empty);
        Assert.Equal(("Email is required.", null), (empty.EmailError, empty.ErrorMessage));

        Assert.Equal("Invalid email or password.", (await SignInAsync(host, Agent, "wrong-password")).ErrorMessage);
        // A refused sign-in must leave no refresh token behind, so a later start cannot restore a
        // session.
        Assert.Null(tokens.GetRefreshToken());

        Assert.Null((await SignInAsync(host, Agent)).ErrorMessage);
        Assert.NotNull(tokens.GetRefreshToken());
        // A successful sign-in is routed to WhatsApp API onboarding rather than the shell, because
        // onboarding comes before everything else in startup routing.
        Assert.Equal(typeof(WhatsAppApiOnboardingView), navigation.CurrentViewType);
    });

    [Fact]
    public void Unverified_user_resends_and_verifies_with_the_mailed_code() => Run(async (host, navigation) =>
    {
        const string email = "new@flowdesk.test";
        // This address signs in unverified, and routing goes to VerifyEmailView instead of
        // reporting a failure.
        await SignInAsync(host, email);
        Assert.Equal(typeof(VerifyEmailView), navigation.CurrentViewType);

        var verify = host.Get<VerifyEmailViewModel>();
        // ApplyParameter hands the address over the way navigation passes a parameter to the view.
        verify.ApplyParameter(email);
        await verify.ResendCommand.ExecuteAsync(null);
        Assert.True(verify.IsTokenEntryVisible);
        var codes = await OutboxAsync(host, email, "verification");
        // Two verification codes are expected, and the resend's code is the later one; OutboxAsync
        // returns the oldest first, so codes[1] is the fresh code.
        Assert.Equal(2, codes.Count);
        verify.Token = codes[1];
        await verify.VerifyCommand.ExecuteAsync(null);
        // Verifying returns to the sign-in view rather than signing in, so the next sign-in is
        // what reaches onboarding.
        Assert.Equal(typeof(LoginView), navigation.CurrentViewType);

        await SignInAsync(host, email);
        Assert.Equal(typeof(WhatsAppApiOnboardingView), navigation.CurrentViewType);
    });

    [Fact]
    public void Forgotten_password_is_reset_with_the_mailed_token_and_the_new_one_signs_in() => Run(async (host, navigation) =>
    {
        var forgot = host.Get<ForgotPasswordViewModel>();
        forgot.Email = Agent;
        await forgot.SendCommand.ExecuteAsync(null);
        Assert.Equal(typeof(ResetPasswordView), navigation.CurrentViewType);

        var reset = host.Get<ResetPasswordViewModel>();
        // Single also asserts that exactly one reset token was recorded for the address.
        reset.Token = (await OutboxAsync(host, Agent, "reset")).Single();
        reset.NewPassword = reset.ConfirmPassword = "NewPassw0rd!";
        await reset.ResetCommand.ExecuteAsync(null);
        Assert.Equal(typeof(LoginView), navigation.CurrentViewType);

        // The old password is now refused, which shows the reset reached the server and not only
        // the local view model.
        Assert.Equal("Invalid email or password.", (await SignInAsync(host, Agent)).ErrorMessage);
        await SignInAsync(host, Agent, "NewPassw0rd!");
        Assert.Equal(typeof(WhatsAppApiOnboardingView), navigation.CurrentViewType);
    });

    [Fact]
    public void Restart_restores_the_session_from_the_stored_refresh_token_without_the_sign_in_view() => Run(async (host, _) =>
    {
        await SignInAsync(host, Agent);

        // A second host, built the way the program builds itself, stands for a restart and depends
        // on the refresh token the first sign-in stored.
        using var restarted = AppHost.Create();
        await restarted.StartAsync();
        var navigation = restarted.Services.GetRequiredService<INavigationService>();
        navigation.Initialize(restarted.Services.GetRequiredService<MainForm>().ContentHost);
        var views = new List<Type?>();
        navigation.Navigated += (_, view) => views.Add(view);
        await restarted.Services.GetRequiredService<IAppStartupService>().InitializeAsync();
        await restarted.StopAsync();

        // Recording every Navigated event shows that LoginView was never shown during the restart,
        // not merely that onboarding was reached last.
        Assert.Equal([typeof(WhatsAppApiOnboardingView)], views);
    });

    [Fact]
    public void First_sign_in_registers_the_device() => Run(async (host, _) =>
    {
        var store = host.Get<ILocalDeviceStateStore>();
        // A device state exists before any sign-in but is not registered; the ! reflects that
        // GetAsync returns a value here.
        Assert.False((await store.GetAsync())!.IsRegistered);

        await SignInAsync(host, Agent);

        var state = await store.GetAsync();
        Assert.True(state!.IsRegistered);
        Assert.NotNull(state.PlatformDeviceId);
    });

    [Fact]
    public void Without_a_stored_key_startup_goes_on_and_activation_shows_the_platforms_refusal() => Run(async (host, navigation) =>
    {
        await SignInAsync(host, Agent);
        var licensing = host.Get<ILicensingService>();
        // No licence key is stored, yet routing still reaches onboarding, so a missing key does
        // not block startup.
        Assert.Null(licensing.GetStoredLicenseKey());
        Assert.Equal(typeof(WhatsAppApiOnboardingView), navigation.CurrentViewType);

        var activation = host.Get<LicenseActivationViewModel>();
        activation.LicenseKey = "FD-1234-5678-ABCD";
        await activation.ActivateCommand.ExecuteAsync(null);

        // The platform's refusal is shown to the user, the key is not kept, and ValidateAsync
        // reports LicenseNotFound.
        Assert.Equal("The license key is invalid.", activation.ErrorMessage);
        Assert.Null(licensing.GetStoredLicenseKey());
        Assert.Equal(ErrorCodes.LicenseNotFound, (await licensing.ValidateAsync()).Error.Code);
    });

    [Fact]
    public void Heartbeat_beats_on_its_interval_and_a_revoked_device_opens_license_activation() => Run(async (host, navigation) =>
    {
        var heartbeat = host.Get<IHeartbeatController>();
        Error? lost = null;
        heartbeat.DeviceAccessLost += (_, error) => lost = error;
        Assert.False(heartbeat.IsRunning);
        await SignInAsync(host, Agent);
        // The heartbeat starts only with a signed-in session.
        Assert.True(heartbeat.IsRunning);

        var store = host.Get<ILocalDeviceStateStore>();
        // The test waits for a first timestamp and then a later one, which proves beats repeat; at
        // 0.005 minutes (0.3 s) the interval passes quickly.
        await DesktopHost.UntilAsync(async () => (await store.GetAsync())!.LastHeartbeatUtc is not null);
        var first = (await store.GetAsync())!.LastHeartbeatUtc;
        await DesktopHost.UntilAsync(async () => (await store.GetAsync())!.LastHeartbeatUtc > first);
        Assert.NotEqual(first, (await store.GetAsync())!.LastHeartbeatUtc);

        using var stub = host.Stub();
        (await stub.PostAsync($"stub/devices/{(await store.GetAsync())!.MachineIdentity}/revoke", null)).EnsureSuccessStatusCode();
        await DesktopHost.UntilAsync(() => Task.FromResult(navigation.CurrentViewType == typeof(LicenseActivationView)));

        Assert.Equal(typeof(LicenseActivationView), navigation.CurrentViewType);
        Assert.Equal(ErrorCodes.DeviceRevoked, lost?.Code);
        Assert.False(heartbeat.IsRunning);
    }, heartbeatMinutes: 0.005);

    [Fact]
    public void Startup_routes_onboarding_first_then_ca_setup_or_the_shell_and_sign_out_returns_to_sign_in() => Run(async (host, navigation) =>
    {
        var startup = host.Get<IAppStartupService>();
        await SignInAsync(host, "ca@flowdesk.test");
        Assert.Equal(typeof(WhatsAppApiOnboardingView), navigation.CurrentViewType);

        // Onboarding is completed through the service directly, and ContinueAfterLicensingAsync
        // reruns the later routing, which for this CA account ends at CaSetupView.
        await host.Get<IWhatsAppApiOnboardingService>().CompleteAsync();
        await startup.ContinueAfterLicensingAsync();
        Assert.Equal(typeof(CaSetupView), navigation.CurrentViewType);
        await startup.SignOutAsync();

        // Subscribing after the CA signs out records only the agent's routing, which passes
        // through the shell and its home view.
        var views = new List<Type?>();
        navigation.Navigated += (_, view) => views.Add(view);
        await SignInAsync(host, Agent);
        Assert.Contains(typeof(AppShellView), views);
        Assert.Contains(typeof(HomeView), views);

        await host.Get<AppShellViewModel>().SignOutCommand.ExecuteAsync(null);
        Assert.Equal(typeof(LoginView), navigation.CurrentViewType);
        // Signing out from the shell also clears the stored refresh token, so a restart would not
        // restore the session.
        Assert.Null(host.Get<ISecureTokenStore>().GetRefreshToken());
    });

    [Fact]
    public void A_refused_registration_at_sign_in_opens_license_activation_instead_of_failing_the_sign_in() => Run(async (host, navigation) =>
    {
        await SignInAsync(host, Agent);
        using var stub = host.Stub();
        (await stub.PostAsync($"stub/devices/{(await host.Get<ILocalDeviceStateStore>().GetAsync())!.MachineIdentity}/revoke", null)).EnsureSuccessStatusCode();
        // Clearing the local registration makes the next sign-in register again, and the platform
        // refuses that registration for the revoked device.
        await host.Get<IDeviceRegistrationService>().ClearRegistrationAsync();
        await host.Get<IAppStartupService>().SignOutAsync();

        var login = await SignInAsync(host, Agent);

        // The refusal is not a sign-in error: ErrorMessage stays null and routing opens licence
        // activation.
        Assert.Null(login.ErrorMessage);
        Assert.Equal(typeof(LicenseActivationView), navigation.CurrentViewType);
    });

    [Fact]
    public void A_refused_refresh_at_start_clears_the_tokens_and_the_session() => Run(async (host, navigation) =>
    {
        await SignInAsync(host, Agent);
        var tokens = host.Get<ISecureTokenStore>();
        tokens.SaveTokens("stale-access", "stale-refresh");

        await host.Get<IAppStartupService>().InitializeAsync();

        Assert.Equal(typeof(LoginView), navigation.CurrentViewType);
        Assert.Equal((null, null), (tokens.GetAccessToken(), tokens.GetRefreshToken()));
        // The in-memory session is cleared too, not just the stored tokens.
        Assert.Null(host.Get<ISessionService>().Current.OrganizationId);
    });

    /// <summary>
    /// Runs a job from the program's start (host started, main form's panel given to navigation,
    /// startup routing on the sign-in view). The heartbeat interval is read when the host is built.
    /// </summary>
    private static void Run(Func<DesktopHost, INavigationService, Task> job, double? heartbeatMinutes = null) => DesktopHost.RunOnUiThread(async () =>
    {
        // The variable is read only while the host's configuration is built, so it is set just
        // around construction; null removes it.
        Environment.SetEnvironmentVariable("Heartbeat__IntervalMinutes", heartbeatMinutes?.ToString(CultureInfo.InvariantCulture));
        DesktopHost host;
        try
        {
            host = new DesktopHost();
        }
        finally
        {
            // Clearing it in finally keeps hosts built later on the default interval even if
            // construction throws.
            Environment.SetEnvironmentVariable("Heartbeat__IntervalMinutes", null);
        }

        using (host)
        {
            // Navigation must have the content panel before startup routing navigates, so this
            // order is required.
            await host.Host.StartAsync();
            var navigation = host.Get<INavigationService>();
            navigation.Initialize(host.Get<MainForm>().ContentHost);
            await host.Get<IAppStartupService>().InitializeAsync();
            Assert.Equal(typeof(LoginView), navigation.CurrentViewType);
            await job(host, navigation);
            // The host is stopped before the using block disposes it, which also stops background
            // work such as the heartbeat.
            await host.Host.StopAsync();
        }
    });

    private static async Task<LoginViewModel> SignInAsync(DesktopHost host, string email, string password = Password)
    {
        var login = host.Get<LoginViewModel>();
        login.Email = email;
        login.Password = password;
        await login.SignInCommand.ExecuteAsync(null);
        return login;
    }

    /// <summary>The codes of one kind the stand-in "mailed" to an address, oldest first.</summary>
    private static async Task<List<string>> OutboxAsync(DesktopHost host, string email, string kind)
    {
        using var stub = host.Stub();
        // The stub's outbox is a JSON object keyed by address, each value an array of entries with
        // a kind and a token.
        using var outbox = JsonDocument.Parse(await stub.GetStringAsync("stub/outbox"));
        return outbox.RootElement.GetProperty(email).EnumerateArray()
            .Where(code => code.GetProperty("kind").GetString() == kind)
            .Select(code => code.GetProperty("token").GetString()!)
            .ToList();
    }
}
