using ModuleShared;
using Newtonsoft.Json;
using System;

namespace LocalFileBackupPlugin
{
    /// <summary>
    /// data class for serialisation in to JSON manifests which are
    /// stored along with each backup file.
    /// </summary>
    public class BackupManifest
    {
        /// <summary>
        /// GUID to track the manifest
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Parent manifest, if this one was created using
        /// a differential approach.
        /// </summary>
        public Guid? ParentManifest { get; set; } = null;
        
        /// <summary>
        /// The module name
        /// </summary>
        public string ModuleName { get; set; }

        /// <summary>
        /// This will always create a filename to match this timestamp
        /// and GUID, specific to allow for sortable filenames, but still
        /// a unique identifier if it is needed as such
        /// </summary>
        [JsonIgnore]
        public string Filename => string.Format("{0:yyyyMMdd-HHmmss}-{1:N}.zip", Timestamp, Id);

        /// <summary>
        /// When this backup was created
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// User who created the backup, if known
        /// </summary>
        public string TakenBy { get; set; }

        /// <summary>
        /// Did the backup occur due to a timer?
        /// </summary>
        public bool CreatedAutomatically { get; set; }

        /// <summary>
        /// Human name for the backup
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description for the backup if set
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Any META/ custom data for the backup so
        /// the front end can populate custom fields
        /// </summary>
        public string META { get; set; }

        /// <summary>
        /// The size of the backup on disk in bytes
        /// </summary>
        public long TotalSizeBytes { get; set; }

        /// <summary>
        /// Is this backup protected from automatic deletion?
        /// </summary>
        public bool Sticky { get; set; }

        /// <summary>
        /// The source operating system this was created on
        /// </summary>
        public SupportedOS SourceOS { get; set; }

        /// <summary>
        /// Is the backup stored locally still?
        /// </summary>
        public bool StoredLocally { get; set; } = true;

        /// <summary>
        /// Has the backup been pushed off to a remote store?
        /// </summary>
        public bool StoredRemotely { get; set; } = false;

        /// <summary>
        /// When stored remotely a remote store ID is stored against the
        /// backup manifest
        /// </summary>
        public string RemoteStoreId { get; set; }
    }
}
