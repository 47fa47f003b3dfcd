// The table views and the change notes the host hands its clients.

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>One locally saved draft as the host hands it to a client: the account it belongs to,
/// its recipients, subject, text and HTML bodies, its attachments, time and status, and the
/// texts the client shows when asking to delete it.</summary>
public sealed record LocalDraftView(
    string DraftId,
    string AccountAddress,
    string Recipients,
    string Subject,
    string Text,
    string? Html,
    IReadOnlyList<LocalDraftAttachment> Files,
    string Time,
    string Status,
    string DeleteTitle,
    string DeleteMessage,
    string DeleteConfirm);

/// <summary>One macro row: its Id, the placeholder Word and the Text it stands for.</summary>
public sealed record MacroRowView(int Id, string Word, string Text);

/// <summary>The host's answer to one macro edit. Saved carries back the row as it stands now,
/// Removed reports a deletion, Refused holds the message to show when the edit failed.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Saved), "saved")]
[JsonDerivedType(typeof(Removed), "removed")]
[JsonDerivedType(typeof(Refused), "refused")]
public abstract record MacroEditAnswer
{
    /// <summary>
    /// When sent as a MacroEditAnswer, System.Text.Json writes this case with "kind": "saved" ahead
    /// of the nested Macro object, and uses that discriminator on reading to pick this record
    /// again; without a known "kind" value the abstract base cannot be built.
    /// </summary>
    public sealed record Saved(MacroRowView Macro) : MacroEditAnswer;
    /// <summary>
    /// With no properties, this case travels as just the discriminator, for example
    /// {"kind":"removed"}, so the kind alone tells the client that the deletion went through.
    /// </summary>
    public sealed record Removed() : MacroEditAnswer;
    /// <summary>
    /// Marked "refused" on the wire, this case carries only Message; the discriminator, not whether
    /// Message is empty, is what tells the client the outcome.
    /// </summary>
    public sealed record Refused(string Message) : MacroEditAnswer;
}

/// <summary>The macro list has changed.</summary>
public sealed record MacrosChanged();

/// <summary>New mail has arrived: the notice's title and body and the route it opens.</summary>
public sealed record MailArrived(string Title, string Body, string Route);

/// <summary>A message was held for a placement and thread.</summary>
public sealed record MailHeld(int PlacementId, int ThreadId);
