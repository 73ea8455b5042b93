/*
 * Stand-in for the host panel's own services, which the panel hands to PluginMain: small working
 * implementations of the ModuleShared interfaces, for the example host and the tests. The instance
 * folder holds the settings file, and its app/ folder the application's files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace StandInHost
{
    public class ConsoleLogger : ILogger
    {
        private static void Write(string level, string message) => Console.Error.WriteLine($"[{level}] {message}");
        public void Debug(string message) => Write("Debug", message);
        public void Info(string message) => Write("Info", message);
        public void Activity(string message) => Write("Activity", message);
        public void Warning(string message) => Write("Warning", message);
        public void Error(string message) => Write("Error", message);
        public void WriteException(Exception e) => Write("Error", e.ToString());
        public void WriteExceptionDebug(Exception e) => Write("Debug", e.ToString());
    }

    /// <summary>
    /// Keeps settings in the instance folder as JSON, in a file named after the plug-in's assembly.
    /// </summary>
    public class JsonConfigSerializer(string folder) : IConfigSerializer
    {
        public static readonly JsonSerializerSettings Format = new() { Formatting = Formatting.Indented, Converters = { new StringEnumConverter() } };

        public static string PathFor<T>(string folder, string name = "")
            => Path.Combine(folder, (name == "" ? typeof(T).Assembly.GetName().Name : name) + ".json");

        public T Load<T>(string name, bool commitWhenMissing) where T : new()
        {
            var path = PathFor<T>(folder, name);
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Format);

            var settings = new T();
            if (commitWhenMissing)
                File.WriteAllText(path, JsonConvert.SerializeObject(settings, Format));
            return settings;
        }
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        private readonly List<RunningTask> tasks = new();

        public int Count { get { lock (tasks) return tasks.Count; } }

        public RunningTask CreateTask(string Name, string Description, bool Cancellable, bool IsIndeterminate, bool Reserved1, object Reserved2, bool Reserved3)
        {
            var task = new RunningTask(Name, Description, IsIndeterminate);
            lock (tasks) tasks.Add(task);
            return task;
        }

        /// <summary>
        /// Waits for each task from the given index on, those that are created meanwhile included.
        /// </summary>
        public async Task<List<RunningTask>> WaitFrom(int first)
        {
            var finished = new List<RunningTask>();
            for (int i = first; i < Count; i++)
            {
                RunningTask task;
                lock (tasks) task = tasks[i];
                await task.WhenFinished();
                finished.Add(task);
            }
            return finished;
        }
    }

    public class FeatureManager : IFeatureManager
    {
        private readonly Dictionary<Type, object> features = new();
        public void RegisterFeature<T>(T feature) => features[typeof(T)] = feature;
        public T RequestFeature<T>() => features.TryGetValue(typeof(T), out var feature) ? (T)feature : default;
    }

    public class PlatformInfo : IPlatformInfo
    {
        public SupportedOS OS => OperatingSystem.IsLinux() ? SupportedOS.Linux : OperatingSystem.IsMacOS() ? SupportedOS.MacOS : SupportedOS.Windows;
    }

    public class ApplicationWrapper(string folder, ILogger log) : IApplicationWrapper, IQuiescable
    {
        public string BaseDirectory { get; } = Path.Combine(Path.GetFullPath(folder), "app");
        public void Quiesce() => log.Info("Application quiesced");
        public void DeQuiesce() => log.Info("Application dequiesced");
    }

    public class InstanceInfo(string folder) : IAMPInstanceInfo
    {
        public string InstanceName { get; } = new DirectoryInfo(folder).Name;
        public Guid InstanceId { get; } = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(folder))));
    }
}
