/*
 * Paces sends using slots, recorded successful sends and the next allowed send time.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public interface IWhatsAppSendPacingService
{
    SendSlotResult TryAcquireSendSlot(DateTimeOffset now);
    void RecordSuccessfulSend(DateTimeOffset sentAt);
    DateTimeOffset GetNextAllowedSendTime(DateTimeOffset now);
}
