/*
 * Converts the background sync interval between stored minutes and positions in a label list. Here
 * the tuple field named Seconds holds minutes, and that value is what Minutes returns. "Nur
 * manuell" is last, not first, so index 0 means five minutes.
 */
namespace dorlerex.Core.Features.Settings;

/// <summary>
/// Intervallstufen des Hintergrund-Abgleichs der Posteingänge; der Standard ist 10 Minuten.
/// 0 schaltet den Hintergrund-Abgleich ab, manuelles Abrufen bleibt immer möglich.
/// </summary>
public static class MailSyncIntervalOptions
{
    public const int Manual = 0;
    private const int DefaultMinutes = 10;

    private static readonly (int Seconds, string Label)[] Steps =
    [
        (5, "Alle 5 Minuten"),
        (10, "Alle 10 Minuten"),
        (15, "Alle 15 Minuten"),
        (30, "Alle 30 Minuten"),
        (60, "Stündlich"),
        (0, "Nur manuell")
    ];

    public static IReadOnlyList<string> Labels { get; } = Steps.Select(step => step.Label).ToList();

    /// <summary>
    /// An index outside 0..5 gives DefaultMinutes (10).
    /// </summary>
    public static int Minutes(int index) =>
        index >= 0 && index < Steps.Length ? Steps[index].Seconds : DefaultMinutes;

    public static int IndexOf(int minutes)
    {
        if (minutes <= 0)
        {
            // Manual sits at index 5, so this searches for it instead of returning 0.
            return Array.FindIndex(Steps, step => step.Seconds == 0);
        }

        var best = 0;
        for (var i = 0; i < Steps.Length; i++)
        {
            // Skipping the manual step keeps small values on a real interval: 1 minute gives index
            // 0 (5 min), not manual. A tie keeps the earlier step, so 45 gives index 3 (30 min).
            if (Steps[i].Seconds != 0 && System.Math.Abs(Steps[i].Seconds - minutes) < System.Math.Abs(Steps[best].Seconds - minutes))
            {
                best = i;
            }
        }

        return best;
    }
}
