/*
 * Picks one PlacementVoice from five folder facts, tested in a fixed priority: in scope, all mail,
 * drafts, sent, trash, and otherwise elsewhere.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// Chooses how one message is spoken of by the folder placement it stands at.
public static class PlacementVoiceRule
{
    /// <summary>
    /// The earliest true test wins, so isAllMail and isTrash both true gives Everything.
    /// </summary>
    public static PlacementVoice Voice(
        bool inScope, bool isDrafts, bool isSent, bool isTrash, bool isAllMail)
    {
        if (inScope)
        {
            return PlacementVoice.InScope;
        }

        if (isAllMail)
        {
            return PlacementVoice.Everything;
        }

        if (isDrafts)
        {
            return PlacementVoice.Drafts;
        }

        if (isSent)
        {
            return PlacementVoice.Sent;
        }

        if (isTrash)
        {
            return PlacementVoice.Trash;
        }

        return PlacementVoice.Elsewhere;
    }
}
