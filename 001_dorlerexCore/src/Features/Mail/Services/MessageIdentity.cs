/*
 * Builds the string key that identifies a message, trying the Gmail id, then the Message-ID, then
 * the folder, UIDVALIDITY and UID location. The prefix on each kind keeps keys of different kinds
 * from colliding.
 */
using System.Globalization;
using MailKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A message's identity key: the server's account-wide id where there is one (Gmail),
/// else its Message-ID, else where it lives on the server.
/// </summary>
public static class MessageIdentity
{
    /// <summary>
    /// A Message-ID is only trimmed and keeps its angle brackets; a blank one falls through to the
    /// location. For example, folder INBOX with UIDVALIDITY 42 and UID 7 gives uid:INBOX:42:7.
    /// </summary>
    public static string From(IMessageSummary summary, string folderServerId, long uidValidity) =>
        // A Gmail id is the account-wide handle a server hands out, so where a
        // message sits: which folder, which copy of it: never enters it; that is
        // the point of it.
        summary.GMailMessageId is { } id
            ? "gm:" + id.ToString(CultureInfo.InvariantCulture)
            : summary.Envelope?.MessageId is { } messageId && !string.IsNullOrWhiteSpace(messageId)
                ? "mid:" + messageId.Trim()
                : FromLocation(folderServerId, uidValidity, summary.UniqueId.Id);

    // The fallback: where the message lives on the server, by folder, UIDVALIDITY and UID.
    public static string FromLocation(string folderServerId, long uidValidity, long uid) =>
        $"uid:{folderServerId}:{uidValidity}:{uid}";
}
