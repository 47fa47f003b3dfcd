/*
 * Hands a list a mapper has just built to the wire as a read-only list, wrapping it without a copy.
 */
using System.Collections.ObjectModel;

namespace dorlerex.Host.Mapping;

/// <summary>
/// A list the mapper built, read-only from here on.
/// </summary>
public sealed class BuildingList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
