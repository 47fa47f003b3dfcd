using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Features.Mail.Rendering;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>One opened message, shaped the way the reading column shows it: who it is from, how it
/// looks, what came with it.</summary>
/// <remarks>
/// <paramref name="DraftId"/> is set only when the row is this conversation's own unsent draft, the
/// one a click opens in the compose window rather than anywhere a reply can be written.
/// <paramref name="IsDraft"/> names a draft two ways: the dashed card the widget reads it as, and the
/// one sender the widget prints in place of a name. Keeping the spelling here keeps the two together
/// rather than leaving the presentation to spell it again.
/// </remarks>
public sealed record ReadingCard(
    int PlacementId,
    RecipientRow Sender,
    string SenderWords,
    string Initials,
    int Hue,
    string Time,
    string RecipientLabel,
    IReadOnlyList<RecipientRow> Recipients,
    bool Unread,
    bool Flagged,
    RemoteState Remote,
    IReadOnlyList<CardAttachment> Attachments,
    InvitationLines? Invitation,
    string Status,
    string ExportFileName,
    bool IsDraft,
    Guid? DraftId);

/// <summary>One saved file under a card, with the size and type already turned into words.</summary>
public sealed record CardAttachment(
    int Index,
    string Name,
    string SizeText,
    string Icon,
    bool HasPreview);

/// <summary>One conversation, header and facts.</summary>
public sealed record ReadingConversation(
    string Subject,
    string Participants,
    string CountText,
    IReadOnlyList<ReadingCard> Cards);
