/*
 * Each provider contributes both commands and the objects they name.
 */
namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// The registry's input — any number of these can be combined.
/// </summary>
public interface ICommandProvider
{
	IEnumerable<CommandDescriptor> GetCommands();
	IEnumerable<CommandObjectDescriptor> GetObjects();
}
