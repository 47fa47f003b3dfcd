/*
 * Runs several folder writes so that missing-message and UIDVALIDITY failures are kept instead of
 * thrown; other exceptions pass straight through WriteAsync. ThrowIfAny then decides, from how
 * many writes were done, whether one of the kept failures is thrown.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Collects the failures of several folder writes, so that one failing write does not stop the others, and throws
/// them once all have run.
/// </summary>
public sealed class FolderWriteFailures
{
    private MailMessageMissingException? m_missing;

    private MailUidValidityChangedException? m_rebuilt;

    #region methods

    /// <summary>
    /// Runs <paramref name="folderWrite"/>, keeping a missing message or a changed UIDVALIDITY instead of throwing it.
    /// </summary>
    public async Task WriteAsync(Func<Task> folderWrite)
    {
        ArgumentNullException.ThrowIfNull(folderWrite);

        try { await folderWrite(); }
        catch (MailMessageMissingException failure)
        {
            // The first one is kept; it is thrown only where nothing was done.
            m_missing ??= failure;
        }
        catch (MailUidValidityChangedException failure)
        {
            // The first one is kept whole, so the error says what the server said; it is thrown whatever was done.
            m_rebuilt ??= failure;
        }
    }

    public void ThrowIfAny(int done)
    {
        // A kept UIDVALIDITY change always wins. It is thrown as a new exception with the same
        // folder name, expected and actual values, and the given done count.
        if (m_rebuilt is { } rebuilt) throw new MailUidValidityChangedException(rebuilt.FolderName, rebuilt.Expected, rebuilt.Actual) { Done = done };

        // A missing message is thrown only when done is 0; otherwise it is dropped. With nothing
        // kept, nothing is thrown.
        if (done == 0 && m_missing is { } missing) throw missing;
    }

    #endregion
}
