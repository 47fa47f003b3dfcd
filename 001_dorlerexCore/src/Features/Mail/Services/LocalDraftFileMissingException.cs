namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The draft references a file that is no longer present in its folder.
/// </summary>
/// <param name="draftId">The draft whose file went missing.</param>
/// <param name="missing">The present-check's failure.</param>
public sealed class LocalDraftFileMissingException(Guid draftId, Exception missing)
	: Exception($"A file of draft {draftId:D} is missing from its folder: {missing.Message}", missing)
{
	/// <summary>The draft whose file went missing.</summary>
	public Guid DraftId { get; } = draftId;
}
