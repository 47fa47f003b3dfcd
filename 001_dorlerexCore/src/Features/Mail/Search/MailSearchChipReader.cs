using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
///   Reads a search verb's chips back out of its parsed arguments, keyed by the parameter name.
/// </summary>
public static class MailSearchChipReader
{
  /// <summary>
  ///   The chips the user wrote, by name; a chip left out never appears.
  /// </summary>
  public static IReadOnlyDictionary<string, string> Read(CommandArguments arguments) =>
    MailSearchGrammar.Parameters
      .Where(parameter => arguments.Has(parameter.Key))
      .ToDictionary(parameter => parameter.Key, parameter => arguments.Text(parameter.Key));
}
