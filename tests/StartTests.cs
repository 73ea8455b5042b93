/*
 * Checks what the plugin does when an ExampleHost starts over an instance folder: the settings
 * file it writes when none exists, the backup feature and directory entry it registers, and how it
 * reloads the backup list and origin path on restart. Each test changes files or settings on disk,
 * then constructs a new host so start-up reads them again.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Example;
using Newtonsoft.Json.Linq;
using StandInHost;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_WritesDefaultSettings_RegistersFeature_AndOffersStoreWhenUseVDSIsOn()
        {
            using var instance = new TestInstance();
            // With the settings file gone, the new host has to write its own defaults instead of
            // reading the StorePath that TestInstance saved.
            File.Delete(JsonConfigSerializer.PathFor<Settings>(instance.Folder));
            var host = new ExampleHost(instance.Folder);

            var written = JObject.Parse(File.ReadAllText(JsonConfigSerializer.PathFor<Settings>(instance.Folder)));
            Assert.Equal(28, (int)written["Limits"]["MaxBackupCount"]);
            Assert.Equal("./Backups/", (string)written["Storage"]["StorePath"]);
            Assert.NotNull(host.Features.RequestFeature<BackupProvider>());
            Assert.True(host.Directories.Directories.ContainsKey("LocalBackups"));

            // With UseVDS off, no directory entry is expected, and the source path is expected to
            // be the app folder.
            using var withoutVDS = new TestInstance(s => s.Storage.UseVDS = false);
            Assert.Empty(withoutVDS.Host.Directories.Directories);
            Assert.Equal(withoutVDS.App, withoutVDS.Host.Features.RequestFeature<BackupProvider>().SourcePath);
        }

        [Fact]
        public async Task Start_ReadsBackupsList_RechecksLocalCopies_AndHonoursOriginOverride()
        {
            using var instance = new TestInstance();
            instance.Write("a.txt");
            var kept = await instance.Take("kept");
            var lost = await instance.Take("lost");
            // Removing one archive from the store lets the restart show that each local copy is
            // checked again.
            File.Delete(Path.Combine(instance.Store, lost.Filename));

            var other = Directory.CreateDirectory(Path.Combine(instance.Folder, "other")).FullName;
            instance.Settings.Storage.OverrideOriginDirectory = true;
            instance.Settings.Storage.OriginDirectory = other;
            // This is saved to disk because Start builds a new host that reads its settings from
            // the file.
            instance.Save(instance.Settings);
            instance.Start();

            var list = instance.Api.GetBackups().ToDictionary(b => b.Id);
            Assert.True(list[kept.Id].StoredLocally);
            Assert.False(list[lost.Id].StoredLocally);
            Assert.Equal(other, instance.Host.Features.RequestFeature<BackupProvider>().SourcePath);
        }
    }
}
