/*
 * Defines the filter for searching workflow step logs and the flat row each result is shown as.
 * The request holds optional due-date bounds, step status, text and module filters, plus Skip/Take
 * paging. The row carries raw step, queue and log statuses. Its SendStatusDisplay merges these
 * into one label, testing them in a fixed priority order.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Workflows;

public sealed class WorkflowLogSearchRequest
{
    public DateOnly? FromDueDate { get; init; }
    public DateOnly? ToDueDate { get; init; }
    public WorkflowStepInstanceStatus? StepStatus { get; init; }
    public string? Text { get; init; }
    public string? ModuleType { get; init; }
    public int Skip { get; init; }
    /// <summary>
    /// When unset, Take is 100 rows and Skip is 0.
    /// </summary>
    public int Take { get; init; } = 100;
}

/// <summary>UI-oriented flat row for step logs and communication logs.</summary>
public sealed class WorkflowLogFlatItem
{
    public Guid StepInstanceId { get; init; }
    public Guid InstanceId { get; init; }
    public Guid WorkItemId { get; init; }
    public DateOnly DueDate { get; init; }
    public WorkflowInstanceStatus InstanceStatus { get; init; }
    public string? StepName { get; init; }
    public int Sequence { get; init; }
    public DateTimeOffset ScheduledTime { get; init; }
    public WorkflowStepInstanceStatus StepStatus { get; init; }
    public string? QueueStatus { get; init; }
    public string? LogStatus { get; init; }
    public string? Provider { get; init; }

    public string CustomerName { get; init; } = string.Empty;
    public string ReferenceNumber { get; init; } = string.Empty;
    public string WorkItemTitle { get; init; } = string.Empty;
    public string WorkflowName { get; init; } = string.Empty;
    public string ModuleType { get; init; } = string.Empty;

    /// <summary>
    /// Tests run in this order: skipped, any failure, sent or completed, pending or processing,
    /// then raw log status, raw queue status, and finally the step enum name. For example,
    /// QueueStatus "Completed" with LogStatus "Failed" gives "Failed — retry", because failure is
    /// tested before success.
    /// </summary>
    public string SendStatusDisplay
    {
        get
        {
            if (StepStatus == WorkflowStepInstanceStatus.Skipped)
                return "Skipped";

            // String checks ignore case, and a null status equals none of the literals, so null
            // statuses fall through to later checks.
            if (StepStatus == WorkflowStepInstanceStatus.Failed ||
                string.Equals(QueueStatus, "Failed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(LogStatus, "Failed", StringComparison.OrdinalIgnoreCase))
                return "Failed — retry";

            if (string.Equals(QueueStatus, "Completed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(LogStatus, "Sent", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(LogStatus, "Completed", StringComparison.OrdinalIgnoreCase))
            {
                // A blank provider gives plain "Sent"; Provider "WhatsAppApi" gives "Sent via
                // WhatsApp API".
                if (!string.IsNullOrWhiteSpace(Provider))
                    return "Sent via " + FormatProvider(Provider);
                return "Sent";
            }

            if (StepStatus == WorkflowStepInstanceStatus.Pending ||
                string.Equals(QueueStatus, "Pending", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(QueueStatus, "Processing", StringComparison.OrdinalIgnoreCase))
                return "Waiting to send";

            if (!string.IsNullOrWhiteSpace(LogStatus))
                return LogStatus;
            if (!string.IsNullOrWhiteSpace(QueueStatus))
                return QueueStatus;

            return StepStatus.ToString();
        }
    }

    /// <summary>
    /// Provider names without a mapping pass through unchanged; its one caller passes only
    /// non-blank values.
    /// </summary>
    private static string FormatProvider(string? provider) => provider switch
    {
        "WhatsAppApi" => "WhatsApp API",
        "WhatsAppDesktop" => "WhatsApp Desktop",
        _ => provider!
    };
}
