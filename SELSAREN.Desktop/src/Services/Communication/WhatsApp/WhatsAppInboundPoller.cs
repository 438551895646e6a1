using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Shared.Contracts.DTOs;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>
/// Meta delivers webhooks to the platform, not to this PC, so the platform keeps them until the
/// desktop fetches and acknowledges them. An envelope is acknowledged only after it was handled;
/// a failed one is fetched again on the next poll.
/// </summary>
public sealed class WhatsAppInboundPoller : BackgroundService
{
    /// <summary>The same cadence as the communication queue's default poll.</summary>
    private const int DefaultPollSeconds = 30;

    private readonly PlatformApiClient _apiClient;
    private readonly ISessionService _sessionService;
    private readonly IAppSettingsStore _settingsStore;
    private readonly WhatsAppInboundMessageProcessor _processor;
    private readonly ILogger<WhatsAppInboundPoller> _logger;

    public WhatsAppInboundPoller(
        HttpClient httpClient,
        ISessionService sessionService,
        IAppSettingsStore settingsStore,
        WhatsAppInboundMessageProcessor processor,
        ILogger<WhatsAppInboundPoller> logger)
    {
        // The platform client reads the envelope replies the same way as every other platform call.
        _apiClient = new PlatformApiClient(httpClient);
        _sessionService = sessionService;
        _settingsStore = settingsStore;
        _processor = processor;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var seconds = DefaultPollSeconds;
            try
            {
                await PollOnceAsync(stoppingToken);
                // Read every round, so a changed interval applies without a restart.
                var configured = await _settingsStore.GetAsync(AppSettingsStore.WhatsAppInboundPollSecondsKey, stoppingToken);
                seconds = int.TryParse(configured, out var value) && value > 0 ? value : DefaultPollSeconds;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure is logged and the loop goes on; an exception leaving ExecuteAsync
                // would stop the whole host.
                _logger.LogWarning(ex, "WhatsApp inbound poll failed.");
            }

            await Task.Delay(TimeSpan.FromSeconds(seconds), stoppingToken);
        }
    }

    /// <summary>Before sign-in there is no bearer token, so the poll is skipped without a call.</summary>
    private async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        if (_sessionService.Current is not { IsAuthenticated: true })
            return;

        var pending = await _apiClient.GetAsync<List<WhatsAppInboundEnvelopeDto>>("api/v1/whatsapp/inbound", cancellationToken);
        if (pending.IsFailure)
        {
            _logger.LogWarning("WhatsApp inbound fetch failed: {Error}", pending.Error.Message);
            return;
        }

        foreach (var envelope in pending.Value ?? [])
        {
            try
            {
                await _processor.ProcessAsync(envelope, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "WhatsApp inbound envelope {EnvelopeId} was not handled; it stays queued.", envelope.Id);
                continue;
            }

            var ack = await _apiClient.PostEmptyAsync($"api/v1/whatsapp/inbound/{envelope.Id}/ack", new { }, cancellationToken);
            if (ack.IsFailure)
                _logger.LogWarning("WhatsApp inbound envelope {EnvelopeId} was handled but not acknowledged: {Error}", envelope.Id, ack.Error.Message);
        }
    }
}
