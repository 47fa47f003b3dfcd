/*
 * Turns iCalendar text into a tree of components in three stages. Unfold joins folded physical
 * lines into logical ones. ParseLine splits each logical line into an upper-cased name, a
 * parameter dictionary and a raw value. Read then feeds those properties through a stack of
 * Builder objects: BEGIN pushes one, and END pops the innermost through Close. Close attaches the
 * popped component to its parent or, once the stack is empty, hands it back as a finished
 * top-level component. Property values are kept exactly as written after the colon, still escaped.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// <para>Reads an iCalendar (RFC 5545) object into a tree of components.</para>
/// 
/// <para>The parser is deliberately separate from <see cref="IcsWriter"/>. A service only has to
/// produce correctly formed components; a client must read whatever it is handed, including text
/// with ordinary parameters, folded lines, text escaping, <c>GEO</c> values, several
/// <c>VEVENT</c> components per object and missing optional properties.</para>
/// </summary>
public static class IcsReader
{
   /// <summary>
   /// <para>Reads <paramref name="text"/> into its outermost component.</para>
   /// 
   /// <para>Returns the last top-level component to be closed, or <see langword="null"/> when the
   /// text has none. Components still open at the end of the text are closed as if their
   /// <c>END</c> lines were present.</para>
   /// </summary>
   public static IcsComponent? Read(string text)
   {
      if (string.IsNullOrWhiteSpace(text))
         return null;

      // The innermost open component is on top, so the stack depth is the nesting depth of the
      // line being read.
      var open = new Stack<Builder>();
      IcsComponent? last = null;

      foreach (var content in Unfold(text))
      {
         var property = ParseLine(content);
         if (property == null)
            continue;

         switch (property.Name)
         {
            case "BEGIN":
               // Property names are already upper-cased by ParseLine and the value is trimmed and
               // upper-cased here, so begin:vevent and BEGIN:VEVENT open the same kind of
               // component.
               open.Push(new Builder(property.Value.Trim().ToUpperInvariant()));
               break;

            case "END":
               // Close returns a component only when it empties the stack; for nested components
               // it returns null and the ?? keeps the earlier top-level result. An END with
               // nothing open also gives null, so a stray END changes nothing. The END value is
               // never compared with the open name, so any END closes the innermost component.
               last = Close(open) ?? last;
               break;

            default:
               // Properties before the first BEGIN or after the outermost END have no owner and
               // are dropped.
               if (open.Count > 0)
                  open.Peek().Properties.Add(property);
               break;
         }
      }

      // Text that is cut short, such as BEGIN:VCALENDAR then BEGIN:VEVENT with no END lines, still
      // yields the VCALENDAR with its VEVENT child, because each pop here nests the inner
      // component first.
      while (open.Count > 0)
         last = Close(open) ?? last;

      return last;
   }

   /// <summary>
   /// <para>Joins folded physical lines back into logical lines (RFC 5545 §3.1).</para>
   /// 
   /// <para>A physical line that begins with a space or a horizontal tab continues the previous
   /// one; the space itself is not part of the value.</para>
   /// </summary>
   public static IReadOnlyList<string> Unfold(string text)
   {
      var lines = new List<string>();
      var buffer = new System.Text.StringBuilder();
      var started = false;

      // TrimStart removes every leading byte-order mark character. Splitting on LF and then
      // trimming CR accepts both CRLF and bare LF line ends.
      foreach (var raw in text.TrimStart('\uFEFF').Split('\n'))
      {
         var segment = raw.TrimEnd('\r');

         // A whitespace-led line only continues something once a line has started, so a first line
         // that begins with a space is kept whole, space included. For example, SUMMARY:Lo
         // followed by a line holding a space and ng becomes SUMMARY:Long. An empty segment is
         // never a continuation and starts a new, empty logical line.
         if (started && segment.Length > 0 && (segment[0] == ' ' || segment[0] == '\t'))
         {
            // Continuation; the single leading whitespace is dropped.
            buffer.Append(segment, 1, segment.Length - 1);
            continue;
         }

         if (started)
         {
            lines.Add(buffer.ToString());
            buffer.Clear();
         }

         buffer.Append(segment);
         started = true;
      }

      // A trailing newline leaves a final empty segment, so the list then ends with an empty
      // string, which ParseLine rejects.
      if (started)
         lines.Add(buffer.ToString());

      return lines;
   }

   /// <summary>
   /// Splits a property line into its name, parameters and raw value.
   /// </summary>
   private static IcsProperty? ParseLine(string line)
   {
      if (line.Length == 0)
         return null;

      var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
      var index = 0;
      // The name runs to the first ':', ';' or '=', for example DTSTART in DTSTART;TZID=X:value.
      var name = ReadToken(line, ref index, false);

      if (name.Length == 0)
         return null;

      while (index < line.Length && line[index] == ';')
      {
         index++;
         ReadParameter(line, ref index, parameters);
      }

      // After the parameters the index must rest on ':'. A line with no colon, or one whose name
      // is followed by '=', is not a property and Read skips it.
      if (index >= line.Length || line[index] != ':')
         return null;

      // The value is everything after that colon, including any later colons, and is left
      // unescaped.
      return new IcsProperty(
         name.ToUpperInvariant(),
         parameters,
         line.Substring(index + 1));
   }

   private static void ReadParameter(string line, ref int index, Dictionary<string, string> parameters)
   {
      var name = ReadToken(line, ref index, false).ToUpperInvariant();

      // The index is left on the ':' or ';' that stopped the name, so the caller's loop carries on
      // with the next parameter or the value.
      if (name.Length == 0 || index >= line.Length || line[index] != '=')
         return; // Malformed parameter: discard it and carry on.

      index++;
      // For example, ROLE=A;ROLE=B is stored as ROLE with the value A,B, the same as ROLE=A,B.
      var value = ReadParameterValue(line, ref index);

      // Repeated parameters are permitted; keep the values comma separated.
      parameters[name] = parameters.TryGetValue(name, out var existing)
         ? existing + "," + value
         : value;
   }

   private static string ReadParameterValue(string line, ref int index)
   {
      var values = new List<string>();

      while (index < line.Length)
      {
         // A quoted value runs to the next double quote and may hold ':', ';' and ','; the quotes
         // themselves are dropped. An unclosed quote consumes the rest of the line and leaves no
         // ':' for ParseLine, which then discards the whole line.
         if (line[index] == '"')
         {
            index++;
            var start = index;
            while (index < line.Length && line[index] != '"')
               index++;
            values.Add(line.Substring(start, index - start));
            if (index < line.Length)
               index++;
         }
         else
         {
            values.Add(ReadToken(line, ref index, true));
         }

         // Only a comma continues the list, so X="a:1",b yields a:1,b.
         if (index >= line.Length || line[index] != ',')
            break;

         index++;
      }

      return string.Join(',', values);
   }

   private static string ReadToken(string line, ref int index, bool stopAtComma)
   {
      var start = index;

      while (index < line.Length)
      {
         var c = line[index];
         // The delimiter is not consumed, so the caller can inspect line[index]. An empty result
         // means a delimiter came first.
         if (c == ':' || c == ';' || c == '=' || (stopAtComma && c == ','))
            break;
         index++;
      }

      return line.Substring(start, index - start);
   }

   private static IcsComponent? Close(Stack<Builder> open)
   {
      if (open.Count == 0)
         return null;

      var closed = open.Pop();
      var component = new IcsComponent(closed.Name, closed.Properties, closed.Children);

      // Only the outermost component is returned. An inner one becomes a child of the component
      // now on top, so children appear in the order they close.
      if (open.Count == 0)
         return component;

      open.Peek().Children.Add(component);
      return null;
   }

   /// <summary>
   /// Holds a component that is still open; Close turns it into an IcsComponent.
   /// </summary>
   private sealed class Builder(string name)
   {
      public string Name => name;
      public List<IcsProperty> Properties { get; } = [];
      public List<IcsComponent> Children { get; } = [];
   }
}
