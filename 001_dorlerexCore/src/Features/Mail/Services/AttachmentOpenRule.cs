namespace dorlerex.Core.Features.Mail.Services;

/// <summary>is the tray allowed to run what an attachment names?</summary>
public static class AttachmentOpenRule
{
    public static bool MayOpen(string fileName) => !NeverLaunched.Contains(EndingOf(fileName));

    /// <summary>every ending the operating system will run as something, rather than open as a document.</summary>
    /// <remarks>
    ///     <para>A message's attachment is not yours. Whoever wrote it named it, and the tray would
    ///         run what they named.
    ///     </para>
    /// </remarks>
    private static readonly HashSet<string> NeverLaunched = new(StringComparer.OrdinalIgnoreCase)
    {
        // Code, and containers that run built-in commands, scripts or applets.
        ".exe", ".com", ".scr", ".pif", ".cpl", ".msi", ".msp", ".msu", ".bat", ".cmd", ".ps1", ".psm1",
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".reg",
        ".vb", ".ws", ".wsc", ".sct", ".scf", ".shb", ".shs", ".gadget", ".application", ".appref-ms", ".xbap",
        ".ps1xml", ".ps2", ".ps2xml", ".psc1", ".psc2", ".psd1", ".msh", ".msh1", ".msh2", ".mshxml",
        ".msh1xml", ".msh2xml", ".mst", ".ade", ".adp", ".vsmacros",

        // Links to another place, setup information, compiled help and management consoles.
        ".lnk", ".url", ".inf", ".chm", ".msc", ".settingcontent-ms", ".library-ms", ".search-ms",

        // Shell scripts.
        ".sh",
    };


    /// <summary>the ending of a file name with its dot, once trailing dots, spaces and tabs are taken off.</summary>
    private static string EndingOf(string fileName)
    {
        // Windows drops trailing dots and spaces from a name, so the ending is what is left before them.
        var name = fileName.TrimEnd('.', ' ', '\t');
        var dot = name.LastIndexOf('.');

        return dot < 0 ? string.Empty : name[dot..].Trim();
    }
}
