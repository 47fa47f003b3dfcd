/*
 * Converts the mark-as-read delay between stored seconds and positions in a fixed list of German
 * labels. Labels, Seconds and IndexOf all read the same Steps table, so a label's index is also
 * the index to store.
 */
namespace dorlerex.Core.Features.Settings;

public static class MailReadDelayOptions
{
    public const int AtOnce = 0;
    public const int DefaultSeconds = 1;

    private static readonly (int Seconds, string Label)[] Steps =
    [
        (0, "Sofort"),
        (1, "Nach 1 Sekunde"),
        (2, "Nach 2 Sekunden"),
        (5, "Nach 5 Sekunden"),
        (10, "Nach 10 Sekunden")
    ];

    public static IReadOnlyList<string> Labels { get; } = Steps.Select(step => step.Label).ToList();

    /// <summary>
    /// An index outside 0..4 yields DefaultSeconds (1), not AtOnce.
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
            // Keeps the nearest step, so 7 gives index 3 (5 s), and 60 gives index 4 (10 s).
            if (System.Math.Abs(Steps[i].Seconds - seconds) < System.Math.Abs(Steps[best].Seconds - seconds))
            {
                best = i;
            }
        }

        return best;
    }
}
