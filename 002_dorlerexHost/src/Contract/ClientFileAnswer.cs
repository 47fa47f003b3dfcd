/*
 * Immutable record saying whether a client settings file is usable, with its problem text.
 */
namespace dorlerex.Host.Contract;

public sealed record ClientFileAnswer(bool Usable, string? Problem, string? Project, string? ClientId);
