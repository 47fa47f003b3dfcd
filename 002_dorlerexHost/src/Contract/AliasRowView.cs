namespace dorlerex.Host.Contract;

/// <summary>
/// One alias, as the settings dialog lists it: the word user-chosen,
/// the command it reaches, and that command's name and verb for
/// showing which one it is (the command word alone reads like a
/// spelling mistake for half the commands).
/// </summary>
/// <param name="Id">The alias's identity.</param>
/// <param name="Word">The word itself</param>
/// <param name="CommandId">
/// The command it reaches, as the server's registry names it.
/// </param>
/// <param name="Verb">The command's verb.</param>
/// <param name="Title">The command's title.</param>
public sealed record AliasRowView(
    int Id,
    string Word,
    string CommandId,
    string Verb,
    string Title
);
