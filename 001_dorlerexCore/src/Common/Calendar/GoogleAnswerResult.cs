using System;
using System.Collections.Generic;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
///     What answering asked of Google, as all of it stood afterwards rather than as the first
///     failure alone.
///     <para>
///         One person's event is one Google event per owning calendar, so there is no single
///         write to be atomic over. The result says whether the reader was listed at all,
///         whether the exceptions were read, and which exceptions were written, are holding,
///         failed or were skipped.
///     </para>
/// </summary>
public sealed record GoogleAnswerResult(
    bool ReaderListed,
    bool ExceptionsRead,
    IReadOnlyList<string> ExceptionsWritten,
    IReadOnlyList<string> ExceptionsHolding,
    IReadOnlyList<string> ExceptionsFailed,
    IReadOnlyList<string> ExceptionsSkipped)
{
    /// <summary>The reader was never found on the event, so there is nothing to write.</summary>
    public static GoogleAnswerResult NotListed { get; } =
        new(false, true, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    /// <summary>The reader is listed, and none of the answers were failed or skipped.</summary>
    public static GoogleAnswerResult Written { get; } =
        new(true, true, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    /// <summary>The reader is listed, but the exceptions were not read.</summary>
    public static GoogleAnswerResult MasterOnly { get; } =
        new(true, false, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    ///     Everything missing an answer, whether Google refused it or it was skipped: both are
    ///     reasons not to treat the whole as answered yet.
    /// </summary>
    public IReadOnlyList<string> ExceptionsUnanswered => [.. ExceptionsFailed, .. ExceptionsSkipped];
}
