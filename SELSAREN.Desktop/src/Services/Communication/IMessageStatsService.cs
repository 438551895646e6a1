/*
 * Summarises message statistics for one month, given as year and month numbers.
 */
namespace SELSAREN.Desktop.Services.Communication;

public interface IMessageStatsService
{
    Task<MessageStatsSummary> GetMonthlySummaryAsync(int year, int month, CancellationToken cancellationToken = default);
}
