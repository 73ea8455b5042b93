/*
 * Tests the local backup features end to end through TestInstance. Each test writes files into the
 * instance's app folder, takes backups through the web methods, and checks the zips in the store
 * folder, the Backups.json list kept there, the tasks a call started and the events it raised,
 * recorded as "Name args" strings. Call returns a call's result together with the tasks it
 * started, which the tests check for State and Reason, and Take returns the manifest of a new
 * backup. Limits are changed on instance.Settings between calls and count from the next call.
 * Files changed on disk are followed by Start before the tests check what the plug-in reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using ModuleShared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
    public class LocalBackupTests
    {
        /// <summary>
        /// The default string comparer is culture-aware, and the expected lists follow its order,
        /// with __AMPBackupManifest.ampjson ahead of .autoExclude.
        /// </summary>
        private static string[] Entries(TestInstance instance, BackupManifest backup)
        {
            using var zip = ZipFile.Read(Path.Combine(instance.Store, backup.Filename));
            return zip.EntryFileNames.OrderBy(n => n).ToArray();
        }

        [Fact]
        public async Task TakeBackup_ZipsSourceWithManifest_LeavingOutExclusions()
        {
            using var instance = new TestInstance(s => s.Limits.MaxDirectoryTraversalDepth = 1);
            // With the depth limit of 1 and the two exclusion files, only keep.txt, sub/keep.dat,
            // d1/d2/keep.txt and auto.txt are expected in the zip. d1/d2/d3/deep.txt lies too
            // deep, and x.bak and skipdir match .backupExclude. temp/f, y.tmp, l.dat and l.dat.lck
            // are expected to be left out with no pattern written here.
            foreach (var file in new[] { "keep.txt", "sub/keep.dat", "d1/d2/keep.txt", "d1/d2/d3/deep.txt", "x.bak", "skipdir/f", "temp/f", "y.tmp", "l.dat", "l.dat.lck", "auto.txt" })
                instance.Write(file);
            instance.Write(".backupExclude", "*.bak\nskipdir");
            // .autoExclude only counts once UseAutomaticExclusions is set below, so the first
            // backup still holds auto.txt and the scheduled one does not. .autoExclude itself is
            // expected in the zip, but .backupExclude is not.
            instance.Write(".autoExclude", "auto.txt");

            var backup = await instance.Take("Mine");
            Assert.Equal(("Mine", "alice", false), (backup.Name, backup.TakenBy, backup.CreatedAutomatically));
            Assert.Equal(new[] { "__AMPBackupManifest.ampjson", ".autoExclude", "auto.txt", "d1/d2/keep.txt", "keep.txt", "sub/keep.dat" }, Entries(instance, backup));
            Assert.Contains(backup.Id.ToString(), File.ReadAllText(Path.Combine(instance.Store, "Backups.json")));
            // Exactly these two events are expected, in this order, for a successful manual
            // backup.
            Assert.Equal(new[] { $"BackupStarting {backup.Id}", $"TakeBackupComplete {backup.Id} {backup.Filename} False" }, instance.Events);

            instance.Settings.Limits.UseAutomaticExclusions = true;
            // TakeStickyBackup is called on the plug-in directly with no session, as a scheduled
            // task runs. It is expected to give a sticky automatic backup by SYSTEM, which
            // GetBackups lists first.
            var (result, tasks) = await instance.Call(_ => instance.Host.Plugin.TakeStickyBackup(), inSession: false);
            Assert.Equal(TaskState.Completed, tasks.Single().State);
            var scheduled = instance.Api.GetBackups().First();
            Assert.Equal(("Scheduled Backup", "SYSTEM", true, true), (scheduled.Name, scheduled.TakenBy, scheduled.CreatedAutomatically, scheduled.Sticky));
            Assert.DoesNotContain("auto.txt", Entries(instance, scheduled));
        }

        [Fact]
        public async Task TakeBackup_RefusesWhenLimitsOrExclusionsForbidIt()
        {
            using var instance = new TestInstance();
            var limits = instance.Settings.Limits;
            instance.Write("big1.bin", size: 1 << 20);

            // Clears the recorded events, then expects one failed task whose Reason holds the
            // text. It also checks whether a BackupFailed event with that same reason was raised;
            // the empty .backupExclude case expects none.
            async Task Refused(string reason, bool raisesFailed = true)
            {
                instance.Events.Clear();
                var (result, tasks) = await instance.Call(api => api.TakeBackup("t", "", false));
                Assert.Equal(TaskState.Failed, tasks.Single().State);
                Assert.Contains(reason, tasks.Single().Reason);
                Assert.Equal(raisesFailed, instance.Events.Any(e => e.StartsWith("BackupFailed " + tasks.Single().Reason)));
            }

            // A size limit of 0 MB refuses even the single 1 MB file.
            limits.MaxIndividualSizeMB = 0;
            await Refused("exceeds the size limit for an individual backup");
            limits.MaxIndividualSizeMB = 100;
            // One successful backup, so the count and total size limits below have something to
            // count.
            await instance.Take();
            limits.MaxBackupCount = 1;
            await Refused("reached the set backup count limit");
            limits.MaxBackupCount = 28;
            limits.MaxTotalSizeMB = 1;
            await Refused("reached the set total backup size limit of 1MB");
            // Worked numbers from the expected message: a 2 MB total limit less the existing
            // backup leaves 1 MB free, while big1.bin and big2.bin together now need 2 MB.
            limits.MaxTotalSizeMB = 2;
            instance.Write("big2.bin", size: 1 << 20);
            await Refused("You have 1MB free backup space, however this backup requires 2MB");
            instance.Write(".backupExclude", "");
            await Refused("empty .backupExclude", raisesFailed: false);
            // None of the refused calls left a backup behind; only the one from Take is listed.
            Assert.Single(instance.Api.GetBackups());

            File.Delete(Path.Combine(instance.App, ".backupExclude"));
            limits.MaxTotalSizeMB = 100;
            using var release = new ManualResetEventSlim();
            // This handler holds the first backup at BackupStarting until release is set. The loop
            // below waits until its task exists and an event has been recorded, so the first
            // backup is in progress when the second call comes.
            instance.Host.Plugin.BackupStarting += (_, _) => release.Wait();
            var first = instance.Call(api => api.TakeBackup("first", "", false));
            while (instance.Host.Tasks.Count == 0 || !instance.Events.Any()) await Task.Delay(10);
            // A second call during a running backup is expected to fail at once with a plain
            // result.
            var second = instance.Api.TakeBackup("second", "", false);
            release.Set();
            Assert.Equal((false, "A backup is already in progress."), (second.Status, second.Reason));
            // Once released, the first backup is expected to complete normally.
            Assert.Equal(TaskState.Completed, (await first).Tasks.Single().State);
        }

        [Fact]
        public async Task ReplacementPolicies_DeleteOnlyOldestNonStickyBackups()
        {
            using var instance = new TestInstance(s => s.Limits.ReplacePolicy = Settings.BackupReplacePolicy.ReplaceOldest);
            var limits = instance.Settings.Limits;
            instance.Write("big.bin", size: 1 << 20);
            // Three 1 MB backups, the oldest of them sticky.
            var sticky = await instance.Take("sticky", sticky: true);
            var oldest = await instance.Take("oldest");
            var middle = await instance.Take("middle");

            limits.MaxBackupCount = 3;
            // At the count limit of 3, ReplaceOldest is expected to delete "oldest", the oldest
            // backup that is not sticky, together with its zip. "sticky" is kept although it is
            // older still.
            var newest = await instance.Take("newest");
            Assert.Equal(new[] { newest.Id, middle.Id, sticky.Id }, instance.Api.GetBackups().Select(b => b.Id));
            Assert.False(File.Exists(Path.Combine(instance.Store, oldest.Filename)));

            limits.MaxBackupCount = 28;
            limits.MaxTotalSizeMB = 3;
            // Under ReplaceOldest, the total size limit is expected to refuse rather than delete,
            // leaving all three backups.
            var (_, tasks) = await instance.Call(api => api.TakeBackup("refused", "", false));
            Assert.Contains("total backup size limit", tasks.Single().Reason);
            Assert.Equal(3, instance.Api.GetBackups().Count());

            limits.ReplacePolicy = Settings.BackupReplacePolicy.KeepDeleting;
            limits.MaxTotalSizeMB = 3;
            // Under KeepDeleting, the same 3 MB limit is expected to delete non-sticky backups,
            // "newest" and "middle" here, until "last" fits; "sticky" is kept.
            var last = await instance.Take("last");
            Assert.Equal(new[] { last.Id, sticky.Id }, instance.Api.GetBackups().Select(b => b.Id));

            // With the store inside the backed-up folder, the listed zip that cycling deletes is skipped.
            instance.Settings.Storage.StorePath = Path.Combine(instance.App, "Backups");
            // Save writes the changed settings to disk and Start is expected to bring them into
            // use. limits is then read again from instance.Settings rather than reused.
            instance.Save(instance.Settings);
            instance.Start();
            await instance.Take("first");
            limits = instance.Settings.Limits;
            limits.MaxBackupCount = 1;
            // With the count limit at 1, "second" is expected to replace "first", so only it is
            // listed.
            var second = await instance.Take("second");
            Assert.Equal(new[] { second.Id }, instance.Api.GetBackups().Select(b => b.Id));
        }

        [Fact]
        public async Task GetBackups_ListsNewestFirst_AndDropsVanishedZipsAtNextBackup()
        {
            using var instance = new TestInstance();
            instance.Write("a.txt");
            var first = await instance.Take("first");
            var second = await instance.Take("second");
            // GetBackups lists the newest backup first.
            Assert.Equal(new[] { second.Id, first.Id }, instance.Api.GetBackups().Select(b => b.Id));

            // The zip is removed behind the plug-in's back. The list is checked only after the
            // next backup, which is expected to have dropped "first".
            File.Delete(Path.Combine(instance.Store, first.Filename));
            var third = await instance.Take("third");
            Assert.Equal(new[] { third.Id, second.Id }, instance.Api.GetBackups().Select(b => b.Id));
        }

        [Fact]
        public async Task RestoreBackup_ExtractsOverSource_RestoringOnlyOwnerExecutableFlags()
        {
            using var instance = new TestInstance();
            instance.Write("run.sh", "#!/bin/sh");
            instance.Write("notes.txt", "original");
            instance.Write("sub/data.dat", "data");
            // 0b111_100_100 is 0744, giving the owner read, write and execute, and 0b110_100_100
            // is 0644. File.SetUnixFileMode throws on Windows, so this test needs a Unix system.
            File.SetUnixFileMode(Path.Combine(instance.App, "run.sh"), (UnixFileMode)0b111_100_100);
            File.SetUnixFileMode(Path.Combine(instance.App, "notes.txt"), (UnixFileMode)0b110_100_100);
            var backup = await instance.Take();

            File.Delete(Path.Combine(instance.App, "run.sh"));
            instance.Write("notes.txt", "changed");
            File.Delete(Path.Combine(instance.App, "sub/data.dat"));
            instance.Write("extra.txt");
            // Without DeleteExistingData, the restore overwrites notes.txt and brings back the
            // deleted files. It keeps extra.txt, which is not in the backup.
            var (result, tasks) = await instance.Call(api => api.RestoreBackup(backup.Id));
            Assert.Equal(TaskState.Completed, tasks.Single().State);
            Assert.Equal("original", File.ReadAllText(Path.Combine(instance.App, "notes.txt")));
            Assert.True(File.Exists(Path.Combine(instance.App, "sub/data.dat")));
            Assert.True(File.Exists(Path.Combine(instance.App, "extra.txt")));
            // Only the owner's execute bit is asserted, on both files.
            Assert.True(File.GetUnixFileMode(Path.Combine(instance.App, "run.sh")).HasFlag(UnixFileMode.UserExecute));
            Assert.False(File.GetUnixFileMode(Path.Combine(instance.App, "notes.txt")).HasFlag(UnixFileMode.UserExecute));
            Assert.Contains($"RestoreBackupComplete {backup.Id}", instance.Events);

            (result, tasks) = await instance.Call(_ => instance.Host.Plugin.RestoreBackup(backup.Id.ToString()), inSession: false);
            Assert.Equal(TaskState.Completed, tasks.Single().State);
            (result, tasks) = await instance.Call(api => api.RestoreBackup(backup.Id, DeleteExistingData: true));
            Assert.Equal(TaskState.Completed, tasks.Single().State);
            Assert.False(File.Exists(Path.Combine(instance.App, "extra.txt")));

            // An unknown ID gives a failed result at once, while an ID that is not a Guid throws
            // FormatException from the call itself.
            Assert.Equal("The supplied backup ID does not exist.", instance.Api.RestoreBackup(Guid.NewGuid()).Reason);
            Assert.Throws<FormatException>(() => instance.Host.Plugin.RestoreBackup("not-an-id"));
        }

        [Fact]
        public async Task DeleteLocalBackup_RemovesZipAndManifest_ButKeepsParents()
        {
            using var instance = new TestInstance();
            instance.Write("a.txt");
            var parent = await instance.Take("parent");
            var child = await instance.Take("child");
            var listFile = Path.Combine(instance.Store, "Backups.json");
            var list = JObject.Parse(File.ReadAllText(listFile));
            // Backups.json is keyed by backup ID. This marks child as built on parent by hand, and
            // Start makes the plug-in read the edited list.
            list[child.Id.ToString()]["ParentManifest"] = parent.Id.ToString();
            File.WriteAllText(listFile, list.ToString());
            instance.Start();

            // Deleting a backup that another backup names as its parent is expected to leave both
            // listed.
            instance.Api.DeleteLocalBackup(parent.Id);
            Assert.Equal(2, instance.Api.GetBackups().Count());
            // The child, which nothing names as parent, is removed together with its zip.
            instance.Api.DeleteLocalBackup(child.Id);
            Assert.Equal(new[] { parent.Id }, instance.Api.GetBackups().Select(b => b.Id));
            Assert.False(File.Exists(Path.Combine(instance.Store, child.Filename)));
        }

        [Fact]
        public async Task SetBackupSticky_IsSaved_AndRejectsUnknownIds()
        {
            using var instance = new TestInstance();
            instance.Write("a.txt");
            var backup = await instance.Take();
            // Calling Start after the change shows that the sticky flag was written to disk.
            instance.Api.SetBackupSticky(backup.Id, true);
            instance.Start();
            Assert.True(instance.Api.GetBackups().Single().Sticky);
            // An unknown ID throws ArgumentException here, whereas RestoreBackup returns a failed
            // result for one.
            Assert.Throws<ArgumentException>(() => instance.Api.SetBackupSticky(Guid.NewGuid(), true));
        }
    }
}
