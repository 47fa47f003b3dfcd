/*
 * Completion kinds; Verb is zero, so an unset field reads as Verb.
 */
namespace dorlerex.Host.Contract;

public enum CompletionKind
{
    Verb = 0,
    Parameter = 1,
    Value = 2,
    Macro = 3,
}
