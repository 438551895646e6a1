/*
 * Entity for a reusable one-time send template with a name, body, extra messages as a JSON array,
 * intro text, sort order and timestamps. AdHocBatch.Template points here, and deleting a template
 * sets that link to null.
 */
namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class OneTimeSendTemplate
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string MessagesJson { get; set; } = "[]";

    public string IntroContent { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public DateTimeOffset CreatedOn { get; set; }

    public DateTimeOffset UpdatedOn { get; set; }
}
