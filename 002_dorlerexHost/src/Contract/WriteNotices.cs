/*
 * What the write worker reports about queued writes, each with the sentence the client shows.
 */
namespace dorlerex.Host.Contract;

/// <summary>A queued write the server refused was taken back in the account.</summary>
public sealed record WriteTakenBack(int AccountId, string Text);

/// <summary>The account's writes wait until it is signed in again.</summary>
public sealed record WritesWaitingForSignIn(int AccountId, string Text);

/// <summary>An undone move left Count messages in both accounts.</summary>
public sealed record WriteLeftInBothAccounts(int AccountId, int Count, string Text);
