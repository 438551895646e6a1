/*
 * Maps work items to the WorkItems table. Ids are assigned by the application, module type, title,
 * reference, start date and status are required, the amount keeps two decimals, and metadata is an
 * unbounded TEXT column. Plain indexes serve lookups by customer, reference, module with status,
 * and WhatsApp group. Two filtered unique indexes make reference numbers unique per module and
 * filing type. Customers and workflow definitions cannot be deleted while work items point to
 * them, and a work item's single recurrence rule is deleted with it.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Configurations;

internal sealed class WorkItemConfiguration : IEntityTypeConfiguration<WorkItem>
{
    public void Configure(EntityTypeBuilder<WorkItem> builder)
    {
        builder.ToTable("WorkItems");
        builder.HasKey(workItem => workItem.Id);

        builder.Property(workItem => workItem.Id)
            .ValueGeneratedNever();
        builder.Property(workItem => workItem.ModuleType)
            .HasMaxLength(50)
            .IsRequired();
        builder.Property(workItem => workItem.FilingTypeCode)
            .HasMaxLength(50);
        builder.Property(workItem => workItem.Title)
            .HasMaxLength(200)
            .IsRequired();
        builder.Property(workItem => workItem.ReferenceNumber)
            .HasMaxLength(100)
            .IsRequired();
        // Precision 18 and scale 2 allow up to 16 digits before the decimal point and 2 after it.
        builder.Property(workItem => workItem.Amount)
            .HasPrecision(18, 2);
        builder.Property(workItem => workItem.StartDate)
            .IsRequired();
        builder.Property(workItem => workItem.Status)
            .IsRequired();
        builder.Property(workItem => workItem.Metadata)
            .HasColumnType("TEXT");
        builder.Property(workItem => workItem.WhatsAppGroupId)
            .HasMaxLength(200);

        builder.HasIndex(workItem => workItem.CustomerId);
        builder.HasIndex(workItem => workItem.ReferenceNumber);
        // Leading with ModuleType, this index also serves queries that filter on ModuleType alone.
        builder.HasIndex(workItem => new { workItem.ModuleType, workItem.Status });

        // Type-specific unique index. NULL FilingTypeCode is treated as a distinct
        // bucket so rows without a filing type keep their (ModuleType, ReferenceNumber)
        // uniqueness. Rows that carry a filing type are scoped by the three-column index.
        builder.HasIndex(w => new { w.ModuleType, w.ReferenceNumber })
            .IsUnique()
            .HasFilter("FilingTypeCode IS NULL");

        // Take two rows in module "X" with reference "R1". If both have a NULL filing type, the
        // first index rejects the second row. If one is NULL and the other is "A", each falls
        // under a different index and both are kept. "A" and "B" are allowed, but "A" and "A"
        // conflict. The filters are raw SQL naming the column, so renaming FilingTypeCode means
        // updating them too.
        builder.HasIndex(w => new { w.ModuleType, w.FilingTypeCode, w.ReferenceNumber })
            .IsUnique()
            .HasFilter("FilingTypeCode IS NOT NULL");

        builder.HasIndex(workItem => workItem.WhatsAppGroupId);

        builder.HasOne(workItem => workItem.Customer)
            .WithMany(customer => customer.WorkItems)
            .HasForeignKey(workItem => workItem.CustomerId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(workItem => workItem.WorkflowDefinition)
            .WithMany(definition => definition.WorkItems)
            .HasForeignKey(workItem => workItem.WorkflowDefinitionId)
            .OnDelete(DeleteBehavior.Restrict);

        // This is a one-to-one link with the foreign key on RecurrenceRule, so a work item has at
        // most one rule, and the rule is deleted with the work item.
        builder.HasOne(workItem => workItem.RecurrenceRule)
            .WithOne(rule => rule.WorkItem)
            .HasForeignKey<RecurrenceRule>(rule => rule.WorkItemId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
