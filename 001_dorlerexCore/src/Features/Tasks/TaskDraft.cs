/*
 * Carries a task draft's title, notes and optional due time as immutable, value-compared data.
 */
namespace dorlerex.Core.Features.Tasks;

public sealed record TaskDraft(string Title, string Notes, DateTimeOffset? Due);
