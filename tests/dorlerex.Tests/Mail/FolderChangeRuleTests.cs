/*
 * The order the change rule reads a folder's numbers in: on a server without mod-sequences, a new
 * UID validity is still told as such, before the missing mod-sequence.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Features.Mail.Services;

public sealed class FolderChangeRuleTests
{
    [Fact]
    public void Compare_WithoutModSeq_TellsChangedNumbersFirst()
    {
        var stored = new FolderMarks(UidValidity: 7, UidNext: 20, HighestModSeq: 0, Count: 5, Unread: 1);

        Assert.Equal(FolderChange.UidValidity, FolderChangeRule.Compare(new FolderStatus(8, 20, 0, 5, 1), stored, ModSeqKind.None));
        Assert.Equal(FolderChange.NoModSeq, FolderChangeRule.Compare(new FolderStatus(7, 20, 0, 5, 1), stored, ModSeqKind.None));
    }
}
