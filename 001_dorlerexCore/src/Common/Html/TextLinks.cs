/*
 * Turns plain mail text into markup in which only the links added here are live. Markup walks the
 * regex candidates from left to right and trims each one with Trim and Balanced. TargetOf supplies
 * a missing scheme, and HasLinkedScheme keeps only web, file transfer and mail targets. Between
 * candidates, every stretch of the original text goes through Escape, and so do the href and the
 * shown text. A rejected candidate is not written on the spot; it is escaped later as part of the
 * next gap.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace dorlerex.Core.Common.Html;

/// <summary>
/// Turns links the writer typed as plain text into real ones.
///
/// Many mail texts carry their links as bare text. Nothing here is read as HTML: everything taken from
/// the message is escaped before the link markup is added, so a piece of markup written in the text is
/// only shown, and the only links in the result are the ones added here. Only web, file transfer and
/// mail pointers become links; a candidate with any other scheme stays text.
/// </summary>
public static partial class TextLinks
{
  /// <summary>The text with its addresses and links turned into real ones.</summary>
  public static string Markup(string text)
  {
    // The result is at least as long as the input, so the input length is the starting capacity.
    StringBuilder result = new(text.Length);
    // Marks the end of the text already written out. Regex matches never overlap and come in
    // order, and Trim never moves a start, so each start is at or after this mark.
    int escapedUntil = 0;

    // Each match is a candidate only. Trimming, the length rule and the scheme check can still
    // leave it as plain text.
    foreach (Match candidate in Candidates().Matches(text))
    {
      (int start, int length) = Trim(text, candidate.Index, candidate.Length);
      // A length of zero means Trim found fewer than four characters left, so the candidate is
      // left in the text.
      if (length == 0)
      {
        continue;
      }

      string shown = text[start..(start + length)];
      // The href target can differ from what is shown, because a written name may be given a
      // scheme while the reader still sees it as typed.
      string target = TargetOf(shown);
      // A skipped candidate advances nothing, so its characters are escaped with the next gap.
      if (!HasLinkedScheme(target))
      {
        continue;
      }

      // Writes out everything between the previous link and this one, including characters Trim
      // took off the previous candidate.
      result.Append(Escape(text.AsSpan(escapedUntil, start - escapedUntil)));

      // The target is escaped as well, so a double quote in it cannot end the attribute.
      result.Append("<a href=\"").Append(Escape(target)).Append("\">");
      result.Append(Escape(shown));
      result.Append("</a>");

      // The new mark is the trimmed end, so trailing punctuation is written as ordinary text.
      escapedUntil = start + length;
    }

    // Writes the rest after the last link, or the whole escaped text if there was no link.
    result.Append(Escape(text.AsSpan(escapedUntil)));
    return result.ToString();
  }

  /// <summary>
  /// Where a candidate as it is written points.
  /// 
  /// Written out with its scheme it is what it stands for. A candidate without a scheme gets one: a
  /// web pointer for a name starting with "www." or without an at sign, a mail pointer for an address.
  /// </summary>
  private static string TargetOf(string shown)
  {
    // A candidate with "://" is taken as written; HasLinkedScheme then decides on its scheme.
    if (shown.Contains("://", StringComparison.Ordinal))
    {
      return shown;
    }

    if (shown.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
    {
      return "https://" + shown;
    }

    return shown.Contains('@', StringComparison.Ordinal) ? "mailto:" + shown : "https://" + shown;
  }

  /// <summary>Whether a target points to the web, a file transfer server or a mail address.</summary>
  private static bool HasLinkedScheme(string target)
  {
    int colon = target.IndexOf(':', StringComparison.Ordinal);
    // A missing colon, or one at the very start, means there is no scheme to accept.
    if (colon <= 0)
    {
      return false;
    }

    string scheme = target[..colon];
    return scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
      || scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
      || scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase)
      || scheme.Equals(Uri.UriSchemeFtps, StringComparison.OrdinalIgnoreCase)
      || scheme.Equals(Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Takes off what can stand next to an address or a link without belonging to it, that is, the
  /// punctuation a sentence puts at its end and a closing bracket whose opening bracket is not part
  /// of the candidate. What is shorter than four characters after that is no candidate.
  /// </summary>
  private static (int Start, int Length) Trim(string text, int start, int length)
  {
    // Strips trailing characters one at a time until the last one belongs to the link. Example:
    // "x(1))." first loses the dot, then the unmatched ")", and keeps "x(1)".
    while (length > 0)
    {
      char last = text[start + length - 1];
      bool sentenceChar = last is '.' or ',' or ';' or ':' or '!' or '?' or '"' or '\'' or '>';
      // A bracket is dropped only when the span, itself included, has more closing than opening
      // brackets of that kind.
      bool droppedBracket = last is ')' or ']' && !Balanced(text.AsSpan(start, length), last);

      if (!sentenceChar && !droppedBracket)
      {
        break;
      }

      length--;
    }

    // A trimmed candidate shorter than four characters comes back with length zero, which tells
    // Markup to skip it.
    return length < 4 ? (start, 0) : (start, length);
  }

  /// <summary>
  /// Counts only the one bracket kind. A zero or positive balance means every closing bracket, the
  /// last one included, has an opening bracket inside the span.
  /// </summary>
  private static bool Balanced(ReadOnlySpan<char> address, char closing)
  {
    char opening = closing == ')' ? '(' : '[';
    int depth = 0;
    foreach (char c in address)
    {
      if (c == opening)
      {
        depth++;
      }
      else if (c == closing)
      {
        depth--;
      }
    }

    return depth >= 0;
  }

  /// <summary>
  /// Escapes the four characters that could start markup, an entity or the end of an attribute;
  /// everything else passes through unchanged.
  /// </summary>
  private static string Escape(ReadOnlySpan<char> text)
  {
    StringBuilder result = new(text.Length);
    foreach (char c in text)
    {
      result.Append(c switch
      {
        '&' => "&amp;",
        '<' => "&lt;",
        '>' => "&gt;",
        '"' => "&quot;",
        _ => c.ToString(),
      });
    }

    return result.ToString();
  }

  /// <summary>
  /// A link written with its scheme, a web link written with only its name, and an address.
  /// 
  /// A scheme starts with a letter followed by letters, digits, plus, dot or hyphen and then "://",
  /// so something written like a time, HH:MM, is not taken for a link. A link stops at every space,
  /// angle bracket and double quote; what sentence characters are left at its end are taken off
  /// afterwards. Case is ignored throughout.
  /// </summary>
  [GeneratedRegex(@"\b(?:[a-z][a-z0-9+.-]*://[^\s<>""]+|www\.[^\s<>""]+|[\w.!#$%&'*+/=?^`{|}~-]+@[\w-]+(?:\.[\w-]+)+)", RegexOptions.IgnoreCase)]
  private static partial Regex Candidates();
}
