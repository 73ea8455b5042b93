/*
 * Stand-in for the host panel's plug-in SDK (namespace ModuleShared), which is not published
 * anywhere. It holds only the members that the plug-in in src/ calls, written from those calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;

namespace ModuleShared
{
    public abstract class AMPPlugin
    {
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract bool HasFrontendContent { get; }
        public abstract void Init(out WebMethodsBase APIMethods);
        public abstract void PostInit();
    }

    public abstract class WebMethodsBase { }
    public abstract class SettingStore { }
    public abstract class SettingSectionStore { }

    public class WebSettingAttribute(string Name, string Description) : Attribute
    {
        public string Name { get; } = Name;
        public string Description { get; } = Description;
        public string Units { get; set; }
        public string FormType { get; set; }
    }

    public class StoreEncryptedAttribute(bool Encrypted) : Attribute
    {
        public bool Encrypted { get; } = Encrypted;
    }

    public class EnumDisplayNameAttribute(string Name, string Description = null) : Attribute
    {
        public string Name { get; } = Name;
        public string Description { get; } = Description;
    }

    public class ScheduleableTaskAttribute(string Description) : Attribute
    {
        public string Description { get; } = Description;
    }

    public class ScheduleableEventAttribute(string Description) : Attribute
    {
        public string Description { get; } = Description;
    }

    public class JSONMethodAttribute : Attribute { }

    public class RequiresPermissionsAttribute(object Permission) : Attribute
    {
        public object Permission { get; } = Permission;
    }

    public class PermissionNodeNameAttribute(string Name) : Attribute
    {
        public string Name { get; } = Name;
    }

    public class ActionResult(bool Status, string Reason)
    {
        public bool Status { get; protected set; } = Status;
        public string Reason { get; protected set; } = Reason;

        public static ActionResult Success => new ActionResult(true, null);
        public static ActionResult FailureReason(string Reason) => new ActionResult(false, Reason);
    }

    public enum TaskState { Running, Completed, Failed, Cancelled }

    /// <summary>
    /// A unit of work that the host shows while it runs. The first End decides its final state.
    /// </summary>
    public class RunningTask(string Name, string Description, bool IsIndeterminate) : ActionResult(true, null)
    {
        private readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Task work = Task.CompletedTask;

        public string Name { get; } = Name;
        public string Description { get; set; } = Description;
        public bool IsIndeterminate { get; set; } = IsIndeterminate;
        public int ProgressPercent { get; set; }
        public string Speed { get; set; }
        public bool CancelPending { get; set; }
        public TaskState State { get; private set; } = TaskState.Running;

        public static new RunningTask FailureReason(string Reason)
        {
            var task = new RunningTask("", "", false) { Status = false };
            task.End(TaskState.Failed, Reason);
            return task;
        }

        public RunningTask RunAsync(Func<RunningTask, Task> Work)
        {
            work = Task.Run(async () =>
            {
                try { await Work(this); }
                catch (Exception e) { End(TaskState.Failed, e.Message); }
            });
            return this;
        }

        public void End(TaskState State, string Reason = null)
        {
            lock (ended)
            {
                if (this.State != TaskState.Running) return;
                this.State = State;
                this.Reason = Reason;
            }
            ended.SetResult();
        }

        /// <summary>
        /// Completes once the task has ended and the work handed to RunAsync has returned.
        /// </summary>
        public Task WhenFinished() => Task.WhenAll(ended.Task, work);
    }

    public interface IRunningTasksManager
    {
        /// <summary>
        /// The plug-in always passes false, null and false as the last three; the stand-in ignores them.
        /// </summary>
        RunningTask CreateTask(string Name, string Description, bool Cancellable, bool IsIndeterminate, bool Reserved1, object Reserved2, bool Reserved3);
    }

    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Activity(string message);
        void Warning(string message);
        void Error(string message);
        void WriteException(Exception e);
        void WriteExceptionDebug(Exception e);
    }

    public interface IConfigSerializer
    {
        T Load<T>(string name, bool commitWhenMissing) where T : new();
    }

    public enum SupportedOS { Windows, Linux, MacOS }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
    }

    public interface IFeatureManager
    {
        void RegisterFeature<T>(T feature);
        T RequestFeature<T>();
    }

    public interface IApplicationWrapper
    {
        string BaseDirectory { get; }
    }

    public interface IQuiescable
    {
        void Quiesce();
        void DeQuiesce();
    }

    public interface IPluginMessagePusher { }

    public interface IAMPInstanceInfo
    {
        string InstanceName { get; }
        Guid InstanceId { get; }
    }

    public class AMPSession
    {
        private static readonly AsyncLocal<AMPSession> current = new();
        public static AMPSession Current { get => current.Value; set => current.Value = value; }
        public string Username { get; set; }
    }

    public static class Extensions
    {
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args) => handler?.Invoke(sender, args);

        /// <summary>
        /// Replaces each {Member} in the format with the value of that member of source.
        /// </summary>
        public static string MergeMembersIntoFormat(object source, string format)
            => source.GetType().GetProperties().Aggregate(format, (text, p) => text.Replace("{" + p.Name + "}", p.GetValue(source)?.ToString()));

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsMatch(this string input, string pattern) => Regex.IsMatch(input, pattern);

        /// <summary>
        /// Runs DotNetZip's ExtractAll, which raises the zip's ExtractProgress events as it goes.
        /// </summary>
        public static Task ExtractAllAsync(this ZipFile zip, string path, ExtractExistingFileAction action, RunningTask task)
            => Task.Run(() => zip.ExtractAll(path, action));
    }

    public static class Utilities
    {
        public enum UnixUtils { ChMod }

        public static string GetFriendlyFileSize(double bytes, int decimals)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            for (; bytes >= 1024 && unit < units.Length - 1; unit++)
                bytes /= 1024;
            return $"{Math.Round(bytes, decimals)} {units[unit]}";
        }

        /// <summary>
        /// Runs the utility with the arguments in the working directory and returns its exit code.
        /// </summary>
        public static int RunUtility(UnixUtils utility, string arguments, string workingDirectory)
        {
            using var process = Process.Start(new ProcessStartInfo(utility.ToString().ToLowerInvariant(), arguments) { WorkingDirectory = workingDirectory });
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public static class Wildcard
    {
        /// <summary>
        /// A whole-name match where * stands for any run of characters and ? for one character.
        /// </summary>
        public static Regex ToRegex(string pattern)
            => new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
    }
}
