/*
 * A user macro: a word that replays a stored sequence of command segments.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A command macro row.</summary>
public class CommandMacroEntity
{
    public int Id { get; set; }
    public string Word { get; set; } = string.Empty;
    public List<CommandMacroSegmentEntity> Segments { get; set; } = [];
}
