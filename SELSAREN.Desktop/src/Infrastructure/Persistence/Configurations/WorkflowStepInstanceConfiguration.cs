/*
 * Maps workflow step instances to the WorkflowStepInstances table, with application-assigned Ids
 * and a required scheduled time and status. A workflow instance holds at most one step instance
 * per step definition. A (Status, ScheduledTime) index serves lookups of steps by state and due
 * time. A step definition cannot be deleted while instances use it, and queue items linked to a
 * step are deleted with it.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Configurations;

internal sealed class WorkflowStepInstanceConfiguration : IEntityTypeConfiguration<WorkflowStepInstance>
{
    public void Configure(EntityTypeBuilder<WorkflowStepInstance> builder)
    {
        builder.ToTable("WorkflowStepInstances");
        builder.HasKey(step => step.Id);

        builder.Property(step => step.Id).ValueGeneratedNever();
        builder.Property(step => step.ScheduledTime).IsRequired();
        builder.Property(step => step.Status).IsRequired();

        builder.HasIndex(step => new { step.WorkflowInstanceId, step.StepDefinitionId })
            .IsUnique();

        builder.HasIndex(step => new { step.Status, step.ScheduledTime });

        builder.HasOne(step => step.StepDefinition)
            .WithMany(definition => definition.StepInstances)
            .HasForeignKey(step => step.StepDefinitionId)
            .OnDelete(DeleteBehavior.Restrict);

        // The link is optional, so a queue item can exist without a step, and the "!" only
        // silences the nullable warning. Cascade still deletes linked queue items rather than
        // clearing their StepInstanceId.
        builder.HasMany(step => step.QueueItems)
            .WithOne(item => item.StepInstance!)
            .HasForeignKey(item => item.StepInstanceId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
