namespace dorlerex.Core.Features.Mail.Services;

/// <summary><para>where the addresses in a list separated by comma or semicolon end and begin.</para></summary>
/// <remarks>
///     A comma or semicolon inside a quoted display name belongs to the name: what stands inside the
///     quotation is one display name.
///     <para>Separators are handled only where no quote is open, and inside a quote a backslash escapes
///     the character after it.</para>
/// </remarks>
public static class AddressListBoundary
{
    private const string Separators = ",;";

    public static IReadOnlyList<string> Split(string? text)
    {
        // A blank or missing list is one blank part, never an empty list.
        if (string.IsNullOrEmpty(text))
        {
            return [string.Empty];
        }

        var parts = new List<string>();
        var quoted = false;
        var start = 0;

        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];

            if (quoted && character is '\\')
            {
                index++;
            }
            else if (character is '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && Separators.Contains(character))
            {
                parts.Add(text[start..index].Trim());
                start = index + 1;
            }
        }

        parts.Add(text[start..].Trim());

        return parts;
    }
}
