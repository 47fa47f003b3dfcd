namespace dorlerex.Host.Contract;

using System.Collections.Generic;
using System.Text.Json.Serialization;

// The shapes the list verbs hand back to the client: the answer to opening a list,
// the answer to fetching more rows, the filter menu rows, and the row-level changes
// applied to an open list.

/// <summary>
/// One mailbox filter row: <c>Id</c> is the name sent back as the filter,
/// <c>Label</c> is what the menu shows.
/// </summary>
/// <param name="Id">The filter's name as sent back when the filter is chosen.</param>
/// <param name="Label">The filter's display title.</param>
public sealed record ListFilter(string Id, string Label);

/// <summary>
/// The answer to fetching more rows: the updated list state and an optional notice.
/// </summary>
/// <param name="State">The open list's row snapshot and its cursor.</param>
/// <param name="Notice">A sentence for the confirm line, or <c>null</c> when there is nothing to say.</param>
public sealed record ListMoreAnswer(ListState State, string? Notice);

/// <summary>
/// The answer to opening a list — one of three shapes: the list <b>opened</b>, the verb was
/// <b>refused</b> with a sentence, or there is <b>no search</b> to offer. Serialized with a
/// <c>kind</c> discriminator so the receiver can tell the shapes apart.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Opened), "opened")]
[JsonDerivedType(typeof(Refused), "refused")]
[JsonDerivedType(typeof(NoSearch), "noSearch")]
public abstract record ListOpenAnswer
{
    /// <summary>The list opened — the snapshot plus the surrounding chrome.</summary>
    /// <param name="State">The row snapshot and its cursor.</param>
    /// <param name="Title">The list's title.</param>
    /// <param name="Filters">The filter menu rows, in order.</param>
    /// <param name="FetchingOlder">The sentence shown while older rows are being fetched; null otherwise.</param>
    /// <param name="SearchLine">The search line text; null when there is none.</param>
    /// <param name="ServerOffer">The sentence offering a server search; null when there is none.</param>
    /// <param name="ServerRunning">The sentence shown while a server search is running; null otherwise.</param>
    public sealed record Opened(ListState State, string Title, IReadOnlyList<ListFilter> Filters,
        string? FetchingOlder, string? SearchLine, string? ServerOffer, string? ServerRunning) : ListOpenAnswer;

    /// <summary>The verb was refused.</summary>
    /// <param name="Sentence">The sentence the confirm line carries.</param>
    public sealed record Refused(string Sentence) : ListOpenAnswer;

    /// <summary>There is no search to offer.</summary>
    public sealed record NoSearch() : ListOpenAnswer;
}

/// <summary>
/// A change against the open list's retained rows. <c>Reset</c> carries the full snapshot,
/// <c>Insert</c>/<c>Set</c>/<c>Remove</c> carry one patch each so only those rows repaint.
/// Serialized with a <c>kind</c> discriminator.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Reset), "reset")]
[JsonDerivedType(typeof(Insert), "insert")]
[JsonDerivedType(typeof(Set), "set")]
[JsonDerivedType(typeof(Remove), "remove")]
public abstract record ListChange
{
    /// <summary>Replace every retained row — the full snapshot.</summary>
    public sealed record Reset(IReadOnlyList<ListRow> Rows) : ListChange;

    /// <summary>Splice <paramref name="Rows"/> in at this position.</summary>
    /// <param name="Index">The row index the run lands at.</param>
    public sealed record Insert(int Index, IReadOnlyList<ListRow> Rows) : ListChange;

    /// <summary>Replace the row at this position.</summary>
    public sealed record Set(int Index, ListRow Row) : ListChange;

    /// <summary>Remove this many rows starting at this position.</summary>
    public sealed record Remove(int Index, int Count) : ListChange;
}
