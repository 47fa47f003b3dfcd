using System.ComponentModel;
using System.Diagnostics;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary><para>writes an attachment's bytes into a file and opens it with the program set up for it.</para></summary>
/// <remarks>
///     An attachment whose ending would run as a program is refused before anything is written.
/// </remarks>
public sealed class AttachmentOpener
{
    public AttachmentOpener(OpenedAttachmentStore copies) : this(copies, LaunchWithShell) { }

    public AttachmentOpener(OpenedAttachmentStore copies, Func<string, Task<bool>> launch)
    {
        m_copies = copies;
        m_launch = launch;
    }

    public async Task<AttachmentOpenOutcome> OpenAsync(
        string name, string place, Func<Stream, Task> writeTo)
    {
        if (!AttachmentOpenRule.MayOpen(name))
        {
            return new AttachmentOpenOutcome.Refused();
        }

        try
        {
            var path = await m_copies.WriteAsync(place, name, writeTo);
            return await LaunchAsync(path);
        }
        catch (Exception error)
        {
            return new AttachmentOpenOutcome.Failed(error);
        }
    }

    /// <summary>opens an existing file under the attachment's name.</summary>
    public async Task<AttachmentOpenOutcome> OpenFileAsync(string name, string path)
    {
        if (!AttachmentOpenRule.MayOpen(name))
        {
            return new AttachmentOpenOutcome.Refused();
        }

        try
        {
            return await LaunchAsync(path);
        }
        catch (Exception error)
        {
            return new AttachmentOpenOutcome.Failed(error);
        }
    }

    private async Task<AttachmentOpenOutcome> LaunchAsync(string path) =>
        await m_launch(path) ? new AttachmentOpenOutcome.Opened() : new AttachmentOpenOutcome.NothingSetUp();

    private readonly OpenedAttachmentStore m_copies;
    private readonly Func<string, Task<bool>> m_launch;

    /// <summary>the shell's own answer: <c>false</c> where no program is associated with the file's ending.</summary>
    /// <remarks>
    ///     .NET reports a file the shell has nothing to open with as a <see cref="Win32Exception"/>.
    /// </remarks>
    private static Task<bool> LaunchWithShell(string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

            return Task.FromResult(true);
        }
        catch (Win32Exception)
        {
            return Task.FromResult(false);
        }
    }
}
