/*
 * Up builds twenty-one tables and then their indexes, and Down drops the same twenty-one. Two
 * chains of tables meet at CommunicationQueue: one runs WorkItems, WorkflowInstances and
 * WorkflowStepInstances, the other AdHocBatches and AdHocBatchRows, and CommunicationLogs hangs
 * off the queue. FilingTypeCache, Templates, WorkflowDefinitions and WorkflowStepDefinitions share
 * the SourcePlatformId, SourceVersion, IsLocallyModified and LastSyncedUtc columns. Under SQLite,
 * Guids, strings, decimals and DateTimeOffsets are stored as TEXT, and ints and bools as INTEGER,
 * which is why the CLR type arguments and the type strings differ.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELSAREN.Desktop.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// The first desktop migration: it creates the whole local schema, every table that
    /// <see cref="DesktopDbContext"/> maps, so an empty database file can be brought up to date.
    /// Later migrations only extend these tables; the columns they add (for example
    /// AdHocBatchRows.RenderedIntroBody and CommunicationQueue.MessageKind, added by
    /// AddIntroQueueAndRenderedIntro) are therefore left out here.
    /// </summary>
    public partial class AddDesktopDataDictionary : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Principal tables come first, so every foreign key below points at a table that
            // already exists. An optional relationship with no configured delete behavior gets EF's
            // ClientSetNull, which the database sees as Restrict.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Each setting is one row whose Key is the primary key, so a second insert of
                    // the same key fails. Value may be null. SQLite's default binary collation
                    // makes "A" and "a" two different keys.
                    table.PrimaryKey("PK_AppSettings", x => x.Key);
                });

            // Customers has no foreign keys of its own; WorkItems refers to it with Restrict, so a
            // customer that still has work items cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    MobileNumber = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    PreferredLanguage = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Guid keys are TEXT with no database-side default, so every insert must
                    // supply the Id.
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // SourcePlatformId is required here but nullable in Templates and the workflow tables,
            // while SourceVersion is nullable here but required in ModuleUiVocabularyCache.
            migrationBuilder.CreateTable(
                name: "FilingTypeCache",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourcePlatformId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    IsLocallyModified = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ModuleType = table.Column<string>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultPaymentFrequency = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultMonth = table.Column<int>(type: "INTEGER", nullable: true),
                    DefaultDayOfMonth = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // No foreign key points at this table: WorkItems and WorkflowDefinitions carry
                    // FilingTypeCode as plain text, matched to Code only by value, not as a
                    // reference to this Id.
                    table.PrimaryKey("PK_FilingTypeCache", x => x.Id);
                });

            // A standalone settings table with no foreign keys in either direction.
            migrationBuilder.CreateTable(
                name: "ImportWatchSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Mode = table.Column<int>(type: "INTEGER", nullable: false),
                    AutoImportEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    WatchFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    FileExtension = table.Column<string>(type: "TEXT", nullable: true),
                    PersistedHeadersJson = table.Column<string>(type: "TEXT", nullable: false),
                    ColumnOverridesJson = table.Column<string>(type: "TEXT", nullable: false),
                    LastSeenFileName = table.Column<string>(type: "TEXT", nullable: true),
                    LastProcessedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ProcessedSubfolderName = table.Column<string>(type: "TEXT", nullable: false),
                    RejectedSubfolderName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // PersistedHeadersJson, ColumnOverridesJson and both subfolder names are
                    // non-null with no database default, so every insert must give them a value,
                    // even an empty one.
                    table.PrimaryKey("PK_ImportWatchSettings", x => x.Id);
                });

            // LocalDeviceStates and WhatsAppApiOnboardingStates are the only tables with integer
            // keys.
            migrationBuilder.CreateTable(
                name: "LocalDeviceStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineIdentity = table.Column<string>(type: "TEXT", nullable: true),
                    IsRegistered = table.Column<bool>(type: "INTEGER", nullable: false),
                    PlatformDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    LastHeartbeatUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY KEY
                    // AUTOINCREMENT, so SQLite assigns ids and does not reuse those of deleted
                    // rows.
                    table.PrimaryKey("PK_LocalDeviceStates", x => x.Id);
                });

            // Unlike the other synced tables this one has no IsLocallyModified column, and its
            // SourceVersion is required.
            migrationBuilder.CreateTable(
                name: "ModuleUiVocabularyCache",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourcePlatformId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ModuleType = table.Column<string>(type: "TEXT", nullable: false),
                    FieldKey = table.Column<string>(type: "TEXT", nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: false),
                    ShortLabel = table.Column<string>(type: "TEXT", nullable: true),
                    Placeholder = table.Column<string>(type: "TEXT", nullable: true),
                    HelpText = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Nothing refers to this table and it refers to nothing, so rows can be
                    // replaced freely.
                    table.PrimaryKey("PK_ModuleUiVocabularyCache", x => x.Id);
                });

            // OneTimeSendTemplates is the principal of AdHocBatches.TemplateId (SetNull) and
            // OneTimeSendWatchSettings.TemplateId (Restrict), so it must exist before both.
            migrationBuilder.CreateTable(
                name: "OneTimeSendTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    MessagesJson = table.Column<string>(type: "TEXT", nullable: false),
                    IntroContent = table.Column<string>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Unlike the same-named columns in AdHocBatches, MessagesJson and IntroContent
                    // here have no database default and must be given on insert.
                    table.PrimaryKey("PK_OneTimeSendTemplates", x => x.Id);
                });

            // In this migration, Templates is the principal of WorkflowStepDefinitions.TemplateId
            // only; the CatalogTemplateId columns of AdHocBatches and OneTimeSendWatchSettings
            // have no foreign key at all.
            migrationBuilder.CreateTable(
                name: "Templates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourcePlatformId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    IsLocallyModified = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ModuleType = table.Column<string>(type: "TEXT", nullable: true),
                    Channel = table.Column<int>(type: "INTEGER", nullable: false),
                    Language = table.Column<string>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    MetaTemplateName = table.Column<string>(type: "TEXT", nullable: true),
                    MetaCategory = table.Column<string>(type: "TEXT", nullable: false),
                    MetaLanguage = table.Column<string>(type: "TEXT", nullable: false),
                    WhatsAppApprovalStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    MetaRejectionReason = table.Column<string>(type: "TEXT", nullable: true),
                    LastSubmittedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    MetaParameterNames = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // IsDeleted is an ordinary flag column, so a row marked deleted still exists
                    // and still satisfies the Restrict foreign key from step definitions.
                    table.PrimaryKey("PK_Templates", x => x.Id);
                });

            // OnboardingTemplateId has no foreign key, so the schema does not tie it to any
            // template row.
            migrationBuilder.CreateTable(
                name: "WhatsAppApiOnboardingStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IsComplete = table.Column<bool>(type: "INTEGER", nullable: false),
                    MessagingMode = table.Column<int>(type: "INTEGER", nullable: false),
                    CompletedStepsJson = table.Column<string>(type: "TEXT", nullable: true),
                    OnboardingTemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SampleFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    CompletedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // CompletedStepsJson, SampleFilePath and CompletedOn are all nullable, so a
                    // fresh row can start with only IsComplete and MessagingMode.
                    table.PrimaryKey("PK_WhatsAppApiOnboardingStates", x => x.Id);
                });

            // WorkflowDefinitions is the principal of WorkflowStepDefinitions (Cascade) and of
            // WorkItems (Restrict), so it is created before both.
            migrationBuilder.CreateTable(
                name: "WorkflowDefinitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourcePlatformId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    IsLocallyModified = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ModuleType = table.Column<string>(type: "TEXT", nullable: false),
                    FilingTypeCode = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    PreferredSendTime = table.Column<string>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a definition fails while any work item uses it. With none, its step
                    // definitions are deleted too, unless one of them has step instances, whose
                    // Restrict then makes the whole delete fail.
                    table.PrimaryKey("PK_WorkflowDefinitions", x => x.Id);
                });

            // The maxLength values in this table are kept as EF metadata, but the column type
            // stays plain TEXT, so SQLite itself does not cap the stored length.
            migrationBuilder.CreateTable(
                name: "AdHocBatches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    SourceFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: true),
                    TemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CatalogTemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Provider = table.Column<int>(type: "INTEGER", nullable: false),
                    TemplateContent = table.Column<string>(type: "TEXT", nullable: false),
                    MessagesJson = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "[]"),
                    IntroContent = table.Column<string>(type: "TEXT", nullable: false, defaultValue: ""),
                    MetaTemplateName = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    MetaLanguage = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    MetaParameterNames = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    ColumnMappingJson = table.Column<string>(type: "TEXT", nullable: false),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PreferredSendTime = table.Column<string>(type: "TEXT", nullable: true),
                    TotalCount = table.Column<int>(type: "INTEGER", nullable: false),
                    SentCount = table.Column<int>(type: "INTEGER", nullable: false),
                    FailedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    QueuedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CompletedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // MessagesJson defaults to an empty JSON array and IntroContent to an empty
                    // string when an insert leaves those columns out; both stay non-null.
                    table.PrimaryKey("PK_AdHocBatches", x => x.Id);
                    // SetNull: deleting a one-time-send template keeps its batches and clears
                    // their TemplateId, which is why that column is nullable.
                    table.ForeignKey(
                        name: "FK_AdHocBatches_OneTimeSendTemplates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "OneTimeSendTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Provider is TEXT here and in the queue and log tables, but INTEGER in AdHocBatches,
            // so the two tables store it in different forms.
            migrationBuilder.CreateTable(
                name: "OneTimeSendWatchSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AutoSendEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    WatchFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    FileExtension = table.Column<string>(type: "TEXT", nullable: true),
                    TemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CatalogTemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PersistedHeadersJson = table.Column<string>(type: "TEXT", nullable: false),
                    Provider = table.Column<string>(type: "TEXT", nullable: false),
                    LastSeenFileName = table.Column<string>(type: "TEXT", nullable: true),
                    LastProcessedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ProcessedSubfolderName = table.Column<string>(type: "TEXT", nullable: false),
                    RejectedSubfolderName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Like ImportWatchSettings, the JSON header list and subfolder names are
                    // required with no default.
                    table.PrimaryKey("PK_OneTimeSendWatchSettings", x => x.Id);
                    // Restrict, unlike the SetNull on AdHocBatches: a template still chosen by a
                    // watch setting cannot be deleted until the setting's TemplateId is changed or
                    // cleared.
                    table.ForeignKey(
                        name: "FK_OneTimeSendWatchSettings_OneTimeSendTemplates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "OneTimeSendTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each step definition belongs to exactly one workflow definition, through a required
            // column, and may name a row in Templates.
            migrationBuilder.CreateTable(
                name: "WorkflowStepDefinitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowDefinitionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourcePlatformId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    IsLocallyModified = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    OffsetDays = table.Column<int>(type: "INTEGER", nullable: false),
                    ActionType = table.Column<int>(type: "INTEGER", nullable: false),
                    TemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    StopIfCompleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Sequence and OffsetDays carry no unique or check constraint, so the schema
                    // allows repeated or negative values.
                    table.PrimaryKey("PK_WorkflowStepDefinitions", x => x.Id);
                    // Restrict: a template used by any step definition cannot be deleted, and that
                    // includes rows flagged IsDeleted, since they remain in the table.
                    table.ForeignKey(
                        name: "FK_WorkflowStepDefinitions_Templates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "Templates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a workflow definition deletes its step definitions,
                    // subject to the Restrict from WorkflowStepInstances further down.
                    table.ForeignKey(
                        name: "FK_WorkflowStepDefinitions_WorkflowDefinitions_WorkflowDefinitionId",
                        column: x => x.WorkflowDefinitionId,
                        principalTable: "WorkflowDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // WorkItems needs Customers and WorkflowDefinitions to exist first, because both of
            // its references are required and checked.
            migrationBuilder.CreateTable(
                name: "WorkItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ModuleType = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    FilingTypeCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ReferenceNumber = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: true),
                    StartDate = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    WorkflowDefinitionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Metadata = table.Column<string>(type: "TEXT", nullable: true),
                    WhatsAppGroupId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    // StartDate is a string column, unlike the DateTimeOffset columns; text in the
                    // yyyy-MM-dd form that DateOnlyConversions writes compares in date order.
                    // Amount is a nullable decimal held as TEXT.
                    table.PrimaryKey("PK_WorkItems", x => x.Id);
                    // Restrict: a customer with work items cannot be deleted; the work items must
                    // be deleted or moved to another customer first.
                    table.ForeignKey(
                        name: "FK_WorkItems_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The same rule holds for the workflow definition a work item follows.
                    table.ForeignKey(
                        name: "FK_WorkItems_WorkflowDefinitions_WorkflowDefinitionId",
                        column: x => x.WorkflowDefinitionId,
                        principalTable: "WorkflowDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AdHocBatchRows is a child of AdHocBatches; RowNumber has no unique index and
            // QueueItemId no foreign key, so neither is checked by the database.
            migrationBuilder.CreateTable(
                name: "AdHocBatchRows",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BatchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RowNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    MobileNumber = table.Column<string>(type: "TEXT", nullable: false),
                    VariablesJson = table.Column<string>(type: "TEXT", nullable: false),
                    RenderedBody = table.Column<string>(type: "TEXT", nullable: false),
                    SelectedMessageIndex = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    QueueItemId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // SelectedMessageIndex is nullable, so a row can exist before any message is
                    // chosen for it.
                    table.PrimaryKey("PK_AdHocBatchRows", x => x.Id);
                    // Cascade: deleting a batch deletes its rows, but if any row is still
                    // referenced from CommunicationQueue.AdHocBatchRowId, that Restrict makes the
                    // whole delete fail.
                    table.ForeignKey(
                        name: "FK_AdHocBatchRows_AdHocBatches_BatchId",
                        column: x => x.BatchId,
                        principalTable: "AdHocBatches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RecurrenceRules hangs off WorkItems; EndDate is a string column like StartDate, and
            // EndDate and MaxOccurrences are both optional.
            migrationBuilder.CreateTable(
                name: "RecurrenceRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Frequency = table.Column<int>(type: "INTEGER", nullable: false),
                    Interval = table.Column<int>(type: "INTEGER", nullable: false),
                    DayOfMonth = table.Column<int>(type: "INTEGER", nullable: true),
                    EndDate = table.Column<string>(type: "TEXT", nullable: true),
                    MaxOccurrences = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The unique index created later on WorkItemId makes this a one-to-one link
                    // from the rule side.
                    table.PrimaryKey("PK_RecurrenceRules", x => x.Id);
                    // Cascade: a rule is removed together with its work item.
                    table.ForeignKey(
                        name: "FK_RecurrenceRules_WorkItems_WorkItemId",
                        column: x => x.WorkItemId,
                        principalTable: "WorkItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // DueDate is a string column like StartDate; CompletedOn and CompletionReason stay
            // null until they are written.
            migrationBuilder.CreateTable(
                name: "WorkflowInstances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DueDate = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CompletedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CompletionReason = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowInstances", x => x.Id);
                    // Cascade: deleting a work item deletes its workflow instances, which cascades
                    // on to their step instances, the queue entries of those steps, and those
                    // entries' logs.
                    table.ForeignKey(
                        name: "FK_WorkflowInstances_WorkItems_WorkItemId",
                        column: x => x.WorkItemId,
                        principalTable: "WorkItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row joins one workflow instance to one step definition; the unique index
            // further down allows a single row per pair.
            migrationBuilder.CreateTable(
                name: "WorkflowStepInstances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowInstanceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StepDefinitionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ScheduledTime = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ExecutedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Neither link is nullable, so a step instance cannot exist without both its
                    // instance and its definition.
                    table.PrimaryKey("PK_WorkflowStepInstances", x => x.Id);
                    // Restrict: a step definition with step instances cannot be deleted, and that
                    // also stops the cascade from its workflow definition.
                    table.ForeignKey(
                        name: "FK_WorkflowStepInstances_WorkflowStepDefinitions_StepDefinitionId",
                        column: x => x.StepDefinitionId,
                        principalTable: "WorkflowStepDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: removing a workflow instance removes its step instances.
                    table.ForeignKey(
                        name: "FK_WorkflowStepInstances_WorkflowInstances_WorkflowInstanceId",
                        column: x => x.WorkflowInstanceId,
                        principalTable: "WorkflowInstances",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An attachment belongs to a work item and may also name a workflow instance.
            // ReceivedUtc is a DateTime, not a DateTimeOffset like the other timestamps.
            migrationBuilder.CreateTable(
                name: "WorkItemAttachments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowInstanceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LocalPath = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ReceivedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SourceProvider = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceMessageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    // LocalPath, FileName, ContentType and SourceMessageId are all required text
                    // with recorded maximum lengths.
                    table.PrimaryKey("PK_WorkItemAttachments", x => x.Id);
                    // Cascade: deleting the work item deletes its attachments directly, whatever
                    // happens to the workflow instance they name.
                    table.ForeignKey(
                        name: "FK_WorkItemAttachments_WorkItems_WorkItemId",
                        column: x => x.WorkItemId,
                        principalTable: "WorkItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull: deleting only a workflow instance keeps its attachments and clears
                    // their WorkflowInstanceId.
                    table.ForeignKey(
                        name: "FK_WorkItemAttachments_WorkflowInstances_WorkflowInstanceId",
                        column: x => x.WorkflowInstanceId,
                        principalTable: "WorkflowInstances",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // A queue row may point to a step instance, an ad-hoc batch row, both or neither; both
            // links are nullable and no check constrains the pair.
            migrationBuilder.CreateTable(
                name: "CommunicationQueue",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StepInstanceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AdHocBatchRowId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Provider = table.Column<string>(type: "TEXT", nullable: false),
                    ScheduledTime = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // RetryCount is a required integer with no default, so inserts must give a
                    // starting count.
                    table.PrimaryKey("PK_CommunicationQueue", x => x.Id);
                    // Restrict: an ad-hoc batch row with queue entries cannot be deleted, either
                    // directly or through its batch's cascade.
                    table.ForeignKey(
                        name: "FK_CommunicationQueue_AdHocBatchRows_AdHocBatchRowId",
                        column: x => x.AdHocBatchRowId,
                        principalTable: "AdHocBatchRows",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: queue entries are deleted with their step instance, and their logs
                    // go with them.
                    table.ForeignKey(
                        name: "FK_CommunicationQueue_WorkflowStepInstances_StepInstanceId",
                        column: x => x.StepInstanceId,
                        principalTable: "WorkflowStepInstances",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CommunicationLogs comes last because it refers to CommunicationQueue, the table
            // created just before it.
            migrationBuilder.CreateTable(
                name: "CommunicationLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    QueueId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Provider = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Response = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Response is nullable, so a log row can be written before any reply exists.
                    table.PrimaryKey("PK_CommunicationLogs", x => x.Id);
                    // Cascade: a queue entry's logs are deleted with it, and QueueId is required,
                    // so every log row has an entry.
                    table.ForeignKey(
                        name: "FK_CommunicationLogs_CommunicationQueue_QueueId",
                        column: x => x.QueueId,
                        principalTable: "CommunicationQueue",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Single-column, non-unique indexes for finding and ordering batches by CreatedOn and
            // by Status.
            migrationBuilder.CreateIndex(
                name: "IX_AdHocBatches_CreatedOn",
                table: "AdHocBatches",
                column: "CreatedOn");

            migrationBuilder.CreateIndex(
                name: "IX_AdHocBatches_Status",
                table: "AdHocBatches",
                column: "Status");

            // Indexes the foreign key so that the SetNull on template delete can find the affected
            // batches without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_AdHocBatches_TemplateId",
                table: "AdHocBatches",
                column: "TemplateId");

            // Indexes the batch link, which is used both by the cascade on batch delete and by
            // lookups of one batch's rows.
            migrationBuilder.CreateIndex(
                name: "IX_AdHocBatchRows_BatchId",
                table: "AdHocBatchRows",
                column: "BatchId");

            // Supports the cascade from a queue entry to its logs.
            migrationBuilder.CreateIndex(
                name: "IX_CommunicationLogs_QueueId",
                table: "CommunicationLogs",
                column: "QueueId");

            // Lets the Restrict check on row delete find referencing queue entries without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_CommunicationQueue_AdHocBatchRowId",
                table: "CommunicationQueue",
                column: "AdHocBatchRowId");

            // Serves the cascade from a step instance to its queue entries.
            migrationBuilder.CreateIndex(
                name: "IX_CommunicationQueue_StepInstanceId",
                table: "CommunicationQueue",
                column: "StepInstanceId");

            // Serves the Restrict check when a one-time-send template is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_OneTimeSendWatchSettings_TemplateId",
                table: "OneTimeSendWatchSettings",
                column: "TemplateId");

            // Unique because a work item has at most one recurrence rule.
            migrationBuilder.CreateIndex(
                name: "IX_RecurrenceRules_WorkItemId",
                table: "RecurrenceRules",
                column: "WorkItemId",
                unique: true);

            // Serves the cascade from a work item to its workflow instances.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowInstances_WorkItemId",
                table: "WorkflowInstances",
                column: "WorkItemId");

            // Serves the Restrict check when a template is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStepDefinitions_TemplateId",
                table: "WorkflowStepDefinitions",
                column: "TemplateId");

            // Serves the cascade from a workflow definition to its steps.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStepDefinitions_WorkflowDefinitionId",
                table: "WorkflowStepDefinitions",
                column: "WorkflowDefinitionId");

            // Serves the Restrict check when a step definition is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStepInstances_StepDefinitionId",
                table: "WorkflowStepInstances",
                column: "StepDefinitionId");

            // Status comes first, so the index serves a search for one status over a range of
            // ScheduledTime; a search on ScheduledTime alone cannot use it as a prefix.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStepInstances_Status_ScheduledTime",
                table: "WorkflowStepInstances",
                columns: new[] { "Status", "ScheduledTime" });

            // This unique index starts with WorkflowInstanceId, so it also serves that foreign key
            // and EF adds no separate index for it.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStepInstances_WorkflowInstanceId_StepDefinitionId",
                table: "WorkflowStepInstances",
                columns: new[] { "WorkflowInstanceId", "StepDefinitionId" },
                unique: true);

            // Unique over a required column: a second attachment with the same SourceMessageId
            // fails, whichever work item it names.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItemAttachments_SourceMessageId",
                table: "WorkItemAttachments",
                column: "SourceMessageId",
                unique: true);

            // Serves the cascade from a work item to its attachments.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItemAttachments_WorkItemId",
                table: "WorkItemAttachments",
                column: "WorkItemId");

            // Serves the SetNull from a workflow instance to its attachments.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItemAttachments_WorkflowInstanceId",
                table: "WorkItemAttachments",
                column: "WorkflowInstanceId");

            // Serves the Restrict check when a customer is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItems_CustomerId",
                table: "WorkItems",
                column: "CustomerId");

            // Non-unique: the same ReferenceNumber may appear more than once; uniqueness is per
            // module and filing type, in the partial indexes below.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItems_ReferenceNumber",
                table: "WorkItems",
                column: "ReferenceNumber");

            // WhatsAppGroupId is nullable and not unique, so several work items may share one
            // group id.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItems_WhatsAppGroupId",
                table: "WorkItems",
                column: "WhatsAppGroupId");

            // Serves the Restrict check when a workflow definition is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItems_WorkflowDefinitionId",
                table: "WorkItems",
                column: "WorkflowDefinitionId");

            // SQLite treats NULLs as distinct in a unique index, so uniqueness of a reference is
            // enforced by two partial indexes: one for rows without a filing type, one for rows with.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItems_ModuleType_ReferenceNumber",
                table: "WorkItems",
                columns: new[] { "ModuleType", "ReferenceNumber" },
                unique: true,
                filter: "FilingTypeCode IS NULL");

            // ModuleType first, then Status, for searches within one module by status.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItems_ModuleType_Status",
                table: "WorkItems",
                columns: new[] { "ModuleType", "Status" });

            // Example with ModuleType "A": (A, null, 7) twice is rejected by the index above; (A,
            // X, 7) and (A, Y, 7) are both allowed; (A, X, 7) twice is rejected here.
            migrationBuilder.CreateIndex(
                name: "IX_WorkItems_ModuleType_FilingTypeCode_ReferenceNumber",
                table: "WorkItems",
                columns: new[] { "ModuleType", "FilingTypeCode", "ReferenceNumber" },
                unique: true,
                filter: "FilingTypeCode IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependents are dropped before their principals, the reverse of the creation order in
            // Up; the indexes go with their tables.
            migrationBuilder.DropTable(
                name: "CommunicationLogs");

            // The queue goes after its logs, which refer to it.
            migrationBuilder.DropTable(
                name: "CommunicationQueue");

            // Attachments go before WorkflowInstances and WorkItems, both of which they refer to.
            migrationBuilder.DropTable(
                name: "WorkItemAttachments");

            // Step instances go before their instances and step definitions, and after the queue
            // entries that referred to them.
            migrationBuilder.DropTable(
                name: "WorkflowStepInstances");

            // By now both tables that refer to it, step instances and attachments, are gone.
            migrationBuilder.DropTable(
                name: "WorkflowInstances");

            // Rules go before WorkItems, which they refer to.
            migrationBuilder.DropTable(
                name: "RecurrenceRules");

            // Rows go after the queue that referred to them and before their batches.
            migrationBuilder.DropTable(
                name: "AdHocBatchRows");

            // WorkItems goes after its three dependents: RecurrenceRules, WorkflowInstances and
            // WorkItemAttachments.
            migrationBuilder.DropTable(
                name: "WorkItems");

            // Step definitions go after WorkflowStepInstances, which referred to them.
            migrationBuilder.DropTable(
                name: "WorkflowStepDefinitions");

            // Goes before OneTimeSendTemplates, which it refers to.
            migrationBuilder.DropTable(
                name: "OneTimeSendWatchSettings");

            // Batches go after AdHocBatchRows, their only dependent.
            migrationBuilder.DropTable(
                name: "AdHocBatches");

            // Definitions go after both WorkflowStepDefinitions and WorkItems, which referred to
            // them.
            migrationBuilder.DropTable(
                name: "WorkflowDefinitions");

            // No foreign key touches this table in either direction, so its place in the order
            // does not matter.
            migrationBuilder.DropTable(
                name: "WhatsAppApiOnboardingStates");

            // Templates goes after WorkflowStepDefinitions, its only dependent.
            migrationBuilder.DropTable(
                name: "Templates");

            // Goes after AdHocBatches and OneTimeSendWatchSettings, the two tables that referred
            // to it.
            migrationBuilder.DropTable(
                name: "OneTimeSendTemplates");

            // A standalone table, free of foreign keys.
            migrationBuilder.DropTable(
                name: "ModuleUiVocabularyCache");

            // A standalone table, free of foreign keys.
            migrationBuilder.DropTable(
                name: "LocalDeviceStates");

            // A standalone table, free of foreign keys.
            migrationBuilder.DropTable(
                name: "ImportWatchSettings");

            // A standalone table: no foreign key referred to it.
            migrationBuilder.DropTable(
                name: "FilingTypeCache");

            // Customers goes after WorkItems, its only dependent.
            migrationBuilder.DropTable(
                name: "Customers");

            // Dropped last, although nothing depends on it; after this the file holds none of
            // these tables or their rows.
            migrationBuilder.DropTable(
                name: "AppSettings");
        }
    }
}
