/*
 * Pairs a refused write's classified kind with the reason text, and gives both a fixed text form.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>A write that did not arrive, and what means.</summary>
/// <param name="Kind">The refusal's failure kind, classified, not guessed.</param>
/// <param name="Reason">What the view states, kept apart from what the protocol returns.</param>
public sealed record WriteRefusal(WriteFailureKind Kind, string Reason)
{
    /// <inheritdoc />
    public override string ToString()
    {
        // Yields text such as WriteRefusal { Kind = Lasting, Reason = ... }; doubled braces print
        // literally.
        return $"{nameof(WriteRefusal)} {{ {nameof(Kind)} = {Kind}, {nameof(Reason)} = {Reason} }}";
    }
}
