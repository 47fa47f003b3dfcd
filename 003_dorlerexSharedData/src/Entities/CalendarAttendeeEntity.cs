/*
 * One attendee of an event, in the order Google lists them.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>An event attendee row.</summary>
public class CalendarAttendeeEntity
{
    public int Id { get; set; }
    public int EventId { get; set; }
    public CalendarEventEntity Event { get; set; } = null!;
    public int AccountId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Response { get; set; }
    public bool IsOptional { get; set; }
    public bool IsOrganiser { get; set; }
    public bool IsResource { get; set; }
    public bool IsSelf { get; set; }
    public int Position { get; set; }
}
