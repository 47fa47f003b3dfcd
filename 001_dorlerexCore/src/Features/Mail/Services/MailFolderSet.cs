namespace dorlerex.Core.Features.Mail.Services;

/// <summary>What discovery learned about a connection, beyond the folders themselves.</summary>
public sealed record MailFolderSet(
    /// <summary>The usable folders, Inbox first.</summary>
    List<MailFolderRef> Folders,
    /// <summary>
    /// NOT complete when listing any namespace failed: only what arrived is given, and the folder
    /// database is never pruned on it. A failed listing would otherwise read exactly like an
    /// account that owns no folders, and reconciliation would delete every row against it.
    /// </summary>
    bool Complete,
    /// <summary>The server's first personal namespace. NULL when the connection reports no
    /// personal namespaces.</summary>
    MailFolderNamespace? Namespace);

/// <summary>The server's personal namespace, reduced to its separator and prefix.</summary>
public sealed record MailFolderNamespace(
    /// <summary>The namespace's directory separator, when the server says. NULL when it is unset.</summary>
    char? Separator,
    /// <summary>The personal namespace's folder prefix — empty where it is unprefixed, "INBOX." or
    /// "Mail/" where it is prefixed.</summary>
    string Root);
