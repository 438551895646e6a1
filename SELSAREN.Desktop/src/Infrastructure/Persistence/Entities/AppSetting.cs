/*
 * Key-value setting entity whose string Key is the primary key.
 */
using System.ComponentModel.DataAnnotations;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class AppSetting
{
    /// <summary>
    /// The attribute is needed because EF Core infers keys only from properties named Id or
    /// AppSettingId.
    /// </summary>
    [Key]
    public string Key { get; set; } = string.Empty;

    public string? Value { get; set; }
}
