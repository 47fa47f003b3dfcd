/*
 * Reads DATE and DATE-TIME property values into IcsMoment instances and writes UTC and DATE values
 * back. Both public readers share one private Read. A VALUE=DATE parameter or an eight-character
 * value is read as a whole day, a trailing Z as UTC, and anything else as a clock time. For a
 * clock time, OffsetOf takes the offset from the TZID zone or from the local zone. The two readers
 * differ only when a named zone is unknown. ReadDuration separately reads duration text, adding
 * the week form.
 */
using System.Globalization;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// DATE and DATE-TIME reading and writing (RFC 5545 §3.3.4 and §3.3.5).
/// </summary>
public static class IcsTime
{
   /// <summary>
   /// <para>Reads the moment carried by a property.</para>
   /// 
   /// <para>A value without an explicit time zone is <em>floating</em>; where no zone accompanies
   /// it the reader's own is assumed, which is the only defensible reading for an invitation
   /// whose organiser used none. A zone that cannot be found is treated the same way.</para>
   /// </summary>
   public static IcsMoment? Read(IcsProperty property)
   {
      return Read(property, fallBackToLocal: true);
   }

   /// <summary>
   /// <para>Reads the moment carried by a property, resolving a zone it names.</para>
   /// 
   /// <para>Identical to <see cref="Read(IcsProperty)"/> except that a zone the property names but
   /// which cannot be found is reported as <see langword="null"/> rather than replaced with the
   /// local one. A date, a UTC value and a value without a zone are read as
   /// <see cref="Read(IcsProperty)"/> reads them.</para>
   /// </summary>
   public static IcsMoment? ReadResolved(IcsProperty property)
   {
      return Read(property, fallBackToLocal: false);
   }

   /// <summary>
   /// <para>Converts a client's duration text into a <see cref="TimeSpan"/>.</para>
   /// 
   /// <para><see cref="System.Xml.XmlConvert.ToTimeSpan"/> reads <c>PT1H30M</c> and <c>P1DT12H</c>, but not
   /// the week form <c>P3W</c>, which <c>VALARM TRIGGER</c> uses freely.</para>
   /// </summary>
   public static TimeSpan? ReadDuration(string? value)
   {
      if (string.IsNullOrWhiteSpace(value))
         return null;

      var text = value.Trim();

      // The leading '+' or '-' is dropped only for the week test, so +P2W gives 14 days.
      // NumberStyles.None admits digits only, so P 2W falls through. A negative form such as -P1W
      // gives the negated number of days.
      var negative = text.StartsWith('-');
      var sign = negative ? text[1..] : text.TrimStart('+');
      if (sign.Length > 2 && sign[0] == 'P' && sign[^1] == 'W'
         && int.TryParse(sign[1..^1], NumberStyles.None, CultureInfo.InvariantCulture, out var weeks))
      {
         return TimeSpan.FromDays(negative ? -7 * weeks : 7 * weeks);
      }

      try
      {
         // Every other form, such as PT15M or P1DT12H, is left to the XML duration parser, and a
         // FormatException from it gives null.
         return System.Xml.XmlConvert.ToTimeSpan(text);
      }
      catch (FormatException)
      {
         return null;
      }
   }

   /// <summary>
   /// A UTC instant, e.g. <c>20260112T100000Z</c>.
   /// </summary>
   public static string WriteUtc(DateTimeOffset moment)
   {
      // The moment is converted to UTC first, so 11:00 at +01:00 is written with hour 10.
      return moment.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
   }

   /// <summary>
   /// A DATE value for the whole day of <paramref name="moment"/>.
   /// </summary>
   public static string WriteDate(DateTimeOffset moment)
   {
      // LocalDateTime uses the machine's zone, not the offset stored in moment. So 23:30 at +00:00
      // on a machine at +02:00 is written as the next day.
      return moment.LocalDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
   }

   private static IcsMoment? Read(IcsProperty? property, bool fallBackToLocal)
   {
      if (property == null)
         return null;

      var value = property.Value.Trim();

      // Any eight-character value is read as a date even without VALUE=DATE, since a date-time has
      // at least 13 characters (yyyyMMddTHHmm).
      if (property.ParameterIs("VALUE", "DATE") || value.Length == 8)
         return ReadDate(value);

      return ReadDateTime(value, property.Parameter("TZID"), fallBackToLocal);
   }

   /// <summary>
   /// A plain calendar date; the local midnight the user will see.
   /// </summary>
   private static IcsMoment? ReadDate(string value)
   {
      return DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
         ? IcsMoment.WholeDay(date)
         : null;
   }

   private static IcsMoment? ReadDateTime(string value, string? zoneId, bool fallBackToLocal)
   {
      // With a trailing Z the value is UTC and any TZID is ignored.
      var utc = value.EndsWith('Z');
      var digits = utc ? value[..^1] : value;

      // Seconds may be omitted. The parsed DateTime carries no zone, so it is read as the clock
      // time in whichever zone OffsetOf picks.
      if (!DateTime.TryParseExact(
         digits,
         ["yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm"],
         CultureInfo.InvariantCulture,
         DateTimeStyles.None,
         out var date))
      {
         return null;
      }

      if (utc)
         return new IcsMoment(new DateTimeOffset(date, TimeSpan.Zero), false);

      var offset = OffsetOf(zoneId, date, fallBackToLocal);
      return offset == null ? null : new IcsMoment(new DateTimeOffset(date, offset.Value), false);
   }

   /// <summary>
   /// The offset <paramref name="moment"/> carries in <paramref name="zoneId"/>.
   /// </summary>
   private static TimeSpan? OffsetOf(string? zoneId, DateTime moment, bool fallBackToLocal)
   {
      // The offset is taken for the clock time itself, so a zone with daylight saving gives
      // different offsets for a summer value and a winter value.
      if (!string.IsNullOrWhiteSpace(zoneId)
         && TimeZoneInfo.TryFindSystemTimeZoneById(zoneId.Trim(), out var zone))
      {
         return zone.GetUtcOffset(moment);
      }
      else if (string.IsNullOrWhiteSpace(zoneId) || fallBackToLocal)
      {
         return TimeZoneInfo.Local.GetUtcOffset(moment);
      }
      else
      {
         return null;
      }
   }
}
