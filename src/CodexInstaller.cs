/*
 * Registers this bridge's executable as a stdio MCP server in an external CLI's configuration. It
 * does this by running the CLI's mcp get, mcp list and mcp add subcommands. FindCli locates the
 * CLI. Install then checks that no server of the same name exists, backs up config.toml, re-checks
 * that neither the list nor the file changed, adds the entry and reads it back through
 * IsOurServer. Every CLI call goes through Run, which captures standard output with a size cap and
 * a timeout. Any uncertain state ends the install with an exception instead of an overwrite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;

namespace RemoteWorkspaceBridge
{
    /// <summary>
    /// Holds no state. Each call reads the environment, the file system and the CLI afresh, so
    /// repeated calls to Install see the current configuration.
    /// </summary>
    public static class CodexInstaller
    {
        /// <summary>
        /// Name used for every get and add, and matched against each list entry and the name in a
        /// get response.
        /// </summary>
        private const string ServerName = "remote_workspace";

        /// <summary>
        /// Returns the full path of the first existing executable among the candidates, in this
        /// order: each PATH directory, then the managed bin directory itself, then its
        /// subdirectories. Returns null when none exists.
        /// </summary>
        public static string FindCli()
        {
            var candidates = new List<string>();
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string rawDirectory in path.Split(Path.PathSeparator))
            {
                // PATH entries may be quoted or contain variables such as %ProgramFiles%. Empty
                // entries, e.g. from a doubled separator, are skipped.
                string directory = Environment.ExpandEnvironmentVariables(rawDirectory.Trim().Trim('"'));
                if (string.IsNullOrEmpty(directory))
                {
                    continue;
                }
                // Path.Combine throws ArgumentException for entries with invalid path characters.
                // Such an entry is dropped rather than aborting the whole search.
                try { candidates.Add(Path.Combine(directory, "codex.exe")); }
                catch (ArgumentException) { continue; }
            }

            string managedBin = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "OpenAI", "Codex", "bin");
            candidates.Add(Path.Combine(managedBin, "codex.exe"));
            if (Directory.Exists(managedBin))
            {
                try
                {
                    string[] packageDirectories = Directory.GetDirectories(managedBin);
                    // The subdirectories are sorted by ordinal case-insensitive name and then
                    // reversed, so the lexically highest name is tried first. For example, "1.2"
                    // precedes "1.10" because '2' is greater than '1' at the third character.
                    Array.Sort(packageDirectories, StringComparer.OrdinalIgnoreCase);
                    Array.Reverse(packageDirectories);
                    foreach (string packageDirectory in packageDirectories)
                    {
                        candidates.Add(Path.Combine(packageDirectory, "codex.exe"));
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }

            // Existence is tested only after the list is complete, so a PATH match always wins
            // over the managed directory.
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a message for the user on success or when this bridge is already registered.
        /// Every other outcome throws, with text meant to be shown beside the manual configuration
        /// snippet.
        /// </summary>
        public static string Install()
        {
            // The registered command is Platform.ExecutablePath, so the executable must already
            // exist before the CLI is pointed at it.
            Platform.ValidateMachine(Platform.LoadConfig());
            if (!File.Exists(Platform.ExecutablePath))
            {
                throw new InvalidOperationException("请先完成桥配对和安装。");
            }
            string cli = FindCli();
            if (cli == null)
            {
                throw new InvalidOperationException("未找到 Codex CLI。请将下方配置片段添加到 Codex 的配置文件，再重新加载 MCP。");
            }
            // The config directory follows CODEX_HOME when it is non-blank, otherwise .codex under
            // the user profile. It is used only to locate config.toml for the backup and change
            // check; the CLI itself writes the entry.
            string codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (string.IsNullOrWhiteSpace(codexHome))
            {
                codexHome = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile), ".codex");
            }
            codexHome = Path.GetFullPath(codexHome);
            Platform.RejectReparseAncestors(codexHome);
            string configFile = Path.Combine(codexHome, "config.toml");
            Platform.RejectReparseAncestors(configFile);

            // Exit code 0 from get is taken to mean a server with this name exists. A nonzero code
            // falls through to the stricter list-based absence check.
            CommandResult listed = Run(cli, "mcp get " + ServerName + " --json");
            if (listed.ExitCode == 0)
            {
                // An existing entry that already launches this executable makes Install
                // idempotent. A same-named entry that differs in any checked way is left
                // untouched.
                if (IsOurServer(listed))
                {
                    return "Codex 已配置此桥。请重新加载 Codex 的 MCP，必要时重启 Codex。";
                }
                throw new InvalidOperationException("Codex 已有同名 remote_workspace 配置，且无法确认属于此桥。为保留现有配置，本次未覆盖；请手动核对下方配置片段。");
            }
            // A nonzero exit from get alone does not separate a missing entry from other failures.
            // So the full list must also parse and lack the name.
            AssertAbsent(cli);
            // before is null when config.toml does not exist. In that case no backup is made, and
            // later messages omit the backup path.
            byte[] before = File.Exists(configFile) ? File.ReadAllBytes(configFile) : null;
            string backupPath = null;
            if (before != null)
            {
                // The backup is named config.toml.backup-, then the UTC time as yyyyMMdd-HHmmss,
                // then the first 8 hex digits of a new GUID. Two installs in the same second
                // therefore still get distinct names.
                backupPath = configFile + ".backup-" + DateTime.UtcNow.ToString(
                    "yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The backup is created with the original file's security descriptor.
                // FileMode.CreateNew fails rather than overwriting an existing file, and
                // Flush(true) forces the bytes to disk before the CLI may touch the original.
                FileSecurity security = File.GetAccessControl(configFile);
                using (FileStream backup = new FileStream(backupPath, FileMode.CreateNew,
                    FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security))
                {
                    backup.Write(before, 0, before.Length);
                    backup.Flush(true);
                }
            }
            // The absence check and a byte comparison are repeated just before add. If either the
            // list or config.toml changed since the snapshot, the install stops. A file missing
            // both times counts as unchanged.
            AssertAbsent(cli);
            byte[] current = File.Exists(configFile) ? File.ReadAllBytes(configFile) : null;
            if (!SameBytes(before, current))
            {
                throw new InvalidOperationException(
                    "Codex 配置在安装期间发生变化，已停止以避免覆盖。请稍后重试。");
            }

            // The registered command is the quoted executable path plus the single argument stdio.
            // This is exactly the shape IsOurServer accepts during verification.
            CommandResult added = Run(cli, "mcp add " + ServerName + " -- " + Quote(
                Platform.ExecutablePath) + " stdio");
            if (added.ExitCode != 0)
            {
                throw new InvalidOperationException("Codex 未能完成 MCP 配置。请使用下方手动配置片段。" +
                    (backupPath == null ? "" : " 原配置备份：" + backupPath));
            }
            // The added entry is read back. If verification fails, the config has already been
            // modified, so the message asks for a manual check instead of a retry and includes the
            // backup path.
            CommandResult verify = Run(cli, "mcp get " + ServerName + " --json");
            if (verify.ExitCode != 0 || !IsOurServer(verify))
            {
                throw new InvalidOperationException(
                    "已提交安装，但未能确认 Codex 配置结果。请手动核对，勿重复覆盖。" +
                    (backupPath == null ? "" : " 原配置备份：" + backupPath));
            }
            return "已将 remote_workspace 添加到 Codex。请重新加载 MCP，必要时重启 Codex。" +
                (backupPath == null ? "" : Environment.NewLine + "原配置备份：" + backupPath);
        }

        /// <summary>
        /// Throws unless mcp list succeeds, fits under the output cap and decodes to a JSON array
        /// in which every element is an object with a string name. It also throws if any name
        /// equals ServerName. An empty array passes.
        /// </summary>
        private static void AssertAbsent(string cli)
        {
            CommandResult listed = Run(cli, "mcp list --json");
            if (listed.ExitCode != 0 || listed.TooLarge)
            {
                throw new InvalidOperationException(
                    "无法可靠读取 Codex MCP 列表，已停止自动修改。请使用下方手动配置片段。");
            }
            object decoded;
            try { decoded = Json.Decode(listed.Output); }
            catch (Exception) { throw new InvalidOperationException(
                "Codex 返回了无法识别的 MCP 配置，已停止自动修改。"); }
            // DeserializeObject yields object[] for a JSON array and Dictionary<string, object>
            // for an object. That is why these two casts serve as the format checks.
            object[] servers = decoded as object[];
            if (servers == null)
            {
                throw new InvalidOperationException("Codex MCP 列表格式不兼容，已停止自动修改。");
            }
            foreach (object value in servers)
            {
                Dictionary<string, object> server = value as Dictionary<string, object>;
                if (server == null || !(Json.Get(server, "name") is string))
                {
                    throw new InvalidOperationException("无法确认现有 MCP 名称，已停止自动修改。");
                }
                if (Json.String(server, "name", "") == ServerName)
                {
                    throw new InvalidOperationException(
                        "Codex 已存在 remote_workspace 配置，无法可靠核对，因此没有覆盖。");
                }
            }
        }

        /// <summary>
        /// Accepts a get response only when it meets every one of these conditions: it names
        /// ServerName; its transport is stdio; the command is an absolute path; the args are
        /// exactly ["stdio"]; it is not explicitly disabled; and the command's full path equals
        /// this executable's, ignoring case. Truncated output or any parse error yields false.
        /// </summary>
        private static bool IsOurServer(CommandResult response)
        {
            if (response.TooLarge)
            {
                return false;
            }
            try
            {
                Dictionary<string, object> server = Json.Parse(response.Output);
                if (Json.String(server, "name", "") != ServerName)
                {
                    return false;
                }
                Dictionary<string, object> transport = Json.Get(server, "transport") as
                    Dictionary<string, object>;
                if (transport == null || Json.String(transport, "type", "") != "stdio")
                {
                    return false;
                }
                string command = Json.String(transport, "command", "");
                object[] args = Json.Get(transport, "args") as object[];
                if (!Path.IsPathRooted(command) || args == null || args.Length != 1 ||
                    !(args[0] is string) || (string)args[0] != "stdio")
                {
                    return false;
                }
                // A missing or non-boolean enabled field counts as enabled. Only a literal false
                // rejects the entry.
                object enabled = Json.Get(server, "enabled");
                if (enabled is bool && !(bool)enabled)
                {
                    return false;
                }
                return string.Equals(Path.GetFullPath(command), Path.GetFullPath(
                    Platform.ExecutablePath), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Compares two file snapshots byte for byte. Null stands for an absent file, so null
        /// against null is equal, while null against any array, even an empty one, is not.
        /// </summary>
        private static bool SameBytes(byte[] left, byte[] right)
        {
            if (left == null || right == null)
            {
                return left == right;
            }
            if (left.Length != right.Length)
            {
                return false;
            }
            for (int index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps value in double quotes using the Windows argument-parsing rules. Backslashes are
        /// literal unless they precede a quote: a run of n before a quote becomes 2n+1, and a
        /// trailing run becomes 2n before the closing quote. For example, C:\my dir\ becomes "C:\my
        /// dir\\".
        /// </summary>
        private static string Quote(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            // Counts backslashes seen but not yet written, because how many to emit depends on the
            // character that follows them.
            int slashes = 0;
            foreach (char character in value)
            {
                if (character == '\\')
                {
                    slashes++;
                }
                else if (character == '"')
                {
                    quoted.Append('\\', slashes * 2 + 1);
                    quoted.Append('"');
                    slashes = 0;
                }
                else
                {
                    quoted.Append('\\', slashes);
                    quoted.Append(character);
                    slashes = 0;
                }
            }
            quoted.Append('\\', slashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Starts the CLI with redirected streams, using the user profile as the working directory.
        /// Returns the exit code and captured stdout; stderr is read only so its pipe keeps
        /// draining.
        /// </summary>
        private static CommandResult Run(string cli, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = cli, Arguments = arguments, UseShellExecute = false,
                CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile)
            };
            using (Process process = new Process { StartInfo = info })
            {
                if (!process.Start())
                {
                    throw new InvalidOperationException("无法启动 Codex CLI。");
                }
                bool tooLarge = false;
                // Both streams are read on separate tasks while waiting for exit, because a child
                // whose pipe buffer fills blocks and never exits. tooLarge is written by the
                // stdout task and read only after Task.WaitAll has succeeded.
                Task<string> outputTask = Task.Factory.StartNew(() => Capture(
                    process.StandardOutput, 1024 * 1024, delegate() { tooLarge = true; }));
                Task errorTask = Task.Factory.StartNew(() => Capture(
                    process.StandardError, 0, delegate() { }));
                // The CLI gets 25 seconds. On timeout it is killed, given up to 3 more seconds,
                // and the call throws, so no partial result is used.
                if (!process.WaitForExit(25000))
                {
                    try { process.Kill(); process.WaitForExit(3000); }
                    catch (InvalidOperationException) { }
                    throw new TimeoutException(
                        "Codex CLI 响应超时。请核对现有配置后再重试，或使用手动配置片段。");
                }
                // After exit, the readers get 3 seconds to reach end of stream. Otherwise the
                // output could be incomplete, so the call throws instead of returning it.
                if (!Task.WaitAll(new Task[] { outputTask, errorTask }, 3000))
                {
                    throw new TimeoutException("无法完整读取 Codex CLI 响应，已停止自动修改。");
                }
                return new CommandResult { ExitCode = process.ExitCode,
                    Output = outputTask.Result, TooLarge = tooLarge };
            }
        }

        /// <summary>
        /// Reads to end of stream, keeping at most cap characters and calling exceeded whenever a
        /// chunk must be cut. With cap 0, as used for stderr, everything is discarded and exceeded
        /// is never called. Example: with cap 10, 8 characters kept and a 5-character chunk, keep
        /// is 2 and exceeded fires.
        /// </summary>
        private static string Capture(StreamReader stream, int cap, Action exceeded)
        {
            StringBuilder output = new StringBuilder();
            char[] buffer = new char[4096];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                int keep = Math.Min(count, Math.Max(0, cap - output.Length));
                if (keep > 0)
                {
                    output.Append(buffer, 0, keep);
                }
                if (keep != count && cap > 0)
                {
                    exceeded();
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Outcome of one CLI run. Output holds stdout only, and TooLarge means it was cut at 1 MiB
        /// of characters.
        /// </summary>
        private sealed class CommandResult
        {
            public int ExitCode;
            public string Output;
            public bool TooLarge;
        }
    }
}
