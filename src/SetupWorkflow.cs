using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;

namespace RemoteWorkspaceBridge
{
    public enum SetupMode { FirstPairing, Update, RepairRequired }

    public sealed class SetupState
    {
        public SetupMode Mode;
        public BridgeConfig Config;
        public string InstalledVersion;
        public string Detail;
    }

    public static class SetupWorkflow
    {
        /// <summary>
        /// Reads the stored state without changing it: an unreadable, foreign or incomplete config
        /// is reported for repair and kept as it is.
        /// </summary>
        public static SetupState Inspect()
        {
            BridgeConfig config;
            try { config = Platform.LoadConfig(); }
            catch (Exception error) { return new SetupState { Mode = SetupMode.RepairRequired, Detail = error.Message }; }
            if (config == null)
            {
                return new SetupState { Mode = SetupMode.FirstPairing, Detail = "本机尚未绑定。请在网页生成桥配对码后完成首次配对。" };
            }
            return new SetupState { Mode = SetupMode.Update, Config = config, InstalledVersion = InstalledVersion(), Detail = "已绑定 " + config.ServerUrl + "。更新桥程序无需配对码。" };
        }

        /// <summary>
        /// Empty when the installed exe is missing or unreadable, which the form shows as a program
        /// that needs repair.
        /// </summary>
        private static string InstalledVersion()
        {
            try { return AssemblyName.GetAssemblyName(Platform.ExecutablePath).Version.ToString(3); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Keeps the binding and replaces only the program; no code and no server call.
        /// </summary>
        public static void Update()
        {
            Platform.ValidateMachine(Platform.LoadConfig());
            Platform.InstallBinary();
        }

        public static void Pair(string address, string code, bool rebind)
        {
            Uri server;
            if (!Uri.TryCreate(address, UriKind.Absolute, out server) || (server.Scheme != Uri.UriSchemeHttp && server.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException("服务器地址必须是完整的 http:// 或 https:// 网址。");
            }
            string machineId = Platform.MachineId();
            Dictionary<string, object> binding = RelayClient.Send(address, null, HttpMethod.Post, "bridge/pair", new { code, machine_id = machineId }, CancellationToken.None);
            var config = new BridgeConfig { ServerUrl = address, DeviceId = Json.String(binding, "device_id", null), Token = Json.String(binding, "token", null), MachineId = machineId };
            // The old config is copied beside itself before the new binding replaces it.
            if (rebind && Platform.ExistsChecked(Platform.ConfigPath))
            {
                File.Copy(Platform.ConfigPath, Platform.ConfigPath + ".backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8), false);
            }
            Platform.SaveConfig(config);
            Platform.InstallBinary();
        }
    }

    /// <summary>
    /// The server answered with an error; Detail is the server's own message.
    /// </summary>
    public sealed class RelayException : Exception
    {
        public RelayException(int statusCode, string detail) : base("服务器返回 HTTP " + statusCode + "：" + detail)
        {
            StatusCode = statusCode;
            Detail = detail;
        }

        public int StatusCode { get; private set; }
        public string Detail { get; private set; }
    }

    /// <summary>
    /// The one HTTP client of the remote-workspace server, shared by pairing and the MCP tools.
    /// </summary>
    public static class RelayClient
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Sends body as JSON to the path under serverUrl, with the token when there is one, and
        /// returns the answer's JSON object. A non-2xx answer throws RelayException; the client's
        /// own time-out throws TimeoutException, so only the caller's token reads as cancellation.
        /// </summary>
        public static Dictionary<string, object> Send(string serverUrl, string token, HttpMethod method, string path, object body, CancellationToken cancellation)
        {
            using (var request = new HttpRequestMessage(method, serverUrl.TrimEnd('/') + "/" + path))
            {
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null) request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                int status; string text;
                try
                {
                    using (var response = http.SendAsync(request, cancellation).GetAwaiter().GetResult())
                    {
                        status = (int)response.StatusCode;
                        text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    throw new TimeoutException("服务器在 30 秒内没有响应。");
                }
                if (status < 200 || status > 299)
                {
                    Dictionary<string, object> error = null;
                    try { error = Json.Parse(text); } catch (Exception) { }
                    throw new RelayException(status, Json.String(error, "error", text));
                }
                return Json.Parse(text);
            }
        }
    }
}
