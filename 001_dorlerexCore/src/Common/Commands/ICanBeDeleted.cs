/*
 * Lets an item report whether it can be deleted and delete itself.
 */
namespace dorlerex.Core.Common.Commands;

public interface ICanBeDeleted
{
	bool CanDelete { get; }
	Task DeleteAsync();
}
