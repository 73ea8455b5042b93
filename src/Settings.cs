/*
 * Defines the persisted backup configuration in three sections, for limits, local storage and
 * cloud storage, which the PluginMain constructor loads and hands to BackupProvider. Fields marked
 * WebSetting carry a label and description for the settings page. MaxDirectoryTraversalDepth and
 * the whole StorageSettings section carry none. The nested enums supply the choices for the
 * replacement policy, the S3 upload mode and the S3 storage class.
 */
using ModuleShared;

using Ionic.Zlib;
using System.ComponentModel;

namespace LocalFileBackupPlugin
{
    [Description("Backups")]
    public class Settings : SettingStore
    {
        /// <summary>
        /// Each section is initialized inline, so a new Settings instance never starts with a null
        /// section.
        /// </summary>
        public BackupLimits Limits = new BackupLimits();
        public StorageSettings Storage = new StorageSettings();
        public CloudStorageSettings Cloud = new CloudStorageSettings();

        [Description("Performance and Limits")]
        public class BackupLimits : SettingSectionStore
        {
            [WebSetting("Backup Replacement Policy", "What action should be taken if the backup limit is reached and a new backup is started")]
            public BackupReplacePolicy ReplacePolicy = BackupReplacePolicy.DoNothing;

            [WebSetting("Use Smart Backup Exclusions", "If enabled and supported by the current application, files that were present immediately after the first time the application was installed are automatically excluded from backups.")]
            public bool UseAutomaticExclusions = false;

            [WebSetting("Backup Space Limit (MB)", "The maximum amount of disk space to allow for all stored backups", Units = "MB")]
            public int MaxTotalSizeMB = 20280;

            [WebSetting("Individual Backup Limit (MB)", "The maximum amount of disk space (uncompressed) to allow for a single backup", Units = "MB")]
            public int MaxIndividualSizeMB = 10140;

            [WebSetting("Backup Count Limit", "The maximum number of backups to store irrespective of size", Units = "backups")]
            public int MaxBackupCount = 28;

            /// <summary>
            /// Carries no WebSetting attribute, unlike its neighbours, and defaults to 8 levels.
            /// </summary>
            public int MaxDirectoryTraversalDepth = 8;

            [WebSetting("Backup Compression Level", "What level of compression to apply to newly created backups. Lower levels of compressison require less CPU time to create and extract, but result in larger files.")]
            public CompressionLevel Compression = Ionic.Zlib.CompressionLevel.Default;
        }

        [Description("Cloud Backups")]
        public class CloudStorageSettings : SettingSectionStore
        {
            [WebSetting("Use S3 Storage for Backups", "If enabled, AMP will be able to upload backups to any S3 compatible storage service.")]
            public bool UseS3Storage = false;

            [WebSetting("S3 Upload Mode", "Whether all backups should be uploaded, or just those for which there is insufficient space to store locally.")]
            public S3UtilisationMode S3UploadMode = S3UtilisationMode.UploadAllBackups;

            [WebSetting("S3 Service URL", "Endpoint for your S3 compatible service.")]
            public string S3ServiceURL = "";

            [WebSetting("S3 Authentication Region", "Optional - Some S3 compatible services require a region to be specified for authentication.")]
            public string S3AuthenticationRegion = "";

            [WebSetting("S3 Bucket Name", "The name of the bucket to be used for this instances backups. Use different buckets for different instances.")]
            public string S3BucketName = "AMPBackups";

            [WebSetting("S3 Access Key", "Your access key for your chosen S3 service", FormType = "Password")]
            [StoreEncrypted(false)]
            public string S3AccessKey = "";

            [WebSetting("S3 Secret Key", "Your secret key for your chosen S3 service", FormType = "Password")]
            [StoreEncrypted(false)]
            public string S3SecretKey = "";

            [WebSetting("S3 Storage Class", "Which storage classification to use for uploaded backups. Determines the cost and access limitations of the uploaded object.")]
            public S3StorageClasses S3StorageClass = S3StorageClasses.Standard;
        }

        /// <summary>
        /// Holds storage options with no WebSetting attributes and no Description. PluginMain reads
        /// OverrideOriginDirectory, OriginDirectory and UseVDS from here.
        /// </summary>
        public class StorageSettings : SettingSectionStore
        {
            public bool OverrideOriginDirectory = false;
            public string StorePath = "./Backups/";
            /// <summary>
            /// Empty by default and read only when OverrideOriginDirectory is true.
            /// </summary>
            public string OriginDirectory = "";
            /// <summary>
            /// On by default, in which case PostInit offers the backup store path to the virtual
            /// directory service under the name LocalBackups.
            /// </summary>
            public bool UseVDS = true;
        }

        /// <summary>
        /// Declaration order sets the underlying values: DoNothing is 0, ReplaceOldest is 1 and
        /// KeepDeleting is 2.
        /// </summary>
        public enum BackupReplacePolicy
        {
            [EnumDisplayName("Do Nothing", "Backups will be skipped entirely if there isn't enough free space, and backups must be periodically deleted manually.")]
            DoNothing,
            [EnumDisplayName("Delete Single Oldest", "Only deletes the oldest backup. If this isn't enough to make space, no backup is taken and no deletion occurs.")]
            ReplaceOldest,
            [EnumDisplayName("Delete Multiple", "Keeps deleting as many backups as are necessary to make room for a new one. If the new backup is larger than the total backup limit, no deletion or backup takes place.")]
            KeepDeleting,
        }

        /// <summary>
        /// UploadAllBackups is listed first, so it is both this enum's zero value and the field's
        /// default.
        /// </summary>
        public enum S3UtilisationMode
        {
            [EnumDisplayName("Upload all backups")]UploadAllBackups,
            [EnumDisplayName("Manual only")]Manual,
        }

        /// <summary>
        /// None is the zero value, so an unset S3StorageClasses reads as None, whereas the
        /// S3StorageClass field defaults to Standard.
        /// </summary>
        public enum S3StorageClasses { None, Standard, IntelligentTiering, OneZoneInfrequentAccess, Glacier, DeepArchive, StandardInfrequentAccess, ReducedRedundancy, Snow, Outposts, GlacierInstantRetrieval }
    }
}
