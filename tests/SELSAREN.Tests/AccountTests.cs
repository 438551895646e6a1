using System.Net;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Licensing;
using SELSAREN.Shared.Abstractions.Licensing;
using SELSAREN.Shared.Abstractions.System;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Results;

namespace SELSAREN.Tests;

/// <summary>
/// The start path's account services (J6 registration, J7 licence, J27 heartbeat), wired as
/// AppHost wires them, against a handler that answers as the platform does.
/// </summary>
public sealed class AccountTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "flowdesk-account-" + Guid.NewGuid().ToString("N"));
    private readonly Platform _platform = new();
    private readonly ServiceProvider _services;

    public AccountTests()
    {
        Directory.CreateDirectory(_root);
        var connectionString = $"Data Source={Path.Combine(_root, "flowdesk.desktop.db")}";
        DesktopDatabaseMigrator.ApplyPendingMigrationsAsync(connectionString).GetAwaiter().GetResult();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(DesktopRuntimeProfile.Resolve(Path.Combine(_root, "bin"), _root));
        services.Configure<HeartbeatOptions>(options => options.IntervalMinutes = 0.001);
        services.AddDbContextFactory<DesktopDbContext>(options => options.UseSqlite(connectionString));
        services.AddSingleton<ISecureTokenStore>(_ => new SecureTokenStore("FlowDesk.Tests." + Guid.NewGuid().ToString("N")));
        services.AddSingleton<IMachineIdentityStore>(_ => new MachineIdentityStore(Path.Combine(_root, "machine.identity")));
        services.AddSingleton<IDeviceIdentityProvider, DeviceIdentityProvider>();
        services.AddSingleton<ILocalDeviceStateStore, LocalDeviceStateStore>();
        services.AddSingleton<IAppSettingsStore, AppSettingsStore>();
        services.AddSingleton<IApplicationInfo, DesktopApplicationInfo>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ISessionService, SessionService>();
        services.AddSingleton<LicensingService>();
        services.AddSingleton<IDeviceRegistrationService, DeviceRegistrationService>();
        services.AddSingleton<DeviceHeartbeatBackgroundService>();
        services.AddHttpClient<PlatformApiClient>(client => client.BaseAddress = new Uri("http://platform.test/"))
            .ConfigurePrimaryHttpMessageHandler(() => _platform);
        _services = services.BuildServiceProvider();
        _services.GetRequiredService<ISessionService>().Current!.OrganizationId = "org-1";
    }

    public void Dispose()
    {
        _services.GetRequiredService<ISecureTokenStore>().ClearAll();
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Refused_activation_returns_the_platform_code_and_stores_no_key()
    {
        _platform.Answer = _ => Platform.Fail("invalid_license_key", ErrorType.Business);
        var licensing = _services.GetRequiredService<LicensingService>();

        var result = await licensing.ActivateAsync("FD-0000-0000");

        Assert.Equal("invalid_license_key", result.Error.Code);
        Assert.Null(licensing.GetStoredLicenseKey());
        Assert.Equal(ErrorCodes.LicenseNotFound, (await licensing.ValidateAsync()).Error.Code);
        var (path, body) = Assert.Single(_platform.Requests);
        Assert.Equal(("/api/v1/licenses/activate", "FD-0000-0000", "org-1"), (path, body.GetProperty("licenseKey").GetString(), body.GetProperty("organizationId").GetString()));
    }

    [Fact]
    public async Task Registration_and_heartbeat_are_kept_in_the_local_device_state()
    {
        var beat = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
        _platform.Answer = path => Platform.Ok(new DeviceDto { Id = "platform-device-7", LastHeartbeatUtc = path.EndsWith("heartbeat") ? beat : null });
        var registration = _services.GetRequiredService<IDeviceRegistrationService>();

        Assert.True((await registration.RegisterAsync()).IsSuccess);
        Assert.True((await registration.HeartbeatAsync()).IsSuccess);

        var state = await _services.GetRequiredService<ILocalDeviceStateStore>().GetAsync();
        Assert.Equal((true, "platform-device-7", beat), (state!.IsRegistered, state.PlatformDeviceId, state.LastHeartbeatUtc));
        var register = _platform.Requests[0].Body;
        Assert.Equal((state.MachineIdentity, Environment.MachineName, "org-1"), (register.GetProperty("deviceId").GetString(), register.GetProperty("deviceName").GetString(), register.GetProperty("organizationId").GetString()));
    }

    [Fact]
    public async Task Heartbeat_of_a_revoked_device_raises_device_access_lost_only_while_started()
    {
        _platform.Answer = _ => Platform.Fail("device_revoked", ErrorType.Business);
        var heartbeat = _services.GetRequiredService<DeviceHeartbeatBackgroundService>();
        var lost = new TaskCompletionSource<Error>();
        heartbeat.DeviceAccessLost += (_, error) => lost.TrySetResult(error);

        await heartbeat.StartAsync(CancellationToken.None);
        await Task.Delay(300);
        Assert.Empty(_platform.Requests);
        heartbeat.Start();
        var first = await Task.WhenAny(lost.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        await heartbeat.StopAsync(CancellationToken.None);

        Assert.Same(lost.Task, first);
        Assert.Equal("device_revoked", lost.Task.Result.Code);
    }

    /// <summary>Answers every call with the platform's envelope and keeps what was sent.</summary>
    private sealed class Platform : HttpMessageHandler
    {
        public Func<string, (HttpStatusCode Status, ApiEnvelope<object> Envelope)> Answer { get; set; } = _ => Fail("not_set", ErrorType.System);

        public List<(string Path, JsonElement Body)> Requests { get; } = [];

        public static (HttpStatusCode, ApiEnvelope<object>) Ok(object value)
            => (HttpStatusCode.OK, new ApiEnvelope<object> { Success = true, Result = new ApiResultEnvelope<object> { IsSuccess = true, Value = value } });

        public static (HttpStatusCode, ApiEnvelope<object>) Fail(string code, ErrorType type)
            => ((HttpStatusCode)422, new ApiEnvelope<object>
            {
                FailureMessage = code,
                Result = new ApiResultEnvelope<object> { Error = new ApiErrorEnvelope { Code = code, Message = code, Type = type } }
            });

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? "null" : await request.Content.ReadAsStringAsync();
            lock (Requests)
            {
                Requests.Add((request.RequestUri!.AbsolutePath, JsonDocument.Parse(body).RootElement.Clone()));
            }

            var (status, envelope) = Answer(request.RequestUri.AbsolutePath);
            return new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(envelope, PlatformApiJson.Options)) };
        }
    }
}
