/*
 * Kinds of search parameter value; Text is the zero value.
 */
namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// What kind of value a search parameter takes.
/// </summary>
public enum MailSearchValueKind
{
	Text,
	Address,
	Date,
	Folder,
}
