/*
 * End-to-end tests of the tool layer. Each test starts its own stub server, binds to it, and
 * drives McpServer through the Mcp helper with JSON-RPC requests. The tests cover the tool list,
 * command runs with idempotency keys, job polling and cancellation, a submission to a socket that
 * never answers, an unbound bridge, and refused arguments and paths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RemoteWorkspaceBridge;
using Xunit;

namespace Tests
{
    public class McpTests : IDisposable
    {
        private readonly Stub stub = new Stub();
        private readonly BridgeConfig config;
        /// <summary>
        /// The stub reports this host's name as its only target, and the run tests use it as
        /// target_id.
        /// </summary>
        private readonly string target = Dns.GetHostName();

        public McpTests() { config = stub.Bind(); }

        /// <summary>
        /// JobWait is a static value shared by every test, so it is reset after each one.
        /// </summary>
        public void Dispose() { Tools.JobWait = TimeSpan.FromSeconds(20); stub.Dispose(); }

        [Fact]
        public void InitializeAndListTools()
        {
            using (var mcp = new Mcp(config))
            {
                Assert.Equal("2025-06-18", mcp.Open()["protocolVersion"]);
                var tools = ((object[])mcp.Request(2, "tools/list", null)["tools"]).Cast<Dictionary<string, object>>();
                // The names must come back in the order Tools.List builds them.
                Assert.Equal(new[] { "list_targets", "run_command", "get_job", "cancel_job", "upload_file", "download_file" }, tools.Select(tool => tool["name"]));
            }
        }

        [Fact]
        public void RunCommandOnListedTargetReturnsOutputAndReusesKey()
        {
            using (var mcp = new Mcp(config))
            {
                mcp.Open();
                var listed = (object[])mcp.Tool(2, "list_targets", new { })["targets"];
                string id = (string)((Dictionary<string, object>)listed.Single())["target_id"];
                Assert.Equal(target, id);
                // The command prints its line and exits 3 well inside the default wait, so the
                // first reply is already final.
                var job = mcp.Tool(3, "run_command", new { target_id = id, command = "echo hello; exit 3", idempotency_key = "k1" });
                Assert.Equal("exited", job["status"]);
                Assert.Equal(3, job["exit_code"]);
                Assert.Equal("hello\n", job["output"]);
                // Resubmitting with key k1 gives the same job id. Leaving the key out returns a
                // generated key of 32 characters, the length of a Guid in N format.
                Assert.Equal(job["job_id"], mcp.Tool(4, "run_command", new { target_id = id, command = "echo hello; exit 3", idempotency_key = "k1" })["job_id"]);
                Assert.Equal(32, ((string)mcp.Tool(5, "run_command", new { target_id = id, command = "true" })["idempotency_key"]).Length);
            }
        }

        [Fact]
        public void GetJobAndCancelJobOnLongCommand()
        {
            // A one-second wait makes run_command return while sleep 30 is still running, so
            // get_job sees running before the cancel.
            Tools.JobWait = TimeSpan.FromSeconds(1);
            using (var mcp = new Mcp(config))
            {
                mcp.Open();
                string job = (string)mcp.Tool(2, "run_command", new { target_id = target, command = "sleep 30" })["job_id"];
                Assert.Equal("running", mcp.Tool(3, "get_job", new { job_id = job })["status"]);
                Assert.Equal("cancelled", mcp.Tool(4, "cancel_job", new { job_id = job })["status"]);
                Assert.Equal("cancelled", mcp.Tool(5, "get_job", new { job_id = job })["status"]);
            }
        }

        [Fact]
        public void CancelledNotificationStopsTheWait()
        {
            using (var mcp = new Mcp(config))
            {
                mcp.Open();
                // Post does not wait for a reply, so the call is still polling when the
                // notification for request 2 arrives a second later. The reply is then an error
                // result marked cancelled rather than the job.
                mcp.Post(2, "tools/call", new { name = "run_command", arguments = new { target_id = target, command = "sleep 20", idempotency_key = "long" } });
                System.Threading.Thread.Sleep(1000);
                mcp.Notify("notifications/cancelled", new { requestId = 2 });
                var result = mcp.Reply(2);
                Assert.Equal(true, result["isError"]);
                Assert.Equal("cancelled", ((Dictionary<string, object>)result["structuredContent"])["error"]);
            }
        }

        [Fact]
        public void UnansweredSubmissionIsUnconfirmedWithItsKey()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The listener accepts one connection, reads part of the request and closes it without
            // answering. RunCommand sees this as a transport failure after the submission may
            // already have been sent.
            Task.Run(() => { using (var client = listener.AcceptTcpClient()) { client.GetStream().Read(new byte[4096], 0, 4096); } });
            using (var mcp = new Mcp(State.Config("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/")))
            {
                mcp.Open();
                var failure = mcp.Tool(2, "run_command", new { target_id = target, command = "echo once", idempotency_key = "k2" }, true);
                listener.Stop();
                // The error result holds the submission with the caller's key and command, ready
                // to be sent again.
                Assert.Equal("submission_unconfirmed", failure["error"]);
                var submission = (Dictionary<string, object>)failure["submission"];
                Assert.Equal("k2", submission["idempotency_key"]);
                Assert.Equal("echo once", submission["command"]);
            }
        }

        [Fact]
        public void NoBindingGivesErrorResult()
        {
            // A null config means the bridge is unbound. Tools then return an error result instead
            // of ending the session.
            using (var mcp = new Mcp(null))
            {
                mcp.Open();
                Assert.Contains("尚未配置桥", (string)mcp.Tool(2, "list_targets", new { }, true)["message"]);
            }
        }

        // FileGuard takes only drive-letter paths (shared/NOTES.md), so under Mono every local
        // path is refused; these are the refusals that hold on Windows too.
        [Fact]
        public void BadArgumentsAndLocalPathsAreRefused()
        {
            File.WriteAllText(Path.Combine(stub.Folder, "remote.txt"), "remote");
            using (var mcp = new Mcp(config))
            {
                mcp.Open();
                // Arg refuses the missing command before any request, and the message names the
                // argument.
                Assert.Contains("command", (string)mcp.Tool(2, "run_command", new { target_id = target }, true)["message"]);
                Assert.Contains("绝对路径", (string)mcp.Tool(3, "upload_file", new { target_id = target, local_path = "notes.txt", remote_path = "notes.txt" }, true)["message"]);
                // remote.txt exists in the stub folder, so the download request succeeds and the
                // refusal comes from the local path check that runs after it.
                Assert.Contains("绝对路径", (string)mcp.Tool(4, "download_file", new { target_id = target, remote_path = "remote.txt", local_path = @"\\server\share\remote.txt" }, true)["message"]);
            }
        }
    }
}
