/*
 * Passes meeting invitation lines to the wire, and reads a command's answer and scope names back
 * into Core's enums through WireNames.
 */
namespace dorlerex.Host.Mapping;

using dorlerex.Core.Common.Calendar;
using dorlerex.Host.Contract;

using Calendar = dorlerex.Core.Common.Calendar;

/// Maps Core's invitation shapes onto the wire's
public static class InvitationMapper
{
	/// The lines a host shows of an invitation.
	public static Contract.InvitationLines ToLines(Calendar.InvitationLines lines)
	{
		return new Contract.InvitationLines(
			lines.Heading,
			lines.Title,
			lines.When,
			lines.Location,
			lines.Organiser,
			lines.People,
			lines.IsRecurring,
			lines.IsCancelled,
			lines.IsAnswerable,
			WireNames.Of(lines.Answer),
			lines.AssumedAnswer);
	}

	/// The answer a command names.
	/// The answer is not one of what the verb answers with.
	public static InvitationAnswer ToAnswer(string name)
	{
		// WireNames.Read accepts any InvitationAnswer name. The check below then narrows it to the
		// three answers a reply can send, so a name that parses to any other member still throws
		// ArgumentException.
		var answer = WireNames.Read<InvitationAnswer>(name, "answer");

		return answer is not (InvitationAnswer.Accepted or InvitationAnswer.Tentative or InvitationAnswer.Declined)
			? throw new ArgumentException("Unknown answer '" + name + "'. Expected one of accepted, tentative, declined.", nameof(name))
			: answer;
	}

	/// The scope a command names, or null when none was named.
	/// The scope is not Core's.
	public static AnswerScope? ToScope(string? name)
	{
		// A missing scope stays null and is never read. A name that is given is left entirely to
		// WireNames.Read, which is told that it is reading a scope.
		return name is null ? null : WireNames.Read<AnswerScope>(name, "scope");
	}
}
