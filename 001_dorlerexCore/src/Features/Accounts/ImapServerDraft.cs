using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Accounts;

/// <summary>What is being entered on the server page of an IMAP account (also what is re-typed to save a changed
/// server): the mail address, both servers, and the password. Nothing in it is trusted yet — the account service
/// validates, tests and stores it.</summary>
/// <param name="Email">The account's own mail address.</param>
/// <param name="IncomingHost">The IMAP server that carries incoming mail.</param>
/// <param name="IncomingPort">The IMAP server's port.</param>
/// <param name="IncomingUseSsl">True for a connection already encrypted from the first byte (993), false for
/// encrypting it on request (143).</param>
/// <param name="OutgoingHost">The SMTP server that sends outgoing mail.</param>
/// <param name="OutgoingPort">The SMTP server's port.</param>
/// <param name="OutgoingUseSsl">True for a connection already encrypted from the first byte (465), false for
/// encrypting it on request (587).</param>
/// <param name="Password">The account's password. Stored in the OS credential store, never in the database.</param>
public sealed record ImapServerDraft(
	string Email,
	string IncomingHost,
	int IncomingPort,
	bool IncomingUseSsl,
	string OutgoingHost,
	int OutgoingPort,
	bool OutgoingUseSsl,
	string Password);
