/*
 * Brings a SQL Server database up to the schema the application expects beyond its EF Core model,
 * by running a long, fixed sequence of guarded T-SQL statements once when the host starts.
 * StartAsync opens a DI scope to get a SelriToDbContext and lets EnsureCreatedAsync build an empty
 * database from the model; on any provider other than SQL Server it stops there. On SQL Server
 * each statement goes through RunStepAsync, or RunIndexStepAsync for indexes that get a longer
 * timeout, and every outcome is written to the shared SchemaBootstrapState instead of being
 * thrown. Steps run strictly in source order, since later indexes and columns rely on tables and
 * columns added earlier; EnableSnapshotReadsAsync runs last, and the state is marked completed
 * whatever happened.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SelriTo.Infrastructure.Data
{
    /// <summary>
    /// Creates/extends schema objects that the DB-first model doesn't carry.
    /// Every statement is idempotent.
    ///
    /// A failing step is recorded in <see cref="SchemaBootstrapState"/> and
    /// logged at Error; the remaining steps still run.
    /// </summary>
    public class SchemaBootstrapService : IHostedService
    {
        /// <summary>
        /// Lets StartAsync resolve SelriToDbContext inside a scope of its own, so the context lives
        /// only as long as the bootstrap and is disposed when the using block ends.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Step failures go out at Error with the exception attached, a refused snapshot switch at
        /// Warning with only its message, and the final summary at Information or Error depending
        /// on the failure count.
        /// </summary>
        private readonly ILogger<SchemaBootstrapService> _logger;
        /// <summary>
        /// Receives every outcome: one RecordSuccess or RecordFailure per step, the snapshot flag
        /// and the completion mark. StartAsync returns only a Task, so this injected object is
        /// where anything outside the hosted service can see what was applied.
        /// </summary>
        private readonly SchemaBootstrapState _state;

        /// <summary>
        /// All three dependencies come from DI and are only stored; no database work happens until
        /// the host calls StartAsync.
        /// </summary>
        public SchemaBootstrapService(IServiceScopeFactory scopeFactory,
            ILogger<SchemaBootstrapService> logger, SchemaBootstrapState state)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
            _state = state;
        }

        /// <summary>
        /// Runs one step. A failed step is recorded and logged, and the next one still runs.
        /// </summary>
        private async Task RunStepAsync(SelriToDbContext db, string step, string sql, CancellationToken ct)
        {
            // The try covers exactly one statement, so an error in one step never reaches
            // StartAsync and the next step still runs on the same context.
            try
            {
                // The whole string is sent as one command, so the IF guard and the DDL inside
                // BEGIN...END run together; the guard is what turns a rerun on an already updated
                // database into a no-op. No parameters are involved: the text is sent exactly as
                // given.
                await db.Database.ExecuteSqlRawAsync(sql, ct);
                // A step counts as succeeded whenever the batch ran without error, whether the
                // guard created something or found it already present. On the second start of the
                // same database every guarded step lands here, which is why the summary speaks of
                // steps applied or already present.
                _state.RecordSuccess();
            }
            catch (Exception ex)
            {
                // The step label, not the SQL, is what gets recorded, and only the exception
                // message is kept; the full exception goes to the log below. A cancelled token
                // also surfaces here as an exception and is recorded like any other failure.
                _state.RecordFailure(step, ex.Message);
                // Logged per step so each missing feature is visible on its own, in addition to
                // the combined summary StartAsync writes at the end.
                _logger.LogError(ex,
                    "Schema bootstrap step {Step} failed. The feature behind it will not work until the DDL is applied manually.", step);
            }
        }

        /// <summary>
        /// Creates an index only when it is missing. The command timeout is
        /// raised to fifteen minutes for the build, so an index over a large
        /// table can finish, and restored afterwards.
        /// </summary>
        private async Task RunIndexStepAsync(SelriToDbContext db, string indexName, string table,
            string createSql, CancellationToken ct)
        {
            // GetCommandTimeout returns the context's current setting in seconds, or null when
            // none was set and the provider default applies; it is saved so the finally block can
            // put back exactly that value, null included.
            var previous = db.Database.GetCommandTimeout();
            // The fifteen minutes apply to every command this context runs until restored, which
            // here is only the guarded CREATE INDEX batch.
            db.Database.SetCommandTimeout(TimeSpan.FromMinutes(15));
            // The try/finally guarantees the restore, so the steps that follow run with the normal
            // timeout rather than fifteen minutes, even if the build times out.
            try
            {
                // The index name doubles as the step label, so a failed index is reported under
                // its own name. The guard looks the name up together with OBJECT_ID of the table:
                // if the table itself is missing, OBJECT_ID yields NULL, the guard finds no row,
                // CREATE INDEX is attempted and fails, and the step is recorded as failed rather
                // than silently skipped. indexName and table are placed into the text as given;
                // every caller here passes fixed literals.
                await RunStepAsync(db, indexName, $@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '{indexName}' AND object_id = OBJECT_ID('{table}'))
BEGIN
    {createSql};
END", ct);
            }
            finally
            {
                // Restoring a saved null puts the context back on the provider default.
                db.Database.SetCommandTimeout(previous);
            }
        }

        /// <summary>
        /// Turns on snapshot isolation for the database, so the conversation
        /// list does not take shared locks under load.
        ///
        /// Only the database owner may run the switch. Even when it cannot
        /// run, the state is still read back, so a database already switched
        /// on by a DBA is noticed.
        /// </summary>
        private async Task EnableSnapshotReadsAsync(SelriToDbContext db, CancellationToken ct)
        {
            // The switch and the read-back sit in separate try blocks, so a refused ALTER, for
            // example from a login that does not own the database, still leads to an accurate read
            // of the current state.
            try
            {
                // The ALTER runs only while snapshot_isolation_state is 0 (off). When it is
                // already on, or in transition (2 or 3), the IF finds no row and nothing is sent,
                // so restarts do not repeat the switch. DB_ID() and CURRENT both refer to the
                // database the connection is using.
                await db.Database.ExecuteSqlRawAsync(@"
IF EXISTS (SELECT 1 FROM sys.databases WHERE database_id = DB_ID() AND snapshot_isolation_state = 0)
    ALTER DATABASE CURRENT SET ALLOW_SNAPSHOT_ISOLATION ON;", ct);
            }
            catch (Exception ex)
            {
                // Snapshot reads are an optimization, not correctness.
                _logger.LogWarning(
                    "Could not enable snapshot reads ({Error}). The conversation list will take shared locks under load; to avoid that, run once as the database owner: ALTER DATABASE [<your database>] SET ALLOW_SNAPSHOT_ISOLATION ON",
                    ex.Message);
            }
            // Runs whether or not the ALTER succeeded, so the flag reflects what the server
            // reports now rather than whether this process changed anything.
            try
            {
                // SqlQueryRaw<int> maps a single scalar column that EF Core expects to be named
                // Value, hence the alias; the CAST turns the tinyint state into the int the query
                // is typed for.
                var enabled = await db.Database
                    .SqlQueryRaw<int>("SELECT CAST(snapshot_isolation_state AS int) AS [Value] FROM sys.databases WHERE database_id = DB_ID()")
                    .ToListAsync(ct);
                // Only exactly one row holding 1 counts as on. Worked cases: state 1 gives true;
                // state 3, where the switch is still waiting for open transactions, gives false
                // until a later start reads 1; state 0 or an empty result gives false.
                _state.MarkSnapshotReads(enabled.Count == 1 && enabled[0] == 1);
            }
            catch
            {
                // Any failure to read the state, permissions or otherwise, is treated as off and
                // is neither logged nor recorded as a failed step.
                _state.MarkSnapshotReads(false);
            }
        }

        /// <summary>
        /// The host awaits this method during startup, so every step has run by the time it
        /// returns. Each step and the snapshot helper catch their own errors; the outer catch sees
        /// errors outside them, such as failing to create the scope, resolve the context or run
        /// EnsureCreatedAsync.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Scope creation sits inside the try as well, so even a failure before the first step
            // ends up recorded in the state.
            try
            {
                // The using declaration disposes the scope, and the context with it, when control
                // leaves the try block, including on the early return below.
                using var scope = _scopeFactory.CreateScope();
                // GetRequiredService throws if the context is not registered, which lands in the
                // outer catch as the '(bootstrap)' failure.
                var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();

                // An empty database gets the whole schema from the model. The DDL below is T-SQL,
                // so on any other provider (PostgreSQL stands in for SQL Server) the model is all
                // there is, and snapshot reads stay off.
                await db.Database.EnsureCreatedAsync(cancellationToken);
                // IsSqlServer checks the provider behind this context; every statement below is
                // T-SQL and reads SQL Server catalog views such as sys.tables, sys.columns and
                // sys.indexes.
                if (!db.Database.IsSqlServer())
                {
                    // The whole non-SQL Server path adds exactly one success and no failure to the
                    // state.
                    _state.RecordSuccess();
                    // Snapshot reads are recorded as off without querying, since the sys.databases
                    // query in EnableSnapshotReadsAsync exists only on SQL Server.
                    _state.MarkSnapshotReads(false);
                    // Returning still runs the finally block, so the state is marked completed on
                    // this path too.
                    return;
                }

                /* Each step is independent and committed on its own. They are not wrapped
                   in a transaction: one failed step must not take the whole batch with it,
                   because the error handling above is what surfaces which feature is
                   missing its DDL. */

                await RunStepAsync(db, "CannedResponse", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CannedResponse')
BEGIN
    CREATE TABLE [CannedResponse] (
        [CannedResponseId] INT IDENTITY(1,1) PRIMARY KEY,
        [Title] NVARCHAR(120) NOT NULL,
        [Body] NVARCHAR(MAX) NOT NULL,
        [AgentUserId] NVARCHAR(50) NULL,
        [Shortcut] NVARCHAR(40) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_CannedResponse_AgentUserId] ON [CannedResponse]([AgentUserId]);
END", cancellationToken);

                // First moment a human agent's own message reached the visitor: the
                // start of the response-time SLA clock.
                await RunStepAsync(db, "SupportSession.FirstAgentReplyAt", @"
IF NOT EXISTS (
    SELECT 1 FROM sys.columns
    WHERE name = 'FirstAgentReplyAt' AND object_id = OBJECT_ID('SupportSession')
)
BEGIN
    ALTER TABLE [SupportSession] ADD [FirstAgentReplyAt] DATETIME2 NULL;
END", cancellationToken);

                // Trigger campaigns.
                await RunStepAsync(db, "ChatTrigger", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ChatTrigger')
BEGIN
    CREATE TABLE [ChatTrigger] (
        [TriggerId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(120) NOT NULL,
        [Enabled] BIT NOT NULL DEFAULT 1,
        [DwellSeconds] INT NOT NULL DEFAULT 30,
        [UrlMatch] NVARCHAR(400) NULL,
        [Message] NVARCHAR(500) NOT NULL,
        [Department] NVARCHAR(120) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // As in every table step, the guard checks sys.tables by name only, so a table of
                // that name in any schema counts as present and the whole BEGIN block, index
                // included, is skipped. Pattern is indexed but not unique, so the same pattern can
                // be stored more than once.
                await RunStepAsync(db, "IpBlock", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'IpBlock')
BEGIN
    CREATE TABLE [IpBlock] (
        [IpBlockId] INT IDENTITY(1,1) PRIMARY KEY,
        [Pattern] NVARCHAR(64) NOT NULL,
        [Reason] NVARCHAR(255) NULL,
        [CreatedBy] NVARCHAR(50) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [ExpiresAt] DATETIME2 NULL
    );
    CREATE INDEX [IX_IpBlock_Pattern] ON [IpBlock]([Pattern]);
END", cancellationToken);

                // Widen the password column.
                await RunStepAsync(db, "SampleUsers.Password width", @"
IF EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SampleUsers' AND COLUMN_NAME='Password' AND CHARACTER_MAXIMUM_LENGTH < 255
)
BEGIN
    ALTER TABLE [SampleUsers] ALTER COLUMN [Password] NVARCHAR(255) NOT NULL;
END", cancellationToken);

                // Audit trail for admin actions.
                await RunStepAsync(db, "AuditLog", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AuditLog')
BEGIN
    CREATE TABLE [AuditLog] (
        [AuditLogId] BIGINT IDENTITY(1,1) PRIMARY KEY,
        [At] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [Actor] NVARCHAR(50) NOT NULL DEFAULT '',
        [Action] NVARCHAR(60) NOT NULL,
        [Target] NVARCHAR(120) NULL,
        [Details] NVARCHAR(2000) NULL,
        [IpAddress] NVARCHAR(64) NULL
    );
    CREATE INDEX [IX_AuditLog_At] ON [AuditLog]([At] DESC);
    CREATE INDEX [IX_AuditLog_Actor] ON [AuditLog]([Actor]);
END", cancellationToken);

                // Durable webhook delivery.
                await RunStepAsync(db, "WebhookOutbox", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'WebhookOutbox')
BEGIN
    CREATE TABLE [WebhookOutbox] (
        [WebhookOutboxId] BIGINT IDENTITY(1,1) PRIMARY KEY,
        [EventType] NVARCHAR(60) NOT NULL,
        [Url] NVARCHAR(2048) NOT NULL,
        [Payload] NVARCHAR(MAX) NOT NULL,
        [Timestamp] NVARCHAR(32) NOT NULL DEFAULT '',
        [LegacySignature] NVARCHAR(128) NOT NULL DEFAULT '',
        [BodySignature] NVARCHAR(200) NULL,
        [AttemptCount] INT NOT NULL DEFAULT 0,
        [Status] NVARCHAR(20) NOT NULL DEFAULT 'Pending',
        [NextAttemptAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [DeliveredAt] DATETIME2 NULL,
        [LastError] NVARCHAR(1000) NULL
    );
    -- Drainer query filters on Status + NextAttemptAt, so index both.
    CREATE INDEX [IX_WebhookOutbox_Pending] ON [WebhookOutbox]([Status], [NextAttemptAt]);
END", cancellationToken);

                // New columns on existing tables.
                await RunStepAsync(db, "SupportSession.InternalNotes", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='InternalNotes'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [InternalNotes] NVARCHAR(MAX) NULL;
END", cancellationToken);

                // Added columns are nullable, or NOT NULL with a named default elsewhere, because
                // ALTER TABLE ADD on a table that already has rows needs one or the other; here
                // existing sessions simply get NULL Tags.
                await RunStepAsync(db, "SupportSession.Tags", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='Tags'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [Tags] NVARCHAR(500) NULL;
END", cancellationToken);

                // Widen offline-message email; only alters when the column is still narrower than 254.
                await RunStepAsync(db, "SupportMissChat.Email width", @"
IF EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportMissChat' AND COLUMN_NAME='Email'
      AND CHARACTER_MAXIMUM_LENGTH < 254
)
BEGIN
    ALTER TABLE [SupportMissChat] ALTER COLUMN [Email] NVARCHAR(254) NULL;
END", cancellationToken);

                // Message-ID of the offline-message notification.
                await RunStepAsync(db, "SupportMissChat.EmailMessageId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportMissChat' AND COLUMN_NAME='EmailMessageId'
)
BEGIN
    ALTER TABLE [SupportMissChat] ADD [EmailMessageId] NVARCHAR(255) NULL;
    CREATE INDEX [IX_SupportMissChat_EmailMessageId] ON [SupportMissChat]([EmailMessageId]);
END", cancellationToken);

                // TOTP two-factor authentication for agents.
                await RunStepAsync(db, "SampleUsers.TotpSecret", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SampleUsers' AND COLUMN_NAME='TotpSecret'
)
BEGIN
    ALTER TABLE [SampleUsers] ADD [TotpSecret] NVARCHAR(64) NULL;
END", cancellationToken);

                // NOT NULL with DEFAULT(0) fills every existing SampleUsers row with 0 as the
                // column is added, so existing agents start with TotpEnabled off; naming the
                // constraint gives it a fixed name instead of a generated one.
                await RunStepAsync(db, "SampleUsers.TotpEnabled", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SampleUsers' AND COLUMN_NAME='TotpEnabled'
)
BEGIN
    ALTER TABLE [SampleUsers] ADD [TotpEnabled] BIT NOT NULL CONSTRAINT [DF_SampleUsers_TotpEnabled] DEFAULT(0);
END", cancellationToken);

                // Smart-trigger enhancements: referrer, language and visit-count matching.
                await RunStepAsync(db, "ChatTrigger.ReferrerMatch", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='ChatTrigger' AND COLUMN_NAME='ReferrerMatch'
)
BEGIN
    ALTER TABLE [ChatTrigger] ADD [ReferrerMatch] NVARCHAR(400) NULL;
END", cancellationToken);

                // NVARCHAR(10) caps the stored value at 10 characters; a longer value makes the
                // insert or update fail rather than being cut short, under SQL Server's default
                // ANSI_WARNINGS setting.
                await RunStepAsync(db, "ChatTrigger.LanguageMatch", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='ChatTrigger' AND COLUMN_NAME='LanguageMatch'
)
BEGIN
    ALTER TABLE [ChatTrigger] ADD [LanguageMatch] NVARCHAR(10) NULL;
END", cancellationToken);

                // Existing trigger rows receive 0 through the named default, so a trigger created
                // before this column existed carries a minimum of 0.
                await RunStepAsync(db, "ChatTrigger.MinVisitCount", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='ChatTrigger' AND COLUMN_NAME='MinVisitCount'
)
BEGIN
    ALTER TABLE [ChatTrigger] ADD [MinVisitCount] INT NOT NULL CONSTRAINT [DF_ChatTrigger_MinVisitCount] DEFAULT(0);
END", cancellationToken);

                // Agent-assignment layer: status / priority / assignee on a session.
                await RunStepAsync(db, "SupportSession.Status", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='Status'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [Status] NVARCHAR(20) NULL;
END", cancellationToken);

                // A separate step from Status, so a failure here leaves the other assignment
                // columns in place and is reported under its own label.
                await RunStepAsync(db, "SupportSession.Priority", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='Priority'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [Priority] NVARCHAR(10) NULL;
END", cancellationToken);

                // NVARCHAR(50), the same width as the agent id columns such as AgentUserId and
                // AuthorId in the tables created here.
                await RunStepAsync(db, "SupportSession.AssigneeId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='AssigneeId'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [AssigneeId] NVARCHAR(50) NULL;
END", cancellationToken);

                // Must succeed before the IX_Status step below, which indexes this column together
                // with Status.
                await RunStepAsync(db, "SupportSession.SnoozedUntil", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='SnoozedUntil'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [SnoozedUntil] DATETIME2 NULL;
END", cancellationToken);

                // Depends on the Status and SnoozedUntil steps above; if either column is missing,
                // CREATE INDEX fails and is recorded under this step. It goes through
                // RunStepAsync, so it runs under the normal command timeout.
                await RunStepAsync(db, "SupportSession.IX_Status", @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SupportSession_Status' AND object_id = OBJECT_ID('SupportSession'))
BEGIN
    CREATE INDEX [IX_SupportSession_Status] ON [SupportSession]([Status], [SnoozedUntil]);
END", cancellationToken);

                // Agent collaboration: internal notes + @mentions.
                await RunStepAsync(db, "ConversationNote", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ConversationNote')
BEGIN
    CREATE TABLE [ConversationNote] (
        [NoteId] INT IDENTITY(1,1) PRIMARY KEY,
        [SessionId] INT NOT NULL,
        [AuthorId] NVARCHAR(50) NOT NULL,
        [AuthorName] NVARCHAR(50) NULL,
        [Body] NVARCHAR(4000) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_ConversationNote_SessionId] ON [ConversationNote]([SessionId]);
END", cancellationToken);

                // No foreign keys are declared in any of these tables, so the database does not
                // check that NoteId or SessionId point at existing rows. The two indexes serve
                // lookups by agent together with ReadAt, and by session together with agent.
                await RunStepAsync(db, "AgentMention", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AgentMention')
BEGIN
    CREATE TABLE [AgentMention] (
        [MentionId] INT IDENTITY(1,1) PRIMARY KEY,
        [NoteId] INT NOT NULL,
        [SessionId] INT NOT NULL,
        [AgentUserId] NVARCHAR(50) NOT NULL,
        [MentionedBy] NVARCHAR(50) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [ReadAt] DATETIME2 NULL
    );
    CREATE INDEX [IX_AgentMention_Agent] ON [AgentMention]([AgentUserId], [ReadAt]);
    CREATE INDEX [IX_AgentMention_Session] ON [AgentMention]([SessionId], [AgentUserId]);
END", cancellationToken);

                // Labels with color + description.
                await RunStepAsync(db, "ConversationLabel", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ConversationLabel')
BEGIN
    CREATE TABLE [ConversationLabel] (
        [LabelId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(40) NOT NULL,
        [Color] NVARCHAR(7) NOT NULL,
        [Description] NVARCHAR(200) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_ConversationLabel_Name] ON [ConversationLabel]([Name]);
END", cancellationToken);

                // Shared contact objects.
                await RunStepAsync(db, "Contact", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Contact')
BEGIN
    CREATE TABLE [Contact] (
        [ContactId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(100) NOT NULL,
        [Email] NVARCHAR(254) NULL,
        [EmailNormalized] NVARCHAR(254) NULL,
        [Phone] NVARCHAR(40) NULL,
        [Company] NVARCHAR(120) NULL,
        [Location] NVARCHAR(120) NULL,
        [Country] NVARCHAR(60) NULL,
        [Labels] NVARCHAR(255) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [LastSeenAt] DATETIME2 NULL,
        [ErasedAt] DATETIME2 NULL
    );
    -- One live holder per address: duplicates are merged, never guessed at.
    CREATE UNIQUE INDEX [UX_Contact_EmailNormalized] ON [Contact]([EmailNormalized]) WHERE [EmailNormalized] IS NOT NULL;
    CREATE INDEX [IX_Contact_LastSeenAt] ON [Contact]([LastSeenAt] DESC);
END", cancellationToken);

                // One row per key and contact.
                await RunStepAsync(db, "ContactAttribute", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ContactAttribute')
BEGIN
    CREATE TABLE [ContactAttribute] (
        [ContactAttributeId] INT IDENTITY(1,1) PRIMARY KEY,
        [ContactId] INT NOT NULL,
        [AttrKey] NVARCHAR(40) NOT NULL,
        [Value] NVARCHAR(500) NOT NULL,
        [NumValue] FLOAT NULL
    );
    CREATE UNIQUE INDEX [UX_ContactAttribute_Contact_Key] ON [ContactAttribute]([ContactId], [AttrKey]);
    -- Segment filters look up by key then value.
    CREATE INDEX [IX_ContactAttribute_Key_Value] ON [ContactAttribute]([AttrKey], [ContactId]) INCLUDE ([Value], [NumValue]);
END", cancellationToken);

                // Same shape as ConversationNote but keyed to ContactId; with no foreign key or
                // cascade declared, removing a contact does not remove its notes at the database
                // level.
                await RunStepAsync(db, "ContactNote", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ContactNote')
BEGIN
    CREATE TABLE [ContactNote] (
        [NoteId] INT IDENTITY(1,1) PRIMARY KEY,
        [ContactId] INT NOT NULL,
        [AuthorId] NVARCHAR(50) NOT NULL,
        [AuthorName] NVARCHAR(50) NULL,
        [Body] NVARCHAR(4000) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_ContactNote_ContactId] ON [ContactNote]([ContactId]);
END", cancellationToken);

                // Segment names are unique: inserting a second segment with an existing Name fails
                // on UX_ContactSegment_Name. FilterJson is capped at 4000 characters.
                await RunStepAsync(db, "ContactSegment", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ContactSegment')
BEGIN
    CREATE TABLE [ContactSegment] (
        [SegmentId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(80) NOT NULL,
        [FilterJson] NVARCHAR(4000) NOT NULL,
        [CreatedBy] NVARCHAR(50) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_ContactSegment_Name] ON [ContactSegment]([Name]);
END", cancellationToken);

                // Nullable, so existing sessions stay without a contact until something sets it;
                // the two index steps right after rely on this column.
                await RunStepAsync(db, "SupportSession.ContactId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='ContactId'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [ContactId] INT NULL;
END", cancellationToken);

                // Runs after the column step above; on a database where that step failed, this one
                // fails too.
                await RunStepAsync(db, "SupportSession.IX_ContactId", @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SupportSession_ContactId' AND object_id = OBJECT_ID('SupportSession'))
BEGIN
    CREATE INDEX [IX_SupportSession_ContactId] ON [SupportSession]([ContactId]);
END", cancellationToken);

                // Keys on CustomerId, which no step here adds, so it has to exist on
                // SupportSession already; INCLUDE carries ContactId so a lookup by CustomerId can
                // return the linked contact from the index alone.
                await RunStepAsync(db, "SupportSession.IX_CustomerId", @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SupportSession_CustomerId' AND object_id = OBJECT_ID('SupportSession'))
BEGIN
    CREATE INDEX [IX_SupportSession_CustomerId] ON [SupportSession]([CustomerId]) INCLUDE ([ContactId]);
END", cancellationToken);

                // Conversation automations: IF conditions THEN actions.
                await RunStepAsync(db, "AutomationRule", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AutomationRule')
BEGIN
    CREATE TABLE [AutomationRule] (
        [RuleId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(100) NOT NULL,
        [Description] NVARCHAR(300) NULL,
        [EventName] NVARCHAR(40) NOT NULL,
        [ConditionsJson] NVARCHAR(MAX) NOT NULL,
        [ActionsJson] NVARCHAR(MAX) NOT NULL,
        [Enabled] BIT NOT NULL DEFAULT 1,
        [SortOrder] INT NOT NULL DEFAULT 0,
        [OncePerConversation] BIT NOT NULL DEFAULT 0,
        [CreatedBy] NVARCHAR(50) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // RuleName is copied into each run row, so the log is readable without joining
                // AutomationRule. IX_AutomationRuleRun_Rule sorts RunId descending within a rule,
                // putting a rule's newest runs first; IX_AutomationRuleRun_At supports range scans
                // by time.
                await RunStepAsync(db, "AutomationRuleRun", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AutomationRuleRun')
BEGIN
    CREATE TABLE [AutomationRuleRun] (
        [RunId] BIGINT IDENTITY(1,1) PRIMARY KEY,
        [RuleId] INT NOT NULL,
        [RuleName] NVARCHAR(100) NOT NULL,
        [SessionId] INT NOT NULL,
        [EventName] NVARCHAR(40) NOT NULL,
        [At] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [Outcome] NVARCHAR(20) NOT NULL,
        [Details] NVARCHAR(1000) NULL
    );
    CREATE INDEX [IX_AutomationRuleRun_Rule] ON [AutomationRuleRun]([RuleId], [RunId] DESC);
    CREATE INDEX [IX_AutomationRuleRun_Session] ON [AutomationRuleRun]([SessionId]);
    CREATE INDEX [IX_AutomationRuleRun_At] ON [AutomationRuleRun]([At]);
END", cancellationToken);

                // Macros: a named bundle of actions an agent applies to a conversation.
                await RunStepAsync(db, "Macro", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Macro')
BEGIN
    CREATE TABLE [Macro] (
        [MacroId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(100) NOT NULL,
        [ActionsJson] NVARCHAR(MAX) NOT NULL,
        [Visibility] NVARCHAR(10) NOT NULL DEFAULT 'personal',
        [OwnerId] NVARCHAR(50) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_Macro_Owner] ON [Macro]([Visibility], [OwnerId]);
END", cancellationToken);

                // Structured facts bound to one conversation.
                await RunStepAsync(db, "ConversationAttribute", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ConversationAttribute')
BEGIN
    CREATE TABLE [ConversationAttribute] (
        [ConversationAttributeId] INT IDENTITY(1,1) PRIMARY KEY,
        [SessionId] INT NOT NULL,
        [AttrKey] NVARCHAR(40) NOT NULL,
        [Value] NVARCHAR(500) NOT NULL,
        [NumValue] FLOAT NULL
    );
    CREATE UNIQUE INDEX [UX_ConversationAttribute_Session_Key] ON [ConversationAttribute]([SessionId], [AttrKey]);
END", cancellationToken);

                // SLA breaches. The unique index keeps one alert per missed deadline.
                await RunStepAsync(db, "SlaBreach", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'SlaBreach')
BEGIN
    CREATE TABLE [SlaBreach] (
        [BreachId] INT IDENTITY(1,1) PRIMARY KEY,
        [SessionId] INT NOT NULL,
        [Kind] NVARCHAR(20) NOT NULL,
        [DueAt] DATETIME2 NOT NULL,
        [DetectedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [PolicyName] NVARCHAR(100) NULL,
        [AssigneeId] NVARCHAR(50) NULL
    );
    -- One alert per missed deadline, however many sweepers run.
    CREATE UNIQUE INDEX [UX_SlaBreach_Session_Kind_Due] ON [SlaBreach]([SessionId], [Kind], [DueAt]);
END", cancellationToken);

                // Nullable, so existing sessions start with no value and the step is safe on a
                // table that already has rows.
                await RunStepAsync(db, "SupportSession.AwaitingReplySince", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='AwaitingReplySince'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [AwaitingReplySince] DATETIME2 NULL;
END", cancellationToken);

                // Each column has its own guard and step, so on a partly updated database only the
                // missing ones are added, for example ResolvedAt alone when AwaitingReplySince
                // already exists.
                await RunStepAsync(db, "SupportSession.ResolvedAt", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='ResolvedAt'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [ResolvedAt] DATETIME2 NULL;
END", cancellationToken);

                // A text column on the session itself, separate from the SlaBreach table created
                // above; nothing in the schema ties the two together.
                await RunStepAsync(db, "SupportSession.SlaBreaches", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='SlaBreaches'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [SlaBreaches] NVARCHAR(60) NULL;
END", cancellationToken);

                // BIT NULL rather than NOT NULL with a default, so existing sessions read NULL,
                // not 0, until a value is written.
                await RunStepAsync(db, "SupportSession.Muted", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='Muted'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [Muted] BIT NULL;
END", cancellationToken);

                // CSAT review: an agent marks a rating reviewed with a note.
                await RunStepAsync(db, "SupportSession.CsatReviewNote", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='CsatReviewNote'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [CsatReviewNote] NVARCHAR(2000) NULL;
END", cancellationToken);

                // Width 50 matches the other agent id columns; like the review note, it is added
                // only when missing.
                await RunStepAsync(db, "SupportSession.CsatReviewedBy", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='CsatReviewedBy'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [CsatReviewedBy] NVARCHAR(50) NULL;
END", cancellationToken);

                // The three CSAT review columns are added in separate steps, so a failure can
                // leave a database with some of them; the failed one is named in the summary.
                await RunStepAsync(db, "SupportSession.CsatReviewedAt", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='CsatReviewedAt'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [CsatReviewedAt] DATETIME2 NULL;
END", cancellationToken);

                // Omnichannel inbox: an inbox is one customer-facing address, with
                // an adapter behind it.
                await RunStepAsync(db, "Inbox", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Inbox')
BEGIN
    CREATE TABLE [Inbox] (
        [InboxId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(100) NOT NULL,
        [ChannelType] NVARCHAR(30) NOT NULL,
        [ConfigJson] NVARCHAR(MAX) NOT NULL,
        [DepartmentId] INT NULL,
        [Enabled] BIT NOT NULL DEFAULT 1,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // One person, many channel addresses.
                await RunStepAsync(db, "ContactChannelIdentity", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ContactChannelIdentity')
BEGIN
    CREATE TABLE [ContactChannelIdentity] (
        [IdentityId] INT IDENTITY(1,1) PRIMARY KEY,
        [ContactId] INT NOT NULL,
        [Kind] NVARCHAR(40) NOT NULL,
        [Identifier] NVARCHAR(200) NOT NULL,
        [InboxId] INT NULL,
        [DisplayName] NVARCHAR(100) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [LastSeenAt] DATETIME2 NULL
    );
    CREATE UNIQUE INDEX [UX_ContactChannelIdentity_Kind_Identifier] ON [ContactChannelIdentity]([Kind], [Identifier]);
    CREATE INDEX [IX_ContactChannelIdentity_Contact] ON [ContactChannelIdentity]([ContactId]);
END", cancellationToken);

                // Rows start as 'Pending' with NextAttemptAt defaulting to the insert time, and
                // IX_ChannelOutbox_Due covers lookups by Status and NextAttemptAt, the same layout
                // as WebhookOutbox. MessageId links each row to the message it carries and has its
                // own index.
                await RunStepAsync(db, "ChannelOutbox", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ChannelOutbox')
BEGIN
    CREATE TABLE [ChannelOutbox] (
        [ChannelOutboxId] BIGINT IDENTITY(1,1) PRIMARY KEY,
        [InboxId] INT NOT NULL,
        [SessionId] INT NOT NULL,
        [MessageId] INT NOT NULL,
        [PayloadJson] NVARCHAR(MAX) NOT NULL,
        [Status] NVARCHAR(20) NOT NULL DEFAULT 'Pending',
        [AttemptCount] INT NOT NULL DEFAULT 0,
        [NextAttemptAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [SentAt] DATETIME2 NULL,
        [ExternalMessageId] NVARCHAR(200) NULL,
        [LastError] NVARCHAR(1000) NULL
    );
    CREATE INDEX [IX_ChannelOutbox_Due] ON [ChannelOutbox]([Status], [NextAttemptAt]);
    CREATE INDEX [IX_ChannelOutbox_Message] ON [ChannelOutbox]([MessageId]);
END", cancellationToken);

                // Added after the table step through RunIndexStepAsync, so on an existing large
                // ChannelOutbox the build gets fifteen minutes; if the table step failed,
                // OBJECT_ID finds nothing and this step fails under its own index name.
                await RunIndexStepAsync(db, "IX_ChannelOutbox_Inbox_Due", "ChannelOutbox", "CREATE INDEX [IX_ChannelOutbox_Inbox_Due] ON [ChannelOutbox]([InboxId], [Status], [NextAttemptAt])", cancellationToken);
                // Leads with SessionId then Status, for reading one session's outbox rows by
                // state.
                await RunIndexStepAsync(db, "IX_ChannelOutbox_Session", "ChannelOutbox", "CREATE INDEX [IX_ChannelOutbox_Session] ON [ChannelOutbox]([SessionId], [Status])", cancellationToken);

                // Channel provenance on the existing conversation rows.
                await RunStepAsync(db, "SupportSession.InboxId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='InboxId'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [InboxId] INT NULL;
END", cancellationToken);

                // Must exist, together with InboxId above, before the IX_Inbox_Thread step that
                // indexes both.
                await RunStepAsync(db, "SupportSession.ExternalThreadId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='ExternalThreadId'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [ExternalThreadId] NVARCHAR(200) NULL;
END", cancellationToken);

                // Goes through plain RunStepAsync, so this build runs under the normal command
                // timeout, unlike the RunIndexStepAsync steps.
                await RunStepAsync(db, "SupportSession.IX_Inbox_Thread", @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SupportSession_Inbox_Thread' AND object_id = OBJECT_ID('SupportSession'))
BEGIN
    CREATE INDEX [IX_SupportSession_Inbox_Thread] ON [SupportSession]([InboxId], [ExternalThreadId]);
END", cancellationToken);

                // Nullable, so messages stored before this column existed have no external id.
                await RunStepAsync(db, "SupportMessage.ExternalMessageId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportMessage' AND COLUMN_NAME='ExternalMessageId'
)
BEGIN
    ALTER TABLE [SupportMessage] ADD [ExternalMessageId] NVARCHAR(200) NULL;
END", cancellationToken);

                // Inbound dedupe.
                await RunStepAsync(db, "ChannelMessageReceipt", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ChannelMessageReceipt')
BEGIN
    CREATE TABLE [ChannelMessageReceipt] (
        [ExternalMessageId] NVARCHAR(200) NOT NULL PRIMARY KEY,
        [MessageId] INT NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // Every copy of an email is recorded by its own Message-ID.
                await RunStepAsync(db, "EmailThreadMessage", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'EmailThreadMessage')
BEGIN
    CREATE TABLE [EmailThreadMessage] (
        [EmailThreadMessageId] BIGINT IDENTITY(1,1) PRIMARY KEY,
        [InboxId] INT NOT NULL,
        [SessionId] INT NOT NULL,
        [MessageId] INT NULL,
        [HeaderMessageId] NVARCHAR(250) NOT NULL,
        [Direction] NVARCHAR(3) NOT NULL DEFAULT 'in',
        [FromAddress] NVARCHAR(254) NULL,
        [Participants] NVARCHAR(1000) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // Not unique, so several rows in one inbox may share a HeaderMessageId; the index
                // serves lookups by inbox and header id.
                await RunIndexStepAsync(db, "IX_EmailThreadMessage_Inbox_Header", "EmailThreadMessage", "CREATE INDEX [IX_EmailThreadMessage_Inbox_Header] ON [EmailThreadMessage]([InboxId], [HeaderMessageId])", cancellationToken);
                // Indexes SessionId alone, for reading all email thread rows of one session.
                await RunIndexStepAsync(db, "IX_EmailThreadMessage_Session", "EmailThreadMessage", "CREATE INDEX [IX_EmailThreadMessage_Session] ON [EmailThreadMessage]([SessionId])", cancellationToken);

                // Help Center portal content: portals, categories and articles.
                await RunStepAsync(db, "HelpCenterPortal", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'HelpCenterPortal')
BEGIN
    CREATE TABLE [HelpCenterPortal] (
        [PortalId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(100) NOT NULL,
        [Slug] NVARCHAR(60) NOT NULL,
        [CustomDomain] NVARCHAR(200) NULL,
        [LogoText] NVARCHAR(60) NULL,
        [BrandColor] NVARCHAR(9) NULL,
        [HeaderText] NVARCHAR(200) NULL,
        [HomepageUrl] NVARCHAR(400) NULL,
        [LinksJson] NVARCHAR(MAX) NULL,
        [DefaultLocale] NVARCHAR(15) NOT NULL DEFAULT 'en',
        [Locales] NVARCHAR(200) NOT NULL DEFAULT 'en',
        [Published] BIT NOT NULL DEFAULT 0,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_HelpCenterPortal_Slug] ON [HelpCenterPortal]([Slug]);
END", cancellationToken);

                // Slugs are unique per portal and locale, not globally: 'billing' may exist once
                // for (portal 1, 'en') and once for (portal 1, 'de'), but a second (1, 'en',
                // 'billing') insert fails.
                await RunStepAsync(db, "HelpCenterCategory", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'HelpCenterCategory')
BEGIN
    CREATE TABLE [HelpCenterCategory] (
        [CategoryId] INT IDENTITY(1,1) PRIMARY KEY,
        [PortalId] INT NOT NULL,
        [Locale] NVARCHAR(15) NOT NULL,
        [Name] NVARCHAR(100) NOT NULL,
        [Slug] NVARCHAR(80) NOT NULL,
        [Description] NVARCHAR(400) NULL,
        [Icon] NVARCHAR(16) NULL,
        [Color] NVARCHAR(9) NULL,
        [Position] INT NOT NULL DEFAULT 0,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_HelpCenterCategory_Portal_Locale_Slug] ON [HelpCenterCategory]([PortalId], [Locale], [Slug]);
END", cancellationToken);

                // Uses the same per-portal, per-locale slug uniqueness as categories. CategoryId
                // is nullable, so an article may belong to no category; Status defaults to 'draft'
                // and PublishedAt stays NULL until set. TranslationGroupId is indexed with
                // PortalId, for finding the rows of one group within a portal.
                await RunStepAsync(db, "HelpCenterArticle", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'HelpCenterArticle')
BEGIN
    CREATE TABLE [HelpCenterArticle] (
        [ArticleId] INT IDENTITY(1,1) PRIMARY KEY,
        [PortalId] INT NOT NULL,
        [CategoryId] INT NULL,
        [Locale] NVARCHAR(15) NOT NULL,
        [Title] NVARCHAR(200) NOT NULL,
        [Slug] NVARCHAR(120) NOT NULL,
        [Description] NVARCHAR(300) NULL,
        [Body] NVARCHAR(MAX) NOT NULL,
        [Status] NVARCHAR(12) NOT NULL DEFAULT 'draft',
        [Author] NVARCHAR(50) NULL,
        [Position] INT NOT NULL DEFAULT 0,
        [Views] INT NOT NULL DEFAULT 0,
        [HelpfulYes] INT NOT NULL DEFAULT 0,
        [HelpfulNo] INT NOT NULL DEFAULT 0,
        [TranslationGroupId] NVARCHAR(36) NULL,
        [PublishedAt] DATETIME2 NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_HelpCenterArticle_Portal_Locale_Slug] ON [HelpCenterArticle]([PortalId], [Locale], [Slug]);
    CREATE INDEX [IX_HelpCenterArticle_Portal_Locale_Status] ON [HelpCenterArticle]([PortalId], [Locale], [Status]);
    CREATE INDEX [IX_HelpCenterArticle_Translation] ON [HelpCenterArticle]([PortalId], [TranslationGroupId]);
END", cancellationToken);

                // Public REST API access tokens. Only a hash of the secret is stored.
                await RunStepAsync(db, "ApiAccessToken", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ApiAccessToken')
BEGIN
    CREATE TABLE [ApiAccessToken] (
        [TokenId] INT IDENTITY(1,1) PRIMARY KEY,
        [LoginName] NVARCHAR(50) NOT NULL,
        [Name] NVARCHAR(100) NOT NULL,
        [TokenHash] NVARCHAR(64) NOT NULL,
        [Prefix] NVARCHAR(16) NOT NULL,
        [Scope] NVARCHAR(10) NOT NULL DEFAULT 'read',
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [ExpiresAt] DATETIME2 NULL,
        [LastUsedAt] DATETIME2 NULL,
        [LastUsedIp] NVARCHAR(64) NULL,
        [RevokedAt] DATETIME2 NULL
    );
    CREATE UNIQUE INDEX [UX_ApiAccessToken_TokenHash] ON [ApiAccessToken]([TokenHash]);
    CREATE INDEX [IX_ApiAccessToken_LoginName] ON [ApiAccessToken]([LoginName]);
END", cancellationToken);

                // Nullable, so tokens created before this column existed have no fingerprint; the
                // guard checks INFORMATION_SCHEMA by table and column name only.
                await RunStepAsync(db, "ApiAccessToken.PasswordFingerprint", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='ApiAccessToken' AND COLUMN_NAME='PasswordFingerprint'
)
BEGIN
    ALTER TABLE [ApiAccessToken] ADD [PasswordFingerprint] NVARCHAR(32) NULL;
END", cancellationToken);

                // Proactive campaigns and their per-visitor deliveries.
                await RunStepAsync(db, "Campaign", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Campaign')
BEGIN
    CREATE TABLE [Campaign] (
        [CampaignId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(120) NOT NULL,
        [Message] NVARCHAR(1000) NOT NULL,
        [SenderName] NVARCHAR(50) NULL,
        [Enabled] BIT NOT NULL DEFAULT 1,
        [UrlMatch] NVARCHAR(400) NULL,
        [SegmentId] INT NULL,
        [DwellSeconds] INT NOT NULL DEFAULT 5,
        [StartsAt] DATETIME2 NULL,
        [EndsAt] DATETIME2 NULL,
        [CreatedBy] NVARCHAR(50) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // UX_CampaignDelivery_Campaign_Visitor allows one delivery row per campaign and
                // visitor: a second insert for campaign 5 and visitor 'v1' fails. ContactId is
                // nullable; its own index, added near the end, is filtered to non-null values.
                await RunStepAsync(db, "CampaignDelivery", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CampaignDelivery')
BEGIN
    CREATE TABLE [CampaignDelivery] (
        [DeliveryId] INT IDENTITY(1,1) PRIMARY KEY,
        [CampaignId] INT NOT NULL,
        [VisitorId] NVARCHAR(60) NOT NULL,
        [ContactId] INT NULL,
        [ShownAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [OpenedAt] DATETIME2 NULL,
        [RepliedAt] DATETIME2 NULL
    );
    CREATE UNIQUE INDEX [UX_CampaignDelivery_Campaign_Visitor] ON [CampaignDelivery]([CampaignId], [VisitorId]);
    CREATE INDEX [IX_CampaignDelivery_Visitor] ON [CampaignDelivery]([VisitorId]);
END", cancellationToken);

                // Bot conversation transcripts.
                await RunStepAsync(db, "BotConversation", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BotConversation')
BEGIN
    CREATE TABLE [BotConversation] (
        [BotConversationId] INT IDENTITY(1,1) PRIMARY KEY,
        [VisitorId] NVARCHAR(100) NOT NULL,
        [StartedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [LastTurnAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [Turns] INT NOT NULL DEFAULT 0,
        [HandedOffAt] DATETIME2 NULL,
        [HandoffReason] NVARCHAR(200) NULL
    );
    CREATE INDEX [IX_BotConversation_Visitor] ON [BotConversation]([VisitorId], [LastTurnAt]);
    CREATE INDEX [IX_BotConversation_Started] ON [BotConversation]([StartedAt]);
END", cancellationToken);

                // Web-push subscriptions per agent login.
                await RunStepAsync(db, "PushSubscription", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'PushSubscription')
BEGIN
    CREATE TABLE [PushSubscription] (
        [PushSubscriptionId] INT IDENTITY(1,1) PRIMARY KEY,
        [LoginName] NVARCHAR(50) NOT NULL,
        [Endpoint] NVARCHAR(1000) NOT NULL,
        [EndpointHash] NVARCHAR(64) NOT NULL,
        [P256dh] NVARCHAR(200) NOT NULL,
        [Auth] NVARCHAR(100) NOT NULL,
        [UserAgent] NVARCHAR(200) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [LastSuccessAt] DATETIME2 NULL,
        [FailureCount] INT NOT NULL DEFAULT 0
    );
    CREATE UNIQUE INDEX [UX_PushSubscription_EndpointHash] ON [PushSubscription]([EndpointHash]);
    CREATE INDEX [IX_PushSubscription_Login] ON [PushSubscription]([LoginName]);
END", cancellationToken);

                // SessionId is the primary key, so a session maps to at most one thread row; the
                // index on ChannelId and ThreadTs serves the reverse lookup from a thread to its
                // session. LastMessageId starts at 0.
                await RunStepAsync(db, "SlackThread", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'SlackThread')
BEGIN
    CREATE TABLE [SlackThread] (
        [SessionId] INT NOT NULL PRIMARY KEY,
        [ChannelId] NVARCHAR(40) NOT NULL,
        [ThreadTs] NVARCHAR(40) NOT NULL,
        [LastMessageId] INT NOT NULL DEFAULT 0,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_SlackThread_Thread] ON [SlackThread]([ChannelId], [ThreadTs]);
END", cancellationToken);

                // Unique per inbox, name and language: one inbox may hold the same template name
                // in several languages, but not twice in the same language. SyncedAt defaults to
                // the insert time.
                await RunStepAsync(db, "ChannelTemplate", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ChannelTemplate')
BEGIN
    CREATE TABLE [ChannelTemplate] (
        [ChannelTemplateId] INT IDENTITY(1,1) PRIMARY KEY,
        [InboxId] INT NOT NULL,
        [Name] NVARCHAR(200) NOT NULL,
        [Language] NVARCHAR(20) NOT NULL,
        [Category] NVARCHAR(40) NULL,
        [Status] NVARCHAR(30) NOT NULL,
        [Body] NVARCHAR(MAX) NOT NULL,
        [VariableCount] INT NOT NULL DEFAULT 0,
        [ProviderRef] NVARCHAR(100) NULL,
        [SyncedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_ChannelTemplate_Inbox_Name_Language] ON [ChannelTemplate]([InboxId], [Name], [Language]);
END", cancellationToken);

                // CallSid is unique, so a second row with the same CallSid fails; SessionId is
                // nullable, so a call row may exist without a conversation.
                await RunStepAsync(db, "VoiceCall", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'VoiceCall')
BEGIN
    CREATE TABLE [VoiceCall] (
        [VoiceCallId] INT IDENTITY(1,1) PRIMARY KEY,
        [InboxId] INT NOT NULL,
        [SessionId] INT NULL,
        [CallSid] NVARCHAR(64) NOT NULL,
        [Direction] NVARCHAR(10) NOT NULL,
        [FromNumber] NVARCHAR(40) NULL,
        [ToNumber] NVARCHAR(40) NULL,
        [Status] NVARCHAR(20) NOT NULL,
        [AgentUserId] NVARCHAR(60) NULL,
        [StartedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [AnsweredAt] DATETIME2 NULL,
        [EndedAt] DATETIME2 NULL,
        [DurationSeconds] INT NULL,
        [RecordingUrl] NVARCHAR(500) NULL,
        [RecordingSeconds] INT NULL,
        [TranscriptionUrl] NVARCHAR(500) NULL,
        [TranscriptionText] NVARCHAR(MAX) NULL
    );
    CREATE UNIQUE INDEX [UX_VoiceCall_CallSid] ON [VoiceCall]([CallSid]);
    CREATE INDEX [IX_VoiceCall_Session] ON [VoiceCall]([SessionId]);
    CREATE INDEX [IX_VoiceCall_StartedAt] ON [VoiceCall]([StartedAt]);
END", cancellationToken);

                // AI usage, translations and content gaps.
                await RunStepAsync(db, "AiUsageDaily", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AiUsageDaily')
BEGIN
    CREATE TABLE [AiUsageDaily] (
        [AiUsageDailyId] INT IDENTITY(1,1) PRIMARY KEY,
        [Day] DATE NOT NULL,
        [Feature] NVARCHAR(40) NOT NULL,
        [Provider] NVARCHAR(20) NOT NULL,
        [Calls] INT NOT NULL DEFAULT 0,
        [Failures] INT NOT NULL DEFAULT 0,
        [InputTokens] BIGINT NOT NULL DEFAULT 0,
        [OutputTokens] BIGINT NOT NULL DEFAULT 0
    );
    CREATE UNIQUE INDEX [UX_AiUsageDaily_Day_Feature_Provider] ON [AiUsageDaily]([Day], [Feature], [Provider]);
END", cancellationToken);

                // The index on (SessionId, Direction, TextHash) is not unique, so the same text
                // can be stored more than once for a session; it serves lookups by those three
                // columns.
                await RunStepAsync(db, "MessageTranslation", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'MessageTranslation')
BEGIN
    CREATE TABLE [MessageTranslation] (
        [MessageTranslationId] INT IDENTITY(1,1) PRIMARY KEY,
        [SessionId] INT NOT NULL,
        [MessageId] INT NULL,
        [Direction] NVARCHAR(3) NOT NULL,
        [TextHash] NVARCHAR(64) NOT NULL,
        [SourceLanguage] NVARCHAR(10) NULL,
        [TargetLanguage] NVARCHAR(10) NOT NULL,
        [SourceText] NVARCHAR(MAX) NOT NULL,
        [TranslatedText] NVARCHAR(MAX) NOT NULL,
        [CreatedBy] NVARCHAR(60) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_MessageTranslation_Session] ON [MessageTranslation]([SessionId], [Direction], [TextHash]);
END", cancellationToken);

                // SessionId is the primary key, so each session holds at most one language row; a
                // change means updating that row, since a second insert fails.
                await RunStepAsync(db, "ConversationLanguage", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ConversationLanguage')
BEGIN
    CREATE TABLE [ConversationLanguage] (
        [SessionId] INT NOT NULL PRIMARY KEY,
        [Language] NVARCHAR(10) NOT NULL,
        [Source] NVARCHAR(10) NOT NULL,
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // SessionIds is a single NVARCHAR(200) column, so anything listed there is limited
                // to 200 characters in total; Occurrences starts at 1. IX_FaqSuggestion_Status
                // leads with Status and then the id, for listing suggestions in one status in id
                // order.
                await RunStepAsync(db, "FaqSuggestion", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'FaqSuggestion')
BEGIN
    CREATE TABLE [FaqSuggestion] (
        [FaqSuggestionId] INT IDENTITY(1,1) PRIMARY KEY,
        [Question] NVARCHAR(300) NOT NULL,
        [Answer] NVARCHAR(MAX) NOT NULL,
        [Status] NVARCHAR(20) NOT NULL,
        [Source] NVARCHAR(20) NOT NULL,
        [SessionIds] NVARCHAR(200) NULL,
        [Occurrences] INT NOT NULL DEFAULT 1,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [CreatedBy] NVARCHAR(60) NULL,
        [ReviewedAt] DATETIME2 NULL,
        [ReviewedBy] NVARCHAR(60) NULL,
        [ArticleId] INT NULL
    );
    CREATE INDEX [IX_FaqSuggestion_Status] ON [FaqSuggestion]([Status], [FaqSuggestionId]);
END", cancellationToken);

                // Dismissed defaults to 0 and FaqSuggestionId is nullable, so a gap may or may not
                // point at a suggestion; nothing in the schema checks that the id exists.
                await RunStepAsync(db, "AiContentGap", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AiContentGap')
BEGIN
    CREATE TABLE [AiContentGap] (
        [AiContentGapId] INT IDENTITY(1,1) PRIMARY KEY,
        [Question] NVARCHAR(500) NOT NULL,
        [Reason] NVARCHAR(20) NOT NULL,
        [Detail] NVARCHAR(200) NULL,
        [AskedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [FaqSuggestionId] INT NULL,
        [Dismissed] BIT NOT NULL DEFAULT 0
    );
    CREATE INDEX [IX_AiContentGap_AskedAt] ON [AiContentGap]([AskedAt]);
END", cancellationToken);

                // AI tools the assistant may call, with their call log and approval runs.
                await RunStepAsync(db, "AiTool", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AiTool')
BEGIN
    CREATE TABLE [AiTool] (
        [AiToolId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(64) NOT NULL,
        [Description] NVARCHAR(1000) NOT NULL,
        [ParametersSchema] NVARCHAR(MAX) NOT NULL,
        [Method] NVARCHAR(10) NOT NULL,
        [UrlTemplate] NVARCHAR(1000) NOT NULL,
        [HeadersJson] NVARCHAR(MAX) NULL,
        [TimeoutSeconds] INT NOT NULL DEFAULT 10,
        [Enabled] BIT NOT NULL DEFAULT 1,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_AiTool_Name] ON [AiTool]([Name]);
END", cancellationToken);

                // AiToolId is nullable while ToolName is required, so a log row keeps the tool's
                // name even without an id. The CalledAt index comes in a later step.
                await RunStepAsync(db, "AiToolCallLog", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AiToolCallLog')
BEGIN
    CREATE TABLE [AiToolCallLog] (
        [AiToolCallLogId] INT IDENTITY(1,1) PRIMARY KEY,
        [AiToolId] INT NULL,
        [ToolName] NVARCHAR(64) NOT NULL,
        [ConversationKey] NVARCHAR(64) NULL,
        [Arguments] NVARCHAR(2000) NULL,
        [StatusCode] INT NULL,
        [Success] BIT NOT NULL DEFAULT 0,
        [Error] NVARCHAR(300) NULL,
        [DurationMs] INT NOT NULL DEFAULT 0,
        [ResponseBytes] INT NOT NULL DEFAULT 0,
        [CalledAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_AiToolCallLog_Tool] ON [AiToolCallLog]([AiToolId], [AiToolCallLogId]);
END", cancellationToken);

                // The guard tests only ApprovalMode, yet one ALTER adds five columns: when
                // ApprovalMode exists the whole step is skipped, and when it is missing all five
                // are added together. The three NOT NULL columns get named defaults, so existing
                // tools read ApprovalMode 'none', IsWrite 0 and MaxCallsPerDay 200.
                await RunStepAsync(db, "AiTool.Actions", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='AiTool' AND COLUMN_NAME='ApprovalMode'
)
BEGIN
    ALTER TABLE [AiTool] ADD [ParamsJson] NVARCHAR(MAX) NULL,
        [ResponseFields] NVARCHAR(2000) NULL,
        [ApprovalMode] NVARCHAR(10) NOT NULL CONSTRAINT [DF_AiTool_ApprovalMode] DEFAULT 'none',
        [IsWrite] BIT NOT NULL CONSTRAINT [DF_AiTool_IsWrite] DEFAULT 0,
        [MaxCallsPerDay] INT NOT NULL CONSTRAINT [DF_AiTool_MaxCallsPerDay] DEFAULT 200;
END", cancellationToken);

                // Keyed by AiToolId then CalledAt, for time-range reads per tool; it follows the
                // AiToolCallLog table step and fails along with it if that table is missing.
                await RunStepAsync(db, "AiToolCallLog.CalledAt", @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AiToolCallLog_Tool_CalledAt' AND object_id = OBJECT_ID('AiToolCallLog'))
BEGIN
    CREATE INDEX [IX_AiToolCallLog_Tool_CalledAt] ON [AiToolCallLog]([AiToolId], [CalledAt]);
END", cancellationToken);

                // ExpiresAt and Status are NOT NULL with no default, so every insert must supply
                // them. ArgumentsProtected is NVARCHAR(MAX) while ArgumentsRedacted is capped at
                // 2000 characters.
                await RunStepAsync(db, "AiActionRun", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AiActionRun')
BEGIN
    CREATE TABLE [AiActionRun] (
        [AiActionRunId] INT IDENTITY(1,1) PRIMARY KEY,
        [AiToolId] INT NOT NULL,
        [ToolName] NVARCHAR(64) NOT NULL,
        [VisitorKey] NVARCHAR(64) NOT NULL,
        [VisitorName] NVARCHAR(100) NULL,
        [ApprovalMode] NVARCHAR(10) NOT NULL,
        [Status] NVARCHAR(12) NOT NULL,
        [ArgumentsProtected] NVARCHAR(MAX) NULL,
        [ArgumentsRedacted] NVARCHAR(2000) NULL,
        [ResultText] NVARCHAR(MAX) NULL,
        [IsError] BIT NOT NULL DEFAULT 0,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [ExpiresAt] DATETIME2 NOT NULL,
        [DecidedAt] DATETIME2 NULL,
        [DecidedBy] NVARCHAR(60) NULL,
        [Delivered] BIT NOT NULL DEFAULT 0
    );
    CREATE INDEX [IX_AiActionRun_Status] ON [AiActionRun]([Status], [AiActionRunId]);
    CREATE INDEX [IX_AiActionRun_Visitor] ON [AiActionRun]([VisitorKey], [AiToolId]);
END", cancellationToken);

                // Business hours and away replies per inbox.
                await RunStepAsync(db, "Inbox.BusinessHours", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='Inbox' AND COLUMN_NAME='BusinessHoursJson'
)
BEGIN
    ALTER TABLE [Inbox] ADD [BusinessHoursJson] NVARCHAR(MAX) NULL,
        [AwayEnabled] BIT NOT NULL CONSTRAINT [DF_Inbox_AwayEnabled] DEFAULT 0,
        [AwayMessage] NVARCHAR(1000) NULL;
END", cancellationToken);

                // Guarded on OutsideHours alone while one ALTER adds it and AwayReplyAt, so the
                // two columns appear together or the step is skipped as a pair.
                await RunStepAsync(db, "SupportSession.OutsideHours", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='OutsideHours'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [OutsideHours] BIT NULL, [AwayReplyAt] DATETIME2 NULL;
END", cancellationToken);

                // FiltersJson is required and capped at 2000 characters; Shared defaults to 0 and
                // views are indexed by OwnerId.
                await RunStepAsync(db, "ConversationView", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ConversationView')
BEGIN
    CREATE TABLE [ConversationView] (
        [ViewId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(60) NOT NULL,
        [OwnerId] NVARCHAR(50) NOT NULL,
        [Shared] BIT NOT NULL DEFAULT 0,
        [FiltersJson] NVARCHAR(2000) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_ConversationView_Owner] ON [ConversationView]([OwnerId]);
END", cancellationToken);

                // AgentUserId is the primary key, so each agent has at most one signature row.
                await RunStepAsync(db, "AgentSignature", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AgentSignature')
BEGIN
    CREATE TABLE [AgentSignature] (
        [AgentUserId] NVARCHAR(50) NOT NULL PRIMARY KEY,
        [Body] NVARCHAR(1000) NOT NULL,
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // Guarded on MergedIntoId and adds the three merge columns in one ALTER; all are
                // nullable, so existing sessions get NULL in each.
                await RunStepAsync(db, "SupportSession.MergedIntoId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='MergedIntoId'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [MergedIntoId] INT NULL, [MergedAt] DATETIME2 NULL, [MergedBy] NVARCHAR(50) NULL;
END", cancellationToken);

                // One row per agent by primary key; TimeZoneId is nullable and holds up to 64
                // characters.
                await RunStepAsync(db, "AgentPreference", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AgentPreference')
BEGIN
    CREATE TABLE [AgentPreference] (
        [AgentUserId] NVARCHAR(50) NOT NULL PRIMARY KEY,
        [TimeZoneId] NVARCHAR(64) NULL,
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // NVARCHAR(MAX) NULL, so existing messages have no Interactive value.
                await RunStepAsync(db, "SupportMessage.Interactive", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportMessage' AND COLUMN_NAME='Interactive'
)
BEGIN
    ALTER TABLE [SupportMessage] ADD [Interactive] NVARCHAR(MAX) NULL;
END", cancellationToken);

                // External agent bots and their conversations.
                await RunStepAsync(db, "AgentBot", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AgentBot')
BEGIN
    CREATE TABLE [AgentBot] (
        [AgentBotId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(80) NOT NULL,
        [WebhookUrl] NVARCHAR(2000) NOT NULL,
        [SecretProtected] NVARCHAR(600) NOT NULL,
        [TokenHash] NVARCHAR(64) NOT NULL,
        [TokenHint] NVARCHAR(8) NULL,
        [Enabled] BIT NOT NULL DEFAULT 1,
        [WebChat] BIT NOT NULL DEFAULT 0,
        [DepartmentIds] NVARCHAR(500) NULL,
        [InboxIds] NVARCHAR(500) NULL,
        [ReplyTimeoutSeconds] INT NOT NULL DEFAULT 60,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [LastEventAt] DATETIME2 NULL,
        [LastError] NVARCHAR(500) NULL
    );
    CREATE UNIQUE INDEX [IX_AgentBot_TokenHash] ON [AgentBot]([TokenHash]);
END", cancellationToken);

                // SessionId is the primary key, so a session has at most one row here.
                // IX_AgentBotConversation_Waiting leads with State then AwaitingBotSince, for
                // finding sessions in a given state ordered by that timestamp.
                await RunStepAsync(db, "AgentBotConversation", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AgentBotConversation')
BEGIN
    CREATE TABLE [AgentBotConversation] (
        [SessionId] INT NOT NULL PRIMARY KEY,
        [AgentBotId] INT NOT NULL,
        [State] NVARCHAR(20) NOT NULL,
        [StartedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [AwaitingBotSince] DATETIME2 NULL,
        [HandedOffAt] DATETIME2 NULL,
        [HandoffReason] NVARCHAR(200) NULL
    );
    CREATE INDEX [IX_AgentBotConversation_Waiting] ON [AgentBotConversation]([State], [AwaitingBotSince]);
END", cancellationToken);

                // The normalized address is the primary key, so an address is stored at most once;
                // inserting it again fails.
                await RunStepAsync(db, "VisitorEmailOptOut", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'VisitorEmailOptOut')
BEGIN
    CREATE TABLE [VisitorEmailOptOut] (
        [EmailNormalized] NVARCHAR(254) NOT NULL PRIMARY KEY,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // Keyed by MessageId, an NVARCHAR(250) string rather than an int like the
                // MessageId columns elsewhere, so each such id maps to exactly one session.
                await RunStepAsync(db, "WebChatEmailThread", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'WebChatEmailThread')
BEGIN
    CREATE TABLE [WebChatEmailThread] (
        [MessageId] NVARCHAR(250) NOT NULL PRIMARY KEY,
        [SessionId] INT NOT NULL,
        [Email] NVARCHAR(254) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_WebChatEmailThread_Session] ON [WebChatEmailThread]([SessionId]);
END", cancellationToken);

                // The unique index lets an IssueId be linked to a given session only once, while
                // the same issue may be linked to several sessions. Created defaults to 0.
                await RunStepAsync(db, "LinearIssueLink", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'LinearIssueLink')
BEGIN
    CREATE TABLE [LinearIssueLink] (
        [LinkId] INT IDENTITY(1,1) PRIMARY KEY,
        [SessionId] INT NOT NULL,
        [IssueId] NVARCHAR(64) NOT NULL,
        [Identifier] NVARCHAR(30) NOT NULL,
        [Title] NVARCHAR(300) NOT NULL,
        [Url] NVARCHAR(500) NULL,
        [StateName] NVARCHAR(80) NULL,
        [StateType] NVARCHAR(30) NULL,
        [Created] BIT NOT NULL DEFAULT 0,
        [CreatedBy] NVARCHAR(50) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [IX_LinearIssueLink_Session_Issue] ON [LinearIssueLink]([SessionId], [IssueId]);
END", cancellationToken);

                // Teams of agents.
                await RunStepAsync(db, "Team", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Team')
BEGIN
    CREATE TABLE [Team] (
        [TeamId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(50) NOT NULL,
        [Icon] NVARCHAR(16) NULL,
        [Color] NVARCHAR(7) NOT NULL DEFAULT '#64748b',
        [Description] NVARCHAR(255) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [IX_Team_Name] ON [Team]([Name]);
END", cancellationToken);

                // The composite primary key (TeamId, AgentUserId) stops an agent being added to
                // the same team twice; the extra index on AgentUserId serves the reverse lookup of
                // an agent's teams.
                await RunStepAsync(db, "TeamMember", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'TeamMember')
BEGIN
    CREATE TABLE [TeamMember] (
        [TeamId] INT NOT NULL,
        [AgentUserId] NVARCHAR(50) NOT NULL,
        CONSTRAINT [PK_TeamMember] PRIMARY KEY ([TeamId], [AgentUserId])
    );
    CREATE INDEX [IX_TeamMember_Agent] ON [TeamMember]([AgentUserId]);
END", cancellationToken);

                // This guard checks sys.columns with OBJECT_ID rather than INFORMATION_SCHEMA;
                // either way, only a missing column is added.
                await RunStepAsync(db, "SupportSession.TeamId", @"
IF NOT EXISTS (
    SELECT 1 FROM sys.columns
    WHERE object_id = OBJECT_ID('SupportSession') AND name = 'TeamId'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [TeamId] INT NULL;
END", cancellationToken);

                // Unlike the other index steps, this guard also requires the TeamId column to
                // exist. If the column step above failed, the IF is false, nothing runs and
                // RunStepAsync records a success, so the missing index shows up only through the
                // failed column step.
                await RunStepAsync(db, "IX_SupportSession_TeamId", @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SupportSession_TeamId' AND object_id = OBJECT_ID('SupportSession'))
    AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('SupportSession') AND name = 'TeamId')
BEGIN
    CREATE INDEX [IX_SupportSession_TeamId] ON [SupportSession]([TeamId]);
END", cancellationToken);

                // Outbound channel campaigns, their recipients and opt-outs.
                await RunStepAsync(db, "ChannelCampaign", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ChannelCampaign')
BEGIN
    CREATE TABLE [ChannelCampaign] (
        [CampaignId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(100) NOT NULL,
        [InboxId] INT NOT NULL,
        [SegmentId] INT NOT NULL,
        [Message] NVARCHAR(MAX) NULL,
        [TemplateId] INT NULL,
        [TemplateVariablesJson] NVARCHAR(MAX) NULL,
        [Status] NVARCHAR(20) NOT NULL DEFAULT 'draft',
        [ScheduledAt] DATETIME2 NULL,
        [CreatedBy] NVARCHAR(50) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [ConfirmedBy] NVARCHAR(50) NULL,
        [ConfirmedAt] DATETIME2 NULL,
        [ConfirmedCount] INT NULL,
        [StartedAt] DATETIME2 NULL,
        [CompletedAt] DATETIME2 NULL,
        [HeldReason] NVARCHAR(300) NULL
    );
    CREATE INDEX [IX_ChannelCampaign_Status] ON [ChannelCampaign]([Status], [ScheduledAt]);
END", cancellationToken);

                // A contact can be a recipient of a campaign only once: a second row for campaign
                // 3 and contact 42 fails on the unique index. IX_ChannelCampaignRecipient_Queue
                // orders by CampaignId, Status and RecipientId, for taking one campaign's rows in
                // a given status in id order; Status starts at 'queued'.
                await RunStepAsync(db, "ChannelCampaignRecipient", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ChannelCampaignRecipient')
BEGIN
    CREATE TABLE [ChannelCampaignRecipient] (
        [RecipientId] INT IDENTITY(1,1) PRIMARY KEY,
        [CampaignId] INT NOT NULL,
        [ContactId] INT NOT NULL,
        [Phone] NVARCHAR(32) NOT NULL,
        [Status] NVARCHAR(20) NOT NULL DEFAULT 'queued',
        [Error] NVARCHAR(300) NULL,
        [SessionId] INT NULL,
        [MessageId] INT NULL,
        [SentAt] DATETIME2 NULL,
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [IX_ChannelCampaignRecipient_Campaign_Contact] ON [ChannelCampaignRecipient]([CampaignId], [ContactId]);
    CREATE INDEX [IX_ChannelCampaignRecipient_Queue] ON [ChannelCampaignRecipient]([CampaignId], [Status], [RecipientId]);
    CREATE INDEX [IX_ChannelCampaignRecipient_Contact] ON [ChannelCampaignRecipient]([ContactId]);
END", cancellationToken);

                // PhoneHash is the primary key, so each hash is stored once; the table keeps a
                // 64-character hash column rather than a phone number column. Source defaults to
                // 'stop_keyword'.
                await RunStepAsync(db, "ChannelOptOut", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ChannelOptOut')
BEGIN
    CREATE TABLE [ChannelOptOut] (
        [PhoneHash] NVARCHAR(64) NOT NULL PRIMARY KEY,
        [Source] NVARCHAR(30) NOT NULL DEFAULT 'stop_keyword',
        [InboxId] INT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // Knowledge sources: the assistant's search corpus.
                await RunStepAsync(db, "KnowledgeSource", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'KnowledgeSource')
BEGIN
    CREATE TABLE [KnowledgeSource] (
        [KnowledgeSourceId] INT IDENTITY(1,1) PRIMARY KEY,
        [Kind] NVARCHAR(20) NOT NULL,
        [Name] NVARCHAR(200) NOT NULL,
        [Url] NVARCHAR(1000) NULL,
        [FileName] NVARCHAR(260) NULL,
        [StoredFile] NVARCHAR(100) NULL,
        [Content] NVARCHAR(MAX) NULL,
        [MaxPages] INT NOT NULL DEFAULT 50,
        [MaxDepth] INT NOT NULL DEFAULT 3,
        [Schedule] NVARCHAR(10) NOT NULL DEFAULT 'manual',
        [Status] NVARCHAR(20) NOT NULL DEFAULT 'queued',
        [PagesIndexed] INT NOT NULL DEFAULT 0,
        [ChunkCount] INT NOT NULL DEFAULT 0,
        [EmbeddedChunks] INT NOT NULL DEFAULT 0,
        [PagesChanged] INT NOT NULL DEFAULT 0,
        [LastSyncAt] DATETIME2 NULL,
        [NextSyncAt] DATETIME2 NULL,
        [LastError] NVARCHAR(1000) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [CreatedBy] NVARCHAR(50) NULL,
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_KnowledgeSource_Due] ON [KnowledgeSource]([Status], [NextSyncAt]);
END", cancellationToken);

                // Embedding is a nullable VARBINARY(MAX), so a chunk can exist before it has an
                // embedding; EmbeddingModel is stored next to it. PageHash is required, and chunks
                // are indexed by their source.
                await RunStepAsync(db, "KnowledgeChunk", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'KnowledgeChunk')
BEGIN
    CREATE TABLE [KnowledgeChunk] (
        [KnowledgeChunkId] INT IDENTITY(1,1) PRIMARY KEY,
        [KnowledgeSourceId] INT NOT NULL,
        [Url] NVARCHAR(1000) NULL,
        [Title] NVARCHAR(300) NOT NULL,
        [Ordinal] INT NOT NULL DEFAULT 0,
        [Text] NVARCHAR(MAX) NOT NULL,
        [PageHash] NVARCHAR(64) NOT NULL,
        [Embedding] VARBINARY(MAX) NULL,
        [EmbeddingModel] NVARCHAR(100) NULL
    );
    CREATE INDEX [IX_KnowledgeChunk_Source] ON [KnowledgeChunk]([KnowledgeSourceId]);
END", cancellationToken);

                // Which indexed entries actually reach visitors.
                await RunStepAsync(db, "BotSourceUse", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BotSourceUse')
BEGIN
    CREATE TABLE [BotSourceUse] (
        [BotSourceUseId] INT IDENTITY(1,1) PRIMARY KEY,
        [UsedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [SourceKey] NVARCHAR(300) NOT NULL,
        [Title] NVARCHAR(300) NOT NULL
    );
    CREATE INDEX [IX_BotSourceUse_UsedAt] ON [BotSourceUse]([UsedAt]);
END", cancellationToken);

                // Bot feedback capture: visitor thumbs.
                await RunStepAsync(db, "BotConversation.Helpful", @"
IF COL_LENGTH('BotConversation', 'Helpful') IS NULL
BEGIN
    ALTER TABLE [BotConversation] ADD [Helpful] BIT NULL, [FeedbackAt] DATETIME2 NULL;
END", cancellationToken);

                // Bot quality regression: golden set + scoring runs.
                await RunStepAsync(db, "BotTestCase", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BotTestCase')
BEGIN
    CREATE TABLE [BotTestCase] (
        [BotTestCaseId] INT IDENTITY(1,1) PRIMARY KEY,
        [Question] NVARCHAR(2000) NOT NULL,
        [ExpectedFacts] NVARCHAR(2000) NULL,
        [ExpectHandoff] BIT NOT NULL DEFAULT 0,
        [RequireCitation] BIT NOT NULL DEFAULT 0,
        [Page] NVARCHAR(500) NULL,
        [Department] NVARCHAR(100) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [CreatedBy] NVARCHAR(50) NULL,
        [LastRunAt] DATETIME2 NULL,
        [LastPassed] BIT NULL
    );
END", cancellationToken);

                // Status starts at 'running' and the counters at 0; FinishedAt stays NULL until
                // set.
                await RunStepAsync(db, "BotTestRun", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BotTestRun')
BEGIN
    CREATE TABLE [BotTestRun] (
        [BotTestRunId] INT IDENTITY(1,1) PRIMARY KEY,
        [StartedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [FinishedAt] DATETIME2 NULL,
        [StartedBy] NVARCHAR(50) NULL,
        [Status] NVARCHAR(20) NOT NULL DEFAULT 'running',
        [Total] INT NOT NULL DEFAULT 0,
        [Passed] INT NOT NULL DEFAULT 0,
        [FailedCount] INT NOT NULL DEFAULT 0,
        [Error] NVARCHAR(500) NULL
    );
END", cancellationToken);

                // The question is copied into each result row, and results are indexed by
                // BotTestRunId for reading one run; no unique index stops the same case appearing
                // twice in one run.
                await RunStepAsync(db, "BotTestResult", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BotTestResult')
BEGIN
    CREATE TABLE [BotTestResult] (
        [BotTestResultId] INT IDENTITY(1,1) PRIMARY KEY,
        [BotTestRunId] INT NOT NULL,
        [BotTestCaseId] INT NOT NULL,
        [Question] NVARCHAR(2000) NOT NULL,
        [Passed] BIT NOT NULL,
        [HandedOff] BIT NOT NULL DEFAULT 0,
        [Answer] NVARCHAR(MAX) NULL,
        [Citations] NVARCHAR(MAX) NULL,
        [Failures] NVARCHAR(MAX) NULL
    );
    CREATE INDEX [IX_BotTestResult_Run] ON [BotTestResult]([BotTestRunId]);
END", cancellationToken);

                // Commerce visitor-activity events.
                await RunStepAsync(db, "VisitorEvent", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'VisitorEvent')
BEGIN
    CREATE TABLE [VisitorEvent] (
        [EventId] BIGINT IDENTITY(1,1) PRIMARY KEY,
        [VisitorId] NVARCHAR(60) NOT NULL,
        [ContactId] INT NULL,
        [Name] NVARCHAR(40) NOT NULL,
        [PropertiesJson] NVARCHAR(4000) NOT NULL,
        [PageUrl] NVARCHAR(500) NULL,
        [OccurredAt] DATETIME2 NOT NULL
    );
    CREATE INDEX [IX_VisitorEvent_Visitor_Occurred] ON [VisitorEvent]([VisitorId], [OccurredAt]);
    CREATE INDEX [IX_VisitorEvent_Contact] ON [VisitorEvent]([ContactId], [OccurredAt]);
    CREATE INDEX [IX_VisitorEvent_Occurred] ON [VisitorEvent]([OccurredAt]);
END", cancellationToken);

                // Commerce conversion triggers and shown-offer dedup.
                await RunStepAsync(db, "CommerceTrigger", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CommerceTrigger')
BEGIN
    CREATE TABLE [CommerceTrigger] (
        [TriggerId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(120) NOT NULL,
        [Enabled] BIT NOT NULL DEFAULT 1,
        [Condition] NVARCHAR(30) NOT NULL,
        [CartValueAbove] DECIMAL(18,2) NULL,
        [Currency] NVARCHAR(3) NULL,
        [DelaySeconds] INT NOT NULL DEFAULT 600,
        [OnExitIntent] BIT NOT NULL DEFAULT 0,
        [ProductMatch] NVARCHAR(200) NULL,
        [Message] NVARCHAR(1000) NOT NULL,
        [SenderName] NVARCHAR(50) NULL,
        [DiscountMode] NVARCHAR(10) NOT NULL DEFAULT 'none',
        [StaticCode] NVARCHAR(40) NULL,
        [Department] NVARCHAR(120) NULL,
        [OncePerVisitor] BIT NOT NULL DEFAULT 1,
        [MinHoursBetween] INT NOT NULL DEFAULT 24,
        [CreatedBy] NVARCHAR(50) NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);
                // One row per trigger and visitor through the unique index, with ShownCount
                // starting at 1; FirstShownAt and LastShownAt have no default, so every insert
                // must supply them.
                await RunStepAsync(db, "CommerceOffer", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CommerceOffer')
BEGIN
    CREATE TABLE [CommerceOffer] (
        [OfferId] INT IDENTITY(1,1) PRIMARY KEY,
        [TriggerId] INT NOT NULL,
        [VisitorId] NVARCHAR(60) NOT NULL,
        [ShownCount] INT NOT NULL DEFAULT 1,
        [FirstShownAt] DATETIME2 NOT NULL,
        [LastShownAt] DATETIME2 NOT NULL,
        [OpenedAt] DATETIME2 NULL
    );
    CREATE UNIQUE INDEX [UX_CommerceOffer_Trigger_Visitor] ON [CommerceOffer]([TriggerId], [VisitorId]);
    CREATE INDEX [IX_CommerceOffer_Visitor] ON [CommerceOffer]([VisitorId]);
END", cancellationToken);

                // Discount codes pre-generated for ecommerce triggers.
                await RunStepAsync(db, "CommerceDiscountCode", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CommerceDiscountCode')
BEGIN
    CREATE TABLE [CommerceDiscountCode] (
        [CodeId] INT IDENTITY(1,1) PRIMARY KEY,
        [TriggerId] INT NOT NULL,
        [Code] NVARCHAR(40) NOT NULL,
        [VisitorId] NVARCHAR(60) NULL,
        [IssuedAt] DATETIME2 NULL
    );
    CREATE UNIQUE INDEX [UX_CommerceDiscountCode_Trigger_Code] ON [CommerceDiscountCode]([TriggerId], [Code]);
    CREATE INDEX [IX_CommerceDiscountCode_Trigger_Visitor] ON [CommerceDiscountCode]([TriggerId], [VisitorId]);
END", cancellationToken);

                // External-platform import jobs.
                await RunStepAsync(db, "ImportJob", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ImportJob')
BEGIN
    CREATE TABLE [ImportJob] (
        [ImportJobId] INT IDENTITY(1,1) PRIMARY KEY,
        [Source] NVARCHAR(40) NOT NULL,
        [SourceKey] NVARCHAR(200) NOT NULL,
        [Label] NVARCHAR(200) NULL,
        [BaseUrl] NVARCHAR(300) NULL,
        [AccountId] INT NULL,
        [Status] NVARCHAR(20) NOT NULL,
        [Phase] NVARCHAR(20) NULL,
        [Cursor] INT NOT NULL DEFAULT 0,
        [CreatedBy] NVARCHAR(50) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [StartedAt] DATETIME2 NULL,
        [FinishedAt] DATETIME2 NULL,
        [ContactsCreated] INT NOT NULL DEFAULT 0,
        [ContactsMatched] INT NOT NULL DEFAULT 0,
        [ConversationsImported] INT NOT NULL DEFAULT 0,
        [MessagesImported] INT NOT NULL DEFAULT 0,
        [NotesImported] INT NOT NULL DEFAULT 0,
        [LabelsCreated] INT NOT NULL DEFAULT 0,
        [CannedCreated] INT NOT NULL DEFAULT 0,
        [AlreadyImported] INT NOT NULL DEFAULT 0,
        [Failed] INT NOT NULL DEFAULT 0,
        [PreviewJson] NVARCHAR(MAX) NULL,
        [Payload] NVARCHAR(MAX) NULL,
        [LastError] NVARCHAR(1000) NULL
    );
    CREATE INDEX [IX_ImportJob_Status] ON [ImportJob]([Status]);
END", cancellationToken);

                // Indexed by ImportJobId for listing one job's item errors; ExternalId is nullable
                // and Message is capped at 500 characters.
                await RunStepAsync(db, "ImportItemError", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ImportItemError')
BEGIN
    CREATE TABLE [ImportItemError] (
        [ImportItemErrorId] BIGINT IDENTITY(1,1) PRIMARY KEY,
        [ImportJobId] INT NOT NULL,
        [Kind] NVARCHAR(20) NOT NULL,
        [ExternalId] NVARCHAR(100) NULL,
        [Message] NVARCHAR(500) NOT NULL,
        [At] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_ImportItemError_ImportJobId] ON [ImportItemError]([ImportJobId]);
END", cancellationToken);

                // The unique index on (SourceKey, Kind, ExternalId) lets each external record be
                // entered once per source: inserting ('s1', 'contact', '77') a second time fails.
                // IX_ImportedRecord_Kind_Local covers the reverse lookup from a local id of a
                // given kind.
                await RunStepAsync(db, "ImportedRecord", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ImportedRecord')
BEGIN
    CREATE TABLE [ImportedRecord] (
        [ImportedRecordId] BIGINT IDENTITY(1,1) PRIMARY KEY,
        [SourceKey] NVARCHAR(200) NOT NULL,
        [Kind] NVARCHAR(20) NOT NULL,
        [ExternalId] NVARCHAR(100) NOT NULL,
        [LocalId] INT NOT NULL,
        [ImportJobId] INT NOT NULL,
        [ImportedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_ImportedRecord_Source_Kind_External] ON [ImportedRecord]([SourceKey], [Kind], [ExternalId]);
    CREATE INDEX [IX_ImportedRecord_Kind_Local] ON [ImportedRecord]([Kind], [LocalId]);
END", cancellationToken);

                // Bot flow builder: flows, published versions and per-node stats.
                await RunStepAsync(db, "BotFlow", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BotFlow')
BEGIN
    CREATE TABLE [BotFlow] (
        [BotFlowId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(100) NOT NULL,
        [DraftJson] NVARCHAR(MAX) NOT NULL,
        [PublishedVersion] INT NULL,
        [IsActive] BIT NOT NULL DEFAULT 0,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedBy] NVARCHAR(50) NULL
    );
END", cancellationToken);

                // Version numbers are unique within a flow: (flow 2, version 3) can be stored only
                // once, while every other flow may have its own version 3. PublishedAt defaults to
                // the insert time.
                await RunStepAsync(db, "BotFlowVersion", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BotFlowVersion')
BEGIN
    CREATE TABLE [BotFlowVersion] (
        [BotFlowVersionId] INT IDENTITY(1,1) PRIMARY KEY,
        [BotFlowId] INT NOT NULL,
        [Version] INT NOT NULL,
        [GraphJson] NVARCHAR(MAX) NOT NULL,
        [PublishedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [PublishedBy] NVARCHAR(50) NULL
    );
    CREATE UNIQUE INDEX [UX_BotFlowVersion_Flow_Version] ON [BotFlowVersion]([BotFlowId], [Version]);
END", cancellationToken);

                // One stats row per flow, version and node through the unique index; Reached and
                // Continued start at 0.
                await RunStepAsync(db, "BotFlowNodeStat", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BotFlowNodeStat')
BEGIN
    CREATE TABLE [BotFlowNodeStat] (
        [BotFlowNodeStatId] INT IDENTITY(1,1) PRIMARY KEY,
        [BotFlowId] INT NOT NULL,
        [Version] INT NOT NULL,
        [NodeId] NVARCHAR(40) NOT NULL,
        [Reached] INT NOT NULL DEFAULT 0,
        [Continued] INT NOT NULL DEFAULT 0
    );
    CREATE UNIQUE INDEX [UX_BotFlowNodeStat_Flow_Version_Node] ON [BotFlowNodeStat]([BotFlowId], [Version], [NodeId]);
END", cancellationToken);

                // SessionId is the primary key, so a session has at most one hold row; HeldBy is
                // required.
                await RunStepAsync(db, "ConversationLegalHold", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ConversationLegalHold')
BEGIN
    CREATE TABLE [ConversationLegalHold] (
        [SessionId] INT NOT NULL PRIMARY KEY,
        [Reason] NVARCHAR(200) NULL,
        [HeldBy] NVARCHAR(50) NOT NULL,
        [HeldAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // Per-site widget profiles. SiteKey is what each site's embed snippet names.
                await RunStepAsync(db, "WidgetSite", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'WidgetSite')
BEGIN
    CREATE TABLE [WidgetSite] (
        [SiteId] INT IDENTITY(1,1) PRIMARY KEY,
        [SiteKey] NVARCHAR(50) NOT NULL,
        [Name] NVARCHAR(100) NOT NULL,
        [AllowedOrigins] NVARCHAR(4000) NULL,
        [DepartmentId] INT NULL,
        [TeamId] INT NULL,
        [PrimaryColor] NVARCHAR(7) NULL,
        [Title] NVARCHAR(60) NULL,
        [Greeting] NVARCHAR(200) NULL,
        [OfflineMessage] NVARCHAR(500) NULL,
        [Position] NVARCHAR(20) NULL,
        [Locale] NVARCHAR(10) NULL,
        [RequireEmail] BIT NULL,
        [ShowDepartment] BIT NULL,
        [PreChatFields] BIT NULL,
        [ShowPoweredBy] BIT NULL,
        [BotFlow] BIT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE UNIQUE INDEX [UX_WidgetSite_SiteKey] ON [WidgetSite]([SiteKey]);
END", cancellationToken);

                // Nullable, so existing sessions have no site; the IX_SupportSession_SiteId step
                // further down depends on this column.
                await RunStepAsync(db, "SupportSession.SiteId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='SupportSession' AND COLUMN_NAME='SiteId'
)
BEGIN
    ALTER TABLE [SupportSession] ADD [SiteId] INT NULL;
END", cancellationToken);

                // Indexes behind the conversation list and history reads.
                await RunIndexStepAsync(db, "IX_SupportSession_BeginTime", "SupportSession", "CREATE INDEX [IX_SupportSession_BeginTime] ON [SupportSession]([BeginTime])", cancellationToken);
                // Indexes Status, added by an earlier step, together with BeginTime, and INCLUDEs
                // AgentUserId and AssigneeId so both can be read from the index; it fails if the
                // Status or AssigneeId step failed.
                await RunIndexStepAsync(db, "IX_SupportSession_Status_BeginTime", "SupportSession", "CREATE INDEX [IX_SupportSession_Status_BeginTime] ON [SupportSession]([Status], [BeginTime]) INCLUDE ([AgentUserId], [AssigneeId])", cancellationToken);
                // AgentUserId and BeginTime are not added by any step here, so they have to exist
                // on SupportSession already.
                await RunIndexStepAsync(db, "IX_SupportSession_AgentUserId", "SupportSession", "CREATE INDEX [IX_SupportSession_AgentUserId] ON [SupportSession]([AgentUserId], [BeginTime])", cancellationToken);
                // Same shape as the AgentUserId index, keyed by AssigneeId from the assignment
                // steps.
                await RunIndexStepAsync(db, "IX_SupportSession_AssigneeId", "SupportSession", "CREATE INDEX [IX_SupportSession_AssigneeId] ON [SupportSession]([AssigneeId], [BeginTime])", cancellationToken);

                // Orders each session's messages by MsgTime; like every RunIndexStepAsync step,
                // the build may run up to fifteen minutes before timing out.
                await RunIndexStepAsync(db, "IX_SupportMessage_SessionId", "SupportMessage", "CREATE INDEX [IX_SupportMessage_SessionId] ON [SupportMessage]([SessionId], [MsgTime])", cancellationToken);
                // Leads with SenderId then SessionId, for finding the sessions a given sender
                // posted in.
                await RunIndexStepAsync(db, "IX_SupportMessage_SenderId", "SupportMessage", "CREATE INDEX [IX_SupportMessage_SenderId] ON [SupportMessage]([SenderId], [SessionId])", cancellationToken);

                // Comes after the SiteId column step, which it depends on.
                await RunIndexStepAsync(db, "IX_SupportSession_SiteId", "SupportSession", "CREATE INDEX [IX_SupportSession_SiteId] ON [SupportSession]([SiteId], [BeginTime])", cancellationToken);

                // Nullable NVARCHAR(MAX) on Inbox; existing inboxes read NULL.
                await RunStepAsync(db, "Inbox.SurveyJson", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='Inbox' AND COLUMN_NAME='SurveyJson'
)
BEGIN
    ALTER TABLE [Inbox] ADD [SurveyJson] NVARCHAR(MAX) NULL;
END", cancellationToken);

                // Conversation-end survey delivery.
                await RunStepAsync(db, "ChannelSurvey", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ChannelSurvey')
BEGIN
    CREATE TABLE [ChannelSurvey] (
        [SurveyId] INT IDENTITY(1,1) PRIMARY KEY,
        [SessionId] INT NOT NULL,
        [InboxId] INT NOT NULL,
        [ChannelType] NVARCHAR(30) NOT NULL,
        [Kind] NVARCHAR(4) NOT NULL DEFAULT 'csat',
        [ContactKeyHash] NVARCHAR(64) NULL,
        [Nonce] NVARCHAR(32) NOT NULL,
        [SentAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [ExpiresAt] DATETIME2 NOT NULL,
        [MessageId] INT NULL,
        [Score] INT NULL,
        [RespondedAt] DATETIME2 NULL,
        [Source] NVARCHAR(10) NULL,
        [Comment] NVARCHAR(1000) NULL,
        [CommentAt] DATETIME2 NULL
    );
END", cancellationToken);

                // A unique index on SessionId alone: each session can have at most one
                // ChannelSurvey row, so a second insert for the same session fails even when Kind
                // differs.
                await RunIndexStepAsync(db, "UX_ChannelSurvey_Session", "ChannelSurvey", "CREATE UNIQUE INDEX [UX_ChannelSurvey_Session] ON [ChannelSurvey]([SessionId])", cancellationToken);
                // Keyed by ContactKeyHash, Kind and SentAt, for looking up surveys of one kind
                // sent to a contact over time; rows with a NULL ContactKeyHash are indexed too.
                await RunIndexStepAsync(db, "IX_ChannelSurvey_Contact", "ChannelSurvey", "CREATE INDEX [IX_ChannelSurvey_Contact] ON [ChannelSurvey]([ContactKeyHash], [Kind], [SentAt])", cancellationToken);
                // Kind then RespondedAt, for reading responses of one kind over a time range.
                await RunIndexStepAsync(db, "IX_ChannelSurvey_Responded", "ChannelSurvey", "CREATE INDEX [IX_ChannelSurvey_Responded] ON [ChannelSurvey]([Kind], [RespondedAt])", cancellationToken);

                // Companies (account-level grouping). Contacts gain an optional CompanyId.
                await RunStepAsync(db, "Company", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Company')
BEGIN
    CREATE TABLE [Company] (
        [CompanyId] INT IDENTITY(1,1) PRIMARY KEY,
        [Name] NVARCHAR(120) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
    CREATE INDEX [IX_Company_Name] ON [Company]([Name]);
END", cancellationToken);

                // Created without indexes; both come from the RunIndexStepAsync steps that follow,
                // so an index failure leaves the table in place.
                await RunStepAsync(db, "CompanyDomain", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CompanyDomain')
BEGIN
    CREATE TABLE [CompanyDomain] (
        [CompanyDomainId] INT IDENTITY(1,1) PRIMARY KEY,
        [CompanyId] INT NOT NULL,
        [Domain] NVARCHAR(253) NOT NULL
    );
END", cancellationToken);

                // Unique across all companies: a domain can belong to one company only, and a
                // second row with the same Domain fails. If existing rows already hold a
                // duplicate, the build fails and is recorded under its index name.
                await RunIndexStepAsync(db, "UX_CompanyDomain_Domain", "CompanyDomain", "CREATE UNIQUE INDEX [UX_CompanyDomain_Domain] ON [CompanyDomain]([Domain])", cancellationToken);
                // Non-unique, for listing one company's domains.
                await RunIndexStepAsync(db, "IX_CompanyDomain_CompanyId", "CompanyDomain", "CREATE INDEX [IX_CompanyDomain_CompanyId] ON [CompanyDomain]([CompanyId])", cancellationToken);

                // Same layout as ContactAttribute, keyed by CompanyId; here the indexes are
                // separate steps below rather than part of the table batch.
                await RunStepAsync(db, "CompanyAttribute", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CompanyAttribute')
BEGIN
    CREATE TABLE [CompanyAttribute] (
        [CompanyAttributeId] INT IDENTITY(1,1) PRIMARY KEY,
        [CompanyId] INT NOT NULL,
        [AttrKey] NVARCHAR(40) NOT NULL,
        [Value] NVARCHAR(500) NOT NULL,
        [NumValue] FLOAT NULL
    );
END", cancellationToken);

                // One value per company and key: a second 'plan' row for company 7 fails.
                await RunIndexStepAsync(db, "UX_CompanyAttribute_Company_Key", "CompanyAttribute", "CREATE UNIQUE INDEX [UX_CompanyAttribute_Company_Key] ON [CompanyAttribute]([CompanyId], [AttrKey])", cancellationToken);
                // Leads with AttrKey and INCLUDEs Value and NumValue, the same layout as
                // IX_ContactAttribute_Key_Value.
                await RunIndexStepAsync(db, "IX_CompanyAttribute_Key_Value", "CompanyAttribute", "CREATE INDEX [IX_CompanyAttribute_Key_Value] ON [CompanyAttribute]([AttrKey], [CompanyId]) INCLUDE ([Value], [NumValue])", cancellationToken);

                // Its index is added by the step after it rather than inside this batch.
                await RunStepAsync(db, "CompanyNote", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CompanyNote')
BEGIN
    CREATE TABLE [CompanyNote] (
        [NoteId] INT IDENTITY(1,1) PRIMARY KEY,
        [CompanyId] INT NOT NULL,
        [AuthorId] NVARCHAR(50) NOT NULL,
        [AuthorName] NVARCHAR(50) NULL,
        [Body] NVARCHAR(4000) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // CompanyId then CreatedAt, for reading one company's notes in time order.
                await RunIndexStepAsync(db, "IX_CompanyNote_CompanyId", "CompanyNote", "CREATE INDEX [IX_CompanyNote_CompanyId] ON [CompanyNote]([CompanyId], [CreatedAt])", cancellationToken);

                // Nullable, so existing contacts stay without a company.
                await RunStepAsync(db, "Contact.CompanyId", @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME='Contact' AND COLUMN_NAME='CompanyId'
)
BEGIN
    ALTER TABLE [Contact] ADD [CompanyId] INT NULL;
END", cancellationToken);

                // Filtered to non-null CompanyId, so contacts without a company are left out of
                // the index; it depends on the column step above.
                await RunIndexStepAsync(db, "IX_Contact_CompanyId", "Contact", "CREATE INDEX [IX_Contact_CompanyId] ON [Contact]([CompanyId]) WHERE [CompanyId] IS NOT NULL", cancellationToken);

                // Target then At, for reading the audit entries about one target over time; it
                // relies on the AuditLog table step much earlier.
                await RunIndexStepAsync(db, "IX_AuditLog_Target_At", "AuditLog", "CREATE INDEX [IX_AuditLog_Target_At] ON [AuditLog]([Target], [At])", cancellationToken);
                // Filtered on ContactId IS NOT NULL, so deliveries with no contact are left out of
                // this index.
                await RunIndexStepAsync(db, "IX_CampaignDelivery_Contact", "CampaignDelivery", "CREATE INDEX [IX_CampaignDelivery_Contact] ON [CampaignDelivery]([ContactId], [ShownAt]) WHERE [ContactId] IS NOT NULL", cancellationToken);

                // Summary report email schedule and per-period send claims.
                await RunStepAsync(db, "ReportEmailSubscription", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ReportEmailSubscription')
BEGIN
    CREATE TABLE [ReportEmailSubscription] (
        [AgentUserId] NVARCHAR(50) NOT NULL PRIMARY KEY,
        [Frequency] NVARCHAR(10) NOT NULL DEFAULT 'daily',
        [SendHour] INT NOT NULL DEFAULT 8,
        [Weekday] INT NOT NULL DEFAULT 1,
        [UpdatedBy] NVARCHAR(50) NULL,
        [UpdatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
    );
END", cancellationToken);

                // The composite primary key lets one row exist per agent and PeriodKey: a second
                // insert for the same agent and period fails, so only one claim can succeed.
                // SentAt stays NULL from the claim until set.
                await RunStepAsync(db, "ReportEmailSend", @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ReportEmailSend')
BEGIN
    CREATE TABLE [ReportEmailSend] (
        [AgentUserId] NVARCHAR(50) NOT NULL,
        [PeriodKey] NVARCHAR(40) NOT NULL,
        [ClaimedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
        [SentAt] DATETIME2 NULL,
        CONSTRAINT [PK_ReportEmailSend] PRIMARY KEY ([AgentUserId], [PeriodKey])
    );
END", cancellationToken);

                // Indexes ClaimedAt, added after the table step through RunIndexStepAsync.
                await RunIndexStepAsync(db, "IX_ReportEmailSend_ClaimedAt", "ReportEmailSend", "CREATE INDEX [IX_ReportEmailSend_ClaimedAt] ON [ReportEmailSend]([ClaimedAt])", cancellationToken);

                // Runs after every DDL step and catches its own errors, and it never calls
                // RecordFailure, so it cannot add to the failure count.
                await EnableSnapshotReadsAsync(db, cancellationToken);

                // Count decides between the Information and the Error summary, and Keys are the
                // step labels passed to RecordFailure, joined with commas; failures in
                // 'ChatTrigger' and 'IX_ChannelOutbox_Session' would both be named in one line.
                if (_state.Failures.Count == 0)
                    _logger.LogInformation("Schema bootstrap complete: {Succeeded} steps applied or already present.", _state.SucceededCount);
                else
                    _logger.LogError("Schema bootstrap finished with {Failed} failed step(s): {Steps}. Affected features will misbehave until the DDL is applied manually.",
                        _state.Failures.Count, string.Join(", ", _state.Failures.Keys));
            }
            catch (Exception ex)
            {
                // Recorded under the label '(bootstrap)', so the state shows a failure even when
                // no individual step ran.
                _state.RecordFailure("(bootstrap)", ex.Message);
                // Logged with the exception attached; steps that ran before the error keep the
                // outcomes they already recorded.
                _logger.LogError(ex, "SchemaBootstrap could not run; new feature tables may be missing");
            }
            finally
            {
                // Marks the bootstrap as finished, whether or not every step succeeded.
                _state.MarkCompleted();
            }
        }

        /// <summary>
        /// All work happens in StartAsync, so there is nothing to stop.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
