/*
 * Turns what the writer types as a date into midnight of a day, and days back into dd.MM.yyyy
 * text. Parse trims the input and tries four readers in a fixed order, and the first that gives a
 * result wins. The readers handle day words, signed shifts such as "+2t", weekday names, and
 * written dates. Every reader finishes through At, which drops any time of day. Named days show
 * their word, and all other results show the formatted day.
 */
using System.Globalization;

namespace dorlerex.Core.Common.Dates;

/// <summary>
/// What is typed as a date becomes a day, and the way back as that day becomes text again.
///
/// Every result is midnight of its day; nothing here deals in times of day. Days are shown back in
/// the German style, dd.MM.yyyy.
/// </summary>
public static class DateExpressionParser
{
  /// <summary>Midnight of today in local time, where every shift starts from.</summary>
  public static DateTimeOffset Today()
  {
    DateTimeOffset now = DateTimeOffset.Now;
    // Keeps the current offset. AddDays keeps the offset too, so every shifted day carries today's
    // offset even across a clock change.
    return new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
  }

  /// <summary>The day the text names, or nothing when it names none.</summary>
  public static ParsedDate? Parse(string? text, DateTimeOffset today)
  {
    // Null input and blank input both become empty here and give no result.
    string? word = text?.Trim();

    // The order matters: the day words are tried before shifts, weekdays and written dates, and
    // any input that none of them reads gives null.
    return string.IsNullOrEmpty(word)
      ? null
      : Named(word, today) ?? Shifted(word, today) ?? Weekday(word, today) ?? Written(word, today);
  }

  /// <summary>How a day is shown back to the writer.</summary>
  public static string Show(DateTimeOffset day) => day.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"));

  /// <summary>The days named by a word: heute, morgen, übermorgen and gestern.</summary>
  private static ParsedDate? Named(string word, DateTimeOffset today)
  {
    // Lowercased invariantly, so "Heute" and "HEUTE" match; the spelling with "ue" shows as
    // "übermorgen".
    return word.ToLowerInvariant() switch
    {
      "heute" => At(today, "heute"),
      "morgen" => At(today.AddDays(1), "morgen"),
      "übermorgen" or "uebermorgen" => At(today.AddDays(2), "übermorgen"),
      "gestern" => At(today.AddDays(-1), "gestern"),
      _ => null,
    };
  }

  /// <summary>
  /// A signed number followed by a unit letter, so "+2t" is two days and "+2m" two months; a
  /// missing number or an unknown letter is nothing.
  /// </summary>
  private static ParsedDate? Shifted(string word, DateTimeOffset today)
  {
    // Three characters is the shortest shift, a sign, one digit and a unit, so "+t" is rejected
    // here.
    if (word.Length < 3 || word[0] is not ('+' or '-'))
    {
      return null;
    }

    char unit = char.ToLowerInvariant(word[^1]);

    // Everything but the unit must be a signed integer. "+2t" parses "+2" and "-1w" parses "-1",
    // while "+t" never gets here and "+xt" fails.
    if (!int.TryParse(word[..^1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int amount))
    {
      return null;
    }

    // Both German and English letters are accepted for days and years; an unknown letter gives
    // null and so no result.
    DateTimeOffset? moved = unit switch
    {
      'd' or 't' => today.AddDays(amount),
      'w' => today.AddDays(amount * 7),
      'm' => today.AddMonths(amount),
      'j' or 'y' => today.AddYears(amount),
      _ => null,
    };

    // Shifted results show the resulting day, not the typed shift.
    return moved is { } day ? At(day, Show(day)) : null;
  }

  /// <summary>
  /// The next day a German weekday name fits, today included.
  /// 
  /// The full name and its two-letter short form are both understood, and Saturday also as
  /// "sonnabend"; any other word is nothing.
  /// </summary>
  private static ParsedDate? Weekday(string word, DateTimeOffset today)
  {
    DayOfWeek? wanted = word.ToLowerInvariant() switch
    {
      "montag" or "mo" => DayOfWeek.Monday,
      "di" or "dienstag" => DayOfWeek.Tuesday,
      "mi" or "mittwoch" => DayOfWeek.Wednesday,
      "do" or "donnerstag" => DayOfWeek.Thursday,
      "fr" or "freitag" => DayOfWeek.Friday,
      "sa" or "samstag" or "sonnabend" => DayOfWeek.Saturday,
      "so" or "sonntag" => DayOfWeek.Sunday,
      _ => null,
    };

    if (wanted is not { } day)
    {
      return null;
    }

    // Example: today is a Wednesday (3) and the word is "mo" (1), so ahead is -2. After the
    // correction below it is 5, the next Monday. The same weekday gives 0, which is today.
    int ahead = (int)wanted! - (int)today.DayOfWeek;
    if (ahead < 0)
    {
      ahead += 7;
    }

    DateTimeOffset match = today.AddDays(ahead);
    return At(match, Show(match));
  }

  /// <summary>
  /// The day a typed date names, in one of the formats of <see cref="s_exactFormats"/>, read with the
  /// German culture.
  /// </summary>
  private static ParsedDate? Written(string word, DateTimeOffset today)
  {
    // Formats without a year take their year from the current date. The German culture decides the
    // century for two-digit years.
    if (!DateTime.TryParseExact(word, s_exactFormats, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out DateTime typed))
    {
      return null;
    }

    // Puts the typed day at today's offset, and the display is that same day formatted.
    return At(new DateTimeOffset(typed.Year, typed.Month, typed.Day, 0, 0, 0, today.Offset), Show(day: new DateTimeOffset(typed.Year, typed.Month, typed.Day, 0, 0, 0, 0, today.Offset)));
  }

  /// <summary>Makes a result of a day, stripped of any time of day.</summary>
  private static ParsedDate At(DateTimeOffset day, string display) =>
    new(new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, day.Offset), display);

  /// <summary>The written forms understood: ISO dates and German dot-separated dates, with or without the year.</summary>
  private static readonly string[] s_exactFormats = ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy", "dd.MM.", "d.M.", "dd.MM", "d.M"];
}

/// <param name="Day">Midnight on the day itself, at the offset of the day it was worked out from.</param>
/// <param name="Display">How it reads back to the writer.</param>
public sealed record ParsedDate(DateTimeOffset Day, string Display);
