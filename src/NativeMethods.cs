/*
 * Declares native interop for Unix: a sequentially laid out timestamp of seconds and nanoseconds,
 * the statx result, executable permission bit flags and a libc statx import.
 */
using System;
using System.Runtime.InteropServices;

namespace LocalFileBackupPlugin
{
    [StructLayout(LayoutKind.Sequential)]
    public struct StatxTimeStamp
    {
        /// <summary>
        /// Seconds since 1970-01-01 00:00:00, negative if before.
        /// </summary>
        public long Seconds;

        /// <summary>
        /// Nanoseconds since tv_sec
        /// </summary>
        public uint Nanoseconds;
    }

    /// <summary>
    /// Linux's struct statx, as far as its stx_mode; Size spans the 256 bytes that the kernel writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 256)]
    public struct Statx
    {
        public uint Mask;
        public uint BlockSize;
        public ulong Attributes;
        public uint HardLinks;
        public uint Uid;
        public uint Gid;
        public ushort Mode;
    }

    [Flags]
    internal enum LinuxFileMaskBits : short
    {
        S_IEXEC = 0x40,
        S_IXGRP = 0x8,
        S_IXOTH = 0x1,
    }

    internal static class NativeMethods
    {
        internal const string LIBC = "libc";
        /// <summary>
        /// SetLastError keeps errno available through Marshal.GetLastWin32Error after a failed
        /// call.
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        internal static extern int statx(int dirfd, string path, int flags, uint mask, out Statx data);
    }
}
