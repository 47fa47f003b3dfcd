namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The outcome of one draft save: the copy it left in Drafts (<see cref="Saved"/>) and the
/// previous copy it replaced (<see cref="Replaced"/>), each nothing when there is none.
/// </summary>
/// <param name="Saved">The copy in Drafts, or nothing when the save could not settle one.</param>
/// <param name="Replaced">
/// The copy the save took over from, or nothing when there was none.
/// </param>
public sealed record DraftSaved(SavedDraft? Saved, SavedDraft? Replaced);
