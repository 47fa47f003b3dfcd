namespace dorlerex.Host.Contract;

/// <summary>
/// Reminder fire event: the title, body and argument of the reminder that fell due.
/// </summary>
public sealed record ReminderDue(string Title, string Body, string Argument);
