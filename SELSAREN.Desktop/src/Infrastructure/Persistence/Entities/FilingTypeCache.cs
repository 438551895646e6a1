/*
 * Local copy of a filing type record under its own Id. SourcePlatformId, SourceVersion and
 * LastSyncedUtc track the source record, and IsLocallyModified flags local changes.
 */
namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class FilingTypeCache
{
    public Guid Id { get; set; }

    public Guid SourcePlatformId { get; set; }

    public int? SourceVersion { get; set; }

    public bool IsLocallyModified { get; set; }

    public DateTimeOffset? LastSyncedUtc { get; set; }

    public string ModuleType { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public int SortOrder { get; set; }

    public bool IsActive { get; set; }

    public string? DefaultPaymentFrequency { get; set; }

    /// <summary>
    /// Both default-date fields are nullable, and nothing in this class limits their range.
    /// </summary>
    public int? DefaultMonth { get; set; }

    public int? DefaultDayOfMonth { get; set; }
}
