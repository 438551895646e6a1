/*
 * Maps AdHocBatch onto the AdHocBatches table for EF Core by setting its key, column lengths,
 * required flags and database defaults, converting the optional send time for SQLite, adding two
 * indexes, and wiring the batch to its template and rows. EF Core calls Configure once while it
 * builds the model, so any change here changes the schema EF expects.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Configurations;

internal sealed class AdHocBatchConfiguration : IEntityTypeConfiguration<AdHocBatch>
{
    public void Configure(EntityTypeBuilder<AdHocBatch> builder)
    {
        builder.ToTable("AdHocBatches");
        builder.HasKey(batch => batch.Id);
        // EF and the database never generate this key. The caller must assign Id before adding the
        // batch; otherwise it is inserted with Guid.Empty, and a second batch inserted the same
        // way collides on the key.
        builder.Property(batch => batch.Id).ValueGeneratedNever();

        builder.Property(batch => batch.Name).HasMaxLength(200).IsRequired();
        builder.Property(batch => batch.SourceFileName).HasMaxLength(260);
        builder.Property(batch => batch.TemplateContent).IsRequired();
        // EF leaves a column out of an insert only when the property holds its CLR default (null),
        // and then the database default applies. The entity already starts with "[]".
        builder.Property(batch => batch.MessagesJson).IsRequired().HasDefaultValue("[]");
        builder.Property(batch => batch.IntroContent).IsRequired().HasDefaultValue(string.Empty);
        builder.Property(batch => batch.Provider).IsRequired();
        builder.Property(batch => batch.MetaTemplateName).HasMaxLength(512);
        builder.Property(batch => batch.MetaLanguage).HasMaxLength(16);
        builder.Property(batch => batch.MetaParameterNames).HasMaxLength(4000);
        builder.Property(batch => batch.ColumnMappingJson).IsRequired();
        builder.Property(batch => batch.Status).IsRequired();
        builder.Property(batch => batch.Source).IsRequired();

        // SQLite has no time-of-day type, so the preferred send time is stored as a TimeSpan.
        builder.Property(batch => batch.PreferredSendTime)
            .HasConversion(
                value => value.HasValue ? value.Value.ToTimeSpan() : (TimeSpan?)null,
                value => value.HasValue ? TimeOnly.FromTimeSpan(value.Value) : null);

        builder.Property(batch => batch.TotalCount).IsRequired();
        builder.Property(batch => batch.SentCount).IsRequired();
        builder.Property(batch => batch.FailedCount).IsRequired();
        builder.Property(batch => batch.CreatedOn).IsRequired();

        // HasIndex creates non-unique indexes, so many batches may share a creation time or a
        // status.
        builder.HasIndex(batch => batch.CreatedOn);
        builder.HasIndex(batch => batch.Status);

        // Deleting a OneTimeSendTemplate sets TemplateId to null on the batches that point to it
        // instead of deleting them. WithMany() leaves the template with no collection of batches.
        builder.HasOne(batch => batch.Template)
            .WithMany()
            .HasForeignKey(batch => batch.TemplateId)
            .OnDelete(DeleteBehavior.SetNull);

        // BatchId is a non-nullable Guid, so each row must belong to a batch, and deleting a batch
        // deletes all of its AdHocBatchRow records.
        builder.HasMany(batch => batch.Rows)
            .WithOne(row => row.Batch)
            .HasForeignKey(row => row.BatchId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
