/*
 * Turns an account's folder edits into queued pending writes and reads the account's folder
 * separator and root. Rename and move first read the stored folder row on a thread-pool task, each
 * with its own short-lived database context, and return false if the row is gone. Create and
 * delete go straight to the queue with no database read.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

public sealed class MailFolderQueueWriter
{
   readonly PendingWrites m_queue;
   readonly IDbContextFactory<MailDbContext> m_dbFactory;
   readonly BackgroundWork m_background;
   public MailFolderQueueWriter(PendingWrites queue, IDbContextFactory<MailDbContext> dbFactory, BackgroundWork background) { m_queue=queue; m_dbFactory=dbFactory; m_background=background; }
   /// <summary>
   /// Runs the lookup on the thread pool through Task.Run and hands that task to
   /// m_background.Track.
   /// </summary>
   public Task<MailFolderNamespace?> NamespaceAsync(int accountId,CancellationToken cancellationToken=default)
      =>m_background.Track(Task.Run(()=>NamespaceOnPoolAsync(accountId,cancellationToken),cancellationToken));
   async Task<MailFolderNamespace?> NamespaceOnPoolAsync(int accountId,CancellationToken cancellationToken)
   {
      await using MailDbContext db=await m_dbFactory.CreateDbContextAsync(cancellationToken);
      var account=await db.MailAccounts.Where(account=>account.Id==accountId).Select(account=>new{account.FolderSeparator,account.FolderRoot}).FirstOrDefaultAsync(cancellationToken);
      // Null comes back both when the account row is missing and when its FolderRoot is null.
      return account?.FolderRoot is null ? null : new MailFolderNamespace(account.FolderSeparator,account.FolderRoot);
   }
   public Task CreateAsync(int accountId,MailFolderInfo? parent,string name,MailFolderNamespace space,CancellationToken cancellationToken=default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(name);
      ArgumentNullException.ThrowIfNull(space);
      /* the exact row the create intends, with the server id the namespace gives it */
      var expected=new MailFolderEntity{ AccountId=accountId, LocalName=name, ParentServerId=parent?.ServerId, ServerId=FolderPaths.Expected(space,parent?.ServerId,name) };
      // The write names the parent by its local FolderId, while the expected row names it by
      // ServerId; both are null when parent is null.
      return m_queue.EnqueueFolderCreateAsync(accountId,expected,new FolderCreateWrite(parent?.FolderId,name),cancellationToken);
   }
   /* renames carry the row's pre-change local name */
   public Task<bool> RenameAsync(MailFolderInfo folder,string name,CancellationToken cancellationToken=default)
   {
      ArgumentNullException.ThrowIfNull(folder);
      ArgumentException.ThrowIfNullOrWhiteSpace(name);
      return m_background.Track(Task.Run(()=>RenameOnPoolAsync(folder,name,cancellationToken),cancellationToken));
   }
   async Task<bool> RenameOnPoolAsync(MailFolderInfo folder,string name,CancellationToken cancellationToken)
   {
      var stored=await StoredAsync(folder.FolderId,cancellationToken);
      // If the folder row is no longer in the database, this returns false and nothing is queued.
      if(stored is null) return false;
      await m_queue.EnqueueAsync(folder.AccountId,PendingWriteSubject.Folder(folder.FolderId),new FolderRenameWrite(stored.LocalName,name),false,cancellationToken);
      return true;
   }
   /* drag-move: the from parent rides the write alongside the into parent */
   public Task<bool> MoveAsync(MailFolderInfo folder,MailFolderInfo? into,CancellationToken cancellationToken=default)
   {
      ArgumentNullException.ThrowIfNull(folder);
      return m_background.Track(Task.Run(()=>MoveOnPoolAsync(folder,into,cancellationToken),cancellationToken));
   }
   async Task<bool> MoveOnPoolAsync(MailFolderInfo folder,MailFolderInfo? into,CancellationToken cancellationToken)
   {
      int? from;
      // The braces dispose the context before the enqueue, so no database context stays open
      // during the queue call.
      await using(MailDbContext db=await m_dbFactory.CreateDbContextAsync(cancellationToken))
      {
         var stored=await db.MailFolders.AsNoTracking().FirstOrDefaultAsync(row=>row.Id==folder.FolderId,cancellationToken);
         if(stored is null) return false;
         // Maps the stored ParentServerId to that parent's local row id within the same account.
         // from stays null when the folder has no parent, or when no row has that ServerId.
         from=stored.ParentServerId is null?null:await db.MailFolders.Where(row=>row.AccountId==stored.AccountId&&row.ServerId==stored.ParentServerId).Select(row=>(int?)row.Id).FirstOrDefaultAsync(cancellationToken);
      }
      // A null into gives a null target id.
      await m_queue.EnqueueAsync(folder.AccountId,PendingWriteSubject.Folder(folder.FolderId),new FolderMoveWrite(from,into?.FolderId),false,cancellationToken);
      return true;
   }
   /* the delete is enqueued and reports nothing */
   public Task DeleteAsync(MailFolderInfo folder,CancellationToken cancellationToken=default)
   {
      ArgumentNullException.ThrowIfNull(folder);
      // Unlike rename and move, no row is checked here, and the call is neither run on the pool
      // nor tracked.
      return m_queue.EnqueueAsync(folder.AccountId,PendingWriteSubject.Folder(folder.FolderId),new FolderDeleteWrite(),false,cancellationToken);
   }
   /// <summary>
   /// Reads one untracked row by local id and returns null when it is absent.
   /// </summary>
   async Task<MailFolderEntity?> StoredAsync(int folderId,CancellationToken cancellationToken)
   { await using MailDbContext db=await m_dbFactory.CreateDbContextAsync(cancellationToken); return await db.MailFolders.AsNoTracking().FirstOrDefaultAsync(row=>row.Id==folderId,cancellationToken); }
}
