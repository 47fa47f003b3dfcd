/*
 * Buffers notification parameters in an unbounded channel and sends them one at a time, in posting
 * order, from a single pump task on the JSON-RPC connection. Post may run before Start; values
 * wait in the channel until the pump reads them. StopAsync completes the writer so the pump ends
 * after sending what is left. For a parameter type without public properties, repeated posts
 * collapse into one while one is still pending.
 */
using System.Reflection;
using System.Threading.Channels;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>The ordered one-way sends to the host - parameters are queued and the JSON-RPC connection drains them.</summary>
public sealed class NotificationQueue<TParams>(HostNotification<TParams> notification, ILogger logger)
	where TParams : class
{
	/// <summary>Unbounded with a single reader - the connection's send is the only consumer.</summary>
	private readonly Channel<TParams> m_pending = Channel.CreateUnbounded<TParams>(
		new UnboundedChannelOptions { SingleReader = true }
	);

	private readonly HostNotification<TParams> m_notification = notification;
	private readonly ILogger m_logger = logger;
	private Task? m_pump;
	/// <summary>
	/// 1 while a member-less notification sits in the channel not yet taken by the pump; only
	/// consulted when CarriesNothing holds.
	/// </summary>
	private int m_waiting;
	private int m_stopped;

	/// <summary>The pump starts right away on the connection.</summary>
	public void Start(JsonRpc rpc)
	{
		ArgumentNullException.ThrowIfNull(rpc);

		m_pump = Task.Run(() => PumpAsync(rpc));
	}

	/// <summary>A notification without members is queued only once while one is still waiting.</summary>
	public void Post(TParams parameters)
	{
		// Exchange returns the old flag: the first post sees 0 and is written, a second sees 1 and
		// is dropped, and after the pump takes the first a third is queued again.
		if(CarriesNothing && Interlocked.Exchange(ref m_waiting, 1) == 1)
		{
			return;
		}

		// An unbounded channel refuses a write only after completion, so posts made after
		// StopAsync are dropped.
		_ = m_pending.Writer.TryWrite(parameters);
	}

	/// <summary>Once per queue - completes the queue and waits for the pump to drain it.</summary>
	public async Task StopAsync()
	{
		if(Interlocked.Exchange(ref m_stopped, 1) != 0)
		{
			return;
		}

		_ = m_pending.Writer.TryComplete();

		if(m_pump is not null)
		{
			await m_pump;
		}
	}

	private async Task PumpAsync(JsonRpc rpc)
	{
		await foreach(TParams parameters in m_pending.Reader.ReadAllAsync())
		{
			// Cleared before sending, so a post that arrives during the send is queued rather than
			// lost.
			Interlocked.Exchange(ref m_waiting, 0);

			try
			{
				await m_notification.SendAsync(rpc, parameters);
			}
			catch(Exception exception) when(exception is ConnectionLostException or ObjectDisposedException)
			{
				// Ends the pump on a lost connection; later posts stay in the channel unsent.
				m_logger.LogDebug("the connection ended before {Method} {Parameters} was sent", m_notification.Method, parameters);

				return;
			}
		}
	}

	/// <summary>Whether a parameter type has no public instance properties - then every instance is the same value.</summary>
	private static readonly bool CarriesNothing = typeof(TParams).GetProperties(BindingFlags.Instance | BindingFlags.Public).Length == 0;
}
