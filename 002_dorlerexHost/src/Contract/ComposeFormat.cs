/*
 * Compose formats; Html is zero and therefore the default value.
 */
namespace dorlerex.Host.Contract;

public enum ComposeFormat
{
    Html = 0,
    Plain = 1,
}
