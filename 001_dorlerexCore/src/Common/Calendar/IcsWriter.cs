/*
 * Builds iCalendar text one CRLF-terminated line at a time in a single buffer. Begin, End and
 * Property each append a line and return the writer for chaining, and ToString yields the text so
 * far. Every line passes through Fold before its CRLF is added. The writer never checks that BEGIN
 * and END lines balance, so callers must pair them.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// <para>Builder for RFC 5545 iCalendar text.</para>
/// 
/// <para>This writer is only concerned with producing correctly formed output; it knows nothing
/// about mail. Lines are folded to 75 octets (§3.1) and text values are escaped (§3.3.11,
/// <see cref="IcsText.Escape"/>).</para>
/// </summary>
public sealed class IcsWriter
{
   /// <summary>
   /// <para>Maximum octets in a content line (RFC 5545 §3.1).</para>
   /// </summary>
   private const int MaxOctets = 75;
   private readonly System.Text.StringBuilder m_lines = new();

   public override string ToString()
   {
      return m_lines.ToString();
   }

   public IcsWriter Begin(string component)
   {
      Property("BEGIN", component);
      return this;
   }
   public IcsWriter End(string component)
   {
      Property("END", component);
      return this;
   }

   /// <summary>
   /// <para>Adds a property line.</para>
   /// 
   /// <para><paramref name="value"/> must already be escaped; see <see cref="IcsText.Escape"/>.</para>
   /// </summary>
   public IcsWriter Property(string name, string value, params (string Name, string Value)[] parameters)
   {
      // The name and value are written as given; only parameter values are changed, by Quoted.
      var line = new System.Text.StringBuilder(name);

      foreach ((var pname, var pvalue) in parameters)
         line.Append(';').Append(pname).Append('=').Append(Quoted(pvalue));

      line.Append(':').Append(value);
      m_lines.Append(Fold(line.ToString())).Append("\r\n");

      return this;
   }

   /// <summary>
   /// <para>Adds a property line unless the value is empty.</para>
   /// 
   /// <para>Equivalent to <see cref="Property"/> when <paramref name="value"/> is not empty.</para>
   /// </summary>
   public IcsWriter PropertyIfAny(string name, string value, params (string Name, string Value)[] parameters)
   {
      // A value of only whitespace is skipped as well as an empty one.
      if (!string.IsNullOrWhiteSpace(value))
         Property(name, value, parameters);

      return this;
   }

   /// <summary>
   /// <para>Folds a content line to at most 75 octets per segment (RFC 5545 §3.1).</para>
   /// 
   /// <para>Continuation lines begin with a single space; folds never split a UTF-8 sequence.</para>
   /// </summary>
   public static string Fold(string line)
   {
      // The count is taken in UTF-8 bytes, not characters, because the limit is in octets.
      if (System.Text.Encoding.UTF8.GetByteCount(line) <= MaxOctets)
         return line;

      var result = new System.Text.StringBuilder();
      var octets = 0;

      foreach (var rune in line.EnumerateRunes())
      {
         var length = rune.Utf8SequenceLength;

         // The fold comes before a rune that would overflow, so a multi-byte character moves whole
         // to the next line. The space that begins a continuation counts as one octet, leaving 74
         // for content. A 160-byte ASCII line therefore becomes segments of 75, 1+74 and 1+11.
         if (octets + length > MaxOctets)
         {
            result.Append("\r\n ");
            octets = 1;
         }

         result.Append(rune);
         octets += length;
      }

      return result.ToString();
   }

   private static string Quoted(string value)
   {
      // Double quotes cannot appear inside a quoted parameter value, so they are removed. The
      // value is quoted only when it holds ':', ';' or ',', so Room 1, East becomes "Room 1,
      // East".
      var sanitised = value.Replace("\"", string.Empty);
      return sanitised.IndexOfAny([':', ';', ',']) >= 0 ? "\"" + sanitised + "\"" : sanitised;
   }
}
