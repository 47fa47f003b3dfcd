namespace dorlerex.Core.Features.Mail.Services;

using mailAddress = dorlerex.Core.Features.Mail.Services.MailAddress;

/// <summary>One line of a mail's address block.</summary>
public sealed record RecipientRow(string Label, IReadOnlyList<mailAddress> People);
