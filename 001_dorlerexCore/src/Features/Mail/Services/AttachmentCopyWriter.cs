namespace dorlerex.Core.Features.Mail.Services;

/// <summary>copies an attachment's bytes into a file under its name, and says where it went.</summary>
/// <remarks>
///     The same copy serves saving to a folder that stays and handing a file to something that opens
///     it. A name is given by whoever sent it, with "..", "/" and a reserved character in it, so it is
///     reduced to its last name and made safe before it is joined to the folder. And a part that could
///     not be read must not leave a stub in front of the user, so a file that failed to copy is removed again.
/// </remarks>
public static class AttachmentCopyWriter
{
    /// <summary>copies what fills the stream into a file under the name, and says where it ended up.</summary>
    public static async Task<string> WriteAsync(string folder, string name, Func<Stream, Task> writeTo)
    {
        ArgumentNullException.ThrowIfNull(writeTo);

        var path = Path.Combine(folder, AttachmentFileName.Safe(name));
        await using var file = File.Create(path);

        try
        {
            await writeTo(file);
        }
        catch
        {
            await file.DisposeAsync();
            File.Delete(path);
            throw;
        }

        return path;
    }
}
