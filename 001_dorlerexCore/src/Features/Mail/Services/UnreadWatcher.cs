/*
 * Keeps the count of unread messages in the inboxes of every account while the engine runs. Start
 * counts once and then again whenever the folder counts change, each count handed to
 * BackgroundWork; Changed is raised only when the count differs from the last one raised. Stop
 * unhooks it.
 */
using dorlerex.Core.Common.Async;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>The unread count the application shows outside its window.</summary>
public sealed class UnreadWatcher
{
    private readonly MailFolderQuery m_folders;
    private readonly BackgroundWork m_background;
    private readonly Lock m_lock = new();
    /// <summary>The count last raised; null before the first.</summary>
    private int? m_unread;

    public UnreadWatcher(MailFolderQuery folders, BackgroundWork background)
    {
        m_folders = folders;
        m_background = background;
    }

    /// <summary>The unread count changed; carries the new count.</summary>
    public event Action<int>? Changed;

    public void Start()
    {
        m_folders.CountsChanged += OnCountsChanged;
        OnCountsChanged();
    }

    public void Stop() => m_folders.CountsChanged -= OnCountsChanged;

    private void OnCountsChanged() => m_background.Hold(CountAsync(), "the unread count");

    private async Task CountAsync()
    {
        // The inboxes' unread counts already carry the queued writes laid over them.
        var unread = (await m_folders.GetFoldersAsync())
            .Where(folder => folder.Role == MailFolderRole.Inbox)
            .Sum(folder => folder.Unread);

        using (m_lock.EnterScope())
        {
            if (m_unread == unread)
            {
                return;
            }

            m_unread = unread;
        }

        Changed?.Invoke(unread);
    }
}
