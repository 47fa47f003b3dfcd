/*
 * Classifies what is known about a local draft's server copy: the draft is gone, it exists with no
 * known copy, or it exists with its copy. Of picks the case from a nullable LocalDraft and its
 * ServerCopy.
 */
namespace dorlerex.Core.Features.Mail;

/// <summary>
/// Ob der Server den lokalen Entwurf noch kennt.
/// </summary>
public abstract record DraftPresence
{
    /// <summary>
    /// Private, so these three records are the only cases. Of tests null first, then a non-null
    /// ServerCopy, and leaves CopyUnknown for a draft whose ServerCopy is null.
    /// </summary>
    private DraftPresence() { }

    /// <summary>Der lokale Entwurf ist fort.</summary>
    public sealed record Gone : DraftPresence;

    /// <summary>
    /// Der lokale Entwurf besteht, doch eine Kopie am Server ist ihm nicht bekannt.
    /// </summary>
    public sealed record CopyUnknown : DraftPresence;

    /// <summary>
    /// Der lokale Entwurf kennt seine Kopie am Server.
    /// </summary>
    public sealed record CopyAt(SavedDraft Copy) : DraftPresence;

    /// <summary>
    /// Einordnung nach dem, was zum Entwurf im lokalen Bestand steht.
    /// </summary>
    /// <param name="local">Der lokale Entwurf, zu dem die Frage gilt — <c>null</c> ist fort.</param>
    public static DraftPresence Of(LocalDraft? local) => local switch
    {
        null => new Gone(),
        { ServerCopy: { } copy } => new CopyAt(copy),
        _ => new CopyUnknown(),
    };
}
