/*
 * Start receives the JsonRpc connection synchronously, and StopAsync is the asynchronous
 * counterpart that callers await.
 */
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// A notification stream the Host exposes.
/// </summary>
public interface IHostRelay
{
    void Start(JsonRpc rpc);
    Task StopAsync();
}
