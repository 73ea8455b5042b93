/*
 * Stand-in for the host's file manager SDK (namespace FileManagerPlugin), which is not published:
 * the virtual directory service that PostInit offers the backup store to, and a working
 * implementation that keeps and logs each directory registered with it.
 */
using System.Collections.Generic;
using System.IO;
using ModuleShared;

namespace FileManagerPlugin
{
    public interface IVirtualDirectoryService
    {
        void RegisterDirectory(string name, DirectoryInfo directory);
    }

    public class VirtualDirectoryService(ILogger log) : IVirtualDirectoryService
    {
        public Dictionary<string, DirectoryInfo> Directories { get; } = new();

        public void RegisterDirectory(string name, DirectoryInfo directory)
        {
            Directories[name] = directory;
            log.Info($"Virtual directory {name} registered at {directory.FullName}");
        }
    }
}
