/*
 * Holds a meeting mail's subject and recipients and turns them into key-value fields: one "to" per
 * recipient in list order, plus a "subject" only when the subject is non-empty.
 */
namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
///   Who a mail to a meeting goes to, and the subject it carries.
/// </summary>
public sealed record EventMailTarget(string Subject, IReadOnlyList<string> Recipients)
{
    /// <summary>
    /// The notice for a meeting that no longer exists.
    /// </summary>
    public const string GoneSentence = "Der Termin ist nicht mehr da.";

    /// <summary>
    /// The notice for a meeting nobody is invited to.
    /// </summary>
    public const string NobodySentence = "Zu diesem Termin ist niemand eingeladen.";

    /// <summary>Whether the mail would go to nobody.</summary>
    public bool IsNobodyOn => Recipients.Count is 0;

    public IReadOnlyList<KeyValuePair<string, string>> MailArguments()
    {
        // Duplicate recipients stay as separate fields. An empty list gives no "to" field at all,
        // which is the case IsNobodyOn reports.
        List<KeyValuePair<string, string>> fields = Recipients.Select(recipient => KeyValuePair.Create("to", recipient)).ToList();
        string? line = Subject;
        if (string.IsNullOrEmpty(line) is false)
        {
            fields.Add(KeyValuePair.Create("subject", line));
        }

        return fields;
    }
}
