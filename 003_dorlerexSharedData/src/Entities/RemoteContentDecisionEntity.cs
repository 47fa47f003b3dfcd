/*
 * The user's standing answer on loading remote content for one origin.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A remote content decision row.</summary>
public class RemoteContentDecisionEntity
{
    public int Id { get; set; }
    public string Origin { get; set; } = string.Empty;
    public RemoteContentVerdict Verdict { get; set; }
}
