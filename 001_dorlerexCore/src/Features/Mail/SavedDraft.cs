/*
 * Identifies a saved draft by account, IMAP UID and Message-ID.
 */
using MailKit;

namespace dorlerex.Core.Features.Mail;

public readonly record struct SavedDraft(int AccountId, UniqueId Uid, string MessageId);
