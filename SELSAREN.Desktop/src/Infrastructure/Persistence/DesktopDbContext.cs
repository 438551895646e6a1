/*
 * Entity Framework Core context for the local desktop database, with one set per stored entity
 * type. The model is built in three passes: the entity configuration classes found in this
 * assembly, then the DateOnly conversions, then a loop that turns off value generation for every
 * primary key made of a single Guid column. Factories, stores and the migrator all construct this
 * context.
 */
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;

namespace SELSAREN.Desktop.Infrastructure.Persistence;

public sealed class DesktopDbContext : DbContext
{
    public DesktopDbContext(DbContextOptions<DesktopDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access rather than holding a field; the context itself
    /// caches the set it returns.
    /// </summary>
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<LocalDeviceState> LocalDeviceStates => Set<LocalDeviceState>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Template> Templates => Set<Template>();
    public DbSet<WorkflowDefinition> WorkflowDefinitions => Set<WorkflowDefinition>();
    public DbSet<WorkflowStepDefinition> WorkflowStepDefinitions => Set<WorkflowStepDefinition>();
    public DbSet<WorkItem> WorkItems => Set<WorkItem>();
    public DbSet<WorkItemAttachment> WorkItemAttachments => Set<WorkItemAttachment>();
    public DbSet<RecurrenceRule> RecurrenceRules => Set<RecurrenceRule>();
    public DbSet<WorkflowInstance> WorkflowInstances => Set<WorkflowInstance>();
    public DbSet<WorkflowStepInstance> WorkflowStepInstances => Set<WorkflowStepInstance>();
    public DbSet<CommunicationQueueItem> CommunicationQueue => Set<CommunicationQueueItem>();
    public DbSet<CommunicationLog> CommunicationLogs => Set<CommunicationLog>();
    public DbSet<ModuleUiVocabularyCache> ModuleUiVocabularyCache => Set<ModuleUiVocabularyCache>();
    public DbSet<FilingTypeCache> FilingTypeCache => Set<FilingTypeCache>();
    public DbSet<AdHocBatch> AdHocBatches => Set<AdHocBatch>();
    public DbSet<AdHocBatchRow> AdHocBatchRows => Set<AdHocBatchRow>();
    public DbSet<OneTimeSendTemplate> OneTimeSendTemplates => Set<OneTimeSendTemplate>();
    public DbSet<OneTimeSendWatchSettings> OneTimeSendWatchSettings => Set<OneTimeSendWatchSettings>();
    public DbSet<ImportWatchSettings> ImportWatchSettings => Set<ImportWatchSettings>();
    public DbSet<WhatsAppApiOnboardingState> WhatsAppApiOnboardingStates => Set<WhatsAppApiOnboardingState>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Loads every IEntityTypeConfiguration class in this assembly, so a new configuration
        // class takes effect without being registered here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(DesktopDbContext).Assembly);
        modelBuilder.ApplyDateOnlyConversions();
        // Guid keys are always set by the code. Taken as generated, a new row with its key set that
        // is reached only through a navigation (a queue job added to a step) would count as an
        // existing row, and its UPDATE would fail the save.
        foreach (var key in modelBuilder.Model.GetEntityTypes().Select(type => type.FindPrimaryKey()))
        {
            // Only single-column Guid keys are changed. Composite keys and keys of other types
            // keep whatever value generation the configurations gave them.
            if (key?.Properties is [var id] && id.ClrType == typeof(Guid))
            {
                id.ValueGenerated = Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never;
            }
        }
        base.OnModelCreating(modelBuilder);
    }
}
