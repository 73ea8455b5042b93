/*
 * Serves as the plugin entry point: it loads the backup settings, builds one BackupProvider and
 * the WebMethods API around it, and relays the provider's status events as schedulable plugin
 * events. The constructor must run first, because it picks the directory to back up and wires the
 * event handlers. Init then hands the API to the host and registers the provider as a shared
 * feature. PostInit can then expose the backup store through the virtual directory service.
 * Scheduled tasks go through the same WebMethods calls as the web API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FileManagerPlugin;
using ModuleShared;

namespace LocalFileBackupPlugin
{
    public class PluginMain : AMPPlugin
    {
        private readonly Settings settings;
        private readonly WebMethods methods;
        private readonly BackupProvider provider;
        private readonly IApplicationWrapper app;
        private readonly IFeatureManager features;
        private readonly IPluginMessagePusher messages;

        /// <summary>
        /// Stays null unless UseVDS is on and the feature request returns a service.
        /// </summary>
        private IVirtualDirectoryService vds;

        public override IEnumerable<SettingStore> SettingStores => new[] { settings };
        public override bool HasFrontendContent => true;

        public PluginMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager tasks, IFeatureManager features, IApplicationWrapper app, IPluginMessagePusher messages, IAMPInstanceInfo instanceInfo)
        {
            settings = config.Load<Settings>("", commitWhenMissing: true);
            // With the default OverrideOriginDirectory of false, backups cover app.BaseDirectory,
            // and OriginDirectory is read only when the override is set.
            var directory = settings.Storage.OverrideOriginDirectory ? settings.Storage.OriginDirectory : app.BaseDirectory;
            provider = new BackupProvider(settings, directory, tasks, messages, log, app, currentPlatform, instanceInfo);
            this.messages = messages;

            this.features = features;
            this.app = app;

            // The wrapper type's namespace becomes the ModuleName stamped on every manifest that
            // TakeBackup creates.
            methods = new WebMethods(provider, app.GetType().Namespace, log, tasks);

            provider.BackupActionComplete += Provider_BackupActionComplete;
            provider.BackupActionStarting += Provider_BackupActionStarting;
            provider.BackupActionFailed += Provider_BackupActionFailed;
        }

        private void Provider_BackupActionFailed(object sender, BackupStatusChangeEventArgs e)
        {
            BackupFailed.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest, e.Reason));
        }

        private void Provider_BackupActionStarting(object sender, BackupStatusChangeEventArgs e)
        {
            BackupStarting.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest, e.Reason));
        }

        private void Provider_BackupActionComplete(object sender, BackupStatusChangeEventArgs e)
        {
            // Only Archive and Restore completions raise events, and TransferRemote and
            // TransferLocal completions are dropped. The reason is not forwarded, so these
            // handlers see an empty Reason.
            switch (e.Action)
            {
                case BackupAction.Archive:
                    TakeBackupComplete.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest));
                    break;
                case BackupAction.Restore:
                    RestoreBackupComplete.InvokeSafe(this, new BackupActionCompleteEventArgs(e.Manifest));
                    break;
            }
        }

        public override void Init(out WebMethodsBase APIMethods)
        {
            APIMethods = methods;
            // Makes the provider retrievable by other plugins through a feature request for
            // BackupProvider.
            features.RegisterFeature<BackupProvider>(provider);
        }

        [ScheduleableTask("Take a backup")]
        public ActionResult TakeBackup()
        {
            return methods.TakeBackup("Scheduled Backup", "", false);
        }

        [ScheduleableTask("Take a sticky backup")]
        public ActionResult TakeStickyBackup()
        {
            return methods.TakeBackup("Scheduled Backup", "", true);
        }

        [ScheduleableTask("Restore a backup")]
        public ActionResult RestoreBackup(string BackupId)
        {
            // Guid.Parse throws FormatException on a malformed id before any lookup, while a
            // well-formed but unknown id yields a failure result instead.
            return methods.RestoreBackup(Guid.Parse(BackupId));
        }

        [ScheduleableEvent("A backup has started.")]
        public event EventHandler<BackupActionCompleteEventArgs> BackupStarting;
        [ScheduleableEvent("A backup has failed.")]
        public event EventHandler<BackupActionCompleteEventArgs> BackupFailed;

        [ScheduleableEvent("A backup finishes archiving.")]
        public event EventHandler<BackupActionCompleteEventArgs> TakeBackupComplete;
        [ScheduleableEvent("A backup finishes restoring.")]
        public event EventHandler<BackupActionCompleteEventArgs> RestoreBackupComplete;
        public override void PostInit()
        {
            if(settings.Storage.UseVDS)
            {
                // RequestFeature may yield null, and in that case the null-conditional call skips
                // registering the store path.
                vds = features.RequestFeature<IVirtualDirectoryService>();
                vds?.RegisterDirectory("LocalBackups", new DirectoryInfo(provider.StoragePath));
            }
        }
    }
}
