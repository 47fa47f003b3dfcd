/*
 * Kinds of action target; None is zero and is therefore also the default value.
 */
namespace dorlerex.Host.Contract;

public enum ActionTargetKind
{
    None = 0,
    Message = 1,
    DraftMessage = 2,
    Composing = 3,
}
