using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>One offered completion, carrying enough presentation for the renderers.</summary>
/// <param name="Word">Word inserted into the input.</param>
/// <param name="Display">What is shown, in form and case.</param>
/// <param name="Title">What it does, for a command.</param>
/// <param name="Group">Menu group; drives the pane's sections.</param>
/// <param name="Icon">Segoe glyph where one exists.</param>
/// <param name="Hint">Secondary text, such as the accepted aliases.</param>
/// <param name="IsApplicable">False for a command not usable right now, which renders greyed with a reason.</param>
/// <param name="Reason">Why it is not applicable.</param>
public sealed record CommandCompletion(
    string Word,
    string Display,
    string Title,
    string Group,
    string? Icon = null,
    string? Hint = null,
    bool IsApplicable = true,
    string Reason = "")
{
    /// <summary>What kind of row this is: a value, a command, a macro or a parameter name.</summary>
    public CompletionKind Kind { get; init; } = CompletionKind.Value;

    /// <summary>Command an insertion would complete toward, carried so the target can learn what was chosen.</summary>
    public string? CommandId { get; init; }

    /// <summary>True when there is secondary text to render.</summary>
    public bool HasHint => Hint is not null;

    /// <summary>True where a glyph is available.</summary>
    public bool HasIcon => Icon is not null;

    /// <summary>Peels what is displayed; applicability stays with the match.</summary>
    public static CommandCompletion For(CommandMatch match, CommandContext context)
        => new(match.MatchedName, match.Display, match.Title(context), match.Entry.Group,
            match.Entry.Descriptor.Icon,
            match.Macro is not null ? "Makro" : match.ByAlias ? match.MatchedName : null,
            match.Entry.IsApplicable(context),
            match.Entry.Reason)
        {
            Kind = match.Macro is null ? CompletionKind.Verb : CompletionKind.Macro,
            CommandId = match.Macro is null ? match.Entry.Descriptor.CommandId : null,
        };

    /// <summary>Peels one named form of a parameter; the group is the command's own.</summary>
    public static CommandCompletion For(ParameterDescriptor parameter, string matched, string group)
        => new(matched, parameter.Name, parameter.Required ? "Pflichtangabe" : "", group,
            Hint: matched == parameter.Name ? null : matched)
        {
            Kind = CompletionKind.Parameter,
        };
}
