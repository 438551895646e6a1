using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SELSAREN.Desktop.Configuration;

namespace SELSAREN.Desktop.Services.Communication;

/// <summary>
/// Reminders go out only while the app runs, so the queue is polled for the host's whole lifetime;
/// a failed pass is logged and the next poll tries again.
/// </summary>
public sealed class CommunicationQueueBackgroundService : BackgroundService
{
    private readonly ICommunicationQueueProcessor _processor;
    private readonly IOptions<CommunicationQueueOptions> _options;
    private readonly ILogger<CommunicationQueueBackgroundService> _logger;

    public CommunicationQueueBackgroundService(
        ICommunicationQueueProcessor processor,
        IOptions<CommunicationQueueOptions> options,
        ILogger<CommunicationQueueBackgroundService> logger)
    {
        _processor = processor;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// The host starts on the UI thread; yielding first lets host.Start() return before the first
    /// pass, and the loop then keeps that thread's context so the session gate's changes reach
    /// the shell on its own thread.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.Value.PollIntervalSeconds));

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var enqueued = await _processor.EnqueuePendingStepsAsync(stoppingToken);
                if (enqueued.IsFailure)
                    _logger.LogWarning("Enqueueing workflow steps failed: {Error}", enqueued.Error.Message);

                var processed = await _processor.ProcessDueJobsAsync(stoppingToken);
                if (processed.IsFailure)
                    _logger.LogWarning("Processing due communication jobs failed: {Error}", processed.Error.Message);
            }
            // A cancellation that is not the host stopping (an HTTP timeout) is a failed pass too.
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Communication queue pass failed.");
            }

            try
            {
                await Task.Delay(interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
