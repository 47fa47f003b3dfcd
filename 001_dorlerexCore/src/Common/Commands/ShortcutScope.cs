/*
 * Bit flags, so a shortcut can apply in several scopes at once; All combines every defined scope.
 */
namespace dorlerex.Core.Common.Commands;

[Flags]
public enum ShortcutScope
{
	None = 0,
	Global = 1 << 0,
	MailList = 1 << 1,
	MessageOpen = 1 << 2,
	ComposeOpen = 1 << 3,
	CommandBarOpen = 1 << 4,
	All = Global | MailList | MessageOpen | ComposeOpen | CommandBarOpen,
}
