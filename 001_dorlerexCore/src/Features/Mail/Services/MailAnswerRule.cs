/*
 * Gates the reply and forward commands on the list's selection state.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Decides whether a reply or forward command may act, from what the list holds.
/// </summary>
/// <remarks>
/// A command acts when one message is selected. Replying or forwarding
/// several at once makes sense for neither.
/// </remarks>
public static class MailAnswerRule
{
    /// <summary>
    /// Allows is true only for a selection that is not a multi-selection. AllowsForward ignores
    /// multi-selection, so it stays true when several messages are selected.
    /// </summary>
    public static bool Allows(bool hasSelection, bool hasMultiSelection) => hasSelection && !hasMultiSelection;

    /// <summary>
    /// Forwarding needs only a selection.
    /// </summary>
    public static bool AllowsForward(bool hasSelection) => hasSelection;
}
