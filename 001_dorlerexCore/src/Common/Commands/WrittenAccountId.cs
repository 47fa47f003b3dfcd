/*
 * Turns command-line text into an account id or null, using one parse that does not depend on
 * culture.
 */
using System.Globalization;

namespace dorlerex.Core.Common.Commands;

/// <summary>Recovers the account id a command line’s text names. One parse, so every
/// caller reads the same command line the same way.</summary>
public static class WrittenAccountId
{
    /// <summary>The account a written command line names, or ’null’ when the trimmed
    /// text is not a positive whole number.</summary>
    /// <param name="written">The text as the user wrote it, or ’null’.</param>
    public static int? Read(string? written)
    {
        // NumberStyles.None allows no sign or separator, so after trimming " 12 " gives 12 while
        // "+3", "1,000" and null fail. "0" parses, but id > 0 refuses it.
        if (int.TryParse(
                written?.Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int id) && id > 0)
        {
            return id;
        }

        return null;
    }
}
