/*
 * Runs the S3 features against a local moto server. MotoServer is started once for the class
 * through xUnit's IClassFixture and handed to the constructor. Each test builds its own
 * TestInstance pointed at that server with a fresh bucket name. Keys then lists that bucket with
 * the AWS SDK directly, to see what the plug-in uploaded. The server needs python3 with the moto
 * package, and the fixture fails if moto does not answer within 60 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using ModuleShared;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
    /// <summary>
    /// moto's S3 server on a free loopback port, for as long as the tests of the class run.
    /// </summary>
    public sealed class MotoServer : IDisposable
    {
        private readonly Process process;
        public string Url { get; }

        public MotoServer()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so that
            // moto can bind the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";
            process = Process.Start(new ProcessStartInfo("python3", $"-m moto.server -H 127.0.0.1 -p {port}") { RedirectStandardOutput = true, RedirectStandardError = true });
            // Tries to connect every 200 ms until moto accepts. The SocketException is swallowed
            // only before the deadline and while python3 is still running; otherwise it escapes
            // and the fixture fails.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); return; }
                catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
            }
        }

        /// <summary>
        /// Kill(true) ends the whole process tree, so any child process that moto started goes too.
        /// </summary>
        public void Dispose() => process.Kill(true);
    }

    public class S3Tests(MotoServer server) : IClassFixture<MotoServer>
    {
        /// <summary>
        /// Uses Manual mode unless a test asks for automatic uploads. The bucket name, "Test_" plus
        /// 32 hex digits, is unique per instance and holds an uppercase letter and an underscore,
        /// which the plug-in is expected to normalise.
        /// </summary>
        private TestInstance Instance(Settings.S3UtilisationMode mode = Settings.S3UtilisationMode.Manual) => new(s =>
        {
            s.Cloud.UseS3Storage = true;
            s.Cloud.S3UploadMode = mode;
            s.Cloud.S3ServiceURL = server.Url;
            s.Cloud.S3AuthenticationRegion = "us-east-1";
            s.Cloud.S3AccessKey = s.Cloud.S3SecretKey = "test";
            s.Cloud.S3BucketName = "Test_" + Guid.NewGuid().ToString("N");
        });

        private string[] Keys(TestInstance instance)
        {
            using var client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = server.Url, AuthenticationRegion = "us-east-1" });
            // Mirrors the normalisation the tests expect of the plug-in: "Test_" followed by the
            // hex digits becomes "test-" followed by the same digits.
            var bucket = instance.Settings.Cloud.S3BucketName.ToLowerInvariant().Replace("_", "-");
            // S3Objects can be null for an empty listing, which the null checks turn into an empty
            // array. .Result blocks until the listing returns.
            return client.ListObjectsV2Async(new() { BucketName = bucket }).Result.S3Objects?.Select(o => o.Key).ToArray() ?? new string[0];
        }

        /// <summary>
        /// Checks both the call's own result and that the one task it started completed.
        /// </summary>
        private static async Task Completed(TestInstance instance, Func<WebMethods, RunningTask> call)
        {
            var (result, tasks) = await instance.Call(call);
            Assert.True(result.Status, result.Reason);
            Assert.Equal(TaskState.Completed, tasks.Single().State);
        }

        [Fact]
        public async Task UploadToS3_StoresBackupInNormalisedBucket_AndRefusesWhatItCannotUpload()
        {
            using var instance = Instance();
            instance.Write("a.txt");
            var backup = await instance.Take();

            // The refusals are checked one at a time (S3 off, unknown ID, then a bucket name with
            // a space), and each setting is restored before the next check.
            instance.Settings.Cloud.UseS3Storage = false;
            Assert.Equal("S3 Backups are not enabled.", instance.Api.UploadToS3(backup.Id).Reason);
            instance.Settings.Cloud.UseS3Storage = true;
            Assert.Equal("No such backup with this ID exists.", instance.Api.UploadToS3(Guid.NewGuid()).Reason);
            var bucket = instance.Settings.Cloud.S3BucketName;
            instance.Settings.Cloud.S3BucketName = "bad name";
            Assert.StartsWith("The bucket name must only contain", instance.Api.UploadToS3(backup.Id).Reason);
            instance.Settings.Cloud.S3BucketName = bucket;

            // In Manual mode Take uploaded nothing, so after this upload the bucket holds just
            // this one zip, under its file name.
            await Completed(instance, api => api.UploadToS3(backup.Id));
            Assert.True(instance.Api.GetBackups().Single().StoredRemotely);
            Assert.Equal(new[] { backup.Filename }, Keys(instance));
            Assert.Contains("already stored remotely", instance.Api.UploadToS3(backup.Id).Reason);

            // With UploadAllBackups, a new backup is expected in the bucket without any explicit
            // upload call.
            instance.Settings.Cloud.S3UploadMode = Settings.S3UtilisationMode.UploadAllBackups;
            var automatic = await instance.Take("automatic");
            Assert.True(instance.Api.GetBackups().First().StoredRemotely);
            Assert.Contains(automatic.Filename, Keys(instance));
        }

        [Fact]
        public async Task DownloadAndDeleteFromS3_MoveTheBackupBetweenStores()
        {
            using var instance = Instance(Settings.S3UtilisationMode.UploadAllBackups);
            instance.Write("a.txt");
            var backup = await instance.Take();
            // The backup was uploaded when taken, so deleting the local copy keeps the entry as
            // remote only.
            instance.Api.DeleteLocalBackup(backup.Id);
            Assert.False(instance.Api.GetBackups().Single().StoredLocally);

            await Completed(instance, api => api.DownloadFromS3(backup.Id));
            Assert.True(File.Exists(Path.Combine(instance.Store, backup.Filename)));
            Assert.Contains("already stored locally", instance.Api.DownloadFromS3(backup.Id).Reason);

            // DeleteFromS3 returns a task of the result and so is awaited. The second call finds
            // nothing left to delete.
            Assert.True((await instance.Api.DeleteFromS3(backup.Id)).Status);
            Assert.Empty(Keys(instance));
            Assert.Equal("Backup is not stored remotely.", (await instance.Api.DeleteFromS3(backup.Id)).Reason);
            Assert.False(instance.Api.GetBackups().Single().StoredRemotely);
        }

        [Fact]
        public async Task RestoreBackup_FetchesABackupKeptOnlyInS3_ThenDropsTheLocalCopy()
        {
            using var instance = Instance(Settings.S3UtilisationMode.UploadAllBackups);
            instance.Write("a.txt", "original");
            var backup = await instance.Take();
            instance.Api.DeleteLocalBackup(backup.Id);
            instance.Write("a.txt", "changed");

            // Restoring a backup kept only in S3 may start more than one task, so every task is
            // expected to complete.
            var (_, tasks) = await instance.Call(api => api.RestoreBackup(backup.Id));
            Assert.All(tasks, t => Assert.Equal(TaskState.Completed, t.State));
            Assert.Equal("original", File.ReadAllText(Path.Combine(instance.App, "a.txt")));
            var listFile = Path.Combine(instance.Store, "Backups.json");
            // The list may change after the tasks have completed. This polls Backups.json up to
            // 100 times at 50 ms, five seconds in all, for the compact "StoredLocally":false
            // before checking.
            for (int i = 0; i < 100 && !File.ReadAllText(listFile).Contains("\"StoredLocally\":false"); i++)
                await Task.Delay(50);
            Assert.False(File.Exists(Path.Combine(instance.Store, backup.Filename)));
            Assert.False(instance.Api.GetBackups().Single().StoredLocally);
        }
    }
}
