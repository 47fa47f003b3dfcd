/*
 * Four places a word can match; Subject is the default.
 */
namespace dorlerex.Core.Features.Mail.Search;

/// <summary>Where a free-text word is matched.</summary>
public enum MailSearchField
{
	Subject,
	From,
	To,
	Body,
}
