/*
 * One selectable option of a Choice row: an Id plus its display Label.
 */
using System.Collections.Immutable;

namespace dorlerex.Host.Contract;

public sealed record SettingChoiceView (string Id, string Label);
