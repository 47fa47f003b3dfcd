/*
 * Holds one folder choice, and HasDetail tells whether a detail line is present.
 */
namespace dorlerex.Core.Features.Mail.Services;

// A folder as choice text: its wire path as the value, and a label and detail apart so a column can show the name
// leading and still state the whole path.
public sealed record AddressableFolder(string Value, string Label, string? Detail)
{
    public bool HasDetail => Detail is not null;
}
