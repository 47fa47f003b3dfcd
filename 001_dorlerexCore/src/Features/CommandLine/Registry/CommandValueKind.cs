/*
 * Account and SendingAccount are distinct kinds, so a parameter can ask for either one; Text is
 * the zero value.
 */
namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// A kind of value a parameter can supply, shared with
/// <c>Completion.ICompletionSource.Kind</c>. <see cref="Text"/> is the fallback for
/// anything nothing finer describes.
/// </summary>
public enum CommandValueKind
{
	Text,
	Folder,
	Address,
	Date,
	Filter,
	Account,
	SendingAccount,
	SettingsSection,
}
