/*
 * Turns the cache-depth setting into a date cut-off, computed from the local clock each time it is
 * read.
 */
using dorlerex.Core.Common.Settings;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// How far the offline cache reaches. <c>0</c> months means
/// "as far back as the server goes" — no date cut-off.
/// </summary>
public sealed class MailCacheDepth
{
    /// <summary>A year.</summary>
    public const int DefaultMonths = 12;

    private readonly ISettingsStore m_settings;
    private readonly TimeProvider m_clock;

    /// <summary>
    /// A missing setting gives DefaultMonths, and a negative one is clamped to 0, which means
    /// unlimited.
    /// </summary>
    public int Months => Math.Max(0, m_settings.GetInt("mail.cache.months", DefaultMonths));

    /// <summary>
    /// Since is recomputed on every read. With 12 months it is the local now moved back twelve
    /// calendar months; with 0 it is null, so no date filter applies.
    /// </summary>
    public bool IsUnlimited => Months == 0;

    /// <summary>The lower date bound, or <c>null</c> when unlimited.</summary>
    public DateTimeOffset? Since => IsUnlimited ? null : m_clock.GetLocalNow().AddMonths(-Months);

    public MailCacheDepth(ISettingsStore settings, TimeProvider clock)
    {
        m_settings = settings;
        m_clock = clock;
    }
}
