/*
 * Collects the string error codes for the desktop services. They are grouped as customers, work
 * items and catalog entries; import; communication and export; workflow steps; ad hoc batches; and
 * database backup. The values are lower snake case forms of the constant names, except that
 * WhatsApp is written as the single word whatsapp.
 */
namespace SELSAREN.Desktop.Services;

public static class DesktopErrorCodes
{
    public const string CustomerNotFound = "customer_not_found";
    public const string DuplicateCustomer = "duplicate_customer";
    public const string WorkItemNotFound = "work_item_not_found";
    public const string DuplicateWorkItem = "duplicate_work_item";
    public const string WorkflowDefinitionNotFound = "workflow_definition_not_found";
    public const string FilingTypeNotFound = "filing_type_not_found";
    public const string DuplicateFilingType = "duplicate_filing_type";

    public const string ImportFileInvalid = "import_file_invalid";
    public const string ImportNoValidRows = "import_no_valid_rows";

    public const string ProviderUnavailable = "provider_unavailable";
    public const string CommunicationSendFailed = "communication_send_failed";
    public const string OccurrenceNotPending = "occurrence_not_pending";
    public const string ExportFailed = "export_failed";

    /// <summary>
    /// StepInstanceNotFound and WorkflowStepNotFound are separate codes, and both differ from
    /// WorkflowDefinitionNotFound above, so each kind of missing item carries its own value.
    /// </summary>
    public const string StepInstanceNotFound = "step_instance_not_found";
    public const string StepNotRetryable = "step_not_retryable";
    public const string WorkflowTestSendFailed = "workflow_test_send_failed";
    public const string WorkflowStepNotFound = "workflow_step_not_found";

    /// <summary>
    /// The ad hoc file and row codes parallel ImportFileInvalid and ImportNoValidRows but have
    /// distinct values, so the two flows report different codes.
    /// </summary>
    public const string AdHocBatchNotFound = "ad_hoc_batch_not_found";
    public const string AdHocFileInvalid = "ad_hoc_file_invalid";
    public const string AdHocNoValidRows = "ad_hoc_no_valid_rows";
    public const string AdHocBatchNotActionable = "ad_hoc_batch_not_actionable";
    public const string AdHocTemplateInvalid = "ad_hoc_template_invalid";

    /// <summary>Thrown when an API-mode Ad Hoc batch tries to send with an unapproved template.</summary>
    public const string WhatsAppApiTemplateNotApproved = "whatsapp_api_template_not_approved";

    public const string DatabaseBackupFailed = "database_backup_failed";
    public const string DatabaseRestoreFailed = "database_restore_failed";
}
