/*
 * Binds a JSON-RPC method name to its parameter type, so host notifications go out through a typed
 * SendAsync that hands StreamJsonRpc the method name and a single parameter object.
 */
using StreamJsonRpc;

namespace dorlerex.Host.Contract;

/// <summary>
/// Base for host-to-client notifications with a typed Params contract.
/// </summary>
public abstract class HostNotification
{
    /// <summary>
    /// Private protected limits subclasses to this assembly and its derived types, leaving the
    /// generic class below as the usable form.
    /// </summary>
    private protected HostNotification(string method)
    {
        Method = method;
    }

    public string Method { get; }

    public abstract Type ParametersType { get; }
}

/// <summary>
/// Typed wrapper around JSON-RPC notification sending.
/// </summary>
/// <typeparam name="TParams">The Params payload type for the notification.</typeparam>
public sealed class HostNotification<TParams>(string method) : HostNotification(method)
    where TParams : class
{
    /// <summary>
    /// Lets code holding only the non-generic base learn the payload type at runtime.
    /// </summary>
    public override Type ParametersType => typeof(TParams);

    /// <summary>Sends the notification to a connected client.</summary>
    public Task SendAsync(JsonRpc rpc, TParams parameters)
    {
        ArgumentNullException.ThrowIfNull(rpc);

        return rpc.NotifyWithParameterObjectAsync(Method, parameters);
    }
}
