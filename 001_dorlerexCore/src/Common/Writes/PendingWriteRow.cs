using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
///     One hydrated row of <c>pending_writes</c>, with its payload as a typed
///     <see cref="IPendingWritePayload" />. Carries no inline behavior.
/// </summary>
/// <param name="Id">The entity PK.</param>
/// <param name="AccountId">The FK <c>AccountRows.Id</c>.</param>
/// <param name="Subject">The write's identifier.</param>
/// <param name="Payload">The typed, decoded payload.</param>
/// <param name="State">The drain state.</param>
/// <param name="Created">The instant the row was written.</param>
/// <param name="Attempts">How many times the drainer has tried to dispatch this row.</param>
/// <param name="NextAttempt">The earliest next dispatch attempt; <c>null</c> = no retry scheduled.</param>
/// <param name="DependsOn">The id of the row this one depends on; <c>null</c> = no dependency.</param>
public sealed record PendingWriteRow(
    long Id,
    int AccountId,
    string Subject,
    IPendingWritePayload Payload,
    PendingWriteState State,
    DateTimeOffset Created,
    int Attempts,
    DateTimeOffset? NextAttempt,
    long? DependsOn);
