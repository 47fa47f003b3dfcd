/*
 * Copies each placement of a per-account move plan into a folder on another account's server by
 * reading its stored MIME body and appending it with the message date and the read, flagged and
 * answered marks. UploadAsync walks every group's placements in order and hands each one to
 * UploadOneAsync. It sorts the results into three sets: appends that returned a UID, appends that
 * returned none, and placements whose read or append threw. The injected body and append services
 * are the only state the calls share.
 */
namespace dorlerex.Core.Features.Mail.Services;

using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;
using MimeKit;
using MailKit;

/// <summary>
/// Builds a copy of placements in another account: reads each message body and appends it
/// to the destination folder on the destination account's server.
/// </summary>
public sealed class MailTransferService
{
    private readonly MessageBodyService m_bodies;
    private readonly MailAppendService m_appends;

    private readonly ILogger<MailTransferService> m_logger;

    public MailTransferService(MessageBodyService bodies, MailAppendService appends, ILogger<MailTransferService> logger)
    {
        m_bodies = bodies;
        m_appends = appends;
        m_logger = logger;
    }

    /// <summary>
    /// Uploads every placement of <paramref name="perAccount"/> to its destination folder,
    /// keeping each one's flags. Continues past failures, so one bad message cannot hold
    /// the rest back; the caller decides what an outcome means for deleting the originals.
    /// </summary>
    public async Task<MailUploadOutcome> UploadAsync(
        MailMoveAccountPlan perAccount,
        MailAccountEntity destinationAccount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(perAccount);
        ArgumentNullException.ThrowIfNull(destinationAccount);

        // Keyed by placement id, so a placement that appears twice in the plan keeps only its last
        // confirmed copy.
        var confirmed = new Dictionary<int, UploadedCopy>();
        var unconfirmed = new List<int>();
        var failures = new List<UploadFailure>();

        foreach (var group in perAccount.Groups)
            foreach (var placement in group.Placements)
            {
                // An OperationCanceledException is caught here like any other exception and
                // recorded as a failure for that placement, so cancellation does not end the loop.
                try
                {
                    var copy = await UploadOneAsync(destinationAccount, perAccount.Destination, placement, cancellationToken);
                    // A null result means the append gave back no UID, so the placement counts as
                    // neither confirmed nor failed.
                    if (copy is null)
                        unconfirmed.Add(placement.Id);
                    else
                        confirmed[placement.Id] = copy.Value;
                }
                catch (Exception exception)
                {
                    m_logger.LogWarning(
                        exception,
                        "Uploading placement {PlacementId} to folder {FolderId} failed",
                        placement.Id,
                        perAccount.Destination.Id);
                    failures.Add(new UploadFailure(placement.Id, exception));
                }
            }

        return new MailUploadOutcome(confirmed, unconfirmed, failures);
    }

    private async Task<UploadedCopy?> UploadOneAsync(
        MailAccountEntity destinationAccount,
        MailFolderEntity destination,
        MailFolderMessageEntity placement,
        CancellationToken cancellationToken)
    {
        // The body must be read before the append, so a failure to read it is reported as that
        // placement's failure and nothing is sent.
        var mime = await m_bodies.GetMimeMessageAsync(placement.Id, cancellationToken);
        var appended = await m_appends.AppendToFolderAsync(
            destinationAccount,
            destination.ServerId,
            mime,
            Flags(placement),
            placement.Message.Date,
            cancellationToken);

        // Pairs the destination folder's local Id with the server's UID and its validity, and
        // passes a null append result through as null.
        return appended is { } uid ? new UploadedCopy(destination.Id, uid.Id, uid.Validity) : null;
    }

    /// <summary>
    /// The placement's marks as a server's flags: read, flagged and answered are carried over.
    /// </summary>
    private static MessageFlags Flags(MailFolderMessageEntity placement)
    {
        // Starts empty, so only the three marks tested below ever reach the server. For example,
        // Seen|Flagged becomes Seen|Flagged, and every other local flag is dropped.
        var flags = MessageFlags.None;

        if (placement.Flags.HasFlag(MailMessageFlags.Seen))
            flags |= MessageFlags.Seen;
        if (placement.Flags.HasFlag(MailMessageFlags.Flagged))
            flags |= MessageFlags.Flagged;
        if (placement.Flags.HasFlag(MailMessageFlags.Answered))
            flags |= MessageFlags.Answered;

        return flags;
    }
}
