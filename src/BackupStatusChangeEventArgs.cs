using System;

namespace LocalFileBackupPlugin
{
    /// <summary>
    /// Arguments class for passing to any subscribers of the BackupManager
    /// BackupStatusChanged event.
    /// </summary>
    public class BackupStatusChangeEventArgs : EventArgs
    {
        /// <summary>
        /// The manifest affected by this change
        /// </summary>
        public BackupManifest Manifest { get; }

        /// <summary>
        /// The action which has occured
        /// </summary>
        public BackupAction Action { get; }

        /// <summary>
        /// If any reason is applicable to it
        /// </summary>
        public string Reason { get; }

        /// <summary>
        /// Constructs a new instance of BackupStatusChangeEventArgs
        /// </summary>
        /// <param name="Manifest">The manifest affected by this action</param>
        /// <param name="Action">What was the action?</param>
        /// <param name="Reason">What was the reason (if applicable)</param>
        public BackupStatusChangeEventArgs(BackupManifest Manifest, BackupAction Action, string Reason = null)
        {
            this.Manifest = Manifest;
            this.Action = Action;
            this.Reason = Reason;
        }
    }
}
