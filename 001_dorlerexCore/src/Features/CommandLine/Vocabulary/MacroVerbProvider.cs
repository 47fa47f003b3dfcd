/*
 * Registers the makro object, with macro as its English alias, and a single verb speichern bound
 * to commandBar.saveMacro. The verb's one parameter takes the macro's name, and its Unavailable
 * text asks for a recorded line first.
 */
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Vocabulary;

/// <summary>
/// The makro object: its one verb saves the command line as a macro under
/// the given name.
/// </summary>
public sealed class MacroVerbProvider : ICommandProvider
{
    public IEnumerable<CommandObjectDescriptor> GetObjects() =>
        [new CommandObjectDescriptor("makro") {Aliases = ["macro"]}];

    public IEnumerable<CommandDescriptor> GetCommands()
    {
        yield return new CommandDescriptor
        {
            Verb = "speichern",
            ObjectNoun = "makro",
            CommandId = "commandBar.saveMacro",
            Unavailable = "Erst eine Zeile aufzeichnen",
            Parameters =
            [
                new ParameterDescriptor("name", "name")
                {
                    // Greedy and Required are both set on this only parameter, and Prompt holds
                    // the question shown for the name.
                    Greedy = true,
                    Prompt = "Name für das Makro?",
                    Required = true,
                },
            ],
        };
    }
}
