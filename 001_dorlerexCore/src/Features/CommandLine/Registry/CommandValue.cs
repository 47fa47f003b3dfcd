/*
 * Turns a typed string into a CommandValue for a given CommandValueKind. Read picks the reader for
 * the kind. The folder, account, sending-account and filter readers return null when the text
 * cannot be read. Text, address, date and settings-section values are wrapped unchanged as OfText.
 * Every result can give its value back as text through Written, so a command line can show or
 * rebuild what it holds.
 */
using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Ein Wert, den eine Befehlszeile braucht - schon gelesen.
///
/// Die Arten sind dieselben, die <see cref="CommandValueKind"/> benennt.
/// Text, Datum, Anschrift und Einstellungsbereich haben keinen eigenen Wert:
/// sie werden so getragen, wie die Zeile sie geschrieben hat.
/// </summary>
public abstract record CommandValue
{
    /// <summary>
    /// The constructor is private, so only the nested records can derive from CommandValue. That
    /// keeps the set of cases fixed to the four shown here.
    /// </summary>
    private CommandValue()
    {
    }

    /// <summary>
    /// Der Wert, so wie ihn der Nutzer geschrieben hat.
    /// </summary>
    public abstract string Written { get; }

    public sealed record OfText(string Text) : CommandValue
    {
        public override string Written
        {
            get
            {
                return Text;
            }
        }
    }

    public sealed record OfFolder(MailFolderTarget Folder) : CommandValue
    {
        public override string Written
        {
            get
            {
                return Folder.Written;
            }
        }
    }

    public sealed record OfAccount(int? AccountId) : CommandValue
    {
        public override string Written
        {
            get
            {
                // A null AccountId means every account and is written back as "alle", the same
                // word ReadAccount accepts. A number is formatted with the invariant culture, so 3
                // always becomes "3".
                return AccountId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "alle";
            }
        }
    }

    public sealed record OfFilter(MailFilter Filter) : CommandValue
    {
        public override string Written
        {
            get
            {
                // The text comes from Filter.ToString(), so it can differ from the name the user
                // typed to find the filter.
                return Filter.ToString();
            }
        }
    }
}

/// <summary>
/// Liest aus dem, was in einer Zeile geschrieben wurde, den Wert,
/// den die jeweilige Art braucht.
/// </summary>
public static class CommandValueReader
{
    /// <summary>
    /// The return type is not nullable, but the folder, account, sending-account and filter readers
    /// can return null, and that null is passed straight back. Callers therefore still have to
    /// check for null.
    /// </summary>
    public static CommandValue Read(CommandValueKind kind, string written)
    {
        switch (kind)
        {
            case CommandValueKind.Folder:
                return ReadFolder(written);
            case CommandValueKind.Account:
                return ReadAccount(written);
            case CommandValueKind.SendingAccount:
                return ReadSendingAccount(written);
            case CommandValueKind.Filter:
                return ReadFilter(written);
            case CommandValueKind.Text:
            case CommandValueKind.Address:
            case CommandValueKind.Date:
            case CommandValueKind.SettingsSection:
                return new CommandValue.OfText(written);
            default:
                // A CommandValueKind with no case here fails at this point instead of being read
                // as text.
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "No reader for this kind");
        }
    }

    /// <summary>
    /// Der Ordner, den der geschriebene Wert meint, oder <c>null</c>, wenn
    /// er sich nicht lesen lässt.
    /// </summary>
    public static CommandValue.OfFolder? ReadFolder(string written)
    {
        var folder = MailFolderTarget.Parse(written);
        if (folder is null)
        {
            return null;
        }

        return new CommandValue.OfFolder(folder);
    }

    /// <summary>
    /// Das Postfach, das der geschriebene Wert meint; "alle" benennt alle
    /// Postfächer zusammen.
    /// </summary>
    public static CommandValue.OfAccount? ReadAccount(string written)
    {
        // The check trims the input and ignores case, so " Alle " also gives the all-accounts
        // value. If written is null, the comparison is false and the value goes on to
        // ReadSendingAccount.
        if (string.Equals(written?.Trim(), "alle", StringComparison.OrdinalIgnoreCase))
        {
            return new CommandValue.OfAccount(null);
        }

        // Apart from "alle", an account must be written as its number, so this accepts the same
        // input as ReadSendingAccount. A sending account can never be the all-accounts value.
        return ReadSendingAccount(written);
    }

    /// <summary>
    /// Das Postfach für den Versand, dessen Nummer der geschriebene Wert ist.
    /// </summary>
    public static CommandValue.OfAccount? ReadSendingAccount(string written)
    {
        // A null here means the text is not a readable account number, and that null is returned
        // to the caller.
        var id = dorlerex.Core.Common.Commands.WrittenAccountId.Read(written);
        if (id is null)
        {
            return null;
        }

        return new CommandValue.OfAccount(id);
    }

    /// <summary>
    /// Der Posteingangsfilter, den der geschriebene Name meint, oder
    /// <c>null</c>, wenn es ihn nicht gibt.
    /// </summary>
    public static CommandValue.OfFilter? ReadFilter(string written)
    {
        // Find returns a nullable result, and the check below makes sure Value is only read when a
        // filter was found.
        var filter = Mail.MailFilterLabels.Find(written);
        if (filter is null)
        {
            return null;
        }

        return new CommandValue.OfFilter(filter.Value);
    }
}
