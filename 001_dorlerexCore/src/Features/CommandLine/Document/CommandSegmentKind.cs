/*
 * Declares CommandSegmentKind; Object is the zero value, and Text covers words with no command
 * role.
 */
namespace dorlerex.Core.Features.CommandLine.Document;

/// <summary>
/// The word's own role on the line — kept separate from how it renders.
/// </summary>
public enum CommandSegmentKind
{
	/// <summary>A command's object, before its verb.</summary>
	Object,

	Verb,
	Parameter,
	Value,

	/// <summary>Plain text.</summary>
	Text,
}
