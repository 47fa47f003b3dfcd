/*
 * A user abbreviation that stands for one command.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A command alias row.</summary>
public class CommandAliasEntity
{
    public int Id { get; set; }
    public string Word { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
}
