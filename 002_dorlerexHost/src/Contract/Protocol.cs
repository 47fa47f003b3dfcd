namespace dorlerex.Host.Contract;

/// <summary>
/// The wire names of the requests the compose, drafts, drag and folders targets answer; each is a
/// constant, so it can name the method in its attribute and in the answer's log alike.
/// </summary>
public static class Protocol
{
    public const string ComposePlacement = "compose/placement";
    public const string ComposeNew = "compose/new";
    public const string ComposeReply = "compose/reply";
    public const string ComposeForward = "compose/forward";
    public const string ComposeForwardAsAttachment = "compose/forwardAsAttachment";
    public const string ComposeOpen = "compose/open";
    public const string ComposeResume = "compose/resume";
    public const string ComposeSignature = "compose/signature";
    public const string ComposeHold = "compose/hold";
    public const string ComposeSave = "compose/save";
    public const string ComposeServerCopies = "compose/serverCopies";
    public const string ComposeSend = "compose/send";
    public const string ComposeAttach = "compose/attach";
    public const string ComposeOpenAttachment = "compose/openAttachment";
    public const string ComposeRelease = "compose/release";
    public const string ComposeDiscard = "compose/discard";

    public const string DraftsView = "drafts/view";

    public const string DragPrepare = "drag/prepare";

    public const string FoldersList = "folders/list";
    public const string FoldersCreate = "folders/create";
    public const string FoldersRename = "folders/rename";
    public const string FoldersMove = "folders/move";
    public const string FoldersDeleteQuestion = "folders/deleteQuestion";
    public const string FoldersDelete = "folders/delete";
}
