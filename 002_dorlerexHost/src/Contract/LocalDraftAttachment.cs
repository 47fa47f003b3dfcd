namespace dorlerex.Host.Contract;

// An attachment in the local draft: the file reference plus an eagerly resolved display
// projection (size text + file icon).
public sealed record LocalDraftAttachment(ComposeAttachment File, string SizeText, string Icon);
