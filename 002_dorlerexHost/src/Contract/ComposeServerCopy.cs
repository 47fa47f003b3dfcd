/*
 * Tells, by draft id, whether the server copy is being written.
 */
namespace dorlerex.Host.Contract;

public sealed record ComposeServerCopy(string DraftId, bool Writing);
