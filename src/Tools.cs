/*
 * Exposes six tools to an MCP client and turns each call into a request to the remote-workspace
 * server through RelayClient. List describes the tools and their string-only input schemas. Call
 * checks the machine, then sends the call either straight to the relay or to RunCommand, Upload or
 * Download, which check their arguments with Arg before any request. RunCommand submits a job and
 * polls it for up to JobWait, and raises ToolFailure with the submission when the server's
 * acceptance is unknown. The file tools move whole files as base64 and check each opened local
 * file again with FileGuard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace RemoteWorkspaceBridge
{
    /// <summary>
    /// A run_command submission whose outcome could not be confirmed; DataObject holds what a safe
    /// resubmission needs.
    /// </summary>
    public sealed class ToolFailure : Exception
    {
        /// <summary>
        /// The submission dictionary is kept as the payload, so a caller can hand the same target,
        /// command, cwd and idempotency_key back to the client.
        /// </summary>
        public ToolFailure(string message, object dataObject) : base(message) { DataObject = dataObject; }

        public object DataObject { get; private set; }
    }

    /// <summary>
    /// The MCP tools, each a call to the remote-workspace server. Called from several threads at
    /// once: it keeps no state between calls.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// How long run_command waits for its job before returning it as still running.
        /// </summary>
        public static TimeSpan JobWait = TimeSpan.FromSeconds(20);
        // Base64 of 12 MiB stays inside Json's 16 MiB cap.
        private const int MaxFileBytes = 12 * 1024 * 1024;

        /// <summary>
        /// Clients see the tools in the order of this array. Only names without a trailing "?"
        /// become required, so across all tools only target_id, command, job_id, local_path and
        /// remote_path are ever required.
        /// </summary>
        public static Dictionary<string, object>[] List()
        {
            return new[]
            {
                Tool("list_targets", "List the remote computers this bridge's device may operate.", Schema()),
                Tool("run_command", "Submit a shell command to a remote computer and wait a bounded time for it. Returns job_id, status, exit_code, output so far and the idempotency_key; poll get_job while it runs, and reuse the key to resubmit safely.",
                    Schema("target_id", "Target id from list_targets.", "command", "Command line to run.", "cwd?", "Working directory on the target.", "idempotency_key?", "Key that makes a resubmission return the same job; generated when omitted.")),
                Tool("get_job", "Get a job's status, exit code and output.", Schema("job_id", "Job id from run_command.")),
                Tool("cancel_job", "Cancel a remote job.", Schema("job_id", "Job id from run_command.")),
                Tool("upload_file", "Copy a local file to a remote computer.",
                    Schema("target_id", "Target id from list_targets.", "local_path", "Absolute path of the local file.", "remote_path", "Path on the target.", "idempotency_key?", "Key that makes a resubmission safe.")),
                Tool("download_file", "Copy a file from a remote computer to a local path.",
                    Schema("target_id", "Target id from list_targets.", "remote_path", "Path on the target.", "local_path", "Absolute local path to write."))
            };
        }

        private static Dictionary<string, object> Tool(string name, string description, Dictionary<string, object> inputSchema)
        {
            return McpServer.D("name", name, "description", description, "inputSchema", inputSchema);
        }

        /// <summary>
        /// Takes alternating names and descriptions of string properties; a name ending in "?" is
        /// optional.
        /// </summary>
        private static Dictionary<string, object> Schema(params string[] fields)
        {
            var properties = new Dictionary<string, object>();
            var required = new List<string>();
            // Walks the pairs two at a time. For ("cwd?", "Working directory on the target.") the
            // property is stored as cwd, and because TrimEnd changed the name it stays out of
            // required. With no arguments the schema has no properties and an empty required
            // array.
            for (int i = 0; i < fields.Length; i += 2)
            {
                string name = fields[i].TrimEnd('?');
                properties[name] = McpServer.D("type", "string", "description", fields[i + 1]);
                if (name == fields[i]) required.Add(name);
            }
            return McpServer.D("type", "object", "properties", properties, "required", required.ToArray());
        }

        /// <summary>
        /// Every tool, list_targets included, goes through Platform.ValidateMachine first, so
        /// anything it throws ends the call before a request is made. get_job and cancel_job differ
        /// only in the HTTP method and the /cancel suffix. An unknown name throws
        /// ArgumentException.
        /// </summary>
        public static object Call(BridgeConfig config, string name, Dictionary<string, object> arguments, CancellationToken cancellation)
        {
            Platform.ValidateMachine(config);
            switch (name)
            {
                case "list_targets": return Send(config, HttpMethod.Get, "bridge/targets", null, cancellation);
                case "run_command": return RunCommand(config, arguments, cancellation);
                case "get_job": return Send(config, HttpMethod.Get, JobPath(Arg(arguments, "job_id", true)), null, cancellation);
                case "cancel_job": return Send(config, HttpMethod.Post, JobPath(Arg(arguments, "job_id", true)) + "/cancel", null, cancellation);
                case "upload_file": return Upload(config, arguments, cancellation);
                case "download_file": return Download(config, arguments, cancellation);
                default: throw new ArgumentException("未知工具。");
            }
        }

        private static Dictionary<string, object> Send(BridgeConfig config, HttpMethod method, string path, object body, CancellationToken cancellation)
        {
            // All requests use the configured server URL and token, and RelayClient decides how
            // errors come back.
            return RelayClient.Send(config.ServerUrl, config.Token, method, path, body, cancellation);
        }

        /// <summary>
        /// Null when an optional argument is absent; a missing required one, or a value that is not
        /// a string, throws a readable error.
        /// </summary>
        private static string Arg(Dictionary<string, object> arguments, string name, bool required)
        {
            // Json.Get returns the raw value, so a number or boolean fails the string cast and is
            // refused like a missing value. An optional argument given as an empty string is
            // refused too, because only a null value takes the early return.
            object value = Json.Get(arguments, name);
            if (value == null && !required) return null;
            string text = value as string;
            if (string.IsNullOrEmpty(text)) throw new ArgumentException("参数 " + name + " 必须是非空字符串。");
            return text;
        }

        private static string JobPath(string jobId)
        {
            // Escaping keeps the id inside one path segment: an id of a/b becomes a%2Fb, so it
            // cannot point at a different route.
            return "bridge/jobs/" + Uri.EscapeDataString(jobId);
        }

        private static object RunCommand(BridgeConfig config, Dictionary<string, object> arguments, CancellationToken cancellation)
        {
            // A generated key is 32 hex digits with no dashes. It is fixed before the first
            // request, so a resubmission and the returned job both carry this same value.
            string key = Arg(arguments, "idempotency_key", false) ?? Guid.NewGuid().ToString("N");
            var submission = McpServer.D("target_id", Arg(arguments, "target_id", true), "command", Arg(arguments, "command", true), "cwd", Arg(arguments, "cwd", false), "idempotency_key", key);
            Dictionary<string, object> job;
            // Only failures after which the server may still hold the job are wrapped: a transport
            // error, a timeout, or a relay status of 500 or above, such as 503. A 4xx
            // RelayException or any other exception passes through unchanged, because the server
            // gave a definite answer.
            try { job = Send(config, HttpMethod.Post, "bridge/jobs", submission, cancellation); }
            catch (Exception error) when (error is HttpRequestException || error is TimeoutException || (error is RelayException && ((RelayException)error).StatusCode >= 500))
            {
                throw new ToolFailure("命令已发出，但无法确认服务器是否受理。请用同一 idempotency_key 重新提交，不会重复执行。", submission);
            }
            // The deadline counts from after the submission. With the default 20 seconds that
            // allows about 80 rounds of 250 ms, plus the time each poll request takes.
            DateTime deadline = DateTime.UtcNow + JobWait;
            while (Running(job) && DateTime.UtcNow < deadline)
            {
                // WaitOne returns early when the token is cancelled and the next line then throws,
                // so a cancellation is noticed within one round rather than after the whole wait.
                cancellation.WaitHandle.WaitOne(250);
                cancellation.ThrowIfCancellationRequested();
                // Each poll replaces job with the server's latest view. If the deadline passes
                // first, the caller gets the last status fetched, which may still be queued or
                // running.
                job = Send(config, HttpMethod.Get, JobPath(Json.String(job, "job_id", "")), null, cancellation);
            }
            // The key is added to the server's reply, so a client that left it out still learns
            // the generated value.
            job["idempotency_key"] = key;
            return job;
        }

        private static bool Running(Dictionary<string, object> job)
        {
            // Any status other than queued or running, including an empty or missing one, ends the
            // polling loop.
            string status = Json.String(job, "status", "");
            return status == "queued" || status == "running";
        }

        private static object Upload(BridgeConfig config, Dictionary<string, object> arguments, CancellationToken cancellation)
        {
            // All string arguments are checked before the local file is touched, so a bad target
            // or remote path fails without reading anything.
            string target = Arg(arguments, "target_id", true), remote = Arg(arguments, "remote_path", true);
            string key = Arg(arguments, "idempotency_key", false) ?? Guid.NewGuid().ToString("N");
            string local = FileGuard.Resolve(Arg(arguments, "local_path", true), false);
            var content = new MemoryStream();
            using (var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The opened file is checked again, so a link swapped in after Resolve is refused.
                FileGuard.VerifyHandle(stream.SafeFileHandle);
                // The size is checked on the open stream after VerifyHandle, so a file larger than
                // 12,582,912 bytes is refused before any of it is copied.
                if (stream.Length > MaxFileBytes) throw new InvalidOperationException("文件超过 12 MiB，无法通过桥传输。");
                stream.CopyTo(content);
            }
            return Send(config, HttpMethod.Post, "bridge/files/upload", McpServer.D("target_id", target, "remote_path", remote, "content_base64", Convert.ToBase64String(content.ToArray()), "idempotency_key", key), cancellation);
        }

        private static object Download(BridgeConfig config, Dictionary<string, object> arguments, CancellationToken cancellation)
        {
            string target = Arg(arguments, "target_id", true), remote = Arg(arguments, "remote_path", true), requested = Arg(arguments, "local_path", true);
            // The download is requested before the local path is resolved, so a refused local path
            // is only reported after the server has answered.
            var file = Send(config, HttpMethod.Post, "bridge/files/download", McpServer.D("target_id", target, "remote_path", remote), cancellation);
            byte[] content = Convert.FromBase64String(Json.String(file, "content_base64", ""));
            string local = FileGuard.Resolve(requested, true);
            // Opened without truncation, so a file that VerifyHandle refuses is left as it was.
            using (var stream = new FileStream(local, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                FileGuard.VerifyHandle(stream.SafeFileHandle);
                // The file is truncated only after the handle passes VerifyHandle. Flush(true)
                // asks the OS to write the bytes to disk before the handle closes.
                stream.SetLength(0);
                stream.Write(content, 0, content.Length);
                stream.Flush(true);
            }
            // The reply gives the path that FileGuard.Resolve returned rather than the text
            // requested, and size is the number of decoded bytes written.
            return McpServer.D("target_id", target, "remote_path", remote, "local_path", local, "size", content.Length);
        }
    }
}
