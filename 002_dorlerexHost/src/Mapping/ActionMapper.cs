/*
 * Converts triage results into contract records and contract folder choices back into triage
 * targets. Folder targets map both ways between two parallel hierarchies: a folder named by id, or
 * a folder named by role, with the role crossing as a wire name. Delete questions and palette
 * destinations are flattened into plain records. Every method is static.
 */
using System.Diagnostics;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Mapping;

/// <summary>Turns the triage machinery's answers into the shapes the seam carries, and the seam's
/// requests into the triage machinery's.</summary>
public static class ActionMapper
{
    /// <summary>An answer from triage, as the client sees it.</summary>
    public static ActionAnswer ToAnswer(MailActionAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // Only the undo's id crosses to the client, and it is null when the answer offers no undo.
        return new ActionAnswer(answer.Text, answer.Undo?.Id);
    }

    /// <summary>A folder the client chose, as triage reads it.</summary>
    public static MailFolderTarget ToTarget(this FolderTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // A FolderTarget subtype without an arm here throws UnreachableException, so a new kind of
        // target needs an arm both here and in ToWire.
        return target switch
        {
            FolderTarget.Folder folder => new MailFolderTarget.Folder(folder.FolderId),
            FolderTarget.ByRole role => new MailFolderTarget.Role(WireNames.Read<MailFolderRole>(role.Role, "role")),
            _ => throw new UnreachableException($"Unknown folder target {target}")
        };
    }

    /// <summary>A folder triage named, as the client sees it.</summary>
    public static FolderTarget ToWire(MailFolderTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        return target switch
        {
            MailFolderTarget.Folder folder => new FolderTarget.Folder(folder.FolderId),
            MailFolderTarget.Role role => new FolderTarget.ByRole(WireNames.Of(role.Value)),
            _ => throw new UnreachableException($"Unknown folder target {target}")
        };
    }
    
    /// <summary>A removal that would ask, as the client sees it.</summary>
    public static DeleteQuestion ToQuestion(MailDeleteQuestion question)
    {
        ArgumentNullException.ThrowIfNull(question);

        // The question's wording arrives grouped and is flattened here, together with Asked, into
        // positional fields.
        var words = question.Words;
        return new DeleteQuestion(question.Asked, words.Title, words.Message, words.ConfirmLabel, words.CancelLabel, words.StopAskingLabel);
    }

    /// <summary>A destination the palette can run, as the client sees it.</summary>
    public static MoveDestination ToDestination(AddressableFolder folder)
    {
        ArgumentNullException.ThrowIfNull(folder);

        // folder.Value holds a target in the text form that Parse reads. If it fails to parse,
        // this throws rather than sending a destination with no target. The parsed target then
        // crosses through ToWire.
        var target = MailFolderTarget.Parse(folder.Value) ?? throw new UnreachableException("Unwritten target " + folder.Value);
        return new MoveDestination(ToWire(target), folder.Label, folder.Detail);
    }
}
