namespace dorlerex.Core.Features.Export.Services;

/// <summary>
///     What is needed to export one message: the placement to read it, the message for the file
///     name, and the subject as the list shows it.
/// </summary>
public sealed record MessageExportSource(int PlacementId, int MessageId, string? Subject);
