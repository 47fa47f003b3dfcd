namespace dorlerex.Host.Contract;

/// <summary>
/// The table of aliases has changed, so whatever is listing it should
/// read it again.
/// </summary>
/// <remarks>
/// It says nothing about what changed, because there is nothing worth
/// saying: the response to <see cref="ListAliases"/> is a handful of
/// rows, and sending the difference would be more to get wrong than to
/// get right, for no saving anyone would notice. The client throws its
/// own copy away and makes the server's.
/// </remarks>
public sealed record AliasesChanged;
