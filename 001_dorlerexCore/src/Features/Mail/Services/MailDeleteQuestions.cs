/*
 * Works out, before anything is deleted, whether a keyboard deletion asks first and which words it
 * uses. AskAsync finds the list session by id and asks it for the gesture's target across every
 * reach. It picks the subject and question wording from how many keys were pressed on and how many
 * rows the target writes. The asking decision combines the list's Trash state with the stored
 * setting.
 */
using dorlerex.Core.Common.Settings;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Decides whether a deletion asks first, and what it asks, <b>before</b> anything is deleted: the
/// same lists <see cref="MailMessageDeletionService"/> acts on, read without
/// acting on them (see <see cref="DeleteQuestionSetting"/>).
/// </summary>
public sealed class MailDeleteQuestions
{
    readonly MailListSessions m_lists;
    readonly ISettingsStore m_settings;

    public MailDeleteQuestions(MailListSessions lists, ISettingsStore settings)
    {
        m_lists = lists;
        m_settings = settings;
    }

    /// <summary>
    /// What a <paramref name="listId"/>'s keyboard deletion of <paramref name="keys"/> should ask
    /// first; the wording is chosen from here. <c>Asked</c> is false for a deletion that never asks.
    /// </summary>
    public async Task<MailDeleteQuestion> AskAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken = default)
    {
        MailListSession list = m_lists.Get(listId);
        MailGestureTarget target = await list.TargetAsync(keys, MailActionReach.Everywhere, cancellationToken);
        bool inTrash = list.InTrash;
        MailRemovalSubject subject = MailRemovalPrompt.SubjectOf(keys.Count > 1, target.Written.Count);
        MailRemovalQuestion words = MailRemovalPrompt.Question(inTrash, subject, target.Written.Count);

        // If nothing is written, it never asks, even in Trash. Otherwise Trash always asks, and
        // elsewhere the setting decides. Example: 3 written rows outside Trash with the setting
        // off give Asked false, but Words still hold the chosen question.
        return new MailDeleteQuestion(target.Written.Count > 0 && (inTrash || DeleteQuestionSetting.IsAsked(m_settings)), words);
    }

    /// <summary>Whether this instance asks at all — what the Trash's explanation says.</summary>
    public bool IsAsked() => DeleteQuestionSetting.IsAsked(m_settings);
}

/// <summary>
/// A deletion's prompt, chosen in the one place the deletions are:
/// what an asking surface shows, and what a pressed key answers with.
/// </summary>
public sealed record MailDeleteQuestion(bool Asked, MailRemovalQuestion Words);
