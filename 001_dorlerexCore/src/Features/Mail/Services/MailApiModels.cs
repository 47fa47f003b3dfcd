/*
 * Positional records with value equality carry local draft and outbox data to the display layer,
 * holding text that is already formatted.
 */
using System;
using System.Collections.Generic;

namespace dorlerex.Core.Features.Mail.Services;

public sealed record LocalDraftEntry(LocalDraft Draft, string Sender, string Status);

/// <summary>
/// Record equality compares Entries by list reference, not element by element.
/// </summary>
public sealed record LocalDraftRows(IReadOnlyList<LocalDraftEntry> Entries, DraftCopies LeftOut);

public sealed record OutboxFolderEntry(string Label, int Badge);

public sealed record LocalDraftCardFile(ComposeFile File, string SizeText, string IconKey);

/// <summary>
/// Time and Status are plain strings, so nothing here parses or checks them.
/// </summary>
public sealed record LocalDraftCard(
    Guid DraftId,
    string AccountAddress,
    string Recipients,
    string Subject,
    string Text,
    string? Html,
    IReadOnlyList<LocalDraftCardFile> Files,
    string Time,
    string Status);
