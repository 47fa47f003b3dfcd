namespace dorlerex.Host.Contract;

/// <summary>
/// Where syncing stands: whether a run is going, how the last one ended and with what error, how
/// far the running one is (Done and Total null together when nothing is counted), and the writes
/// sent of those waiting.
/// </summary>
public sealed record SyncStateChanged(
    bool Running,
    SyncLastOutcome? LastOutcome,
    string? LastError,
    int? Done,
    int? Total,
    int WritesDone,
    int WritesTotal);
