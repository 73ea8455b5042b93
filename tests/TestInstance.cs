/*
 * Gives each test a throwaway instance folder with an app directory and a settings file, and runs
 * the plugin in an ExampleHost over it. The constructor saves settings and then calls Start; a
 * later Save followed by Start restarts the host so it rereads the file, while Events keeps
 * collecting across restarts. Call and Take drive the web API and wait for the tasks each call
 * starts, and Dispose removes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Example;
using LocalFileBackupPlugin;
using ModuleShared;
using Newtonsoft.Json;
using StandInHost;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
    /// <summary>
    /// An instance folder with app/ and a settings file, run by the example host.
    /// </summary>
    public sealed class TestInstance : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("backup-test-").FullName;
        public string App => Path.Combine(Folder, "app");
        /// <summary>
        /// This matches the StorePath set in the constructor, with {InstanceName} taken to be the
        /// folder's name.
        /// </summary>
        public string Store => Path.Combine(Folder, "Backups", new DirectoryInfo(Folder).Name);
        public ExampleHost Host { get; private set; }
        public WebMethods Api => (WebMethods)Host.Api;
        /// <summary>
        /// This is read from the current host, so it changes after each Start; Single throws unless
        /// exactly one Settings store is registered.
        /// </summary>
        public Settings Settings => Host.Plugin.SettingStores.OfType<Settings>().Single();
        public List<string> Events { get; } = new();

        public TestInstance(Action<Settings> configure = null)
        {
            Directory.CreateDirectory(App);
            var settings = new Settings();
            // Keeping backups inside the temp folder means Dispose removes them too.
            settings.Storage.StorePath = Path.Combine(Folder, "Backups", "{InstanceName}");
            configure?.Invoke(settings);
            Save(settings);
            Start();
        }

        public void Save(Settings settings)
            => File.WriteAllText(JsonConfigSerializer.PathFor<Settings>(Folder), JsonConvert.SerializeObject(settings, JsonConfigSerializer.Format));

        public void Start()
        {
            Host = new ExampleHost(Folder);
            // Handlers are attached to each new host, and earlier entries in Events are kept.
            Host.Plugin.BackupStarting += (_, e) => Events.Add($"BackupStarting {e.Id}");
            Host.Plugin.BackupFailed += (_, e) => Events.Add($"BackupFailed {e.Reason}");
            Host.Plugin.TakeBackupComplete += (_, e) => Events.Add($"TakeBackupComplete {e.Id} {e.Filename} {e.WasCreatedAutomatically}");
            Host.Plugin.RestoreBackupComplete += (_, e) => Events.Add($"RestoreBackupComplete {e.Id}");
        }

        public void Write(string relativePath, string text = "x", int size = 0)
        {
            var path = Path.Combine(App, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A positive size writes that many zero bytes and ignores the text.
            if (size > 0) File.WriteAllBytes(path, new byte[size]);
            else File.WriteAllText(path, text);
        }

        /// <summary>
        /// Makes the call as the example does and waits for the tasks that it started.
        /// </summary>
        public async Task<(T Result, List<RunningTask> Tasks)> Call<T>(Func<WebMethods, T> call, bool inSession = true)
        {
            // Tasks already on the host are skipped, so only the tasks started by this call are
            // awaited.
            int first = Host.Tasks.Count;
            // The session is set only for the call itself, or left null to make the call outside a
            // session.
            AMPSession.Current = inSession ? new AMPSession { Username = "alice" } : null;
            var result = call(Api);
            AMPSession.Current = null;
            return (result, await Host.Tasks.WaitFrom(first));
        }

        public async Task<BackupManifest> Take(string title = "b", bool sticky = false)
        {
            var (result, tasks) = await Call(api => api.TakeBackup(title, "", sticky));
            Assert.True(result.Status, result.Reason);
            Assert.All(tasks, t => Assert.Equal(TaskState.Completed, t.State));
            // This relies on the new backup being the first entry in the list.
            return Api.GetBackups().First();
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
