/*
 * Maps attachments to the WorkItemAttachments table for EF Core. Ids are assigned by the
 * application, never by the database, and every text column is required and capped in length.
 * SourceMessageId is unique, so one source message can be stored only once. Each attachment
 * belongs to a work item and is removed along with it. An attachment may also link to a workflow
 * instance, and deleting that instance only clears the link.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Configurations;

internal sealed class WorkItemAttachmentConfiguration :
    IEntityTypeConfiguration<WorkItemAttachment>
{
    public void Configure(EntityTypeBuilder<WorkItemAttachment> builder)
    {
        builder.ToTable("WorkItemAttachments");
        builder.HasKey(item => item.Id);

        builder.Property(item => item.Id).ValueGeneratedNever();
        builder.Property(item => item.LocalPath)
            .HasMaxLength(2048)
            .IsRequired();
        builder.Property(item => item.FileName)
            .HasMaxLength(260)
            .IsRequired();
        builder.Property(item => item.ContentType)
            .HasMaxLength(200)
            .IsRequired();
        builder.Property(item => item.SourceMessageId)
            .HasMaxLength(200)
            .IsRequired();
        builder.Property(item => item.SourceProvider)
            .IsRequired();

        builder.HasIndex(item => item.WorkItemId);
        // Saving a second attachment with an existing SourceMessageId is rejected by the database
        // when changes are saved.
        builder.HasIndex(item => item.SourceMessageId).IsUnique();

        builder.HasOne(item => item.WorkItem)
            .WithMany(item => item.Attachments)
            .HasForeignKey(item => item.WorkItemId)
            .OnDelete(DeleteBehavior.Cascade);

        // WithMany() has no navigation, so a workflow instance exposes no collection of its
        // attachments.
        builder.HasOne(item => item.WorkflowInstance)
            .WithMany()
            .HasForeignKey(item => item.WorkflowInstanceId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
