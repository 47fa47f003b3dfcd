/*
 * Models which mail list a view shows as a closed set of scopes: the unified list of every
 * account, one account's list for a role, or one user-created folder. For picks Unified or Account
 * depending on whether an account id is given, while Folder is built directly. Every scope carries
 * its role and reports an account id, which is null only for Unified. Its caption is the role's
 * label, except for Folder, which uses the folder's name. The state, outcome and update records
 * below carry a list's total, caption word and more-to-fetch flag alongside each fetched page or
 * change batch.
 */
using dorlerex.Core.Common.Lists;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///   Which message list to show.
/// </summary>
public abstract record MailListScope
{
  /// <summary>
  /// The base constructor is private, so only the three nested records can derive from the scope,
  /// which keeps the set of scopes closed.
  /// </summary>
  private MailListScope(MailFolderRole role) => Role = role;

  /// <summary>
  ///   The role whose messages to list — <see cref="MailFolderRole.Folder" />, together
  ///   with <see cref="Folder.FolderId" />, selects a user-created folder.
  /// </summary>
  public MailFolderRole Role { get; }

  /// <summary>
  ///   The one account's messages — or <see langword="null" /> for the unified list of
  ///   every account.
  /// </summary>
  public abstract int? AccountId { get; }

  /// <summary>The list caption — the role's name.</summary>
  public virtual string Title => MailFolderLabels.Label(Role);

  /// <summary>
  ///   The scope for a list the caller has already grounded — one account's, or the
  ///   unified list of every account.
  /// </summary>
  public static MailListScope For(int? accountId, MailFolderRole role) => accountId is { } id
    ? new Account(id, role)
    : new Unified(role);

  /// <summary>
  ///   The unified list of every account — a message lands in it once, wherever its
  ///   account files it.
  /// </summary>
  public sealed record Unified : MailListScope
  {
    /// <summary>
    /// Has no account id, so For(null, role) lands here and its AccountId always returns null.
    /// </summary>
    public Unified(MailFolderRole role) : base(role)
    {
    }

    /// <inheritdoc />
    public override int? AccountId => null;
  }

  /// <summary>One account's list — <see cref="MailFolderRole.Folder" /> a user folder.</summary>
  public sealed record Account : MailListScope
  {
    /// <summary>
    /// Stores the id in its own get-only override, and record equality compares it, so Account(3,
    /// Inbox) never equals Unified(Inbox) or Account(4, Inbox).
    /// </summary>
    public Account(int accountId, MailFolderRole role) : base(role) => AccountId = accountId;

    /// <inheritdoc />
    public override int? AccountId { get; }
  }

  /// <summary>
  ///   One user-created folder — every message the account has filed in it, whichever
  ///   provider folder it is.
  /// </summary>
  public sealed record Folder : MailListScope
  {
    /// <summary>
    /// Always passes MailFolderRole.Folder as the role, so two folder scopes differ only by
    /// account, FolderId and name.
    /// </summary>
    public Folder(int accountId, int folderId, string name) : base(MailFolderRole.Folder)
    {
      AccountId = accountId;
      FolderId = folderId;
      // Replaces the role-label caption with the folder's own name, set once here because the
      // override is get-only.
      Title = name;
    }

    /// <inheritdoc />
    public override int? AccountId { get; }

    /// <summary>The user-created folder to list.</summary>
    public int FolderId { get; }

    /// <inheritdoc />
    public override string Title { get; }
  }
}

/// <summary>
///   The state a mail list reports with each page — the list's total and whether more
///   remain to fetch.
/// </summary>
/// <param name="Total">The list's total — its first page, whole as soon as it opens.</param>
/// <param name="CountNoun">
///   The caption's word for one message — <c>"message"</c> or, in the trash,
///   <c>"deleted message"</c>.
/// </param>
/// <param name="HasMore">Whether any messages remain to fetch.</param>
public sealed record MailListState(int Total, string CountNoun, bool HasMore);

/// <summary>
///   The outcome of fetching more of a mail list.
/// </summary>
/// <param name="State">The list's state once the page is fetched.</param>
/// <param name="FoundNothing">
///   Whether the page turned nothing up, which settles the list's state.
/// </param>
public sealed record MailListMore(MailListState State, bool FoundNothing);

/// <summary>
///   The next fitted page of mail-list messages — a batch of positioned changes to apply
///   to the shown list, landing in step with the rows it inserts.
/// </summary>
/// <param name="ListId">
///   The surface's <see cref="ListFetch{TRow}.ListId" /> — a list's pages share one
///   generation, so a leftover page of a superseded selection can't slip into the
///   replacement's.
/// </param>
/// <param name="Batch">One message's arrival — or all that crowded in together.</param>
/// <param name="State">The list's state once this batch lands.</param>
public sealed record MailListUpdate(
  int ListId,
  IReadOnlyList<ListChange<MailListRow>> Batch,
  MailListState State);
