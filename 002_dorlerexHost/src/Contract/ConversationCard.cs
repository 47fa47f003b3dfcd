/*
 * Immutable record for one message card in a conversation: sender, recipients, flags, attachments,
 * invitation and draft fields.
 */
using System;
using System.Collections.Generic;

namespace dorlerex.Host.Contract;

/// <summary>
/// Record equality compares both lists by reference.
/// </summary>
public sealed record ConversationCard(
    int PlacementId,
    RecipientRow Sender,
    String? SenderWords,
    String Initials,
    int Hue,
    String Time,
    String RecipientLabel,
    IReadOnlyList<RecipientRow> Recipients,
    bool Unread,
    bool Flagged,
    RemoteState? Remote,
    IReadOnlyList<CardAttachment> Attachments,
    InvitationLines? Invitation,
    String? Status,
    String ExportFileName,
    bool IsDraft,
    String? DraftId);
