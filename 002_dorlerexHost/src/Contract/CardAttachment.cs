/*
 * Immutable record describing one attachment shown on a message card, with preformatted size text.
 */
namespace dorlerex.Host.Contract;

public sealed record CardAttachment(int Index, string Name, string SizeText, string Icon, bool HasPreview);
