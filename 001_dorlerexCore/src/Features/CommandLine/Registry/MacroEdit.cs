/*
 * Describes how an edit to a macro ended: saved with the stored macro, removed, or refused with a
 * message for the user. The constructor is private, so these three records are the only possible
 * outcomes.
 */
namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Was aus der Bearbeitung eines Makros geworden ist.
/// </summary>
public abstract record MacroEdit
{
    private MacroEdit()
    {
    }

    /// <summary>
    /// Das Makro ist gespeichert.
    /// </summary>
    public sealed record Saved(CommandMacro Macro) : MacroEdit;

    /// <summary>
    /// Das Makro ist entfernt.
    /// </summary>
    public sealed record Removed : MacroEdit;

    /// <summary>
    /// Die Bearbeitung wurde abgelehnt; <paramref name="Message"/> sagt dem
    /// Nutzer, warum.
    /// </summary>
    public sealed record Refused(string Message) : MacroEdit;
}
