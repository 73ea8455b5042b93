/*
 * Does the host panel's part for the plug-in, and no more: creates the stand-in services, builds
 * PluginMain, calls Init and PostInit, prints each scheduleable event that fires, and routes
 * "api" and "task" commands to the plug-in's JSON methods and scheduleable tasks.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FileManagerPlugin;
using LocalFileBackupPlugin;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandInHost;

namespace Example
{
    /// <summary>
    /// Builds the plug-in the way a host would and then drives it one text command at a time. Tasks
    /// and Features are handed to the plug-in, so the tasks it creates and the features it requests
    /// go through these same objects.
    /// </summary>
    public class ExampleHost
    {
        public RunningTasksManager Tasks { get; } = new();
        public FeatureManager Features { get; } = new();
        public VirtualDirectoryService Directories { get; }
        public PluginMain Plugin { get; }
        public WebMethodsBase Api { get; }

        public ExampleHost(string folder)
        {
            var log = new ConsoleLogger();
            Directories = new VirtualDirectoryService(log);
            // Registered before PluginMain is built and PostInit runs, because RequestFeature
            // gives default for a type that is not yet registered.
            Features.RegisterFeature<IVirtualDirectoryService>(Directories);

            Plugin = new PluginMain(log, new JsonConfigSerializer(folder), new PlatformInfo(), Tasks, Features,
                new ApplicationWrapper(folder, log), null, new InstanceInfo(folder));
            // Init hands back the web methods object through its out parameter. "api" commands are
            // looked up on that object, and "task" commands on Plugin itself.
            Plugin.Init(out var api);
            Api = api;
            Plugin.PostInit();

            // Each handler captures its own e, so the printed name is that of the event that
            // fired; the event arguments are printed as JSON.
            foreach (var e in typeof(PluginMain).GetEvents().Where(e => e.IsDefined(typeof(ScheduleableEventAttribute))))
                e.AddEventHandler(Plugin, new EventHandler<BackupActionCompleteEventArgs>((_, args) =>
                    Console.WriteLine($"event {e.Name} {JsonConvert.SerializeObject(args)}")));
        }

        /// <summary>
        /// Runs "api METHOD {json}" in a session of the current user, or "task METHOD {json}" with
        /// no session, prints the result, then waits for the tasks that the call started.
        /// </summary>
        public async Task Execute(string line)
        {
            // The line is split into at most three parts, so JSON containing spaces stays whole:
            // api M {"a": 1} gives "api", "M" and {"a": 1}. Repeated spaces between words are
            // dropped.
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            bool isApi = words[0] == "api";
            object target = isApi ? Api : Plugin;
            var marker = isApi ? typeof(JSONMethodAttribute) : typeof(ScheduleableTaskAttribute);
            // Only public methods that carry the marker attribute are found, and the first one
            // with a matching name wins.
            var method = words.Length < 2 || (!isApi && words[0] != "task") ? null
                : target.GetType().GetMethods().FirstOrDefault(m => m.Name == words[1] && m.IsDefined(marker));
            if (method == null)
            {
                Console.WriteLine("error: expected api METHOD {json} or task METHOD {json}, with a method that exists");
                return;
            }

            // Tasks created from here on belong to this call; WaitFrom below starts at this index.
            int firstTask = Tasks.Count;
            try
            {
                var json = JObject.Parse(words.Length > 2 ? words[2] : "{}");
                // Parameters are bound by exact name. A missing key, or one whose value converts
                // to null, falls back to the declared default and then to the type's default. For
                // (string a, int b = 5, bool c) and {"a":"x"}, the arguments are "x", 5 and false.
                var args = method.GetParameters().Select(p => json[p.Name]?.ToObject(p.ParameterType)
                    ?? (p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray();

                // The session is async-local, so work started during Invoke keeps the session it
                // saw, even after the finally clears it for the next command.
                AMPSession.Current = isApi ? new AMPSession { Username = Environment.UserName } : null;
                var result = method.Invoke(target, args);
                if (result is Task task)
                {
                    await task;
                    // Only Task<T> has a Result; for a plain Task, null is printed.
                    result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                }
                Console.WriteLine("result " + JsonConvert.SerializeObject(result, JsonConfigSerializer.Format));
            }
            catch (Exception e)
            {
                // Invoke wraps whatever the method throws, while awaited tasks throw their own
                // exception unwrapped.
                var cause = e is TargetInvocationException ? e.InnerException : e;
                Console.WriteLine($"error {cause.GetType().Name}: {cause.Message}");
            }
            finally
            {
                AMPSession.Current = null;
            }

            // Reached after errors too, so tasks started before a failure are still reported.
            foreach (var task in await Tasks.WaitFrom(firstTask))
                Console.WriteLine($"task {task.Name}: {task.State}{(task.Reason == null ? "" : " - " + task.Reason)}");
        }
    }
}
