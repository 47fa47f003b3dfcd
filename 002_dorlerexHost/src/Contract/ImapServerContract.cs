/*
 * Immutable records for mail servers: host, port and SSL flag for the incoming and outgoing sides,
 * plus a pair of connection test results.
 */
namespace dorlerex.Host.Contract;
public sealed record ImapServerSettings(
    string IncomingHost,
    int IncomingPort,
    bool IncomingUseSsl,
    string OutgoingHost,
    int OutgoingPort,
    bool OutgoingUseSsl);

/// <summary>
/// Adds the account address and password to the same six server fields that ImapServerSettings
/// holds.
/// </summary>
public sealed record ImapServerDraft(
    string Address,
    string IncomingHost,
    int IncomingPort,
    bool IncomingUseSsl,
    string OutgoingHost,
    int OutgoingPort,
    bool OutgoingUseSsl,
    string Password);

public sealed record ImapTestAnswer(
    ConnectionTestAnswer Incoming,
    ConnectionTestAnswer Outgoing);
