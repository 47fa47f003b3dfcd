/*
 * Registers the whole mail engine in a Microsoft dependency-injection container through one public
 * entry point, AddDorleRexCore. AddDorleRexCore runs a chain of private helpers, and each helper adds
 * one area: logging, the Sqlite database, settings, Google sign-in, IMAP connections, invitations,
 * accounts, mail, calendar, tasks, scheduled syncing and the command line. Nearly every service is
 * a singleton, so the whole engine shares one instance of each. Several factories pass bound
 * methods of other singletons as delegates, or forward an interface to an existing concrete
 * singleton. Those factories run only when their service is first resolved, so a registration may
 * depend on services that a later helper adds.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Auth;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Data;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Common.Sync;
using dorlerex.Core.Common.TestRun;
using dorlerex.Core.Common.Writes;
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Core.Features.CommandLine.Completion;
using dorlerex.Core.Features.CommandLine.Document;
using dorlerex.Core.Features.CommandLine.Editing;
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Core.Features.CommandLine.Vocabulary;
using dorlerex.Core.Features.CommandLine.Definitions;
using dorlerex.Core.Features.Contacts.Completion;
using dorlerex.Core.Features.Mail.Rendering;
using dorlerex.Core.Features.Mail.Search;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Core.Features.Settings;
using dorlerex.Core.Features.Tasks.Services;
using Google.Apis.Util.Store;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Serilog;
using dorlerex.Shared.Data;
using dorlerex.Shared.Infrastructure;

namespace dorlerex.Core.Composition;

/// <summary>
/// Core service registrations.
/// </summary>
public static class CoreServiceCollectionExtensions
{
    /// <summary>Registers everything a face needs to run the dorlerex mail engine.</summary>
    public static IServiceCollection AddDorleRexCore(this IServiceCollection services)
    {
        // Logging comes first and reads the static Serilog logger right now, so Log.Logger must
        // already be configured when AddDorleRexCore is called. The other helpers only record
        // registrations. For example, the InvitationAnswerFlow factory in AddInvitationRoute can
        // ask for BackgroundWork even though AddMail registers it later.
        AddEngineLogging(services);
        AddData(services);
        AddSettings(services);
        AddAuth(services);
        AddRecipientGuard(services);
        AddMailConnections(services);
        AddInvitationRoute(services);
        AddAccounts(services);
        AddMail(services);
        AddCalendar(services);
        AddTasks(services);
        AddSchedule(services);
        AddCommandLine(services);
        // Returns the same collection it was given, so the call can be chained with further
        // registrations.
        return services;
    }

    /// <summary>Routes every <see cref="Microsoft.Extensions.Logging.ILogger" /> to Serilog.</summary>
    private static IServiceCollection AddEngineLogging(this IServiceCollection services)
    {
        services.AddLogging(builder =>
        {
            // Removes any logging providers already added to this collection, so every ILogger
            // writes only through Serilog.
            builder.ClearProviders();
            // AddLogging runs this callback immediately, so the Serilog logger current at
            // registration is the one used. With dispose: false, disposing the container leaves
            // that logger open; flushing and closing it stays with whoever owns Log.Logger.
            builder.AddSerilog(Log.Logger, dispose: false);
        });
        return services;
    }

    /// <summary>The Sqlite database, shared across the engine.</summary>
    private static IServiceCollection AddData(this IServiceCollection services)
    {
        // AddDbContextFactory registers IDbContextFactory<MailDbContext> as a singleton,
        // shared by every engine service.
        services.AddDbContextFactory<MailDbContext>(options =>
            options.UseSqlite(DatabaseConnectionString.For(AppPaths.DatabasePath)),
            ServiceLifetime.Singleton);
        // Each CreateDbContext call on the shared factory returns a new MailDbContext that the
        // caller must dispose; only the factory and its options are shared.
        return services;
    }

    /// <summary>The settings store and every settings value the engine reads.</summary>
    private static IServiceCollection AddSettings(this IServiceCollection services)
    {
        services.AddSingleton<StoreWriteQueue>();
        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<SettingsValues>();
        return services;
    }

    /// <summary>Google sign-in, the secure data store, and the client secret store.</summary>
    private static IServiceCollection AddAuth(this IServiceCollection services)
    {
        // TestProfile.Current is read when GoogleEndpoints is first resolved, not at registration.
        // GoogleAccountGuard, IGoogleConsent and RecipientGuard each read it again in their own
        // factories.
        services.AddSingleton(_ => GoogleEndpoints.For(TestProfile.Current));
        // CreateSecretStore runs only on the first resolution of ISecretStore. On an unsupported
        // platform, registration still succeeds and the PlatformNotSupportedException surfaces
        // from the first service that needs the store.
        services.AddSingleton<ISecretStore>(_ => CreateSecretStore());
        services.AddSingleton<IDataStore, SecureDataStore>();
        // Built by hand because it takes AppPaths.DataDirectory, a plain path the container cannot
        // supply, alongside its typed logger.
        services.AddSingleton(sp => new GoogleClientSecretStore(AppPaths.DataDirectory,
            sp.GetRequiredService<ILogger<GoogleClientSecretStore>>()));
        services.AddSingleton(_ => new GoogleAccountGuard(TestProfile.Current));
        // The pattern { } profile matches only a non-null profile. With a profile, consent comes
        // from ProfileTokenConsent over the IDataStore registered above; without one, it comes
        // from BrowserConsent.
        services.AddSingleton<IGoogleConsent>(sp => TestProfile.Current is { } profile
            ? new ProfileTokenConsent(profile, sp.GetRequiredService<IDataStore>())
            : new BrowserConsent());
        services.AddSingleton<IGoogleAuthService, GoogleAuthService>();
        return services;
    }

    /// <summary>The platform's secure secret store; the app never falls back to unprotected storage.</summary>
    private static ISecretStore CreateSecretStore()
    {
        // Windows is checked first, with Linux, whose per-user ProtectedData the DPAPI stand-in
        // provides; then macOS; any other operating system reaches the throw below.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
            return new WindowsSecretStore();
        if (OperatingSystem.IsMacOS())
            return new MacSecretStore();

        throw new PlatformNotSupportedException("No secure secret store is available for the current platform.");
    }

    /// <summary>Test-data mode's outgoing allow-list.</summary>
    private static IServiceCollection AddRecipientGuard(this IServiceCollection services)
    {
        // Test-data mode's outgoing allow-list, built once and shared by every send surface.
        services.AddSingleton(_ => new RecipientGuard(TestProfile.Current));
        return services;
    }

    /// <summary>IMAP connections and the account addresses.</summary>
    private static IServiceCollection AddMailConnections(this IServiceCollection services)
    {
        services.AddSingleton<MailConnectionFactory>();
        services.AddSingleton<AccountAddresses>();
        // MailConnectionFactory is the one IMAP entry point.
        services.AddSingleton<IImapConnector>(sp => sp.GetRequiredService<MailConnectionFactory>());
        return services;
    }

    private static IServiceCollection AddInvitationRoute(this IServiceCollection services)
    {
        services.AddSingleton<CalendarClients>();
        services.AddSingleton<IGoogleInvitationCalendar, GoogleInvitationCalendar>();
        services.AddSingleton<InvitationTargets>();
        services.AddSingleton<OwnAnswerStore>();
        services.AddSingleton<IInvitationAnswerRoute, InvitationAnswerRoute>();
        services.AddSingleton<FollowingAnswers>();
        // Constructed by hand because one argument, InvitationAnswerFlow.DeliveryBudget, is a
        // static value rather than a service. Besides its own logger, it receives a logger typed
        // for SerialQueue.
        services.AddSingleton(sp => new InvitationAnswerFlow(
            sp.GetRequiredService<IInvitationAnswerRoute>(),
            sp.GetRequiredService<FollowingAnswers>(),
            InvitationAnswerFlow.DeliveryBudget,
            sp.GetRequiredService<BackgroundWork>(),
            sp.GetRequiredService<ILogger<SerialQueue>>(),
            sp.GetRequiredService<ILogger<InvitationAnswerFlow>>()));
        services.AddSingleton<ReceivedInvitations>();
        services.AddSingleton<ShownInvitations>();
        return services;
    }

    /// <summary>Accounts, server settings, and the account service.</summary>
    private static IServiceCollection AddAccounts(this IServiceCollection services)
    {
        // The same AccountService instance is also passed by hand to MailIdleCoordinator and to
        // both AccountCompletionSource instances.
        services.AddSingleton<AccountService>();
        services.AddSingleton<MailConnectionTester>();
        return services;
    }

    /// <summary>The mail cache, its queries, and everything that writes to IMAP.</summary>
    private static IServiceCollection AddMail(this IServiceCollection services)
    {
        services.AddSingleton<ImapSessionProvider>();
        services.AddSingleton<IRawMessageStore, RawMessageStore>();
        services.AddSingleton<DatabaseMigrator>();
        services.AddSingleton<OpenedAttachmentStore>();
        services.AddSingleton<RemoteContentPolicy>();
        services.AddSingleton<IRemoteContentPolicy>(provider => provider.GetRequiredService<RemoteContentPolicy>());
        services.AddSingleton<BackgroundWork>();
        services.AddSingleton<MailCacheDepth>();
        services.AddSingleton<MailBackfillService>();
        services.AddSingleton<MailQueryService>();
        services.AddSingleton<MailFolderQuery>();
        services.AddSingleton<MailPageLoader>();
        services.AddSingleton<MailListPager>();
        // Registered as an existing instance, so every service asking for TimeProvider gets the
        // system clock.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<MailListSessions>();
        // ReadDwell is the only transient registration here: each resolution creates a new
        // instance, and one injected into a singleton lives as long as that singleton.
        services.AddTransient<ReadDwell>();
        services.AddSingleton<MailFolderNaming>();
        services.AddSingleton<MailStoreWriter>();
        services.AddSingleton<MailStorePruner>();
        services.AddSingleton<MailFolderBookkeeping>();
        services.AddSingleton<AccountHealth>();
        services.AddSingleton<PendingWrites>();
        services.AddSingleton<MailWriteOverlayReader>();
        services.AddSingleton<PendingWriteChanges>();
        services.AddSingleton<ImapIdleService>();
        services.AddSingleton<MailSearchIndex>();
        services.AddSingleton<LocalSearchProvider>();
        services.AddSingleton<IServerSearch, ImapSearchProvider>();
        services.AddSingleton<MailSearchService>();
        services.AddSingleton<MessageBodyService>();
        services.AddSingleton<MessageExportService>();
        services.AddSingleton<MessageContent>();
        services.AddSingleton<ConversationReader>();
        services.AddSingleton<ListReadDwell>();
        services.AddSingleton<MailFlagService>();
        services.AddSingleton<MailTransferService>();
        services.AddSingleton<PendingReadBacks>();
        services.AddSingleton<FolderReadBack>();
        services.AddSingleton<DraftCopyPlacements>();
        services.AddSingleton<MailMoveService>();
        services.AddSingleton<ServerFolderWrites>();
        services.AddSingleton<MailFolderWriteService>();
        services.AddSingleton<MailFolderQueueWriter>();
        services.AddSingleton<MailFolderActionService>();
        services.AddSingleton<AccountScope>();
        services.AddSingleton<RouteTargets>();
        services.AddSingleton<MailDeleteQuestions>();
        services.AddSingleton<TakenBackMoves>();
        services.AddSingleton<LandedMovePutBack>();
        services.AddSingleton<MoveUndoService>();
        // TakeBackAsync is bound to the MoveUndoService singleton when UndoOffers is built, so
        // building UndoOffers also builds MoveUndoService and everything it needs.
        services.AddSingleton(sp => new UndoOffers(
            sp.GetRequiredService<TakenBackMoves>(),
            sp.GetRequiredService<MoveUndoService>().TakeBackAsync));
        services.AddSingleton<MailQueueWriter>();
        services.AddSingleton<MailActionService>();
        services.AddSingleton<MailAppendService>();
        services.AddSingleton<DraftCopyRemover>();
        services.AddSingleton<MailSendService>();
        // Answering an invitation is still a plain email: it rides the same send pipeline.
        services.AddSingleton<IInvitationMailer, InvitationMailer>();
        services.AddSingleton<DraftService>();
        // DraftWrites receives SaveAsync and SendAsync as delegates bound to the DraftService and
        // MailSendService singletons, so resolving DraftWrites builds both of them first.
        services.AddSingleton(sp =>
        {
            var drafts = sp.GetRequiredService<DraftService>();
            var send = sp.GetRequiredService<MailSendService>();
            return new DraftWrites(drafts.SaveAsync, send.SendAsync);
        });
        services.AddSingleton<LocalDrafts>();
        services.AddSingleton<LocalDraftQuery>();
        services.AddSingleton<ComposeFiles>();
        services.AddSingleton<AttachmentOpener>();
        services.AddSingleton<ReceivedAttachments>();
        services.AddSingleton<DragFileService>();
        services.AddSingleton<ComposeDrafts>();
        services.AddSingleton<ComposeSeeds>();
        services.AddSingleton<AddressBookSource>();
        services.AddSingleton<OlderMailAnswerStore>();
        services.AddSingleton<ImapSyncService>();
        // MailSyncRun gets SyncAllAsync bound to the ImapSyncService singleton at construction,
        // together with the shared BackgroundWork.
        services.AddSingleton(sp => new MailSyncRun(
            sp.GetRequiredService<ImapSyncService>().SyncAllAsync,
            sp.GetRequiredService<BackgroundWork>(),
            sp.GetRequiredService<ILogger<MailSyncRun>>()));
        // Unlike the other delegates here, this sync callback resolves ImapSyncService inside the
        // lambda on every call. FolderWriteCarrier can therefore be built without building
        // ImapSyncService; because it is a singleton, each call still reaches the same instance.
        services.AddSingleton(sp => new FolderWriteCarrier(
            sp.GetRequiredService<MailFolderWriteService>(),
            sp.GetRequiredService<MailFolderBookkeeping>(),
            async (accountId, cancellationToken) =>
                await sp.GetRequiredService<ImapSyncService>().SyncAccountAsync(accountId, cancellationToken),
            sp.GetRequiredService<IDbContextFactory<MailDbContext>>(),
            sp.GetRequiredService<ILogger<FolderWriteCarrier>>()));
        services.AddSingleton<DraftWriteCarrier>();
        services.AddSingleton<LandedMoveLookup>();
        services.AddSingleton<PendingWriteCarrier>();
        services.AddSingleton<WriteWorker>();
        services.AddSingleton<DraftServerCopyClock>();
        services.AddSingleton<UnreadWatcher>();
        return services;
    }

    /// <summary>Syncing on a schedule.</summary>
    private static IServiceCollection AddSchedule(this IServiceCollection services)
    {
        services.AddSingleton<ArrivalFeed>();
        services.AddSingleton<SyncStatus>();
        services.AddSingleton<MailSyncPass>();
        services.AddSingleton<ISyncStages, EngineSyncStages>();
        services.AddSingleton<SyncRunOrder>();
        services.AddSingleton<MailSyncScheduler>();
        // Constructed by hand so it can take SyncFolderAsync as a delegate. That delegate is bound
        // to the same ImapSyncService instance whose SyncAllAsync MailSyncRun calls.
        services.AddSingleton(sp => new MailIdleCoordinator(
            sp.GetRequiredService<ImapIdleService>(),
            sp.GetRequiredService<MailFolderQuery>(),
            sp.GetRequiredService<MailQueryService>(),
            sp.GetRequiredService<AccountService>(),
            sp.GetRequiredService<ImapSyncService>().SyncFolderAsync,
            sp.GetRequiredService<ArrivalFeed>(),
            sp.GetRequiredService<SyncRunOrder>(),
            sp.GetRequiredService<BackgroundWork>(),
            sp.GetRequiredService<ILogger<MailIdleCoordinator>>()));
        services.AddSingleton<EngineSchedule>();
        services.AddSingleton<EngineLifetime>();
        return services;
    }

    /// <summary>Google Calendar: its service, events cache, and private visibility store.</summary>
    private static IServiceCollection AddCalendar(this IServiceCollection services)
    {
        services.AddSingleton<CalendarQueryService>();
        services.AddSingleton<GoogleCalendarService>();
        services.AddSingleton<CalendarVisibilityStore>();
        services.AddSingleton<CalendarInvitations>();
        services.AddSingleton<CalendarReminderScheduler>();
        // These Shaping types are written with their full namespace because that namespace is not
        // imported at the top of the file.
        services.AddSingleton<dorlerex.Core.Features.Calendars.Shaping.CalendarShaping>();
        services.AddSingleton<dorlerex.Core.Features.Calendars.Shaping.CalendarEventDetails>();
        services.AddSingleton<dorlerex.Core.Features.Calendars.Shaping.CalendarDayWatch>();
        services.AddSingleton<dorlerex.Core.Features.Calendars.Shaping.CalendarChanges>();
        return services;
    }

    /// <summary>Google Tasks: its service.</summary>
    private static IServiceCollection AddTasks(this IServiceCollection services)
    {
        services.AddSingleton<GoogleTasksService>();
        return services;
    }

    /// <summary>The command-line vocabulary and the editing surface over it: definition providers,
    /// registry, aliases, macros, the command history, the completion engine over its sources,
    /// and the service the UI drives.</summary>
    private static IServiceCollection AddCommandLine(this IServiceCollection services)
    {
        // Three implementations share this interface. Resolving IEnumerable of
        // ICommandDefinitionProvider yields all three in registration order, while resolving a
        // single ICommandDefinitionProvider yields only the last, MacroCommandDefinitions.
        services.AddSingleton<ICommandDefinitionProvider, MailCommandDefinitions>();
        services.AddSingleton<ICommandDefinitionProvider, ShellCommandDefinitions>();
        services.AddSingleton<ICommandDefinitionProvider, MacroCommandDefinitions>();
        services.AddSingleton<CommandDefinitions>();
        services.AddSingleton<CommandStates>();
        services.AddSingleton<AliasStore>();
        services.AddSingleton<IAliasSource>(provider => provider.GetRequiredService<AliasStore>());
        services.AddSingleton<MacroStore>();
        services.AddSingleton<IMacroSource>(provider => provider.GetRequiredService<MacroStore>());
        services.AddSingleton<ShortcutOverrides>();
        services.AddSingleton<CommandHistory>();
        // As with the definition providers, an enumeration of ICommandProvider lists shell, mail
        // and macro verbs in this order.
        services.AddSingleton<ICommandProvider, ShellVerbProvider>();
        services.AddSingleton<ICommandProvider, MailVerbProvider>();
        services.AddSingleton<ICommandProvider, MacroVerbProvider>();
        services.AddSingleton<CommandRegistry>();
        services.AddSingleton<CommandRowQuery>();
        services.AddSingleton<CompletionAggregator>();
        services.AddSingleton<AliasEditing>();
        services.AddSingleton<MacroEditing>();
        services.AddSingleton<CommandLineService>();
        // Completion sources enumerate in registration order: folder, address, date, filter, then
        // the account source and the sending-account source.
        services.AddSingleton<ICompletionSource, FolderCompletionSource>();
        services.AddSingleton<ICompletionSource, AddressCompletionSource>();
        // Created with its parameterless constructor, so nothing from the container is passed to
        // it.
        services.AddSingleton<ICompletionSource>(_ => new DateCompletionSource());
        services.AddSingleton<ICompletionSource, FilterCompletionSource>();
        // One account source per value kind: accounts and sending accounts.
        services.AddSingleton<ICompletionSource>(provider =>
            new AccountCompletionSource(provider.GetRequiredService<AccountService>(), CommandValueKind.Account));
        // Both account sources share the single AccountService and differ only in the
        // CommandValueKind each was given.
        services.AddSingleton<ICompletionSource>(provider =>
            new AccountCompletionSource(provider.GetRequiredService<AccountService>(),
                CommandValueKind.SendingAccount));
        return services;
    }
}
