/*
 * Segment kinds of a command; explicit values keep each kind's integer fixed.
 */
namespace dorlerex.Host.Contract;

public enum CommandSegmentKind
{
    Object = 0,
    Verb = 1,
    Parameter = 2,
    Value = 3,
    Text = 4,
}
