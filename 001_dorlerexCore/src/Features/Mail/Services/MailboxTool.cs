/*
 * Immutable records for a folder reference with its role and optional parent, and for
 * server-reported folder counters.
 */

namespace dorlerex.Core.Features.Mail.Services;

public sealed record MailFolderRef(string Name,string LocalName,MailFolderRole Role,bool IsAllMail,string? ParentName=null,FolderStatus? Status=null);
public sealed record FolderStatus(long UidValidity,long UidNext,long HighestModSeq,int Count,int Unread);
