/*
 * Times the stages of one delivery from a single stopwatch, under one lock. Begin closes whichever
 * stage is running, records its duration and opens the next, so stages never overlap. End closes
 * the running stage without opening another. Render reports the stopwatch total with the finished
 * stages only, so a stage still running shows in Begun but not in the rendered line. The total can
 * exceed the sum of the stages, because time before the first Begin or after an End belongs to no
 * stage.
 */
using System.Diagnostics;
using System.Globalization;

namespace dorlerex.Core.Common.Calendar;

/// <summary>Stage clock for one delivery: each stage begun ends the one running before it.</summary>
public sealed class DeliveryStages
{
    public const string Account = "account";
    public const string Addresses = "addresses";
    public const string Credential = "credential";
    public const string GoogleRead = "Google read";
    public const string GoogleWrite = "Google write";
    public const string SeriesExceptions = "series exceptions";
    public const string Lookup = "lookup";
    public const string PrimaryCalendar = "primary calendar";
    public const string MailSend = "mail send";
    public const string StoreWrite = "store write";
    public const string NoneBegun = "none begun";

    /// <summary>
    /// Guards m_running, m_runningSince and m_finished together, so a Begin racing an End cannot
    /// record one stage twice or lose it.
    /// </summary>
    private readonly Lock m_lock = new();
    private readonly Stopwatch m_clock = Stopwatch.StartNew();
    private readonly List<(string Name, TimeSpan Elapsed)> m_finished = [];
    private string? m_running;
    private TimeSpan m_runningSince;

    /// <summary>The stage still running, if any.</summary>
    public string? Running { get { using (m_lock.EnterScope()) return m_running; } }

    /// <summary>Every stage begun so far, finished or running.</summary>
    public IReadOnlyList<string> Begun { get { using (m_lock.EnterScope()) { var begun = m_finished.Select(stage => stage.Name).ToList(); if (m_running is not null) begun.Add(m_running); return begun; } } }

    public void Begin(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        using var lockScope = m_lock.EnterScope();
        // One clock reading is both the old stage's end and the new stage's start, so no time
        // falls between them: at 150 ms, a stage begun at 8 ms is recorded as 142 ms and the next
        // starts at 150.
        var now = m_clock.Elapsed;
        FinishRunning(now);
        m_running = name;
        m_runningSince = now;
    }

    public void End() { using var lockScope = m_lock.EnterScope(); FinishRunning(m_clock.Elapsed); }

    /// <summary>'total NNN ms: A 142 ms, B 0 ms' — the finished stages only.</summary>
    public string Render()
    {
        using var lockScope = m_lock.EnterScope();
        // Stages are listed in the order they finished, and durations are cut to whole
        // milliseconds, so a 0.9 ms stage reads 0 ms.
        var done = m_finished.Count == 0 ? "no stage finished" : string.Join(", ", m_finished.Select(stage => stage.Name + " " + Milliseconds(stage.Elapsed) + " ms"));
        return "total " + Milliseconds(m_clock.Elapsed) + " ms: " + done;
    }

    private void FinishRunning(TimeSpan now)
    {
        // With nothing running, End and the first Begin record nothing, so a repeated End adds no
        // entry.
        if (m_running is null) return;
        m_finished.Add((m_running, now - m_runningSince));
        m_running = null;
    }

    /// <summary>Whole milliseconds, invariant culture.</summary>
    private static string Milliseconds(TimeSpan duration)
        => ((long)duration.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
}
