using System.Diagnostics.Contracts;
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Document;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Ein als Befehl erkannter Teil der Eingabe.<br/>
/// <br/>
/// <see cref="MatchedName"/> - wie es geschrieben wurde<br/>
/// <see cref="CommandEntry.Verb"/> - das tatsächliche Verb aus der Registry<br/>
/// <br/>
/// Aliasse sind immer 'aussen vor' und der registryeigene Name gilt immer
/// </summary>
public sealed record CommandMatch(CommandEntry Entry, string MatchedName, MacroEntry? Macro = null)
{
    /// <summary>Getroffen über eine Abkürzung — weder Makro noch Verb noch Objekt</summary>
    [Pure] public bool ByAlias => Macro is null && MatchedName != Entry.Verb && MatchedName != Entry.Object.Noun;

    /// <summary>Anzeige: Wort des Makros, sonst der Kopf aus der Registry</summary>
    public string Display => Macro?.Word ?? Entry.Head;

    /// <summary>
    /// Bezeichnung dieses Treffers: die Zeile des Makros, sonst die Bezeichnung des Befehls im Kontext
    /// </summary>
    public string Title(CommandContext context) => Macro?.Line ?? Entry.Title(context);
}
