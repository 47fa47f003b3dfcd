/*
 * Reports a draft's held send: phase, display text, held milliseconds.
 */
namespace dorlerex.Host.Contract;

public sealed record ComposeSendState
(
    string DraftId,
    string Phase,
    string Text,
    int HeldMs
);
