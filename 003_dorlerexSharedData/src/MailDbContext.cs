/*
 * Maps the mail client's entity classes onto a SQLite cache through Entity Framework Core. Options
 * arrive from the caller; OnConfiguring then adds a warning rule, ConfigureConventions turns every
 * DateTimeOffset into a tick count, and OnModelCreating sets keys, lengths, indexes and foreign
 * keys. Nearly every table hangs off an account by a cascading foreign key, so deleting one
 * account row clears its folders, messages, threads, calendars, tasks, queued writes and drafts in
 * the same statement. Each DbSet property calls Set on every access and holds no state of its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Shared.Data;

/// <summary>
/// EF Core Sqlite framework context over the mail cache schema.
/// </summary>
/// <param name="options">
/// Options supplied by the caller.
/// </param>
/// <remarks>
/// DateTimeOffset values convert to and from UTC ticks
/// (<see cref="DateTimeOffsetToUtcTicksConverter"/>) so ordering and
/// range queries keep working in the provider. The pending-write queue
/// stores its payload as a string column.
/// </remarks>
public class MailDbContext(DbContextOptions<MailDbContext> options)
    : DbContext(options)
{
    /// <summary>Synced provider accounts.</summary>
    public DbSet<MailAccountEntity> MailAccounts => Set<MailAccountEntity>();

    /// <summary>Sender identities.</summary>
    public DbSet<MailIdentityEntity> MailIdentities => Set<MailIdentityEntity>();

    /// <summary>Links between identities and accounts.</summary>
    public DbSet<MailIdentityAccountEntity> MailIdentityAccounts =>
        Set<MailIdentityAccountEntity>();

    /// <summary>Per-account folders.</summary>
    public DbSet<MailFolderEntity> MailFolders =>
        Set<MailFolderEntity>();

    /// <summary>Cached message headers and flags.</summary>
    public DbSet<MailMessageEntity> MailMessages => Set<MailMessageEntity>();

    /// <summary>Per-account conversation threads.</summary>
    public DbSet<MailThreadEntity> MailThreads =>
        Set<MailThreadEntity>();

    /// <summary>Tokens linking messages to their threads.</summary>
    public DbSet<MailThreadLinkEntity> MailThreadLinks =>
        Set<MailThreadLinkEntity>();

    /// <summary>Message placements in folders.</summary>
    public DbSet<MailFolderMessageEntity> MailFolderMessages =>
        Set<MailFolderMessageEntity>();

    /// <summary>Extracted message text.</summary>
    public DbSet<MailMessageTextEntity> MailMessageTexts =>
        Set<MailMessageTextEntity>();

    /// <summary>Cached google calendar metadata.</summary>
    public DbSet<CalendarEntity> Calendars => Set<CalendarEntity>();

    /// <summary>Cached google calendar events.</summary>
    public DbSet<CalendarEventEntity> CalendarEvents =>
        Set<CalendarEventEntity>();

    /// <summary>Cached event attendee rows.</summary>
    public DbSet<CalendarAttendeeEntity> CalendarAttendees =>
        Set<CalendarAttendeeEntity>();

    /// <summary>Own answers to calendar invitations.</summary>
    public DbSet<OwnInvitationAnswerEntity> OwnInvitationAnswers =>
        Set<OwnInvitationAnswerEntity>();

    /// <summary>Cached google tasklists.</summary>
    public DbSet<TaskListEntity> TaskLists => Set<TaskListEntity>();

    /// <summary>Cached google tasks.</summary>
    public DbSet<TaskItemEntity> TaskItems => Set<TaskItemEntity>();

    /// <summary>Persistent string settings.</summary>
    public DbSet<AppSettingEntity> AppSettings => Set<AppSettingEntity>();

    /// <summary>Persistent external-content origin decisions.</summary>
    public DbSet<RemoteContentDecisionEntity> RemoteContentDecisions =>
        Set<RemoteContentDecisionEntity>();

    /// <summary>Persistent user command abbreviations.</summary>
    public DbSet<CommandAliasEntity> CommandAliases =>
        Set<CommandAliasEntity>();

    /// <summary>Persistent user command macros.</summary>
    public DbSet<CommandMacroEntity> CommandMacros =>
        Set<CommandMacroEntity>();

    /// <summary>Persistent user command macro parts.</summary>
    public DbSet<CommandMacroSegmentEntity> CommandMacroSegments =>
        Set<CommandMacroSegmentEntity>();

    /// <summary>Durable offline mutation queue.</summary>
    public DbSet<PendingWriteEntity> PendingWrites =>
        Set<PendingWriteEntity>();

    /// <summary>Locally stored compose drafts.</summary>
    public DbSet<LocalDraftEntity> LocalDrafts =>
        Set<LocalDraftEntity>();

    /// <summary>
    /// Suppresses the relational warning about migration operations
    /// that cannot run inside a transaction.
    /// </summary>
    protected override void OnConfiguring(
        DbContextOptionsBuilder optionsBuilder)
    {
        // The base call runs first so that the warning rule below is added to options the caller
        // already built. OnConfiguring runs for every context instance, including ones built from
        // injected options.
        base.OnConfiguring(optionsBuilder);
        // Some migration steps cannot run inside a transaction, and EF reports this warning when
        // they do. Ignoring it only silences the report: those steps still run outside any
        // transaction, so a failure partway can leave the schema half applied.
        optionsBuilder.ConfigureWarnings(warnings => warnings.Ignore(
            RelationalEventId
                .NonTransactionalMigrationOperationWarning));
    }

    /// <summary>
    /// Maps every DateTimeOffset column to UTC ticks on both the
    /// write and read side.
    /// </summary>
    protected override void ConfigureConventions(
        ModelConfigurationBuilder configurationBuilder)
    {
        // Pre-convention settings must be registered before the model is built, which is why this
        // lives here and not in OnModelCreating.
        base.ConfigureConventions(configurationBuilder);
        // The SQLite provider cannot translate ordering or range comparisons on DateTimeOffset.
        // Storing a single integer makes them plain numeric comparisons, so 10:00+02:00 and
        // 08:00+00:00 become the same number and sort together. Only the instant survives, not the
        // original offset.
        configurationBuilder
            .Properties<DateTimeOffset>()
            .HaveConversion<DateTimeOffsetToUtcTicksConverter>();
    }

    /// <summary>
    /// Applies indexes, relationships with their delete behaviour and
    /// column limits. The pending-write payload stays an opaque string
    /// column.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs first so that the explicit settings below override anything it sets.
        // The order of the entity blocks that follow does not matter.
        base.OnModelCreating(modelBuilder);

        // Only one decision row can exist per origin; adding a second with the same Origin fails
        // on save rather than overwriting. SQLite's default binary collation makes the comparison
        // case-sensitive.
        modelBuilder.Entity<RemoteContentDecisionEntity>(entity =>
        {
            // SQLite does not check declared TEXT lengths, so this and the other HasMaxLength
            // limits describe the model rather than reject longer values at the store.
            entity.Property(decision => decision.Origin)
                .HasMaxLength(320);
            entity.HasIndex(decision => decision.Origin)
                .IsUnique();
        });

        // An abbreviation word maps to exactly one command id. Inserting a duplicate Word raises
        // an update error, so callers wanting replace-semantics must update the existing row.
        modelBuilder.Entity<CommandAliasEntity>(entity =>
        {
            entity.Property(alias => alias.Word)
                .HasMaxLength(64);
            entity.Property(alias => alias.CommandId)
                .HasMaxLength(128);
            entity.HasIndex(alias => alias.Word)
                .IsUnique();
        });

        // Macro words are unique among macros only; nothing here stops the same Word from also
        // existing as a command alias.
        modelBuilder.Entity<CommandMacroEntity>(entity =>
        {
            entity.Property(macro => macro.Word)
                .HasMaxLength(64);
            entity.HasIndex(macro => macro.Word)
                .IsUnique();
            // Deleting a macro deletes its segments with it, so segments never outlive the macro
            // they belong to.
            entity.HasMany(macro => macro.Segments)
                .WithOne(segment => segment.Macro)
                .HasForeignKey(segment => segment.MacroId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CommandMacroSegmentEntity>(entity =>
        {
            entity.Property(segment => segment.Kind)
                .HasMaxLength(16);
            entity.Property(segment => segment.Display)
                .HasMaxLength(1024);
            entity.Property(segment => segment.ValueId)
                .HasMaxLength(320);
            // The index is not unique, so it speeds up loading one macro's segments in Position
            // order but does not stop two segments from sharing a Position.
            entity.HasIndex(segment => new { segment.MacroId, segment.Position });
        });

        // The string Key is the primary key, so each setting name holds one value and a lookup by
        // key is a primary-key seek.
        modelBuilder.Entity<AppSettingEntity>(entity =>
        {
            entity.HasKey(setting => setting.Key);
            entity.Property(setting => setting.Key)
                .HasMaxLength(128);
        });

        // Account columns carry only length limits and lookup indexes. Neither index is unique, so
        // two accounts may share a provider type or an email hint.
        modelBuilder.Entity<MailAccountEntity>(entity =>
        {
            entity.Property(account => account.DisplayName)
                .HasMaxLength(256);
            entity.Property(account => account.IncomingHost)
                .HasMaxLength(256);
            entity.Property(account => account.OutgoingHost)
                .HasMaxLength(256);
            entity.Property(account => account.EmailHint)
                .HasMaxLength(320);
            entity.Property(account => account.FolderRoot)
                .HasMaxLength(512);
            entity.Property(account => account.Signature)
                .HasMaxLength(4000);
            entity.HasIndex(account => account.ProviderType);
            entity.HasIndex(account => account.EmailHint);
        });

        // Email is required and unique across all identities, so one address yields one identity
        // row however many accounts may send as it.
        modelBuilder.Entity<MailIdentityEntity>(entity =>
        {
            entity.Property(identity => identity.Email)
                .IsRequired().HasMaxLength(320);
            entity.Property(identity => identity.DisplayName)
                .HasMaxLength(256);
            entity.HasIndex(identity => identity.Email).IsUnique();

            // Deleting the default send account keeps the identity and clears its
            // DefaultSendAccountId instead of deleting it.
            entity.HasOne(identity => identity.DefaultSendAccount)
                .WithMany(account => account.DefaultSendIdentities)
                .HasForeignKey(identity => identity.DefaultSendAccountId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // The composite key allows one link per identity and account pair. The link is deleted
        // when either side is deleted.
        modelBuilder.Entity<MailIdentityAccountEntity>(entity =>
        {
            entity.HasKey(association => new
            {
                association.IdentityId,
                association.AccountId
            });

            entity.HasOne(association => association.Identity)
                .WithMany(identity => identity.IdentityAccounts)
                .HasForeignKey(association => association.IdentityId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(association => association.Account)
                .WithMany(account => account.IdentityAccounts)
                .HasForeignKey(association => association.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // This index speeds up filtering links by their CanSend flag.
            entity.HasIndex(association => association.CanSend);
        });

        // ServerId and LocalName are both required, so a folder cannot be saved without them.
        modelBuilder.Entity<MailFolderEntity>(entity =>
        {
            entity.Property(folder => folder.ServerId)
                .IsRequired().HasMaxLength(512);
            entity.Property(folder => folder.LocalName)
                .IsRequired().HasMaxLength(256);

            entity.HasOne(folder => folder.Account)
                .WithMany(account => account.Folders)
                .HasForeignKey(folder => folder.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // Folder server ids need only be unique within one account; two accounts may each have
            // a folder with the same ServerId.
            entity.HasIndex(folder =>
                new { folder.AccountId, folder.ServerId }).IsUnique();

            // This index serves inbox lookups per account but is not unique, so it does not limit
            // an account to one inbox.
            entity.HasIndex(folder =>
                new { folder.AccountId, folder.IsInbox });
        });

        modelBuilder.Entity<MailThreadEntity>(entity =>
        {
            // The account has no navigation back to its threads; the foreign key alone makes an
            // account delete remove them.
            entity.HasOne(thread => thread.Account)
                .WithMany()
                .HasForeignKey(thread => thread.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<MailThreadLinkEntity>(entity =>
        {
            entity.Property(link => link.Token)
                .IsRequired().HasMaxLength(1024);

            // Removing a thread removes its link tokens, which frees those tokens for reuse by
            // another thread.
            entity.HasOne(link => link.Thread)
                .WithMany(thread => thread.Links)
                .HasForeignKey(link => link.ThreadId)
                .OnDelete(DeleteBehavior.Cascade);

            // A token resolves to at most one thread within an account; the same token may appear
            // under different accounts.
            entity.HasIndex(link =>
                new { link.AccountId, link.Token }).IsUnique();
            entity.HasIndex(link => link.ThreadId);
        });

        // Message rows depend on two parents, account and thread, and a delete through either path
        // removes the message.
        modelBuilder.Entity<MailMessageEntity>(entity =>
        {
            entity.Property(message => message.Subject)
                .HasMaxLength(1024);
            entity.Property(message => message.From)
                .HasMaxLength(1024);
            entity.Property(message => message.To)
                .HasMaxLength(2048);
            entity.Property(message => message.Cc)
                .HasMaxLength(2048);
            entity.Property(message => message.Bcc)
                .HasMaxLength(2048);
            entity.Property(message => message.EnvelopeMessageId)
                .HasMaxLength(1024);
            // IdentityKey is the required per-account dedupe key enforced by the unique index
            // below.
            entity.Property(message => message.IdentityKey)
                .IsRequired().HasMaxLength(1024);
            entity.Property(message => message.RawKey)
                .HasMaxLength(64);

            entity.HasOne(message => message.Account)
                .WithMany(account => account.Messages)
                .HasForeignKey(message => message.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // Deleting a thread deletes every message in it, not just the association.
            entity.HasOne(message => message.Thread)
                .WithMany(thread => thread.Messages)
                .HasForeignKey(message => message.ThreadId)
                .OnDelete(DeleteBehavior.Cascade);

            // Re-syncing a message with the same AccountId and IdentityKey must update the
            // existing row, because a second insert fails on save.
            entity.HasIndex(message =>
                new { message.AccountId, message.IdentityKey })
                .IsUnique();
            // With dates stored as ticks, this index can feed date-ordered message lists for one
            // account.
            entity.HasIndex(message =>
                new { message.AccountId, message.Date });
            entity.HasIndex(message => message.EnvelopeMessageId);

            // This index returns a thread's messages in date order without a separate sort.
            entity.HasIndex(message =>
                new { message.ThreadId, message.Date });
        });

        modelBuilder.Entity<MailFolderMessageEntity>(entity =>
        {
            entity.HasOne(placement => placement.Message)
                .WithMany(message => message.Placements)
                .HasForeignKey(placement => placement.MessageId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(placement => placement.Folder)
                .WithMany(folder => folder.Messages)
                .HasForeignKey(placement => placement.FolderId)
                .OnDelete(DeleteBehavior.Cascade);

            // Within a folder, each server UID maps to exactly one placement.
            entity.HasIndex(placement =>
                new { placement.FolderId, placement.ImapUid }).IsUnique();
            // A message sits in a given folder at most once, though it may be placed in several
            // folders.
            entity.HasIndex(placement =>
                new { placement.MessageId, placement.FolderId }).IsUnique();
            // This index has the same columns in the reverse order, so queries that start from a
            // folder can seek on FolderId first.
            entity.HasIndex(placement =>
                new { placement.FolderId, placement.MessageId });
        });

        modelBuilder.Entity<MailMessageTextEntity>(entity =>
        {
            // The text row shares the message's key as both primary and foreign key, so there is
            // at most one text per message and none without its message.
            entity.HasKey(text => text.MessageId);
            entity.HasOne(text => text.Message)
                .WithOne(message => message.Text)
                .HasForeignKey<MailMessageTextEntity>(text => text.MessageId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CalendarEntity>(entity =>
        {
            entity.Property(calendar => calendar.GoogleId)
                .IsRequired().HasMaxLength(512);
            entity.Property(calendar => calendar.Summary)
                .HasMaxLength(512);
            entity.Property(calendar => calendar.TimeZone)
                .HasMaxLength(128);
            entity.Property(calendar => calendar.AccessRole)
                .HasMaxLength(32);
            entity.Property(calendar => calendar.BackgroundColor)
                .HasMaxLength(32);

            // Calendars link to the account without a back-navigation and are removed along with
            // it.
            entity.HasOne(calendar => calendar.Account)
                .WithMany()
                .HasForeignKey(calendar => calendar.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // A remote calendar id is unique per account only.
            entity.HasIndex(calendar =>
                new { calendar.AccountId, calendar.GoogleId }).IsUnique();
        });

        modelBuilder.Entity<CalendarEventEntity>(entity =>
        {
            entity.Property(calendarEvent => calendarEvent.GoogleId)
                .IsRequired().HasMaxLength(1024);
            entity.Property(calendarEvent => calendarEvent.ETag)
                .HasMaxLength(128);
            entity.Property(calendarEvent => calendarEvent.Summary)
                .HasMaxLength(1024);
            entity.Property(calendarEvent => calendarEvent.Location)
                .HasMaxLength(1024);
            entity.Property(calendarEvent => calendarEvent.Status)
                .HasMaxLength(32);
            entity.Property(calendarEvent => calendarEvent.HtmlLink)
                .HasMaxLength(1024);

            // Events cascade from their calendar, and attendees cascade from events, so a calendar
            // delete clears both levels.
            entity.HasOne(calendarEvent => calendarEvent.Calendar)
                .WithMany(calendar => calendar.Events)
                .HasForeignKey(calendarEvent => calendarEvent.CalendarId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.Property(calendarEvent => calendarEvent.ICalUid)
                .HasMaxLength(1024);
            entity.Property(calendarEvent => calendarEvent.RecurringEventId)
                .HasMaxLength(1024);

            // Event ids are unique per calendar, so the same GoogleId may exist under two
            // calendars of one account.
            entity.HasIndex(calendarEvent =>
                new { calendarEvent.CalendarId, calendarEvent.GoogleId })
                .IsUnique();
            // Supports time-range queries over an account's events; the tick conversion keeps
            // Start comparable in SQL.
            entity.HasIndex(calendarEvent =>
                new { calendarEvent.AccountId, calendarEvent.Start });
            // This index is not unique: several events, such as recurring instances, may share one
            // ICalUid within an account.
            entity.HasIndex(calendarEvent =>
                new { calendarEvent.AccountId, calendarEvent.ICalUid });
        });

        modelBuilder.Entity<OwnInvitationAnswerEntity>(entity =>
        {
            // Uid and Answer are both required, so a row cannot be saved without an invitation UID
            // and an answer value.
            entity.Property(answer => answer.Uid)
                .IsRequired().HasMaxLength(1024);
            entity.Property(answer => answer.Answer)
                .IsRequired().HasMaxLength(32);

            // There is no navigation on either side; the AccountId property alone carries the
            // cascade from the account.
            entity.HasOne<MailAccountEntity>()
                .WithMany()
                .HasForeignKey(answer => answer.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // One answer per instance: the master (RecurrenceId
            // NULL) for whole-series RSVPs, one row per overridden
            // instance for instance RSVPs.
            entity.HasIndex(answer =>
                new { answer.AccountId, answer.Uid, answer.RecurrenceId })
                .IsUnique();
            // Master lookup: master rows store NULL RecurrenceId, and
            // SQLite never enforces uniqueness across NULLs; the partial
            // index caps them at one master per UID.
            entity.HasIndex(answer =>
                new { answer.AccountId, answer.Uid })
                .IsUnique()
                .HasFilter("\"RecurrenceId\" IS NULL")
                .HasDatabaseName("IX_OwnInvitationAnswers_Series");
        });

        // Attendee email is required because it is part of the unique key below.
        modelBuilder.Entity<CalendarAttendeeEntity>(entity =>
        {
            entity.Property(attendee => attendee.Email)
                .IsRequired().HasMaxLength(512);
            entity.Property(attendee => attendee.DisplayName)
                .HasMaxLength(512);
            entity.Property(attendee => attendee.Response)
                .HasMaxLength(32);

            entity.HasOne(attendee => attendee.Event)
                .WithMany(calendarEvent => calendarEvent.Attendees)
                .HasForeignKey(attendee => attendee.EventId)
                .OnDelete(DeleteBehavior.Cascade);

            // One attendee row per email per event; the comparison is case-sensitive under
            // SQLite's default collation.
            entity.HasIndex(attendee =>
                new { attendee.EventId, attendee.Email }).IsUnique();
        });

        // Task lists, like calendars, reference their account without a back-navigation and are
        // deleted with it.
        modelBuilder.Entity<TaskListEntity>(entity =>
        {
            entity.Property(tasklist => tasklist.GoogleId)
                .IsRequired().HasMaxLength(512);
            entity.Property(tasklist => tasklist.Title)
                .HasMaxLength(1024);

            entity.HasOne(tasklist => tasklist.Account)
                .WithMany()
                .HasForeignKey(tasklist => tasklist.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // Task list ids are unique per account only.
            entity.HasIndex(tasklist =>
                new { tasklist.AccountId, tasklist.GoogleId }).IsUnique();
        });

        modelBuilder.Entity<TaskItemEntity>(entity =>
        {
            entity.Property(task => task.GoogleId)
                .IsRequired().HasMaxLength(512);
            entity.Property(task => task.Title)
                .HasMaxLength(1024);
            entity.Property(task => task.Position)
                .HasMaxLength(128);
            entity.Property(task => task.ParentGoogleId)
                .HasMaxLength(512);

            // Deleting a task list deletes all of its items.
            entity.HasOne(task => task.TaskList)
                .WithMany(tasklist => tasklist.Items)
                .HasForeignKey(task => task.TaskListId)
                .OnDelete(DeleteBehavior.Cascade);

            // A task id is unique within its list, not across lists.
            entity.HasIndex(task =>
                new { task.TaskListId, task.GoogleId }).IsUnique();
            // This index serves filtering an account's tasks by Status.
            entity.HasIndex(task =>
                new { task.AccountId, task.Status });
        });

        // Each queued mutation belongs to one account, and deleting the account discards any
        // writes still queued for it.
        modelBuilder.Entity<PendingWriteEntity>(entity =>
        {
            // Kind and State are stored as text rather than numbers, so stored rows stay readable
            // as long as the names they hold still exist.
            entity.Property(write => write.Kind)
                .HasConversion<string>();
            entity.Property(write => write.State)
                .HasConversion<string>();
            // Subject is required because it is one of the columns that group related writes.
            entity.Property(write => write.Subject)
                .IsRequired().HasMaxLength(64);
            // Payload is required, so a write cannot be queued without its serialized body.
            entity.Property(write => write.Payload)
                .IsRequired();

            entity.HasOne<MailAccountEntity>()
                .WithMany()
                .HasForeignKey(write => write.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // "Next write to retry" and dependent-mutation ordering.
            entity.HasIndex(write =>
                new { write.AccountId, write.State, write.Created });
            // Finds all queued writes for one subject within an account, for example to inspect
            // earlier mutations of the same item before acting on it.
            entity.HasIndex(write =>
                new { write.AccountId, write.Subject });
        });

        // Drafts cascade from their account like the other per-account tables.
        modelBuilder.Entity<LocalDraftEntity>(entity =>
        {
            // The database never generates draft ids, so the caller must assign Id before adding a
            // draft; reusing an Id fails on insert.
            entity.Property(draft => draft.Id)
                .ValueGeneratedNever();
            // The Fields column is required.
            entity.Property(draft => draft.Fields)
                .IsRequired();

            entity.HasOne<MailAccountEntity>()
                .WithMany()
                .HasForeignKey(draft => draft.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
