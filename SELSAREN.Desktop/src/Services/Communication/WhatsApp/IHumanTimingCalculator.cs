namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>
/// Returns the pauses between WhatsApp actions so the sending pace looks human.
/// </summary>
public interface IHumanTimingCalculator
{
    /// <summary>Delay after ensuring the chat is open, before typing.</summary>
    TimeSpan ComputeReviewDelay(string body);

    /// <summary>Delay after sending before the next message.</summary>
    TimeSpan ComputePostSendSettleDelay();

    /// <summary>Gap reserved until the next message is typed.</summary>
    TimeSpan ComputeInterMessageGap();
}
