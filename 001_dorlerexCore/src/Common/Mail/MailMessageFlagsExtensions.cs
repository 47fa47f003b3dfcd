/*
 * Sets or clears one flag: for A|B, With(B, false) gives A and With(C, true) gives A|B|C.
 */
using dorlerex.Shared.Data;

namespace dorlerex.Core.Common.Mail;

public static class MailMessageFlagsExtensions
{
    public static MailMessageFlags With(this MailMessageFlags flags, MailMessageFlags flag, bool value)
    {
        return value ? flags | flag : flags & ~flag;
    }
}
