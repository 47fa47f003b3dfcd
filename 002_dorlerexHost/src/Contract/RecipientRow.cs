namespace dorlerex.Host.Contract;

/// <summary>One row of recipients: its label and the people in it.</summary>
public sealed record RecipientRow(string Label, IReadOnlyList<MailPerson> People);
