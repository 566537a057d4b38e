/*
 * Vets local paths and open file handles for the file tools, keeping them out of the bridge's
 * state directory and its install directory. Resolve accepts only drive-letter absolute paths and
 * walks up to the nearest existing ancestor. It opens that ancestor through Win32 to learn where
 * links and junctions really lead, then checks that real location with the not-yet-existing
 * remainder appended. VerifyHandle repeats the location check on an already opened file and
 * refuses files with more than one hard link. FinalPath turns a handle into a plain path for both.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RemoteWorkspaceBridge
{
    public static class FileGuard
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access,
            uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,
            StringBuilder path, uint size, uint flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle,
            out Info information);

        /// <summary>
        /// Field order must match the Win32 BY_HANDLE_FILE_INFORMATION structure, with each
        /// FILETIME split into low and high halves. Only NumberOfLinks is read.
        /// </summary>
        private struct Info
        {
            public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh;
            public uint WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, NumberOfLinks;
            public uint IndexHigh, IndexLow;
        }

        /// <summary>
        /// Tests containment case-insensitively after trimming trailing separators. Because root
        /// plus a separator is required, C:\state\x is under C:\state but C:\stateful is not.
        /// </summary>
        private static bool Under(string path, string root)
        {
            root = Path.GetFullPath(root).TrimEnd('\\', '/');
            path = Path.GetFullPath(path).TrimEnd('\\', '/');
            return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Refuses any path inside the bridge state root or the directory holding the running
        /// assembly, including those directories themselves.
        /// </summary>
        private static void Protect(string path)
        {
            if (Under(path, Platform.StateRoot) || Under(path,
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)))
            {
                throw new UnauthorizedAccessException("桥配置、凭据和安装目录不允许通过文件工具访问。");
            }
        }

        public static string Resolve(string requested, bool writing)
        {
            // UNC and device paths start with \\ and are refused here, as are embedded NUL
            // characters.
            if (string.IsNullOrWhiteSpace(requested) || !Path.IsPathRooted(requested) ||
                requested.StartsWith("\\\\") || requested.IndexOf('\0') >= 0)
            {
                throw new ArgumentException(
                    "local_path 必须为本机磁盘的绝对路径，不支持网络或设备路径。");
            }
            // Only X:\ or X:/ forms get past this check. Drive-relative paths such as C:foo, which
            // count as rooted, are refused.
            if (requested.Length < 3 || requested[1] != ':' ||
                (requested[2] != '\\' && requested[2] != '/'))
            {
                throw new ArgumentException("需要完整的本机磁盘路径。");
            }
            string full = Path.GetFullPath(requested);
            // The search starts at index 2, past the drive colon, so any later colon, as in
            // file.txt:stream, is refused.
            if (full.IndexOf(':', 2) >= 0)
            {
                throw new ArgumentException("不支持备用数据流。");
            }
            Protect(full);
            string existing = full;
            // A path being created for writing may not exist yet, so the check climbs to the
            // nearest existing ancestor. The drive root ends the walk.
            while (!File.Exists(existing) && !Directory.Exists(existing))
            {
                string parent = Path.GetDirectoryName(existing);
                if (string.IsNullOrEmpty(parent) || parent == existing)
                {
                    break;
                }
                existing = parent;
            }
            if (File.Exists(existing) || Directory.Exists(existing))
            {
                // Access 0 opens for metadata only, and share mode 7 lets others read, write and
                // delete. 3 is OPEN_EXISTING, and 0x02000000 is FILE_FLAG_BACKUP_SEMANTICS, which
                // lets directories be opened. Without an open-reparse-point flag, links are
                // followed to their target.
                using (SafeFileHandle probe = CreateFile(existing, 0, 7, IntPtr.Zero, 3,
                    0x02000000, IntPtr.Zero))
                {
                    if (probe.IsInvalid)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "无法验证本地文件路径。");
                    }
                    string finalBase = FinalPath(probe);
                    if (finalBase.StartsWith("\\\\"))
                    {
                        throw new UnauthorizedAccessException("链接指向网络路径。");
                    }
                    // The unresolved remainder is re-attached to the real base, so links are
                    // judged by where they lead. For example, C:\work\link\new\a.txt, where
                    // C:\work\link points to D:\t, is checked as D:\t\new\a.txt.
                    string suffix = full.Length > existing.Length
                        ? full.Substring(existing.Length).TrimStart('\\', '/') : "";
                    Protect(suffix.Length == 0 ? finalBase : Path.Combine(finalBase, suffix));
                    if (File.Exists(existing))
                    {
                        VerifyHandle(probe);
                    }
                }
            }
            // Reads require the target file to exist. Writes may name a file that does not exist
            // yet.
            if (!writing && !File.Exists(full))
            {
                throw new FileNotFoundException("本地文件不存在。");
            }
            return full;
        }

        /// <summary>
        /// Checks the object behind a handle the caller already holds, so the check applies to what
        /// is actually used. It throws for protected locations and for files with more than one
        /// hard link.
        /// </summary>
        public static void VerifyHandle(SafeFileHandle handle)
        {
            string final = FinalPath(handle);
            Protect(final);
            Info information;
            if (!GetFileInformationByHandle(handle, out information))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            if (information.NumberOfLinks > 1)
            {
                throw new UnauthorizedAccessException("为保护凭据，不支持多硬链接文件。");
            }
        }

        /// <summary>
        /// GetFinalPathNameByHandle returns the length written, or the required size when the
        /// buffer is too small; in that case the buffer grows and the call is retried once. The
        /// \\?\ prefix is stripped, and \\?\UNC\srv\share becomes \\srv\share, so callers can test
        /// for a leading \\.
        /// </summary>
        private static string FinalPath(SafeFileHandle handle)
        {
            StringBuilder output = new StringBuilder(1024);
            uint needed = GetFinalPathNameByHandle(handle, output, (uint)output.Capacity, 0);
            if (needed == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            if (needed >= output.Capacity)
            {
                output.Capacity = (int)needed + 1;
                if (GetFinalPathNameByHandle(handle, output, (uint)output.Capacity, 0) == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            string value = output.ToString();
            if (value.StartsWith("\\\\?\\UNC\\"))
            {
                return "\\\\" + value.Substring(8);
            }
            return value.StartsWith("\\\\?\\") ? value.Substring(4) : value;
        }
    }
}
