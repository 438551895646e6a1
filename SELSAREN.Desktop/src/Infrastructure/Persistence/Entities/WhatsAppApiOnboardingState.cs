/*
 * Entity for WhatsApp API onboarding progress: a completion flag, the messaging mode, completed
 * steps as JSON, the chosen template, a sample file path and the completion time.
 */
using SELSAREN.Desktop.Services.WhatsApp;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class WhatsAppApiOnboardingState
{
    /// <summary>
    /// Defaults to 1, so new instances share one key.
    /// </summary>
    public int Id { get; set; } = 1;

    public bool IsComplete { get; set; }

    public WhatsAppApiMessagingMode MessagingMode { get; set; }

    public string? CompletedStepsJson { get; set; }

    public Guid? OnboardingTemplateId { get; set; }

    public string? SampleFilePath { get; set; }

    public DateTimeOffset? CompletedOn { get; set; }
}
