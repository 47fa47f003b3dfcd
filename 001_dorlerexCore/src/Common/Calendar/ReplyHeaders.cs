/*
 * Takes from the message carrying an invitation the Message-Id a reply threads onto and the
 * References chain behind it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeKit;

namespace dorlerex.Core.Common.Calendar;

/// <summary>The Message-Id a reply is threaded onto and the References that thread sits in.</summary>
public sealed record ReplyHeaders(string MessageId, IReadOnlyList<string> References)
{
    /// <summary>
    /// The headers <paramref name="carrier"/> names under.
    ///
    /// Where the carrier names no References, the message it replies to stands in for them.
    /// </summary>
    public static ReplyHeaders Of(MimeMessage carrier)
    {
        ArgumentNullException.ThrowIfNull(carrier);

        // A blank Message-Id becomes null, leaving callers a single empty case.
        var messageId = string.IsNullOrWhiteSpace(carrier.MessageId) ? null : carrier.MessageId;

        // With no References but an In-Reply-To of X, References becomes [X]. When References
        // exist, In-Reply-To is ignored and the list is copied.
        return carrier.References.Count == 0 && !string.IsNullOrWhiteSpace(carrier.InReplyTo)
            ? new ReplyHeaders(messageId, [carrier.InReplyTo])
            : new ReplyHeaders(messageId, carrier.References.ToArray());
    }
}
