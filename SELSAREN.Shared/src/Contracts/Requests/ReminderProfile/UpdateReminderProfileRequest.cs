/*
 * Request bodies for updating a reminder profile and the ordered steps it carries, where each step
 * pairs a day offset with a communication action type and a template.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Shared.Contracts.Requests.ReminderProfile
{
    public record UpdateReminderProfileRequest
    {
        public string Name { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public bool IsDefault { get; init; }
        /// <summary>
        /// Defaults to true, so a request that omits this flag marks the profile active.
        /// </summary>
        public bool IsActive { get; init; } = true;
        public string FilingTypeCode { get; init; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so a payload that omits steps yields no steps rather than null.
        /// </summary>
        public IReadOnlyList<UpsertReminderStepRequest> Steps { get; init; } = [];
    }

    public record UpsertReminderStepRequest
    {
        public string Id { get; init; } = string.Empty;
        public int Sequence { get; init; }
        public int OffsetDays { get; init; }
        public CommunicationProvider ActionType { get; init; }
        public string TemplateId { get; init; } = string.Empty;
        public bool StopIfCompleted { get; init; } = true;
        public string Name { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
    }
}
