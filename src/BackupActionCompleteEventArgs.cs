/*
 * Wraps a backup manifest and an optional reason for the plugin's backup event handlers, exposing
 * only the manifest's id, file name and automatic-creation flag.
 */
using System;

namespace LocalFileBackupPlugin
{
    public class BackupActionCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Private, so handlers reach the manifest only through the properties below.
        /// </summary>
        BackupManifest Manifest { get; }
        public string Reason { get; }
        
        public string Id { get => Manifest.Id.ToString(); }
        public string Filename { get => Manifest.Filename; }
        public bool WasCreatedAutomatically { get => Manifest.CreatedAutomatically; }

        public BackupActionCompleteEventArgs(BackupManifest Manifest, string Reason = "")
        {
            this.Manifest = Manifest;
            this.Reason = Reason;
        }
    }
}
