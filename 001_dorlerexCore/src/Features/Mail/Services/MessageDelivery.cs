/*
 * Reads the List-Id and Delivered-To headers from an IMAP message summary. Fields holds the same
 * two names, so the headers requested in a fetch are exactly those read back here.
 */
using System.Collections.Generic;
using MailKit;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     Reads the List-Id and Delivered-To headers of a message summary, which tell mailing
///     lists and forwarding accounts apart from a person's mail.
/// </summary>
public static class MessageDelivery
{
    /// <summary>The List-Id header; mailing lists put their identity here.</summary>
    private const string ListIdField = "List-Id";

    /// <summary>The delivery-target header forwarding accounts set.</summary>
    private const string DeliveredToField = "Delivered-To";

    /// <summary>The List-Id value of a message as it sits on the server, or <c>null</c> when it has none.</summary>
    public static string? ListIdHeader(IMessageSummary summary)
    {
        return FirstValue(summary, ListIdField);
    }

    /// <summary>The Delivered-To value of a message as it sits on the server, or <c>null</c> when it has none.</summary>
    public static string? DeliveredTo(IMessageSummary summary)
    {
        return FirstValue(summary, DeliveredToField);
    }

    private static string? FirstValue(IMessageSummary summary, string field)
    {
        // Headers is null when the summary was fetched without headers, and a header that is not
        // there also yields null. Both cases end as null, and a present value is trimmed.
        string? value = summary.Headers?[field]?.Trim();
        // A header that is empty or only whitespace is treated as absent.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>The delivery headers read here, as one list, so a header request and the per-mail lookup cannot name different headers.</summary>
    public static IReadOnlyList<string> Fields { get; } = [ListIdField, DeliveredToField];
}
