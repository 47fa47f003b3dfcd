/*
 * Immutable positional records for mail paging requests and answers, listed rows, message bodies,
 * people and change notices; each compares by value, so instances with equal fields are equal.
 */
using System;
using System.Collections.Generic;

namespace dorlerex.Host.Contract;

public sealed record MailPageRequest(
    int FolderId, string? Filter, bool Conversations, int Already, MailHeld? Held);

/// <summary>
/// Total is nullable, so an answer can carry rows without a count.
/// </summary>
public sealed record MailPageAnswer(
    IReadOnlyList<MailRow> Rows, int? Total, bool HasMore, bool FetchOlderFirst);

public sealed record MailRow(
    int ThreadId, int PlacementId, int MessageId, int AccountId, int FolderId,
    string SenderName, string From, string Subject, string? Preview, DateTimeOffset Date,
    bool HasAttachments, IReadOnlyList<string> Flags, bool IsOutgoing, bool IsDraft);

public sealed record MessageHtml(string? Html, bool RemoteAllowed);

public sealed record MailPerson(string Name, string Address);

/// <summary>
/// PlacementId is nullable, so a notice may name no single placement.
/// </summary>
public sealed record MessagesChanged(int? PlacementId);
