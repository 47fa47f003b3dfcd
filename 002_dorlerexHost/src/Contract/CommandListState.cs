namespace dorlerex.Host.Contract;

/// <summary>Where the command line's suggestion list is — on which page, and what it can ask for.</summary>
/// <remarks>The four action flags say what *can* happen from here (the ◀◼▶ tri-state in the command column); "is at the
/// beginning" (the END key asking about the *focused* part) isn't one of them and isn't the command line's to
/// know. <paramref name="IsFolder"/> is there so the two kinds of "the beginning" can be told apart: a folder
/// sorts its children by name, so the first page starts at "A…" and its last page ends at "z…" — on each page,
/// "there's nothing before this" means something different, and the command column shows a different glyph
/// for each (`⭺` vs. `⭾`) regardless of whether the list it's showing is "the head" or not ("the head" being a
/// separate decision, made by comparing against the list's last response, which is the command line's data and
/// not this one's to announce).</remarks>
/// <param name="HasNext">There's a page after this one.</param>
/// <param name="HasPrevious">There's a page before this one.</param>
/// <param name="IsFolder">The list is a folder's children (sorted by name, so the first page starts at "A…") rather than recent results (sorted by "how long since we saw it", so there's nothing before the first one).</param>
/// <param name="CanLoadMore">`L` will do something (off the head; the head's paged locally).</param>
/// <param name="CanAskServer">`R` will do something (the folder case: a new arrival has to sort into the middle somewhere, so the archive gets looked at, as it always does).</param>
public sealed record CommandListState(bool HasNext, bool HasPrevious, bool IsFolder, bool CanLoadMore, bool CanAskServer);
