/*
 * Maps an attachment's file ending to an icon name and decides whether it gets an image preview.
 * Both answers come from the same lowercased ending.
 */
namespace dorlerex.Core.Common.Mail;

/// <summary>
/// Names the icon an attachment is shown with and tells whether the attachment gets a preview.
/// </summary>
public static class AttachmentIconRule
{
    /// <summary>
    /// Names the icon the attachment <paramref name="fileName"/> is shown with.
    /// </summary>
    public static string For(string fileName)
    {
        // Endings not listed, and names without a dot, get the generic "IconFile".
        return EndingOf(fileName) switch
        {
            ".pdf" or ".txt" or ".doc" or ".rtf" or ".odt" or ".docx" => "IconFileText",
            ".png" or ".jpg" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp" or ".heic" => "IconFileImage",
            ".ods" or ".xls" or ".csv" or ".xlsx" => "IconFileSheet",
            ".tar" or ".rar" or ".zip" or ".7z" or ".gz" => "IconFileArchive",
            ".ics" or ".vcs" or ".ical" => "IconFileCalendar",
            _ => "IconFile",
        };
    }

    /// <summary>
    /// Tells whether the attachment <paramref name="fileName"/> gets a preview.
    /// </summary>
    public static bool HasPreview(string fileName)
    {
        // Fewer image endings than the icon list: ".svg" and ".heic" show the image icon but get
        // no preview.
        return EndingOf(fileName) is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp";
    }

    private static string EndingOf(string fileName)
    {
        var dot = fileName.LastIndexOf('.');

        // Only the last ending counts: "backup.tar.gz" gives ".gz", and "Photo.PNG " gives ".png".
        return dot >= 0 ? fileName[dot..].Trim().ToLowerInvariant() : string.Empty;
    }
}
