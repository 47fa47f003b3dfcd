namespace dorlerex.Host.Contract;

/// <param name="Arguments">Command values by key.</param>
/// <param name="Refusal">Refusal text.</param>
public sealed record EventMail([property: CommandKeys] IReadOnlyDictionary<string, IReadOnlyList<CommandValue>>? Arguments, string? Refusal);
/// <param name="Text">The place line without the answer.</param>
/// <param name="Answer">The answer part of the line.</param>
/// <param name="Spoken">Text and Answer joined for speech.</param>
public sealed record EventPlaceLine(string Text, string? Answer, string Spoken);
/// <summary>Refusal and confirmation words for deleting a folder.</summary>
public sealed record FolderDeleteQuestion(string? Refusal, FolderQuestionWords? Question);
/// <summary>Confirmation words exactly as a question window needs them.</summary>
public sealed record FolderQuestionWords(string Title, string Message, string ConfirmLabel, string CancelLabel);
