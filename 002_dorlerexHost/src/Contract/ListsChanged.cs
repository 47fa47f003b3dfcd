/*
 * Pairs one batch of list changes with the list's total, count noun and paging flag.
 */
using System.Collections.Generic;

namespace dorlerex.Host.Contract;

public sealed record ListsChanged(
    int ListId,
    IReadOnlyList<ListChange> Batch,
    int Total,
    string CountNoun,
    bool HasMore);
