namespace dorlerex.Host.Contract;

/// <summary>
/// Folder change reasons; Counts is zero, so defaults read as Counts.
/// </summary>
public enum FoldersChangeReason
{
    Counts = 0,
    Appeared = 1,
    Written = 2,
}
