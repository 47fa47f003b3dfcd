/*
 * Collects a compose session's saved server copies into distinct, sorted key arrays per account,
 * then turns them into query filters that drop those messages' placements from a folder listing.
 * Of builds the grouping once, and LeaveOut adds one Where per account to the given query.
 * Equality compares the groupings, so two sets built from the same copies in any order compare
 * equal.
 */
using System.Linq.Expressions;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The copies one compose session keeps on the server, grouped by account, a key for each. Placements that are one of
/// these copies are left out of what a folder listing shows.
/// </summary>
public sealed class DraftCopies : IEquatable<DraftCopies>
{
	/// <summary>No copies at all, and the exclusion that leaves a placement set untouched.</summary>
	public static DraftCopies None { get; } = new(new SortedDictionary<int, string[]>());

	/// <summary>
	/// Sorted by account id, so LeaveOut adds its filters and GetHashCode folds its accounts in the
	/// same order every time. Each array is distinct and ordinal-sorted, which Equals relies on
	/// when it compares the arrays in sequence.
	/// </summary>
	private readonly SortedDictionary<int, string[]> m_byAccount;

	/// <summary>
	/// Whether no copies are held at all, so <see cref="LeaveOut"/> would answer the same placement set unchanged.
	/// </summary>
	public bool IsEmpty => m_byAccount.Count == 0;

	private DraftCopies(SortedDictionary<int, string[]> byAccount)
	{
		m_byAccount = byAccount;
	}

	/// <summary>
	/// The held copies' keys grouped by account, blank ones that stand for no message left out.
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="copies"/> is <see langword="null"/>.</exception>
	public static DraftCopies Of(IEnumerable<SavedDraft> copies)
	{
		ArgumentNullException.ThrowIfNull(copies);
		var byAccount = copies
			.Select(copy => (copy.AccountId, Key: MessageIds.Key(copy.MessageId)))
			.Where(copy => copy.Key.Length > 0)
			.GroupBy(copy => copy.AccountId)
			.ToDictionary(
				group => group.Key,
				group => group.Select(copy => copy.Key).Distinct().Order(StringComparer.Ordinal).ToArray());
		return new DraftCopies(new SortedDictionary<int, string[]>(byAccount));
	}

	/// <summary>
	/// The placements with every copy's own removed: a placement is a copy exactly when one of the copies holds the
	/// same identity under the same account.
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="placements"/> is <see langword="null"/>.</exception>
	public IQueryable<MailFolderMessageEntity> LeaveOut(IQueryable<MailFolderMessageEntity> placements)
	{
		ArgumentNullException.ThrowIfNull(placements);
		foreach (var (accountId, keys) in m_byAccount)
		{
			// Each account adds its own filter, so a placement survives only when every filter
			// keeps it. With no accounts, the query comes back exactly as given.
			placements = placements.Where(NotCopyOf(accountId, keys));
		}
		return placements;
	}

	/// <inheritdoc />
	public bool Equals(DraftCopies? other) =>
		other is not null
		&& m_byAccount.Count == other.m_byAccount.Count
		&& m_byAccount.All(pair => other.m_byAccount.TryGetValue(pair.Key, out var keys) && keys.SequenceEqual(pair.Value));

	/// <inheritdoc />
	public override bool Equals(object? obj) => Equals(obj as DraftCopies);

	/// <inheritdoc />
	public override int GetHashCode() => m_byAccount.Aggregate(
		0,
		(hash, pair) => HashCode.Combine(hash, pair.Key, pair.Value.Length));

	private static Expression<Func<MailFolderMessageEntity, bool>> NotCopyOf(int accountId, string[] keys)
	{
		// The message id is spliced into the store's own key expression, the one the copy was keyed by.
		var placement = Expression.Parameter(typeof(MailFolderMessageEntity), "p");
		var message = Expression.Property(placement, nameof(MailFolderMessageEntity.Message));
		var messageId = Expression.Property(message, nameof(MailMessageEntity.EnvelopeMessageId));
		// The key expression's own parameter is swapped for the placement's stored message id, so
		// the key is worked out inside the query rather than in memory.
		Expression key = new Substitution(MessageIds.KeyInStore.Parameters[0], messageId).Visit(MessageIds.KeyInStore.Body);
		var placementAccount = Expression.Property(message, nameof(MailMessageEntity.AccountId));
		// Builds keys.Contains(key) over the constant array, which holds when the placement's
		// message is one of this account's copies.
		var notCopy = Expression.Call(
			typeof(Enumerable),
			nameof(Enumerable.Contains),
			[typeof(string)],
			Expression.Constant(keys),
			key);
		// A placement is kept when its message belongs to another account or its key is not among
		// the copies. For account 3 with keys [a, b], a placement of account 3 keyed a is dropped,
		// while one of account 4 keyed a is kept.
		Expression body = Expression.OrElse(
			Expression.NotEqual(placementAccount, Expression.Constant(accountId)),
			Expression.Not(notCopy));
		return Expression.Lambda<Func<MailFolderMessageEntity, bool>>(body, placement);
	}

	private sealed class Substitution(ParameterExpression parameter, Expression replacement)
		: ExpressionVisitor
	{
		/// <summary>
		/// Only the one given parameter object is replaced; any other parameter is visited as
		/// usual.
		/// </summary>
		protected override Expression VisitParameter(ParameterExpression node) => node == parameter ? replacement : base.VisitParameter(node);
	}
}
