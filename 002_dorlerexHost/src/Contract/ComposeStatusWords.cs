namespace dorlerex.Host.Contract;

/// <summary>The wording the compose window shows in its status line, its veils and its dialogs.</summary>
public sealed record ComposeStatusWords(
    string QuoteShow,
    string QuoteHide,
    string QuoteFolded,
    string Saving,
    string Sending,
    string VeilSaving,
    string VeilSending,
    string VeilDiscarding,
    string CloseTitle,
    string CloseMessageNew,
    string CloseMessageSaved,
    string CloseSave,
    string CloseDiscard,
    string ChangesDiscarded,
    string DeleteTitle,
    string DeleteMessage,
    string DeleteConfirm,
    string SenderNotOffered,
    string SignatureKept);
