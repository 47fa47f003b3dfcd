/*
 * One segment of a macro, at its position in the sequence.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A command macro segment row.</summary>
public class CommandMacroSegmentEntity
{
    public int Id { get; set; }
    public int MacroId { get; set; }
    public CommandMacroEntity Macro { get; set; } = null!;
    public int Position { get; set; }

    /// <summary>"object", "verb", "parameter", "value" or "text".</summary>
    public string Kind { get; set; } = string.Empty;
    public string Display { get; set; } = string.Empty;
    public string? ValueId { get; set; }
}
