/*
 * Names one file attached to a draft, stored under a relative path with its media type.
 */
namespace dorlerex.Core.Features.Mail;

public sealed record LocalDraftFile(string RelativePath, string Name, string MediaType);
