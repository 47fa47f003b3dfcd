/*
 * Exposes the single string key generic lists use to tell rows apart.
 */
namespace dorlerex.Core.Common.Lists;

/// <summary>
/// A row a generic view can key by without knowing which table or plugin it came
/// from. The key must not repeat within one list.
/// </summary>
public interface IListRow
{
	string Key { get; }
}
