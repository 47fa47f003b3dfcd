/*
 * Signals a refused draft removal: the message at the stored UID did not match the saved copy. It
 * records the UID, the expected Message-Id and the id actually found (null if the message had
 * none), alongside a fixed user-facing message.
 */
using MailKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Thrown when a draft cannot be removed because the message at its UID is not the
/// one that was saved — or, with no Message-Id to tell them apart, is not a draft at all.</summary>
public sealed class DraftUidReassignedException : Exception
{
    public UniqueId Uid { get; }
    public string Expected { get; }
    public string? Actual { get; }

    /// <summary>
    /// An empty Expected marks the case where the message was refused because it lacked the \Draft
    /// flag.
    /// </summary>
    public DraftUidReassignedException(UniqueId uid, string expected, string? actual)
        : base("Der gesicherte Entwurf ist auf dem Server nicht mehr derselbe und wurde nicht gelöscht.")
    {
        Uid = uid;
        Expected = expected;
        Actual = actual;
    }
}
