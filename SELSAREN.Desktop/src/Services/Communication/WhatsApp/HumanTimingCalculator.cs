/*
 * Derives pacing delays for desktop WhatsApp sending from options plus randomness: a review pause
 * that grows with message length, a settle pause after a send, and a gap between messages. Each
 * method treats negative settings as 0 and raises max to min when max is lower.
 */
using Microsoft.Extensions.Options;
using SELSAREN.Desktop.Configuration;

namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public sealed class HumanTimingCalculator : IHumanTimingCalculator
{
    private readonly IOptions<WhatsAppDesktopOptions> _options;
    private readonly IHumanRandom _random;

    public HumanTimingCalculator(IOptions<WhatsAppDesktopOptions> options, IHumanRandom random)
    {
        _options = options;
        _random = random;
    }

    public TimeSpan ComputeReviewDelay(string? body)
    {
        var options = _options.Value;
        var min = Math.Max(0, options.MinReviewDelayMs);
        var max = Math.Max(min, options.MaxReviewDelayMs);
        var msPerChar = Math.Max(0, options.MsPerCharacter);
        var jitter = Math.Max(0, options.ReviewJitterMs);

        var length = string.IsNullOrEmpty(body) ? 0 : body.Length;
        // The +1 makes the jitter bound inclusive, since Next excludes its upper limit.
        var jitterMs = jitter == 0 ? 0 : _random.Next(0, jitter + 1);
        // For example, with min 1000, 20 ms per character, a 50-character body and jitter 300, the
        // total is 2000 to 2300 ms. A max of 1800 then clamps it to 1800.
        var totalMs = min + (length * msPerChar) + jitterMs;
        totalMs = Math.Clamp(totalMs, min, max);
        return TimeSpan.FromMilliseconds(totalMs);
    }

    public TimeSpan ComputePostSendSettleDelay()
    {
        var options = _options.Value;
        var min = Math.Max(0, options.MinPostSendSettleMs);
        var max = Math.Max(min, options.MaxPostSendSettleMs);
        // Equal bounds return min directly without drawing a random number.
        if (min == max)
        {
            return TimeSpan.FromMilliseconds(min);
        }

        return TimeSpan.FromMilliseconds(_random.Next(min, max + 1));
    }

    public TimeSpan ComputeInterMessageGap()
    {
        var options = _options.Value;
        var min = Math.Max(0, options.MinSecondsBetweenMessages);
        var max = Math.Max(min, options.MaxSecondsBetweenMessages);
        if (min == max)
        {
            return TimeSpan.FromSeconds(min);
        }

        // Whole seconds only, with max inclusive through the +1.
        return TimeSpan.FromSeconds(_random.Next(min, max + 1));
    }
}
