/*
 * Carries one inline message part as a media type and Base64-encoded content.
 */
namespace dorlerex.Host.Contract;

public sealed record InlinePart(string MediaType, string Base64);
