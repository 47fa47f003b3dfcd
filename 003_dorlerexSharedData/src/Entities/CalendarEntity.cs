/*
 * One Google calendar of an account, and whether the user shows it.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A calendar row.</summary>
public class CalendarEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public MailAccountEntity Account { get; set; } = null!;
    public string GoogleId { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TimeZone { get; set; }
    public string? AccessRole { get; set; }
    public string? BackgroundColor { get; set; }
    public bool IsPrimary { get; set; }

    /// <summary>A newly found calendar is shown until the user hides it.</summary>
    public bool IsShown { get; set; } = true;

    public ICollection<CalendarEventEntity> Events { get; set; } = new List<CalendarEventEntity>();
}
