/*
 * Converts the recall window for sent mail between stored seconds and positions in a fixed label
 * list. Off sits at index 0, and every member reads one Steps table, so label positions match
 * stored indices.
 */
namespace dorlerex.Core.Features.Settings;

/// <summary>
/// Wie lange eine gesendete Mail noch zurückgeholt werden kann. 0 schaltet das ab.
/// </summary>
public static class MailSendHoldOptions
{
    public const int Off = 0;
    public const int DefaultSeconds = 10;

    private static readonly (int Seconds, string Label)[] Steps =
    [
        (Off, "Aus"),
        (5, "Nach 5 Sekunden"),
        (DefaultSeconds, "Nach 10 Sekunden"),
        (20, "Nach 20 Sekunden"),
        (30, "Nach 30 Sekunden")
    ];

    public static IReadOnlyList<string> Labels { get; } = Steps.Select(step => step.Label).ToList();

    /// <summary>
    /// An index outside 0..4 falls back to 10 seconds, not to Off.
    /// </summary>
    public static int Seconds(int index) =>
        index >= 0 && index < Steps.Length ? Steps[index].Seconds : DefaultSeconds;

    public static int IndexOf(int seconds)
    {
        if (seconds <= 0)
        {
            return 0;
        }

        var best = 0;
        for (var i = 0; i < Steps.Length; i++)
        {
            // The strict comparison keeps the earlier step on a tie, so 15 gives index 2 (10 s)
            // and 25 gives index 3 (20 s).
            if (System.Math.Abs(Steps[i].Seconds - seconds) < System.Math.Abs(Steps[best].Seconds - seconds))
            {
                best = i;
            }
        }

        return best;
    }
}
