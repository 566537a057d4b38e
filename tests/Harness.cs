/*
 * Shared helpers for the tests. State prepares the stored bridge state under the test HOME, Stub
 * runs the Python stub server and pairs with it, and Mcp runs McpServer.Run on a background thread
 * behind queue-backed reader and writer objects. A test usually resets State, starts a Stub, calls
 * Bind to get a config, then opens an Mcp over that config and exchanges JSON-RPC lines with it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RemoteWorkspaceBridge;
using Xunit;

// HOME, the state folder and the stand-in's one-time code are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stored state under the test HOME that tests/run sets.
    /// </summary>
    static class State
    {
        public static void Reset()
        {
            // Deletes the whole state root recursively, and does nothing when it does not exist.
            if (Directory.Exists(Platform.StateRoot)) Directory.Delete(Platform.StateRoot, true);
        }

        /// <summary>
        /// Writes config.dat as Platform.SaveConfig does, without its Windows-only ACL step.
        /// </summary>
        public static void Store(BridgeConfig config)
        {
            Directory.CreateDirectory(Platform.StateRoot);
            // SetupTests reads this file back through SetupWorkflow.Inspect, so the entropy bytes
            // and the CurrentUser scope must match the way the bridge itself reads config.dat.
            File.WriteAllBytes(Platform.ConfigPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(config)),
                Encoding.UTF8.GetBytes("RemoteWorkspaceBridge.config.v1"), DataProtectionScope.CurrentUser));
        }

        public static void InstallExe()
        {
            Directory.CreateDirectory(Platform.BinDirectory);
            // The loaded bridge assembly overwrites any earlier file at ExecutablePath, which is
            // why the tests expect the installed version to equal the packaged one.
            File.Copy(typeof(Platform).Assembly.Location, Platform.ExecutablePath, true);
        }

        public static BridgeConfig Config(string serverUrl)
        {
            // MachineId comes from this machine, so the config matches where the test runs. The
            // device id and token are fixed test values.
            return new BridgeConfig { ServerUrl = serverUrl, DeviceId = "device", Token = "rwbridge_test", MachineId = Platform.MachineId() };
        }

        public static string Root()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }

    /// <summary>
    /// The remote-workspace server's stand-in, stubs/server.py, on a free loopback port.
    /// </summary>
    sealed class Stub : IDisposable
    {
        public readonly string Url, Code, Folder;
        private readonly Process process;

        public Stub()
        {
            Folder = Path.Combine(Path.GetTempPath(), "stub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Port 0 lets the server take a free port. The folder is the server's second argument,
            // and tests put files there for download_file to fetch.
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(State.Root(), "stubs", "server.py") + "\" 0 \"" + Folder + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // The two reads set the start-up order the server must follow: the first line of
            // stdout is the base URL and the second is the code after the prefix "pairing code: ".
            // Each ReadLine blocks until that line is printed.
            Url = process.StandardOutput.ReadLine();
            Code = process.StandardOutput.ReadLine().Substring("pairing code: ".Length);
        }

        /// <summary>
        /// Pairs with the stand-in's code straight through the relay client, since SaveConfig
        /// stops under Mono.
        /// </summary>
        public BridgeConfig Bind()
        {
            // Pairing is sent with a null token, and the device_id and token from the reply become
            // the config. The code is used up by this call, which the rebind test depends on.
            var binding = RelayClient.Send(Url, null, HttpMethod.Post, "bridge/pair", new { code = Code, machine_id = Platform.MachineId() }, CancellationToken.None);
            return new BridgeConfig { ServerUrl = Url, DeviceId = Json.String(binding, "device_id", null), Token = Json.String(binding, "token", null), MachineId = Platform.MachineId() };
        }

        /// <summary>
        /// Kill is followed by WaitForExit, so the process has ended before the next test starts
        /// another one.
        /// </summary>
        public void Dispose() { process.Kill(); process.WaitForExit(); }
    }

    /// <summary>
    /// McpServer.Run on its own thread, fed and read line by line as Program joins it to stdio.
    /// </summary>
    sealed class Mcp : IDisposable
    {
        /// <summary>
        /// input feeds the server's reader and output collects each line the server writes. replies
        /// holds parsed replies by id until a test asks for them.
        /// </summary>
        private readonly BlockingCollection<string> input = new BlockingCollection<string>(), output = new BlockingCollection<string>();
        private readonly Dictionary<int, Dictionary<string, object>> replies = new Dictionary<int, Dictionary<string, object>>();
        private readonly Thread thread;

        public Mcp(BridgeConfig config)
        {
            // Run receives the config exactly as given, null included, so tests can cover the
            // unbound case.
            thread = new Thread(() => McpServer.Run(config, new Reader(input), new Writer(output)));
            thread.Start();
        }

        public Dictionary<string, object> Open()
        {
            // Open sends initialize with id 1 and then the initialized notification, so later
            // requests use ids from 2.
            var result = Request(1, "initialize", new { protocolVersion = "2025-06-18" });
            Notify("notifications/initialized", null);
            return result;
        }

        public void Notify(string method, object parameters) { input.Add(Json.Serialize(new { jsonrpc = "2.0", method, @params = parameters })); }

        public void Post(int id, string method, object parameters) { input.Add(Json.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters })); }

        public Dictionary<string, object> Request(int id, string method, object parameters) { Post(id, method, parameters); return Reply(id); }

        /// <summary>
        /// Replies come in any order; others are kept for their own Reply call.
        /// </summary>
        public Dictionary<string, object> Reply(int id)
        {
            string line;
            // Loops until the wanted id has been seen and buffers every other reply on the way.
            // Each wait is capped at 60 seconds and fails the test with the id in the message.
            // Only the result member is returned.
            while (!replies.ContainsKey(id))
            {
                Assert.True(output.TryTake(out line, 60000), "no reply to " + id);
                var message = Json.Parse(line);
                replies[(int)message["id"]] = message;
            }
            return (Dictionary<string, object>)replies[id]["result"];
        }

        /// <summary>
        /// A tools/call's structured content; isError is asserted as expected.
        /// </summary>
        public Dictionary<string, object> Tool(int id, string name, object arguments, bool error = false)
        {
            var result = Request(id, "tools/call", new { name, arguments });
            // isError is compared as an object, so the server must send a real boolean, not a
            // string.
            Assert.Equal(error, result["isError"]);
            return (Dictionary<string, object>)result["structuredContent"];
        }

        /// <summary>
        /// CompleteAdding makes the reader report end of input, which lets Run return. The join
        /// waits at most 10 seconds.
        /// </summary>
        public void Dispose() { input.CompleteAdding(); thread.Join(10000); }

        private sealed class Reader : TextReader
        {
            private readonly BlockingCollection<string> lines;
            private string line = "";
            private int at;

            public Reader(BlockingCollection<string> lines) { this.lines = lines; }

            /// <summary>
            /// TextReader's other read methods are built on Read, so this one override is enough:
            /// each queued string is served one character at a time with a newline added. TryTake
            /// with -1 blocks until a line arrives. It returns false only when adding is complete
            /// and the queue is empty, and that becomes -1 on this and every later call.
            /// </summary>
            public override int Read()
            {
                while (at >= line.Length)
                {
                    if (!lines.TryTake(out line, -1)) { line = ""; return -1; }
                    line += "\n"; at = 0;
                }
                return line[at++];
            }
        }

        private sealed class Writer : TextWriter
        {
            private readonly BlockingCollection<string> lines;

            public Writer(BlockingCollection<string> lines) { this.lines = lines; }

            public override Encoding Encoding { get { return Encoding.UTF8; } }

            /// <summary>
            /// Only WriteLine(string) is overridden, so each message must arrive in one such call.
            /// Other TextWriter writes reach the base class and are not queued.
            /// </summary>
            public override void WriteLine(string value) { lines.Add(value); }
        }
    }
}
