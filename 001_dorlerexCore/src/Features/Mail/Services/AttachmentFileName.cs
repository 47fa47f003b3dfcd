using System.Text;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>a name from a message is reduced to its last name, minus every reserved character.</summary>
/// <remarks>
///     ".." would escape the folder it is written into, and a reserved character fails the copy on Windows.
/// </remarks>
public static class AttachmentFileName
{
    public static string Safe(string name)
    {
        var last = name.LastIndexOfAny(['/', '\\']);
        var basename = last < 0 ? name : name[(last + 1)..];

        var safe = new StringBuilder(basename.Length);

        foreach (var character in basename)
        {
            // Dropped where no Windows file name may hold them, together with every control character.
            if (!IllegalForAFileName.Contains(character) && !char.IsControl(character))
            {
                safe.Append(character);
            }
        }

        // A trailing dot or space is legal inside a name and refused at its end, so that is taken off too.
        var trimmed = safe.ToString().Trim().Trim('.').Trim();

        return trimmed.Length is 0 ? AttachmentFileName.Name : trimmed;
    }

    /// <summary>what every Windows file name may not hold, <c>/</c> and <c>\</c> left out as the last name breaks it off</summary>
    private const string IllegalForAFileName = "\"*:<>?|";

    /// <summary>the name an attachment without a usable one of its own goes by</summary>
    private const string Name = "Anhang";
}
