/*
 * One message a folder pass fetched, as much of it as telling news apart needs: its UID, whether it
 * is already read, and who sent it about what.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>A message a pass brought into a folder.</summary>
/// <param name="Uid">Its UID in the folder.</param>
/// <param name="Seen">True only when its flags came back and include Seen.</param>
/// <param name="Sender">The first sender's display name, else the address; null without one.</param>
/// <param name="Subject">Its subject, if it has one.</param>
public readonly record struct Arrival(long Uid, bool Seen, string? Sender, string? Subject);
