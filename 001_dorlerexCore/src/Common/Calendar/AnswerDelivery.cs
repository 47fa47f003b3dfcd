namespace dorlerex.Core.Common.Calendar;

/// <summary>How delivering an answer went.</summary>
/// <param name="Outcome">The outcome of the delivery.</param>
/// <param name="Google">What Google returned for the answer.</param>
public sealed record AnswerDelivery(AnswerOutcome Outcome, GoogleAnswerResult? Google);
