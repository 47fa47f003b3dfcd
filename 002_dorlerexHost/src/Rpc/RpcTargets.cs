/*
 * Finds the RPC service classes by reflection and registers each as a dependency-injection
 * singleton, so one instance per class serves every request on the connection.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>Discovery of the RPC service classes - every public concrete class in the namespace that declares a JSON-RPC method.</summary>
public static class RpcTargets
{
	public static IReadOnlyList<Type> In(Assembly assembly, string namespaceName)
	{
		ArgumentNullException.ThrowIfNull(assembly);

		// MessagesRpc passes both filters; NotificationQueue declares no JsonRpcMethod and static
		// RpcAnswers counts as abstract, so both are left out. Ordinal sorting by name keeps the
		// order stable.
		IReadOnlyList<Type> targets =
		[
			.. assembly
				.GetExportedTypes()
				.Where(type => type.Namespace == namespaceName && type.IsClass && !type.IsAbstract)
				.Where(type => type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(method => method.GetCustomAttribute<JsonRpcMethodAttribute>() is not null))
				.OrderBy(type => type.Name, StringComparer.Ordinal)
		];

		return targets;
	}

	/// <summary>Every target as a singleton.</summary>
	public static IServiceCollection AddRpcTargets(this IServiceCollection services)
	{
		foreach(Type type in Types)
		{
			_ = services.AddSingleton(type);
		}

		return services;
	}

	/// <summary>
	/// Computed once when the type is first used; AddRpcTargets registers exactly this list.
	/// </summary>
	public static IReadOnlyList<Type> Types { get; } = In(typeof(RpcTargets).Assembly, typeof(RpcTargets).Namespace!);
}
