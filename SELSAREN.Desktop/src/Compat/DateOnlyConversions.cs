using System.Globalization;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Microsoft.EntityFrameworkCore;

/// <summary>
/// EF Core 3.1 knows no DateOnly or TimeOnly and would leave such properties out of the model.
/// They are mapped here as ISO text ("yyyy-MM-dd", "HH:mm:ss"), which sorts and compares in date
/// order inside SQLite.
/// </summary>
public static class DateOnlyConversions
{
    private static readonly ValueConverter<DateOnly, string> DateConverter = new(
        value => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        text => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture));

    private static readonly ValueConverter<TimeOnly, string> TimeConverter = new(
        value => value.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        text => TimeOnly.FromTimeSpan(TimeSpan.ParseExact(text, @"hh\:mm\:ss", CultureInfo.InvariantCulture)));

    public static ModelBuilder ApplyDateOnlyConversions(this ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
        {
            foreach (var property in entityType.ClrType.GetProperties().Where(p => p.CanWrite))
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type == typeof(DateOnly))
                {
                    modelBuilder.Entity(entityType.ClrType).Property(property.PropertyType, property.Name).HasConversion(DateConverter);
                }
                else if (type == typeof(TimeOnly))
                {
                    modelBuilder.Entity(entityType.ClrType).Property(property.PropertyType, property.Name).HasConversion(TimeConverter);
                }
            }
        }

        return modelBuilder;
    }
}
