/*
 * Registers the Host's services in the container. RPC targets are registered first, then sixteen
 * relay singletons, and each relay is registered once under its own type and once more as an
 * IHostRelay. Code that asks for all IHostRelay services, such as IEnumerable<IHostRelay>, gets
 * every relay in the order added here. Code that asks for a concrete relay type gets that same
 * object. The collection is returned so calls can be chained.
 */
using dorlerex.Host.Rpc;
using Microsoft.Extensions.DependencyInjection;

namespace dorlerex.Host.Composition;

public static class HostServiceCollectionExtensions
{
    public static IServiceCollection AddDorleRexHost(this IServiceCollection services)
    {
        RpcTargets.AddRpcTargets(services);
        // One relay per notification stream.
        services.AddSingleton<AccountChangeRelay>();
        services.AddSingleton<FolderChangeRelay>();
        services.AddSingleton<ScopeChangeRelay>();
        services.AddSingleton<ListChangeRelay>();
        services.AddSingleton<MessageChangeRelay>();
        services.AddSingleton<InvitationChangeRelay>();
        services.AddSingleton<CalendarChangeRelay>();
        services.AddSingleton<SettingsChangeRelay>();
        services.AddSingleton<ShortcutChangeRelay>();
        services.AddSingleton<AliasChangeRelay>();
        services.AddSingleton<MacroChangeRelay>();
        services.AddSingleton<SyncStateRelay>();
        services.AddSingleton<ArrivalRelay>();
        services.AddSingleton<ReminderRelay>();
        services.AddSingleton<UnreadRelay>();
        services.AddSingleton<WriteRelay>();
        // Each relay is also exposed as an IHostRelay, resolving to the same instance.
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<AccountChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<FolderChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<ScopeChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<ListChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<MessageChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<InvitationChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<CalendarChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<SettingsChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<ShortcutChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<AliasChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<MacroChangeRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<SyncStateRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<ArrivalRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<ReminderRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<UnreadRelay>());
        services.AddSingleton<IHostRelay>(static sp => sp.GetRequiredService<WriteRelay>());

        return services;
    }
}
