using dorlerex.Core.Common.Writes;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>How a write turned out: at where the write landed, or refused and why.</summary>
/// <remarks>
/// The shapes the resolver's return names are finite and known, so the type is a closed sum:
/// both shapes are nested in it, and construction outside it is refused.
/// </remarks>
public abstract record WriteOutcome
{
    /// <summary>Private. The nested shapes are the whole family; a third cannot be constructed.</summary>
    private WriteOutcome()
    {
    }

    /// <summary>A write that arrived, and where it stands.</summary>
    /// <param name="StandsAt">Where the write stands, as a store record.</param>
    /// <param name="InBothAccounts">How many accounts the written message is in, when it is a move.</param>
    public sealed record Landed(LandedSubject? StandsAt, int InBothAccounts = 0) : WriteOutcome;

    /// <summary>A write that did not arrive, and what means.</summary>
    /// <param name="Refusal">How the write ended.</param>
    public sealed record Refused(WriteRefusal Refusal) : WriteOutcome;
}
