/*
 * Groups one batch of fresh messages by their thread tokens. Two messages land in one group when
 * they share a token, or when their tokens lead to the same stored thread, and this carries over
 * from message to message. Groups come out in the order of their first message, each with its
 * members, its distinct tokens and the stored threads it touches in the order they were met.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Messages of one batch that belong to one conversation.
/// </summary>
/// <param name="Members">Indexes into the batch, in batch order.</param>
/// <param name="Tokens">The group's tokens, each once.</param>
/// <param name="ExistingThreadIds">The stored threads the tokens lead to; the first one survives a merge.</param>
public sealed record ThreadGroup(IReadOnlyList<int> Members, IReadOnlyList<string> Tokens, IReadOnlyList<int> ExistingThreadIds);

/// <summary>
/// Works out which messages of a batch share a conversation.
/// </summary>
public static class ThreadGrouping
{
	/// <param name="tokensPerMessage">Each batch message's tokens, in batch order.</param>
	/// <param name="threadOfToken">The stored thread each known token is linked to.</param>
	public static IReadOnlyList<ThreadGroup> Plan(IReadOnlyList<IReadOnlyList<string>> tokensPerMessage,
		IReadOnlyDictionary<string, int> threadOfToken)
	{
		ArgumentNullException.ThrowIfNull(tokensPerMessage);
		ArgumentNullException.ThrowIfNull(threadOfToken);

		// Each message starts as its own group; a token or a stored thread seen again joins the
		// message to the one that met it first.
		var parent = Enumerable.Range(0, tokensPerMessage.Count).ToArray();
		var firstWithToken = new Dictionary<string, int>(StringComparer.Ordinal);
		var firstWithThread = new Dictionary<int, int>();

		for (int message = 0; message < tokensPerMessage.Count; message++)
		{
			foreach (var token in tokensPerMessage[message])
			{
				if (!firstWithToken.TryAdd(token, message))
				{
					Join(firstWithToken[token], message);
				}

				if (threadOfToken.TryGetValue(token, out var thread) && !firstWithThread.TryAdd(thread, message))
				{
					Join(firstWithThread[thread], message);
				}
			}
		}

		// Groups are keyed by their root and listed in the order of their first member.
		var groups = new List<(List<int> Members, List<string> Tokens, List<int> Threads)>();
		var groupOfRoot = new Dictionary<int, int>();

		for (int message = 0; message < tokensPerMessage.Count; message++)
		{
			var root = Root(message);
			if (!groupOfRoot.TryGetValue(root, out var index))
			{
				index = groups.Count;
				groupOfRoot[root] = index;
				groups.Add(([], [], []));
			}

			var group = groups[index];
			group.Members.Add(message);
			foreach (var token in tokensPerMessage[message])
			{
				if (!group.Tokens.Contains(token, StringComparer.Ordinal))
				{
					group.Tokens.Add(token);
				}

				if (threadOfToken.TryGetValue(token, out var thread) && !group.Threads.Contains(thread))
				{
					group.Threads.Add(thread);
				}
			}
		}

		return [.. groups.Select(group => new ThreadGroup(group.Members, group.Tokens, group.Threads))];

		int Root(int message)
		{
			while (parent[message] != message)
			{
				message = parent[message] = parent[parent[message]];
			}

			return message;
		}

		// The smaller root wins, so a group's root is always its first message.
		void Join(int one, int other)
		{
			int a = Root(one), b = Root(other);
			if (a != b)
			{
				parent[Math.Max(a, b)] = Math.Min(a, b);
			}
		}
	}
}
