/*
 * Maps the choices for how many months of mail to keep locally to list positions and back, where 0
 * means everything.
 */
namespace dorlerex.Core.Features.Settings;

/// <summary>Auswahlwerte für <see cref="Shared.Data.Entities.DisplaySettingsEntity.MailCacheDepthMonths"/>.</summary>
public static class MailCacheDepthOptions
{
    public const int Everything = 0;
    private const int DefaultMonths = 12;

    private static readonly (int Months, string Label)[] Steps = { (3, "3 Monate"), (6, "6 Monate"), (12, "12 Monate"), (24, "24 Monate"), (Everything, "Alles") };

    public static IReadOnlyList<string> Labels { get; } = Steps.Select(step => step.Label).ToList();

    /// <summary>
    /// An index outside the list falls back to 12 months.
    /// </summary>
    public static int Months(int index) => index >= 0 && index < Steps.Length ? Steps[index].Months : DefaultMonths;

    /// <summary>
    /// Values of 0 or less select "Alles". Otherwise the nearest month step wins, and on a tie the
    /// later step wins through &lt;=. For example, 9 gives 12 and 100 gives 24.
    /// </summary>
    public static int IndexOf(int months)
    {
        if (months <= 0)
            return Array.FindIndex(Steps, step => step.Months == Everything);
        var best = 0;
        for (var i = 0; i < Steps.Length; i++)
            if (Steps[i].Months != Everything && Math.Abs(Steps[i].Months - months) <= Math.Abs(Steps[best].Months - months))
                best = i;
        return best;
    }
}
