/*
 * Turns Core's answers about folder edits into wire answers: a write outcome becomes a success
 * flag with Core's text, and a removal ask becomes a refusal plus optional confirmation words.
 */
namespace dorlerex.Host.Mapping;

using System.Diagnostics;

using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;

using Service = dorlerex.Core.Features.Mail.Services;

/// Maps Core's folder-write answers onto the wire's
public static class FolderWriteMapper
{
	/// What Core did, as the wire tells it.
	public static FolderWriteAnswer ToAnswer(this FolderWriteOutcome outcome)
	{
		ArgumentNullException.ThrowIfNull(outcome);

		// Done and Refused both pass Core's text on unchanged, and only the flag differs. Any
		// other status throws.
		return outcome.Status switch
		{
			FolderWriteStatus.Done => new FolderWriteAnswer(true, outcome.Text),
			FolderWriteStatus.Refused => new FolderWriteAnswer(false, outcome.Text),
			_ => throw new UnreachableException($"Unknown status {outcome.Status}")
		};
	}

	/// What a removal needs, as the asker asks it.
	public static FolderDeleteQuestion ToQuestion(this FolderRemovalAsk ask)
	{
		ArgumentNullException.ThrowIfNull(ask);

		// The refusal passes as it is, and the confirmation words are copied only when Core asks a
		// question; otherwise they are null.
		return new FolderDeleteQuestion(
			ask.Refusal,
			ask.Question is { } question
				? new FolderQuestionWords(question.Title, question.Message, question.ConfirmLabel, question.CancelLabel)
				: null);
	}
}
