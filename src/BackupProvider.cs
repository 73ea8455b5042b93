/*
 * Keeps zip backups of the SourcePath directory in StorePath and tracks them in a Guid-keyed
 * manifest dictionary that is saved as JSON in Backups.json. The constructor resolves the store
 * path and loads the manifests. TakeBackup allows one backup at a time through a semaphore; the
 * backup builds a file list that honours per-directory exclusion files, checks size and count
 * limits, deletes old backups when needed, and writes a zip with the manifest embedded, optionally
 * uploading it to S3 afterwards. Restores extract an archive over SourcePath, downloading it from
 * S3 first when it exists only there. Each manifest carries StoredLocally and StoredRemotely
 * flags, and every path that changes them ends by calling WriteBackupsList.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;
using Extensions = ModuleShared.Extensions;
using Utilities = ModuleShared.Utilities;
using Wildcard = ModuleShared.Wildcard;

namespace LocalFileBackupPlugin
{
	public class BackupProvider
	{
		public enum NewBackupState
		{
			MayTakeBackup,
			TotalSizeLimitReached,
			NewBackupWouldExceedLimit,
			BackupCountLimitReached,
			DeletingOldestWouldNotMeetLimits
		}

		#region Class Variables

		/// <summary>
		/// Backup Id to manifest. Filled by ReadBackupsList and written out whole by
		/// WriteBackupsList. The delete paths remove an entry once it is neither local nor remote;
		/// RemoveDeadBackups removes it once it is not remote and its archive file is gone.
		/// </summary>
		private IDictionary<Guid, BackupManifest> Manifests;
		private const string ManifestStoreFile = "Backups.json";
		/// <summary>
		/// Name of the entry inside each archive that holds the JSON manifest. Its .ampjson
		/// extension is in IgnoreExtensions, so such files in the source tree are never archived
		/// themselves.
		/// </summary>
		private const string ManifestDataEntryName = "__AMPBackupManifest.ampjson";
		private readonly IRunningTasksManager tasks;
		private readonly Settings settings;
		private readonly IPluginMessagePusher messages;
		private readonly ILogger log;
		private readonly IPlatformInfo platform;
		private readonly IAMPInstanceInfo instance;
		private readonly IQuiescable app;
		/// <summary>
		/// Compared with FileInfo.Extension by exact, case-sensitive equality, including the dot,
		/// so "data.LOCK" is not matched by ".lock". The list includes ".backupExclude", which
		/// keeps exclusion files out of archives.
		/// </summary>
		private static readonly string[] IgnoreExtensions = { ".lck", ".lock", ".backupExclude", ".ampjson", ".pending", ".tmp" };
		/// <summary>
		/// Matched against a directory's own name, not its path, at every depth of the walk.
		/// </summary>
		private static readonly string[] IgnoreDirectories = { ".trash", "temp" };

		public event EventHandler<BackupStatusChangeEventArgs> BackupActionStarting;
		public event EventHandler<BackupStatusChangeEventArgs> BackupActionComplete;
		public event EventHandler<BackupStatusChangeEventArgs> BackupActionFailed;

		public string StorePath { get; set; }
		public string SourcePath { get; set; }

		/// <summary>
		/// Derived from StorePath on every access, so the manifest file follows any later change to
		/// StorePath, although Manifests itself is only loaded in the constructor.
		/// </summary>
		private string StoreFile
			=> Path.Combine(StorePath, ManifestStoreFile);

		#endregion

		/// <summary>
		/// Builds a new list on each call, ordered newest first, so LastOrDefault on it yields the
		/// oldest backup.
		/// </summary>
		public IReadOnlyList<BackupManifest> BackupList
			=> Manifests.Values.OrderByDescending(m => m.Timestamp).ToList();
		
		/// <summary>
		/// Single-permit gate that lets only one backup run at a time; TakeBackup reads
		/// CurrentCount to reject early and the task body waits on it and releases it.
		/// </summary>
		private readonly SemaphoreSlim BackupConcurrencyCheck
			= new SemaphoreSlim(1, 1);

		/// <summary>
		/// Fills the placeholders of settings.Storage.StorePath with the instance name, instance id
		/// and the namespace of the application type; ApplicationModule is null when the wrapper
		/// does not implement IQuiescable.
		/// </summary>
		public string StoragePath
			=> Extensions.MergeMembersIntoFormat(
				new
				{
					InstanceName = instance.InstanceName,
					InstanceId = instance.InstanceId,
					ApplicationModule = app?.GetType().Namespace
				}, settings.Storage.StorePath);

		/// <summary>
		/// app is kept only if it implements IQuiescable, because it is used solely for Quiesce and
		/// DeQuiesce. StorePath has to be assigned before ReadBackupsList, because StoreFile is
		/// built from it.
		/// </summary>
		public BackupProvider(Settings settings, string TargetPath, IRunningTasksManager tasks, IPluginMessagePusher messages, ILogger log, IApplicationWrapper app, IPlatformInfo platform, IAMPInstanceInfo instance)
		{
			this.SourcePath = TargetPath;
			this.tasks = tasks;
			this.settings = settings;
			this.messages = messages;
			this.log = log;
			this.platform = platform;
			this.instance = instance;
			this.app = app as IQuiescable;

			StorePath = StoragePath;
			ReadBackupsList();
		}

		/// <summary>
		/// Starts from an empty dictionary when Backups.json is absent or deserializes to null.
		/// Each entry's StoredLocally flag and size are then refreshed from the archive on disk, so
		/// TotalSizeBytes becomes the compressed file size rather than the value saved. Nothing is
		/// written back here.
		/// </summary>
		private void ReadBackupsList()
		{
			if (File.Exists(StoreFile))
			{
				string data = File.ReadAllText(StoreFile);
				Manifests = JsonConvert.DeserializeObject<Dictionary<Guid, BackupManifest>>(data);
			}

			if (Manifests == null)
				Manifests = new Dictionary<Guid, BackupManifest>();

			foreach (var kvp in Manifests)
			{
				string BackupFile = Path.Combine(StorePath, kvp.Value.Filename);
				if (File.Exists(BackupFile))
				{
					kvp.Value.TotalSizeBytes = new FileInfo(BackupFile).Length;
					kvp.Value.StoredLocally = true;
				}
				else
				{
					kvp.Value.StoredLocally = false;
				}
			}
			log.Debug($"Read manifests for {Manifests.Count} backups.");
		}

		/// <summary>
		/// Walks the tree depth-first with an explicit stack. Depth is the number of path segments
		/// relative to Parent: for Parent /srv/app (3 segments) and /srv/app/a/b (5), depth is 2.
		/// Children are pushed only while depth is at most MaxDepth, so MaxDepth 0 collects files
		/// from the root and its immediate subdirectories. A file is also skipped when a sibling
		/// named file plus ".lck" exists.
		/// </summary>
		private void PrepareFileListForDirectory(DirectoryInfo Parent, List<FileInfo> FileList, int MaxDepth = 8, RunningTask task = null)
		{
			var Dirs = new Stack<DirectoryInfo>();
			int BaseDepth = Parent.FullName.Split(Path.DirectorySeparatorChar).Length;
			Dirs.Push(Parent);

			while (Dirs.Any())
			{
				// Cancellation is checked once per directory; FileList may be left half filled,
				// which BuildFileList then discards.
				if (task.CancelPending)
					return;

				DirectoryInfo dir = Dirs.Pop();

				int LocalDepth = dir.FullName.Split(Path.DirectorySeparatorChar).Length;
				// Created afresh for every directory, so patterns from an exclusion file match
				// only names directly inside that directory and are not inherited by
				// subdirectories.
				var Exclusions = new List<Regex>();

				string[] Entries = new string[] { };

				var backupExcludePath = Path.Combine(dir.FullName, ".backupExclude");
				var autoExcludePath = Path.Combine(dir.FullName, ".autoExclude");

				if (File.Exists(backupExcludePath))
				{
					log.Debug($"Found backup exclusion file: {backupExcludePath}");

					Entries = File.ReadAllLines(backupExcludePath);

					Exclusions.AddRange(Entries.Select(Wildcard.ToRegex));
					log.Debug($"Added {Exclusions.Count()} exclusions");

					// A .backupExclude with no lines, or with a "." line, skips this directory
					// completely, including its files and subdirectories.
					if (Entries.Length == 0 || Entries.Contains("."))
					{
						log.Debug($"Skipping {dir.FullName} (Empty .backupExclude in root)");
						continue;
					}
				}

				// Automatic exclusions apply only when UseAutomaticExclusions is set, and they add
				// to any patterns from .backupExclude.
				if(File.Exists(autoExcludePath) && settings.Limits.UseAutomaticExclusions)
				{
					log.Debug($"Found auto exclusion file: {autoExcludePath}");

					Entries = File.ReadAllLines(autoExcludePath);

					Exclusions.AddRange(Entries.Select(Wildcard.ToRegex));
					log.Debug($"Added {Entries.Length} auto exclusions");
				}

				if(LocalDepth - BaseDepth <= MaxDepth)
				{
					// Push only directories that aren't specifically excluded. It's much more efficient to not
					// descend into the directory at all (especially for comparatively deep directory structures.
					dir.EnumerateDirectories().Where(
							d => !Exclusions.Any(e => e.IsMatch(d.Name)) &&
								!IgnoreDirectories.Contains(d.Name)
						).ForEach(Dirs.Push);
				}

				// Add files within a directory which aren't explicitly excluded, skipping the hard-coded
				// extensions and files that are currently locked.
				FileList.AddRange(from file in dir.EnumerateFiles()
					where !Exclusions.Any(e => e.IsMatch(file.Name))
					      && !IgnoreExtensions.Contains(file.Extension)
					      && !File.Exists(file.FullName + ".lck")
					select file);
			}
		}

		/// <summary>
		/// Returns an empty sequence when cancelled, so callers never act on a partial list;
		/// callers still check CancelPending to end the task.
		/// </summary>
		public IEnumerable<FileInfo> BuildFileList(RunningTask task)
		{
			var RootDir = new DirectoryInfo(SourcePath);
			var FileList = new List<FileInfo>();

			PrepareFileListForDirectory(RootDir, FileList, settings.Limits.MaxDirectoryTraversalDepth, task);

			if (task.CancelPending)
				return Enumerable.Empty<FileInfo>();

			return FileList;
		}

		#region Restore

		/// <summary>
		/// Restores by id into SourcePath without first deleting the current files, under a newly
		/// created task.
		/// </summary>
		public ActionResult RestoreBackup(Guid BackupId)
		{
			if (!Manifests.ContainsKey(BackupId))
				return ActionResult.FailureReason("No such backup with this ID exists.");

			var backup = Manifests[BackupId];

			return RestoreBackup(backup, false);
		}

		/// <summary>
		/// Raises BackupActionStarting, creates a task if none was given, then starts the
		/// extraction on the thread pool and returns the task at once; the outcome is reported
		/// through the task and the BackupActionComplete event.
		/// </summary>
		public ActionResult RestoreBackup(BackupManifest toRestore, bool deleteFirst = false, RunningTask task = null)
		{
			Extensions.InvokeSafe(BackupActionStarting, this,
				new BackupStatusChangeEventArgs(toRestore, BackupAction.Restore));

			task ??= tasks.CreateTask("Restoring Backup", toRestore.Name, true, false, false, null, false);
			Task.Run(() => DoExtractBackup(toRestore, deleteFirst, task));

			return task;
		}

		/// <summary>
		/// Order of steps: make the archive available locally, optionally delete the current files,
		/// extract over SourcePath, then remove an archive that was downloaded only for this
		/// restore. A manifest with neither flag set fails the task.
		/// </summary>
		private async void DoExtractBackup(BackupManifest toRestore, bool deleteFirst, RunningTask task)
		{
			bool wasFetchedFromS3 = false;
			if (!toRestore.StoredLocally)
			{
				if (toRestore.StoredRemotely)
				{
					var fetchTask = tasks.CreateTask("Downloading from S3", "Fetching backup to restore...", false, true, false, null, false);
					// The download runs under its own task and is awaited here; on success the
					// shared download delegate marks the manifest as local and saves the list.
					await DownloadFromS3Async(toRestore, S3BucketName, false).Invoke(fetchTask);
					wasFetchedFromS3 = true;
				}
				else
				{
					task.End(TaskState.Failed, "Backup manifest has no information on where to find this backup.");
					return;
				}
			}

			if (deleteFirst)
			{
				// Uses the same exclusion rules as a backup, so excluded files survive the
				// deletion; only files are deleted, and directories stay.
				var files = BuildFileList(task);
				if (task.CancelPending)
				{
					task.End(TaskState.Cancelled);
					return;
				}

				files.ForEach(f => f.Delete());
			}

			if (task.CancelPending)
			{
				task.End(TaskState.Cancelled);
				return;
			}

			log.Activity($"Restoring Backup {toRestore.Name}");

			try
			{
				var BackupFile = Path.Combine(StorePath, toRestore.Filename);
				using (ZipFile zip = new ZipFile(BackupFile) {ZipErrorAction = ZipErrorAction.InvokeErrorEvent})
				{
					zip.ExtractProgress += (sender, e) =>
					{
						if (task.CancelPending)
						{
							e.Cancel = true;
							task.End(TaskState.Cancelled);
							return;
						}

						switch (e.EventType)
						{
							case ZipProgressEventType.Extracting_AfterExtractEntry:
								// Progress is counted in entries, not bytes: 30 of 120 entries
								// gives 25.
								task.ProgressPercent = (int)(((float)e.EntriesExtracted / e.EntriesTotal) * 100);

								// Only on Linux, and only for entries carrying the executable
								// marker that DoTakeBackup writes, is chmod +x run. It runs with
								// SourcePath as the working directory, so the entry's relative
								// FileName resolves.
								if (platform.OS != SupportedOS.Linux || e.CurrentEntry.Comment != "AMP:unixflags:+x")
									break;

								if (Utilities.RunUtility(Utilities.UnixUtils.ChMod, $"+x \"{e.CurrentEntry.FileName}\"", SourcePath) != 0)
									log.Warning($"Failed to set executable flag for {e.CurrentEntry.FileName}");
								break;

							// Completion is reported from this event rather than after
							// ExtractAllAsync returns.
							case ZipProgressEventType.Extracting_AfterExtractAll:
								task.End(TaskState.Completed);
								Extensions.InvokeSafe(BackupActionComplete, this,
									new BackupStatusChangeEventArgs(toRestore, BackupAction.Restore));
								break;
						}
					};

					zip.ZipError += (sender, e) =>
					{
						// Unlike archive creation, which cancels on the first error, this handler
						// leaves Cancel false.
						e.Cancel = false;
					};

					await zip.ExtractAllAsync(SourcePath, ExtractExistingFileAction.OverwriteSilently, task);
				}

				// An archive pulled from S3 only for this restore is deleted again; StoredRemotely
				// stays true, so its manifest entry is kept.
				if (wasFetchedFromS3)
				{
					DeleteLocalBackup(toRestore, false);
				}
			}
			catch (Exception e)
			{
				log.Error($"Failed to extract backup {toRestore.Name}");
				log.WriteExceptionDebug(e);
				task.End(TaskState.Failed, "Failed to extract backup: " + e.Message);
				return;
			}
		}

		#endregion

		#region S3 Support

		/// <summary>
		/// Maps the settings enum onto SDK storage classes. None gives null, which leaves the
		/// upload request without an explicit class; an unmapped value throws.
		/// </summary>
		public static Amazon.S3.S3StorageClass ConvertToS3StorageClass(Settings.S3StorageClasses storageClass)
		{
			switch (storageClass)
			{
				case Settings.S3StorageClasses.None:
					return null;
				case Settings.S3StorageClasses.Standard:
					return Amazon.S3.S3StorageClass.Standard;
				case Settings.S3StorageClasses.IntelligentTiering:
					return Amazon.S3.S3StorageClass.IntelligentTiering;
				case Settings.S3StorageClasses.OneZoneInfrequentAccess:
					return Amazon.S3.S3StorageClass.OneZoneInfrequentAccess;
				case Settings.S3StorageClasses.Glacier:
					return Amazon.S3.S3StorageClass.Glacier;
				case Settings.S3StorageClasses.Snow:
					return Amazon.S3.S3StorageClass.Snow;
				case Settings.S3StorageClasses.Outposts:
					return Amazon.S3.S3StorageClass.Outposts;
				case Settings.S3StorageClasses.GlacierInstantRetrieval:
					return Amazon.S3.S3StorageClass.GlacierInstantRetrieval;
				case Settings.S3StorageClasses.DeepArchive:
					return Amazon.S3.S3StorageClass.DeepArchive;
				case Settings.S3StorageClasses.StandardInfrequentAccess:
					return Amazon.S3.S3StorageClass.StandardInfrequentAccess;
				case Settings.S3StorageClasses.ReducedRedundancy:
					return Amazon.S3.S3StorageClass.ReducedRedundancy;
				default:
					throw new ArgumentOutOfRangeException(nameof(storageClass), "Unknown storage class");
			}
		}

		/// <summary>
		/// The checks run in order and return a failed task without contacting S3. The upload then
		/// runs in a new task that creates the bucket if it is missing, uses the file name as the
		/// object key, marks the backup as remote, optionally deletes the local file and saves the
		/// list. Exceptions end the task as Failed.
		/// </summary>
		public RunningTask UploadToS3(Guid ToArchive, bool RemoveLocalCopy = false)
		{
			if (!settings.Cloud.UseS3Storage)
				return RunningTask.FailureReason("S3 Backups are not enabled.");

			if (!Manifests.ContainsKey(ToArchive))
				return RunningTask.FailureReason("No such backup with this ID exists.");

			var toArchive = Manifests[ToArchive];

			if (toArchive.StoredRemotely)
				return RunningTask.FailureReason("This backup is already stored remotely and cannot be archived.");

			if (!toArchive.StoredLocally)
				return RunningTask.FailureReason("This backup is not stored locally and cannot be archived.");


			// Automatically replace some characters in the bucket name that are bothersome, users have
			// complained about how they've burned credits uploading a bazillion files to S3 because
			// they forgot to remove illegal characters before.
			string bucketName = S3BucketName;
			// S3BucketName has already lowercased the setting and turned "_" into "-", so
			// "My_Backups" passes as "my-backups", while "my backups" still fails on the space.
			if (!bucketName.IsMatch("^[a-z0-9\\-\\.]+$"))
				return RunningTask.FailureReason("The bucket name must only contain lower case letters (a-z), numbers (0-9), periods (.) and dashes (-).");

			return tasks.CreateTask("Uploading Backup to S3", toArchive.Name, false, true, false, null, false).RunAsync(async t =>
			{
				try
				{
					log.Activity($"Uploading backup {toArchive.Name} to S3.");
				
					using var client = GetS3Client();

					var allBuckets = await client.ListBucketsAsync();
					// The bucket is created only when no bucket listed for these credentials has
					// this exact name.
					if (!allBuckets.Buckets.Any(b => b.BucketName == bucketName))
					{
						await client.PutBucketAsync(new PutBucketRequest()
						{
							BucketName = bucketName,
						});
					}

					var filePath = Path.Combine(StorePath, toArchive.Filename);

					var transferRequest = new TransferUtilityUploadRequest
					{
						ContentType = "application/octet-stream",
						BucketName = bucketName,
						FilePath = filePath,
						Key = toArchive.Filename,
						CannedACL = S3CannedACL.Private,
						PartSize = 5 * 1024 * 1024, // 5MB (min size)
						StorageClass = ConvertToS3StorageClass(settings.Cloud.S3StorageClass)
					};

					var startTime = DateTime.UtcNow;

					// Speed is bytes transferred divided by elapsed seconds, and ETA is remaining
					// bytes divided by that speed: 50MB of 200MB after 10s gives 5MB/sec and an
					// ETA of 30s.
					EventHandler<UploadProgressArgs> progressHandler = (sender, e) =>
					{
						t.IsIndeterminate = false;
						var progressTime = DateTime.UtcNow.Subtract(startTime);
						var bytesSec = e.TransferredBytes / progressTime.TotalSeconds;

						var ETA = (e.TotalBytes - e.TransferredBytes) / bytesSec;

						var ByteTransferSpeed = Utilities.GetFriendlyFileSize(bytesSec, 2) + "/sec";
						var TimeRemaining = new TimeSpan(0, 0, (int)ETA);

						t.Speed = $"ETA {TimeRemaining} @{ByteTransferSpeed} - {Utilities.GetFriendlyFileSize(e.TransferredBytes, 2)} / {Utilities.GetFriendlyFileSize(e.TotalBytes, 2)}";
						t.ProgressPercent = e.PercentDone;
					};
					transferRequest.UploadProgressEvent += progressHandler;

					using var fs = new TransferUtility(client);
					await fs.UploadAsync(transferRequest);
					// The handler is detached once the upload finishes.
					transferRequest.UploadProgressEvent -= progressHandler;

					// The remote flag is set before the optional local delete, so the manifest
					// entry always keeps at least one location.
					toArchive.StoredRemotely = true;
					if (RemoveLocalCopy)
					{
						File.Delete(filePath);
						toArchive.StoredLocally = false;
					}

					WriteBackupsList();

					t.ProgressPercent = 100;
					t.End(TaskState.Completed);
				}
				catch (Exception e)
				{
					log.WriteException(e);
					t.End(TaskState.Failed, e.Message);
				}
			});
		}

		/// <summary>
		/// Rejects unknown ids and backups that are already local, checks the bucket name, then
		/// runs the shared download delegate under a new task.
		/// </summary>
		public RunningTask DownloadFromS3(Guid ArchiveToFetch, bool RemoveRemoteCopy = false)
		{
			if (!Manifests.ContainsKey(ArchiveToFetch))
				return RunningTask.FailureReason("No such backup with this ID exists.");

			var toDownload = Manifests[ArchiveToFetch];

			if (toDownload.StoredLocally)
				return RunningTask.FailureReason("This backup is already stored locally and cannot be archived.");

			// Automatically replace some characters in the bucket name that are bothersome, users have
			// complained about how they've burned credits uploading a bazillion files to S3 because
			// they forgot to remove illegal characters before.
			string bucketName = S3BucketName;
			if (!bucketName.IsMatch("^[a-z0-9\\-\\.]+$"))
				return RunningTask.FailureReason("The bucket name must only contain lower case letters (a-z), numbers (0-9), periods (.) and dashes (-).");

			return tasks.CreateTask("Downloading Backup from S3", toDownload.Name, false, true, false, null, false)
				.RunAsync(DownloadFromS3Async(toDownload, bucketName, RemoveRemoteCopy));
		}

		/// <summary>
		/// Returns a delegate rather than running it, so the same body can run under a task created
		/// with RunAsync or be awaited directly by DoExtractBackup with its own task. The archive
		/// is written to StorePath under its file name, which is also the object key.
		/// </summary>
		private Func<RunningTask, Task> DownloadFromS3Async(BackupManifest toDownload, string bucketName, bool RemoveRemoteCopy)
		{
			return async (t) =>
			{
				try
				{
					log.Activity($"Downloading backup {toDownload.Name} from S3.");
				
					using var client = GetS3Client();

					var allBuckets = await client.ListBucketsAsync();
					if (!allBuckets.Buckets.Any(b => b.BucketName == bucketName))
					{
						await client.PutBucketAsync(new PutBucketRequest()
						{
							BucketName = bucketName,
						});
					}

					var filePath = Path.Combine(StorePath, toDownload.Filename);

					var transferRequest = new TransferUtilityDownloadRequest
					{
						BucketName = bucketName,
						FilePath = filePath,
						Key = toDownload.Filename
					};

					var startTime = DateTime.UtcNow;

					EventHandler<WriteObjectProgressArgs> progressHandler = (sender, e) =>
					{
						t.IsIndeterminate = false;
						var progressTime = DateTime.UtcNow.Subtract(startTime);
						var bytesSec = e.TransferredBytes / progressTime.TotalSeconds;

						var ETA = (e.TotalBytes - e.TransferredBytes) / bytesSec;

						var ByteTransferSpeed = Utilities.GetFriendlyFileSize(bytesSec, 2) + "/sec";
						var TimeRemaining = new TimeSpan(0, 0, (int)ETA);

						t.Speed = $"ETA {TimeRemaining} @{ByteTransferSpeed} - {Utilities.GetFriendlyFileSize(e.TransferredBytes, 2)} / {Utilities.GetFriendlyFileSize(e.TotalBytes, 2)}";
						t.ProgressPercent = e.PercentDone;
					};
					transferRequest.WriteObjectProgressEvent += progressHandler;

					using var fs = new TransferUtility(client);
					await fs.DownloadAsync(transferRequest);
					transferRequest.WriteObjectProgressEvent -= progressHandler;

					// When RemoveRemoteCopy is set, the object is deleted from the bucket and the
					// remote flag is cleared, leaving the manifest local only.
					toDownload.StoredLocally = true;
					if (RemoveRemoteCopy)
					{
						await client.DeleteObjectAsync(bucketName, toDownload.Filename);
						toDownload.StoredRemotely = false;
					}

					WriteBackupsList();

					t.ProgressPercent = 100;
					t.End(TaskState.Completed);
				}
				catch (Exception e)
				{
					log.WriteException(e);
					t.End(TaskState.Failed, e.Message);
				}	
			};
		}

		/// <summary>
		/// The bucket name as every S3 call uses it: lower case, with "_" made "-".
		/// </summary>
		private string S3BucketName
			=> settings.Cloud.S3BucketName.ToLowerInvariant().Replace("_", "-");

		/// <summary>
		/// Creates a new client on each call; callers dispose it with using. The service URL and
		/// authentication region come from settings, so any S3-compatible endpoint can be
		/// configured.
		/// </summary>
		private AmazonS3Client GetS3Client()
		{
			var config = new AmazonS3Config
			{
				ServiceURL = settings.Cloud.S3ServiceURL,
				AuthenticationRegion = settings.Cloud.S3AuthenticationRegion
			};

			return new AmazonS3Client(settings.Cloud.S3AccessKey, settings.Cloud.S3SecretKey, config);
		}

		#endregion S3 Support

		#region Archive Handling

		/// <summary>
		/// Sizes are in whole MB, truncated by integer division. The result is true when (local
		/// count is below MaxBackupCount, the current total is below MaxTotalSizeMB and the current
		/// total plus the new size is below it) or when cycling is allowed and GetDeleteList finds
		/// backups to remove. Example: limit 1000, used 700, new 200 gives 900 &lt; 1000, which is
		/// true; with a new size of 400 only cycling can succeed.
		/// </summary>
		public bool MayTakeBackup(long newBackupSize, bool AccountForCycling = true)
		{
			var LocalBackups = BackupList.Where(l => l.StoredLocally);
			var TotalSize = LocalBackups.Sum(b => b.TotalSizeBytes)/1024/1024;

			// Below limit, free to proceed
			return LocalBackups.Count() < settings.Limits.MaxBackupCount &&
				TotalSize < settings.Limits.MaxTotalSizeMB &&
				(TotalSize + newBackupSize) < settings.Limits.MaxTotalSizeMB ||

				// We're above the limits, but we may be able to free space by cycling
				(AccountForCycling && DeletingWouldAllowCycling(newBackupSize));
		}

		/// <summary>
		/// Drops entries whose archive file has vanished and that have no remote copy, so limits
		/// are computed from files that really exist. The list is materialized first so the
		/// dictionary is not changed while being enumerated, and the list is saved only if
		/// something was removed.
		/// </summary>
		private void RemoveDeadBackups()
		{
			var orphaned = Manifests.Where(l => !l.Value.StoredRemotely && 
			    !File.Exists(Path.Combine(StorePath, l.Value.Filename))).ToList();
			
			
			if (orphaned.Any())
			{
				log.Warning("Some backups are missing. Please remove backups via AMP instead of deleting files directly.");
				foreach (var manifest in orphaned)
				{
					log.Warning($"Backup '{manifest.Value.Name}' has been removed from the manifest.");
					Manifests.Remove(manifest.Key);
				}

				WriteBackupsList();
			}
		}

		/// <summary>
		/// The CurrentCount check fails fast while a backup is running; the task still waits on the
		/// semaphore, so a call that slips past the check waits instead of running at the same
		/// time. The returned task carries the outcome.
		/// </summary>
		public ActionResult TakeBackup(BackupManifest manifest)
		{
			if (BackupConcurrencyCheck.CurrentCount == 0)
				return ActionResult.FailureReason("A backup is already in progress.");

			return tasks.CreateTask("Creating Backup", "Building file list...", true, true, false, null, false).RunAsync(async t =>
			{
				await BackupConcurrencyCheck.WaitAsync();
				try
				{
					DoTakeBackup(manifest, t);
				}
				finally
				{
					BackupConcurrencyCheck.Release();
				}
			});
		}

		/// <summary>
		/// Order of steps: check the root exclusion file, raise the starting event, prune dead
		/// entries, build the file list, check the limits, cycle old backups, write the archive,
		/// register the manifest and optionally upload.
		/// </summary>
		private void DoTakeBackup(BackupManifest manifest, RunningTask task)
		{
			// Verify the root backup manifest doesn't exclude everything.
			var ExcludePath = Path.Combine(SourcePath, ".backupExclude");
			// A root .backupExclude that is empty or contains only whitespace fails with a clear
			// message before any event is raised.
			if (File.Exists(ExcludePath) && string.IsNullOrWhiteSpace(File.ReadAllText(ExcludePath)))
			{
				task.End(TaskState.Failed,
					"The base directory for the backup contains an empty .backupExclude file which excludes the entire directory, as such all files are excluded and there is nothing to back up.");
				return;
			}

			Extensions.InvokeSafe(BackupActionStarting, this,
				new BackupStatusChangeEventArgs(manifest, BackupAction.Archive));

			RemoveDeadBackups();

			log.Activity($"Creating Backup: {manifest.Name}");

			log.Debug("Building file list...");

			var files = BuildFileList(task);
			if (task.CancelPending)
			{
				task.End(TaskState.Cancelled);
				return;
			}

			// totalSize is in bytes and drives the save progress; totalSizeMB is truncated, so
			// 1.9MB counts as 1.
			long totalSize = files.Sum(f => f.Length);
			long totalSizeMB = totalSize / 1024 / 1024;
			
			// This local list shadows the property; it holds local backups only, newest first.
			var BackupList = this.BackupList.Where(b => b.StoredLocally);
			long CurrentBackupSize = BackupList.Sum(b => b.TotalSizeBytes) / 1024 / 1024;

			log.Debug($"File list built: {files.Count()} files totaling {totalSizeMB}MB");

			// Verify we are within all limits
			if (totalSizeMB > settings.Limits.MaxIndividualSizeMB)
			{
				log.Warning("Backup not taken: Backup exceeds individual size limit.");

				var reason =
					$"This backup exceeds the size limit for an individual backup. This backup requires {totalSizeMB}MB but your current limit is confugred as {settings.Limits.MaxIndividualSizeMB}. You can adjust this limit under Configuration -> Performance and Limits -> Individual Backup Limit";

				Extensions.InvokeSafe(BackupActionFailed, this,
					new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, reason));
				task.End(TaskState.Failed, reason);
				return;
			}

			// MayTakeBackup has already allowed for cycling here, so reaching this branch means
			// deleting old backups cannot make room.
			if (!MayTakeBackup(totalSizeMB))
			{
				// Only one of these needs to fail - in a single iteration we make sure all these conditions wouldn't fail.
				if (BackupList.Count() >= settings.Limits.MaxBackupCount)
				{
					log.Warning("Backup not taken: Backup count limit reached.");

					var reason = $"You have reached the set backup count limit. Delete some backups before taking a new one.";

					Extensions.InvokeSafe(BackupActionFailed, this,
						new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, reason));
					task.End(TaskState.Failed, reason);
					return;
				}

				// Example: 900MB used, a 1000MB limit and a 300MB backup give LimitExceededBy 200.
				// OldestBackupSize falls back to 0 when there are no local backups.
				var LimitExceededBy = CurrentBackupSize - settings.Limits.MaxTotalSizeMB + totalSizeMB;
				var OldestBackupSize = BackupList.LastOrDefault()?.TotalSizeBytes / 1024 / 1024 ?? 0;
				
				if (CurrentBackupSize >= settings.Limits.MaxTotalSizeMB)
				{
					log.Warning(
						$"Backup not taken: Total backup size exceeds limit ({CurrentBackupSize} of {settings.Limits.MaxTotalSizeMB})");

					var reason =
						$"You have reached the set total backup size limit of {settings.Limits.MaxTotalSizeMB}MB." +
						$" You need to remove {LimitExceededBy}MB worth of backups before taking a new one." +
						$" Your oldest backup is {OldestBackupSize}MB.";

					Extensions.InvokeSafe(BackupActionFailed, this, 
						new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, reason));
					task.End(TaskState.Failed, reason);
					return;
				}

				if (CurrentBackupSize + totalSizeMB > settings.Limits.MaxTotalSizeMB)
				{
					var sizeRemaining = settings.Limits.MaxTotalSizeMB - CurrentBackupSize;
					log.Warning(
						$"Backup not taken: New backup would cause limit to be reached. {totalSizeMB}MB required, {sizeRemaining}MB remaining.");

					var reason =
						$"You have {sizeRemaining}MB free backup space, however this backup requires {totalSizeMB}MB free space. " +
						$"You need to remove {LimitExceededBy}MB worth of backups before taking a new one." +
						$" Your oldest backup is {OldestBackupSize}MB.";

					Extensions.InvokeSafe(BackupActionFailed, this, 
						new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, reason));
					task.End(TaskState.Failed, reason);
					return;
				}
			}

			log.Debug("Checking cycling requirements...");

			// Cycle if necessary
			if (!MayTakeBackup(totalSizeMB, AccountForCycling: false))
			{
				log.Info("Cycling Backups...");
				CycleBackups(totalSizeMB);
			}

			// Update our progress to show the file count
			task.Description = $"{manifest.Name} ({totalSizeMB} MB)";
			task.IsIndeterminate = false;
			task.ProgressPercent = 0;

			var BackupFile = Path.Combine(StorePath, manifest.Filename);

			if (!Directory.Exists(StorePath))
			{
				log.Debug("Backup store directory doesn't exist, creating...");
				Directory.CreateDirectory(StorePath);
			}

			// Recorded before the manifest is serialized into the archive.
			manifest.SourceOS = platform.OS;

			try
			{
				var BaseDir = new DirectoryInfo(SourcePath);
				// Zip64 is always used, so large archives save, and UTF-8 is used as the alternate
				// encoding for non-ASCII entry names; the compression level comes from settings.
				using var zip = new ZipFile(BackupFile)
				{
					ZipErrorAction = ZipErrorAction.InvokeErrorEvent,
					UseZip64WhenSaving = Zip64Option.Always,
					AlternateEncoding = System.Text.Encoding.UTF8,
					CompressionLevel = settings.Limits.Compression
				};

				// DeQuiesce is called from the completion handler, the error handler and the
				// finally block, so the application is resumed on every exit path.
				app?.Quiesce();
				
				long previousBytesWritten = 0;
				var StartTime = DateTime.UtcNow;

				// BytesTransferred is cumulative within one entry, so each finished entry is
				// folded into previousBytesWritten. After a 4MB entry finishes, 1MB into the next
				// gives 5MB; against a 20MB totalSize that is 25 percent. The percentage is
				// measured against the uncompressed source size.
				zip.SaveProgress += (sender, e) =>
				{
					if (task.CancelPending)
					{
						e.Cancel = true;
						task.End(TaskState.Cancelled);
						return;
					}

					switch (e.EventType)
					{
						case ZipProgressEventType.Saving_EntryBytesRead:
							var progressTime = DateTime.UtcNow.Subtract(StartTime);
							var bytesWritten = previousBytesWritten + e.BytesTransferred;
							if (e.BytesTransferred == e.TotalBytesToTransfer)
								previousBytesWritten = bytesWritten;

							task.ProgressPercent = (int)(((float)bytesWritten / totalSize) * 100);

							var bytesSec = bytesWritten / (float)progressTime.TotalSeconds;
							var ETA = (totalSize - bytesWritten) / bytesSec;

							var ByteTransferSpeed = Utilities.GetFriendlyFileSize(bytesSec, 2) + "/sec";
							var TimeRemaining = new TimeSpan(0, 0, (int)ETA);

							task.Speed = $"ETA {TimeRemaining} @{ByteTransferSpeed}";
							break;
						// The manifest is added to Manifests and saved only once the archive has
						// fully saved, so a failed backup never appears in the list.
						case ZipProgressEventType.Saving_Completed:
							task.End(TaskState.Completed);
							AddManifest(manifest);
							log.Debug("Backup complete.");

							Extensions.InvokeSafe(BackupActionComplete, this,
								new BackupStatusChangeEventArgs(manifest, BackupAction.Archive));
							app?.DeQuiesce();

							break;
					}
				};

				zip.ZipError += (sender, e) =>
				{
					// Cancelling aborts the whole save at the first file that cannot be added.
					e.Cancel = true;
					app?.DeQuiesce();
					var reason = $"Unable to add {e.FileName} to archive: {e.Exception.Message} - aborting.";

					Extensions.InvokeSafe(BackupActionFailed, this,
						new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, reason));
					task.End(TaskState.Failed, reason);
				};
				log.Debug("Adding files to archive...");

				foreach (var file in files)
				{
					if (task.CancelPending)
					{
						task.End(TaskState.Cancelled);
						return;
					}

					// Files that disappear after the list was built are skipped rather than
					// failing the backup.
					if (!File.Exists(file.FullName))
					{
						log.Warning($"{file} was in original backup list but no longer exists. Skipping...");
						continue;
					}

					string dir;
					// The archive folder is the part of the file's directory after SourcePath:
					// with SourcePath /srv/app, /srv/app/world/region gives "/world/region", and
					// files in the root get "".
					if(file.Directory.FullName.Length > BaseDir.FullName.Length)
					{
						dir = Path.Combine(file.Directory.FullName.Substring(BaseDir.FullName.Length));
					}
					else
					{
						dir = "";
					}

					try
					{
						var zipEntry = zip.AddFile(file.FullName, dir);

						try
						{
							// statx is used only on Linux; when the mode has the S_IEXEC bit the
							// entry gets the comment that restore reads to set +x again. Stat
							// failures are swallowed so archiving continues.
							if (platform.OS == SupportedOS.Linux && NativeMethods.statx(0, file.FullName, 0, 0, out var status) == 0)
							{
								// Stat, check for S_IXUSR
								if ((status.Mode & (int)LinuxFileMaskBits.S_IEXEC) > 0)
									zipEntry.Comment = "AMP:unixflags:+x";
							}
						}
						catch
						{
						}
					}
					catch (Exception e)
					{
						// A file that cannot be added is logged and left out, and the rest of the
						// backup continues.
						log.Warning($"Unable to add {file.FullName} to backup archive. Skipping and continuing...");
						log.WriteException(e);
						continue;
					}
				}

				// This records the uncompressed source size; ReadBackupsList replaces it with the
				// archive's size on disk at the next load.
				manifest.TotalSizeBytes = totalSize;
				manifest.StoredLocally = true;
				var ManifestString = JsonConvert.SerializeObject(manifest);
				// Embedding the manifest makes each archive describe itself; StoredLocally is set
				// before serializing, so the embedded copy says local.
				zip.AddEntry(ManifestDataEntryName, ManifestString);

				log.Debug("Saving archive...");
				// StartTime is reset so the speed and ETA cover only the save, not the time spent
				// adding entries.
				StartTime = DateTime.UtcNow;

				// Save runs synchronously, and the SaveProgress and ZipError handlers fire during
				// it.
				zip.Save();

				task.End(TaskState.Completed);

				// The upload is started without awaiting it and reports through its own task.
				if (settings.Cloud.UseS3Storage && settings.Cloud.S3UploadMode == Settings.S3UtilisationMode.UploadAllBackups)
					UploadToS3(manifest.Id);
			}
			catch (Exception e)
			{
				task.End(TaskState.Failed, e.Message);
				log.Error($"Error writing backup: {e}");

				Extensions.InvokeSafe(BackupActionFailed, this,
					new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, "Error writing backup. See log for more information."));
			}
			finally
			{
				app?.DeQuiesce();
			}
		}

		/// <summary>
		/// Picks which non-sticky local backups to delete, oldest first, to fit a new backup.
		/// DoNothing returns none. ReplaceOldest takes only the oldest, and only if that brings
		/// current plus new below the limit. Otherwise backups are taken until the total fits, and
		/// none are returned if the candidates run out first. Example: limit 1000, 950 used, new
		/// 200, candidates 100, 150, 300: after 100 the total is 1050, after 150 it is 900, so two
		/// are returned.
		/// </summary>
		private IEnumerable<BackupManifest> GetDeleteList(long newBackupSize)
		{
			List<BackupManifest> ToDelete = new List<BackupManifest>();
			
			// Cycling is disabled, don't try to cycle.
			if(settings.Limits.ReplacePolicy == Settings.BackupReplacePolicy.DoNothing)
				return ToDelete;

			var BackupList = Manifests.Where(m => !m.Value.Sticky && m.Value.StoredLocally).Select(kvp => kvp.Value).OrderBy(m => m.Timestamp).ToList();

			// Nothing to replace, wouldn't free enough space
			if (!BackupList.Any())
			{
				return ToDelete;
			}

			// Counts every local backup, sticky ones included, because they still use space.
			var CurrentBackupSize = this.BackupList.Where(b => b.StoredLocally).Sum(b => b.TotalSizeBytes) / 1024 / 1024;

			// Identify local backups which would need to be purged to make room for the new back-up.
			do
			{
				// Take the oldest non-sticky local backup.
				var backup = BackupList.FirstOrDefault();

				if (backup == null)
					return Enumerable.Empty<BackupManifest>();

				CurrentBackupSize -= backup.TotalSizeBytes / 1024 / 1024;
				
				ToDelete.Add(backup);
				BackupList.Remove(backup);

				// Only the oldest backup may be replaced; if that doesn't make enough room, delete nothing.
				if (settings.Limits.ReplacePolicy == Settings.BackupReplacePolicy.ReplaceOldest)
				{
					if (CurrentBackupSize + newBackupSize >= settings.Limits.MaxTotalSizeMB)
						return new List<BackupManifest>();
					else
						return ToDelete;
				}

				// Loop until we have deleted enough backups to accommodate for a new one.
			} while (CurrentBackupSize + newBackupSize >= settings.Limits.MaxTotalSizeMB);

			return ToDelete;
		}

		/// <summary>
		/// Deletes as an automatic operation, so DeleteLocalBackup still refuses sticky backups.
		/// </summary>
		private void CycleBackups(long newBackupSize)
		{
			foreach (var b in GetDeleteList(newBackupSize))
			{
				DeleteLocalBackup(b, true);
			}
		}

		/// <summary>
		/// Determines if every non-sticky locally stored backup may be automatically deleted to make room
		/// for a new backup. Returns false if it can't delete any.
		/// </summary>
		private bool DeletingWouldAllowCycling(long newBackupSize)
		{
			return GetDeleteList(newBackupSize).Any();
		}

		/// <summary>
		/// Dictionary.Add throws if a manifest with the same Id is already present; the list is
		/// saved right after.
		/// </summary>
		private void AddManifest(BackupManifest manifest)
		{
			Manifests.Add(manifest.Id, manifest);

			WriteBackupsList();
		}
		#endregion

		#region Management
		public Task<ActionResult> DeleteS3Backup(Guid BackupId)
		{
			if (!Manifests.ContainsKey(BackupId))
				return Task.FromResult(ActionResult.FailureReason("No such backup with this ID exists."));

			var backup = Manifests[BackupId];

			return DeleteS3Backup(backup);
		}

		/// <summary>
		/// Deletes the object whose key is the archive file name, clears the remote flag, drops the
		/// entry if it is not local either, and saves. S3 exceptions reach the caller.
		/// </summary>
		public async Task<ActionResult> DeleteS3Backup(BackupManifest manifest)
		{
			if (!manifest.StoredRemotely)
				return new ActionResult(false, "Backup is not stored remotely.");

			using var client = GetS3Client();

			await client.DeleteObjectAsync(S3BucketName, manifest.Filename);
			manifest.StoredRemotely = false;

			if (!manifest.StoredLocally)
				Manifests.Remove(manifest.Id);

			WriteBackupsList();
			return ActionResult.Success;
		}

		public ActionResult DeleteLocalBackup(Guid BackupId)
		{
			if (!Manifests.ContainsKey(BackupId))
				return ActionResult.FailureReason("No such backup with this ID exists.");

			var backup = Manifests[BackupId];
			return DeleteLocalBackup(backup);
		}

		/// <summary>
		/// Sticky backups are protected only from automatic deletion. A backup named as
		/// ParentManifest by any other entry is refused; FirstOrDefault on the dictionary yields a
		/// pair with a null Value when there is no such child. The file is deleted if present and
		/// the entry is kept while a remote copy exists.
		/// </summary>
		public ActionResult DeleteLocalBackup(BackupManifest manifest, bool IsAutomatic = false)
		{
			if(manifest.Sticky && IsAutomatic)
				return ActionResult.FailureReason("Sticky backups may not be deleted by automatic processes");

			if (!manifest.StoredLocally)
				return ActionResult.FailureReason("Backup is not stored locally and cannot be deleted.");

			// Can't delete a backup with children
			var ChildBackup = Manifests.FirstOrDefault(m => m.Value.ParentManifest == manifest.Id);
			if (ChildBackup.Value != null)
				return ActionResult.FailureReason("This backup has child backups and cannot be deleted.");

			log.Activity($"Deleting Backup {manifest.Name}{(IsAutomatic ? " (Automatic Operation)" : "")}");

			var BackupFile = Path.Combine(StorePath, manifest.Filename);
			if (File.Exists(BackupFile))
				File.Delete(BackupFile);

			manifest.StoredLocally = false;

			if (!manifest.StoredRemotely)
				Manifests.Remove(manifest.Id);

			WriteBackupsList();

			return ActionResult.Success;
		}

		/// <summary>
		/// The flag is saved immediately, so it survives a restart and is honoured by
		/// GetDeleteList.
		/// </summary>
		public void SetBackupSticky(BackupManifest manifest, bool sticky)
		{
			log.Activity($"Backup {manifest.Name} made {(sticky ? "sticky" : "unsticky")}");

			manifest.Sticky = sticky;
			WriteBackupsList();
		}

		/// <summary>
		/// Serializes the whole dictionary and overwrites Backups.json, creating StorePath first
		/// because it may not exist yet.
		/// </summary>
		private void WriteBackupsList()
		{
			var ManifestStr = JsonConvert.SerializeObject(Manifests);

			if (!Directory.Exists(StorePath))
			{
				Directory.CreateDirectory(StorePath);
			}

			File.WriteAllText(StoreFile, ManifestStr);
		}

		#endregion
	}
}
