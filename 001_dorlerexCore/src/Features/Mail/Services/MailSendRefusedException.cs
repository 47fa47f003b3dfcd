namespace dorlerex.Core.Features.Mail.Services;

/// <summary>The server refused to send the message as it is.</summary>
public sealed class MailSendRefusedException(string message) : Exception(message);
