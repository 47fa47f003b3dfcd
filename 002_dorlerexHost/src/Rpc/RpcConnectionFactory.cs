/*
 * Builds the JSON-RPC connection over separate send and receive streams, framing each message with
 * headers and serialising with the contract's shared JSON options, then registers every target's
 * methods.
 */
using dorlerex.Host.Contract;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace dorlerex.Host.Rpc;

public static class RpcConnectionFactory
{
	/// <summary>A connection over the two streams with every target added.</summary>
	public static JsonRpc Create(Stream sending, Stream receiving, IEnumerable<object> targets)
	{
		ArgumentNullException.ThrowIfNull(sending);
		ArgumentNullException.ThrowIfNull(receiving);
		ArgumentNullException.ThrowIfNull(targets);

		// Header-delimited framing puts a Content-Length header before each JSON body.
		JsonRpc rpc = new(new HeaderDelimitedMessageHandler(sending, receiving, CreateFormatter()));

		foreach(object target in targets)
		{
			// The returned connection is not yet listening; targets can be added only before
			// listening starts, so the caller starts it afterwards.
			rpc.AddLocalRpcTarget(target);
		}

		return rpc;
	}

	/// <summary>The contract's JSON options - both ends serialise the contract identically.</summary>
	public static SystemTextJsonFormatter CreateFormatter() =>
		new()
		{
			JsonSerializerOptions = ContractJson.Options
		};
}
