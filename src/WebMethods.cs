/*
 * Exposes the backup operations as permission-checked JSON API methods, each a thin wrapper over
 * the shared BackupProvider. Methods that take a backup id either pass it straight to the provider
 * or first resolve it against provider.BackupList. The two methods that resolve the id report an
 * unknown id in different ways. TakeBackup builds the manifest itself and fills in who took it
 * from the current session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModuleShared;

namespace LocalFileBackupPlugin
{
    public class WebMethods : WebMethodsBase
    {
        private readonly BackupProvider provider;
        /// <summary>
        /// Namespace of the application wrapper type, copied into each new manifest's ModuleName.
        /// </summary>
        private readonly string moduleName;
        private readonly ILogger log;
        private readonly IRunningTasksManager tasks;

        public WebMethods(BackupProvider provider, string moduleName, ILogger log, IRunningTasksManager tasks)
        {
            this.provider = provider;
            this.moduleName = moduleName;
            this.log = log;
            this.tasks = tasks;
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.TransferBackup)]
        public RunningTask UploadToS3(Guid BackupId) => provider.UploadToS3(BackupId, false);

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.TransferBackup)]
        public RunningTask DownloadFromS3(Guid BackupId) => provider.DownloadFromS3(BackupId, false);

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.DeleteBackup)]
        public Task<ActionResult> DeleteFromS3(Guid BackupId) => provider.DeleteS3Backup(BackupId);

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.ViewBackupsList)]
        public IEnumerable<BackupManifest> GetBackups()
        {
            return provider.BackupList;
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.RestoreBackup)]
        public ActionResult RestoreBackup(Guid BackupId, bool DeleteExistingData = false)
        {
            // An unknown id returns a failure ActionResult instead of throwing, unlike
            // SetBackupSticky.
            var f = provider.BackupList.Where(l => l.Id.Equals(BackupId)).FirstOrDefault();
            if (f == null)
            {
                return ActionResult.FailureReason("The supplied backup ID does not exist.");
            }
            else
            {
                // DeleteExistingData defaults to false, so callers that omit it, including the
                // scheduled restore task, pass false.
                return provider.RestoreBackup(f, DeleteExistingData);
            }
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.DeleteBackup)]
        public void DeleteLocalBackup(Guid BackupId)
        {
            // The id goes straight to the provider, with no BackupList lookup here.
            provider.DeleteLocalBackup(BackupId);
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.ToggleStickiness)]
        public void SetBackupSticky(Guid BackupId, bool Sticky)
        {
            var f = provider.BackupList.Where(l => l.Id.Equals(BackupId)).FirstOrDefault();
            if (f == null)
            {
                // An unknown id throws ArgumentException, since this method returns no result
                // value.
                throw new ArgumentException("The supplied backup ID does not exist.");
            }
            else
            {
                provider.SetBackupSticky(f, Sticky);
            }
        }

        [JSONMethod]
        [RequiresPermissions(BackupPermissions.CreateBackup)]
        public ActionResult TakeBackup(string Title, string Description, bool Sticky)
        {
            // When AMPSession.Current is null, TakenBy becomes SYSTEM and CreatedAutomatically is
            // true. With a session, TakenBy is its Username and the flag is false. Event handlers
            // see that flag as WasCreatedAutomatically.
            var manifest = new BackupManifest()
            {
                Name = Title,
                Description = Description,
                TakenBy = AMPSession.Current?.Username ?? "SYSTEM",
                Sticky = Sticky,
                ModuleName = moduleName,
                CreatedAutomatically = AMPSession.Current == null
            };

            return provider.TakeBackup(manifest);
        }

        [PermissionNodeName("Backups")]
        public enum BackupPermissions
        {
            ViewBackupsList,
            CreateBackup,
            DeleteBackup,
            RestoreBackup,
            ToggleStickiness,
            ArchiveBackup,
            TransferBackup
        }
    }
}
