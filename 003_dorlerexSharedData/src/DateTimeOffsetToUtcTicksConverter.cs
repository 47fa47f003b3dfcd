/*
 * Stores a DateTimeOffset as its UTC tick count and reads it back with offset zero.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace dorlerex.Shared.Data;

/// <summary>
/// Converts a DateTimeOffset to UTC ticks and back; the original offset is not kept.
/// </summary>
public sealed class DateTimeOffsetToUtcTicksConverter : ValueConverter<DateTimeOffset, long>
{
    public DateTimeOffsetToUtcTicksConverter()
        : base(value => value.UtcTicks, ticks => new DateTimeOffset(ticks, TimeSpan.Zero))
    {
    }
}
