namespace dorlerex.Host.Contract;

// Observable meta for a projected list: the visible count noun and whether more rows exist
// past the top window.
public sealed record ListState(int ListId, int Total, string CountNoun, bool HasMore);
