/*
 * Builds the sender account picker. Its first entry always stands for replying from the account
 * the mail came in on, and each account follows in list order. IndexOf maps a stored account id
 * back to a picker position using the same order, so both calls need the same account list.
 */
using System.Globalization;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Settings;

/// <summary>
/// Auswahl des Absenderkontos: „Wie die Mail einging" oder jedes Konto einzeln. Ids sind
/// die Zeilen-Ids der Konten als Text, damit die gespeicherte Wahl eine reine Zahl bleibt.
/// </summary>
public static class SenderChoices
{
    public const int AsItCameIn = 0;

    /// <summary>
    /// Its Id "0" matches AsItCameIn, which is also what IndexOf treats as the first position.
    /// </summary>
    public static readonly SettingChoice First =
        new(0.ToString(CultureInfo.InvariantCulture), "Wie die Mail einging");

    /// <summary>Die Wahlmöglichkeiten aus einer Kontoliste, in deren Reihenfolge.</summary>
    public static IReadOnlyList<SettingChoice> Of(IReadOnlyList<MailAccountEntity> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        var choices = new List<SettingChoice> { First };
        // Account i lands at position i + 1 behind First. Its label is EmailHint, else
        // DisplayName, else "Konto".
        choices.AddRange(accounts.Select(account =>
            new SettingChoice(account.Id.ToString(CultureInfo.InvariantCulture), NameOf(account))));
        return choices.AsReadOnly();
    }

    /// <summary>Die Position der gespeicherten Wahl — ein gelöschtes Konto fällt auf den Anfang.</summary>
    public static int IndexOf(int stored, IReadOnlyList<MailAccountEntity> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        var position = accounts.ToList().FindIndex(account => account.Id == stored);
        // The +1 skips First. With account ids [7, 3] and stored 3, FindIndex gives 1 and the
        // result is 2. A stored value of 0 or less, or an unknown id, gives 0.
        return stored <= 0 || position < 0 ? 0 : position + 1;
    }

    /// <summary>Wie ein Konto in Einstellungen und Listen heißt: die Adresse vor dem Anzeigenamen.</summary>
    private static string NameOf(MailAccountEntity account) =>
        !string.IsNullOrWhiteSpace(account.EmailHint) ? account.EmailHint
        : !string.IsNullOrWhiteSpace(account.DisplayName) ? account.DisplayName
        : "Konto";
}
