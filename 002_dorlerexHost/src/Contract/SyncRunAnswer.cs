namespace dorlerex.Host.Contract;

/// <summary>
/// The answer to a sync the user asked for: the run completed, with one summary per account, or
/// another run took its place.
/// </summary>
[System.Text.Json.Serialization.JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(SyncRunAnswer.Completed),  "completed")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(SyncRunAnswer.Superseded), "superseded")]
public abstract record SyncRunAnswer
{
    public sealed record Completed(IReadOnlyList<AccountSyncSummary> Accounts) : SyncRunAnswer;

    public sealed record Superseded : SyncRunAnswer;
}
