/*
 * Converts between plain strings and the escaped form that RFC 5545 TEXT values take: Escape
 * prepares values for IcsWriter, and Unescape undoes escaping in the raw values IcsReader returns.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// <para>Escaping of the TEXT value type (RFC 5545 §3.3.11).</para>
/// 
/// <para>Backslash, comma, semicolon and newline are special; a line break is written as the
/// two-character sequence <c>\n</c>. Every unescaped comma or semicolon is otherwise a list
/// separator, so a summary containing either must be escaped or two-way sync truncates it at
/// the first one.</para>
/// </summary>
public static class IcsText
{
   /// <summary>
   /// Reverses escaping. An unrecognised escape keeps the character after the backslash, which
   /// is what other clients do and is safer than dropping text.
   /// </summary>
   public static string Unescape(string value)
   {
      // Without a backslash there is nothing to undo, and the same string is returned.
      if (!value.Contains('\\'))
         return value;

      var result = new System.Text.StringBuilder(value.Length);

      for (var index = 0; index < value.Length; index++)
      {
         var c = value[index];
         // A lone backslash at the very end has no partner and is kept as it is.
         if (c != '\\' || index + 1 >= value.Length)
         {
            result.Append(c);
            continue;
         }

         // Pairs are consumed left to right, so a\,b\\n becomes a,b\n, where the last two
         // characters are a literal backslash and n rather than a line break.
         index++;
         result.Append(value[index] switch
         {
            'n' or 'N' => "\n",
            '\\' => "\\",
            ';' => ";",
            ',' => ",",
            _ => value[index].ToString(),
         });
      }

      return result.ToString();
   }

   /// <summary>
   /// Escapes <paramref name="value"/> for use as a TEXT value.
   /// </summary>
   public static string Escape(string value)
   {
      var result = new System.Text.StringBuilder(value.Length);

      // Each character is mapped once, so a backslash introduced here is never escaped again. A
      // lone CR is also dropped, and ':' is left alone. For example, Lunch; bring food, drinks
      // becomes Lunch\; bring food\, drinks.
      foreach (var c in value)
      {
         result.Append(c switch
         {
            '\\' => @"\\",
            ';' => @"\;",
            ',' => @"\,",
            '\n' => @"\n",
            '\r' => string.Empty, // CRLF collapses to the escaped newline above.
            _ => c.ToString(),
         });
      }

      return result.ToString();
   }
}
