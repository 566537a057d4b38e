/*
 * Runs CodexInstaller.Install against an empty CODEX_HOME and checks the result by querying the
 * Codex CLI itself. The constructor wipes the bridge state and points CODEX_HOME at a new
 * temporary folder for each test. Codex runs one CLI command and returns its standard output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using RemoteWorkspaceBridge;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the real Codex CLI, which tests/run puts on PATH as codex.exe.
    /// </summary>
    public class CodexTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a new folder and one test's
        /// config.toml never carries into another.
        /// </summary>
        private readonly string codexHome = Path.Combine(Path.GetTempPath(), "codex-" + Guid.NewGuid().ToString("N"));

        public CodexTests()
        {
            State.Reset();
            Directory.CreateDirectory(codexHome);
            Environment.SetEnvironmentVariable("CODEX_HOME", codexHome);
        }

        public void Dispose() { Environment.SetEnvironmentVariable("CODEX_HOME", null); }

        /// <summary>
        /// Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        /// child. A nonzero exit fails the test.
        /// </summary>
        private static string Codex(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(CodexInstaller.FindCli(), arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        [Fact]
        public void InstallAddsBridgeOnce()
        {
            // Install runs twice. The first run adds an entry whose command is the installed
            // executable with the single argument stdio. The second run must find that entry and
            // report it as already configured.
            State.Store(State.Config("http://127.0.0.1:9/"));
            State.InstallExe();
            Assert.StartsWith("已将 remote_workspace 添加到 Codex。", CodexInstaller.Install());
            var transport = (Dictionary<string, object>)Json.Parse(Codex("mcp get remote_workspace --json"))["transport"];
            Assert.Equal(Platform.ExecutablePath, transport["command"]);
            Assert.Equal(new object[] { "stdio" }, transport["args"]);
            Assert.StartsWith("Codex 已配置此桥。", CodexInstaller.Install());
        }

        [Fact]
        public void InstallLeavesForeignEntryAndNeedsBinding()
        {
            // With no stored binding Install refuses first. Then an entry of the same name that
            // points at another program is added through the CLI, and Install must refuse it and
            // leave config.toml unchanged byte for byte.
            Assert.Contains("尚未配置桥", Assert.Throws<InvalidOperationException>(() => CodexInstaller.Install()).Message);
            State.Store(State.Config("http://127.0.0.1:9/"));
            State.InstallExe();
            Codex("mcp add remote_workspace -- /usr/bin/other stdio");
            byte[] before = File.ReadAllBytes(Path.Combine(codexHome, "config.toml"));
            Assert.Contains("无法确认属于此桥", Assert.Throws<InvalidOperationException>(() => CodexInstaller.Install()).Message);
            Assert.Equal(before, File.ReadAllBytes(Path.Combine(codexHome, "config.toml")));
        }
    }
}
