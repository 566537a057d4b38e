/*
 * A Windows Forms window that reads the local setup state when it is first shown and then lets the
 * user update an existing binding, pair with a one-time code, install into Codex, or copy a
 * configuration snippet. Shown starts RunInspect, which runs SetupWorkflow.Inspect on a worker
 * thread and hands the result to ApplyState. ApplyState stores the result in setupState and calls
 * SetBusy, which sets the text, visibility and enabled state of the pair, install and recovery
 * buttons and the input boxes from setupState, busy and rebindMode. Each long operation sets busy
 * before it awaits and clears it in finally, so the other handlers return early and closing the
 * window is refused meanwhile. Every caught exception is passed through SafeError before it is
 * shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace RemoteWorkspaceBridge
{
    public sealed class SetupForm : Form
    {
        private readonly TextBox server;
        private readonly TextBox pairing;
        private readonly TextBox snippet;
        private readonly Label status;
        private readonly Label pairingLabel;
        private readonly Label versionLabel;
        private readonly Button pairButton;
        private readonly Button installButton;
        private readonly Button copyButton;
        private readonly Button recoveryButton;
        /// <summary>
        /// Null until the first Inspect returns; SetBusy treats null as no mode, which keeps
        /// pairing and installing disabled.
        /// </summary>
        private SetupState setupState;
        /// <summary>
        /// True while a worker task runs; the click handlers and FormClosing check it so operations
        /// never overlap.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when the user asks to re-pair over an existing binding; it turns the pair button
        /// into a registration action and disables install. ApplyState always resets it.
        /// </summary>
        private bool rebindMode;

        public SetupForm()
        {
            server = new TextBox();
            pairing = new TextBox();
            snippet = new TextBox();
            status = new Label();
            pairingLabel = Label("一次性 Codex 桥配对码", 9F, true);
            versionLabel = Label("正在检查安装状态…", 8F, false);
            pairButton = new Button();
            installButton = new Button();
            copyButton = new Button();
            recoveryButton = new Button();

            Text = "远程工作台 · Codex 桥";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 660);
            MinimumSize = new Size(510, 620);
            BackColor = Color.FromArgb(247, 250, 249);
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;

            // The 13 rows match the 13 controls added below, one per row in order of addition.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 1,
                RowCount = 13,
                AutoScroll = true
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var title = Label("连接主控电脑上的 Codex", 17F, true);
            title.Margin = new Padding(0, 0, 0, 10);
            layout.Controls.Add(title);
            var guide = Label("自动识别首次安装与更新。已有绑定只需点击更新，无需配对码；首次使用时，在网页为本机启用主控权限并生成桥配对码。", 9F, false);
            guide.MaximumSize = new Size(580, 0);
            guide.Margin = new Padding(0, 0, 0, 18);
            layout.Controls.Add(guide);
            versionLabel.Margin = new Padding(0, 0, 0, 12);
            layout.Controls.Add(versionLabel);

            layout.Controls.Add(Label("服务器地址", 9F, true));
            server.Dock = DockStyle.Top; server.Text = "https://workspace.example/remote/";
            server.Margin = new Padding(0, 6, 0, 13);
            layout.Controls.Add(server);

            layout.Controls.Add(pairingLabel);
            // The one-time code is masked and capped at 128 characters.
            pairing.Dock = DockStyle.Top; pairing.UseSystemPasswordChar = true; pairing.MaxLength = 128;
            pairing.Margin = new Padding(0, 6, 0, 12);
            layout.Controls.Add(pairing);

            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 0, 0, 12) };
            ConfigureButton(pairButton, "配对并安装桥", true);
            ConfigureButton(installButton, "安装到 Codex", false);
            ConfigureButton(recoveryButton, "重新配对…", false);
            actions.Controls.Add(pairButton); actions.Controls.Add(installButton); actions.Controls.Add(recoveryButton);
            layout.Controls.Add(actions);

            status.AutoSize = true; status.MaximumSize = new Size(580, 0); status.ForeColor = Color.FromArgb(71, 104, 93);
            status.Margin = new Padding(0, 0, 0, 15);
            layout.Controls.Add(status);

            layout.Controls.Add(Label("手动配置（不包含凭据）", 10F, true));
            snippet.Multiline = true; snippet.ReadOnly = true; snippet.WordWrap = false;
            snippet.ScrollBars = ScrollBars.Both; snippet.Dock = DockStyle.Top; snippet.Height = 105;
            snippet.Font = new Font("Consolas", 9F); snippet.Text = Platform.TomlSnippet();
            snippet.Margin = new Padding(0, 7, 0, 10);
            layout.Controls.Add(snippet);

            var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0) };
            ConfigureButton(copyButton, "复制配置片段", false);
            tools.Controls.Add(copyButton);
            layout.Controls.Add(tools);

            var footer = Label("如果未找到 Codex CLI，可在完成配对后将此片段加入 Codex 配置。重新加载 MCP，必要时重启 Codex。此桥仅提供命令和文件工具。", 8F, false);
            footer.ForeColor = Color.FromArgb(117, 136, 129); footer.MaximumSize = new Size(580, 0);
            footer.Margin = new Padding(0, 14, 0, 0);
            layout.Controls.Add(footer);
            // Recomputes the wrap width of the three long labels: client width minus the 48 pixels
            // of horizontal padding minus 20, never below 240. For example, 640 gives 572, and 300
            // gives 232, which is raised to 240.
            layout.SizeChanged += (sender, e) =>
            {
                int width = Math.Max(240, layout.ClientSize.Width - layout.Padding.Horizontal - 20);
                guide.MaximumSize = new Size(width, 0);
                status.MaximumSize = new Size(width, 0);
                footer.MaximumSize = new Size(width, 0);
            };

            Controls.Add(layout);
            pairButton.Click += async (sender, e) => await Pair();
            installButton.Click += async (sender, e) => await Install();
            recoveryButton.Click += delegate
            {
                if (busy) return;
                // In rebind mode this button acts as cancel: it clears the code and reapplies the
                // stored state, and ApplyState turns rebindMode off.
                if (rebindMode)
                {
                    rebindMode = false; pairing.Clear(); ApplyState(setupState); return;
                }
                // Any answer other than OK leaves the mode unchanged.
                if (MessageBox.Show(this, "普通更新无需重新配对。只有原绑定已失效、配置需要恢复或你确实要更换绑定时才继续。原配置会备份，重新配对成功后将使用新凭据。", "主动重新配对", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                // SetBusy(false) is called only to redraw the controls in registration layout with
                // the code box visible.
                rebindMode = true; pairing.Clear(); SetBusy(false);
                ShowStatus("已选择重新配对，请输入新的桥配对码。取消可返回更新模式。", false);
                pairing.Focus();
            };
            copyButton.Click += delegate
            {
                // Clipboard access can throw, so the error points the user to the read-only text
                // box.
                try { Clipboard.SetText(Platform.TomlSnippet()); ShowStatus("已复制不含凭据的配置片段。", false); }
                catch (Exception) { ShowStatus("无法访问剪贴板，请在文本框中手动复制。", true); }
            };
            // Closing is refused while a worker task is still running.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (busy) { e.Cancel = true; ShowStatus("操作仍在进行，请等待结果后关闭。", false); }
            };
            // Inspect runs after the window is shown, so the window appears before the check
            // finishes.
            Shown += async (sender, e) => await RunInspect();
            // With setupState still null, this leaves the pair and install buttons disabled, the
            // code box hidden and the server box read-only until RunInspect applies a state.
            SetBusy(true);
        }

        /// <summary>
        /// A static factory named after the Label type; every text label in the form is built
        /// through it with the same colour and zero margin.
        /// </summary>
        private static Label Label(string text, float size, bool bold)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = Color.FromArgb(30, 66, 56), Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0) };
        }

        private static void ConfigureButton(Button button, string text, bool primary)
        {
            button.Text = text; button.AutoSize = true; button.Padding = new Padding(12, 5, 12, 5);
            button.Margin = new Padding(0, 0, 10, 0); button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(192, 214, 204);
            button.BackColor = primary ? Color.FromArgb(12, 122, 112) : Color.White;
            button.ForeColor = primary ? Color.White : Color.FromArgb(47, 88, 71);
        }

        /// <summary>
        /// Derives all control states from setupState, rebindMode and the given busy flag. Update
        /// mode, idle, not rebinding: pair shows the update text, pair and install are enabled, the
        /// server box is read-only and the code box is hidden. First pairing: pair is enabled,
        /// install is disabled, the server box is editable and the code box is shown.
        /// RepairRequired without rebinding: pair is disabled and the recovery button is the only
        /// way forward.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            bool update = setupState != null && setupState.Mode == SetupMode.Update;
            bool registration = setupState != null && (setupState.Mode == SetupMode.FirstPairing || rebindMode);
            pairButton.Text = update && !rebindMode ? "更新 / 修复桥" : setupState != null && setupState.Mode == SetupMode.RepairRequired && !rebindMode ? "绑定待修复" : "配对并安装桥";
            pairButton.Enabled = !value && (update || registration); installButton.Enabled = !value && update && !rebindMode;
            server.ReadOnly = !registration; server.Enabled = !value;
            pairing.Visible = pairingLabel.Visible = registration; pairing.Enabled = !value && registration;
            recoveryButton.Visible = setupState != null && setupState.Mode != SetupMode.FirstPairing;
            recoveryButton.Enabled = !value; recoveryButton.Text = rebindMode ? "取消重新配对" : "重新配对…";
            UseWaitCursor = value;
        }

        /// <summary>
        /// Also overwrites the server box with the saved configuration URL when one exists. It
        /// calls SetBusy(busy) to refresh the layout without changing the busy flag.
        /// </summary>
        private void ApplyState(SetupState value)
        {
            setupState = value; rebindMode = false;
            if (value.Config != null) server.Text = value.Config.ServerUrl;
            // In Update mode an empty installed version is shown as the program needing repair.
            versionLabel.Text = "安装包版本 " + Platform.Version + " · " + (value.Mode == SetupMode.Update ? "已安装 " + (String.IsNullOrEmpty(value.InstalledVersion) ? "程序待修复" : value.InstalledVersion) : value.Mode == SetupMode.FirstPairing ? "首次绑定" : "绑定需要检查");
            ShowStatus(value.Detail, value.Mode == SetupMode.RepairRequired);
            SetBusy(busy);
        }

        private void ShowStatus(string text, bool error)
        {
            status.Text = text;
            status.ForeColor = error ? Color.FromArgb(166, 68, 63) : Color.FromArgb(71, 104, 93);
        }

        private async Task RunInspect()
        {
            SetBusy(true);
            try
            {
                // The workflow runs off the UI thread. The await resumes on the UI thread, so
                // ApplyState can touch the controls.
                SetupState result = await Task.Run(delegate { return SetupWorkflow.Inspect(); });
                ApplyState(result);
            }
            catch (Exception error) { ShowStatus(SafeError(error, null), true); }
            finally { SetBusy(false); }
        }

        private async Task Pair()
        {
            if (busy) return;
            // The update path ignores both the code box and the server box and keeps the existing
            // binding.
            if (setupState != null && setupState.Mode == SetupMode.Update && !rebindMode)
            {
                SetBusy(true); ShowStatus("正在更新桥程序，保留已有绑定…", false);
                try
                {
                    await Task.Run(delegate { SetupWorkflow.Update(); });
                    // The state is inspected again so the version label reflects what was just
                    // installed.
                    SetupState updated = await Task.Run(delegate { return SetupWorkflow.Inspect(); });
                    ApplyState(updated);
                    // This replaces the Detail status that ApplyState has just shown.
                    ShowStatus("更新 / 修复完成，原绑定已保留，无需配对。重新加载 Codex 的 MCP 后使用新版。", false);
                }
                catch (Exception error) { ShowStatus(SafeError(error, null), true); }
                finally { SetBusy(false); }
                return;
            }
            // Only an empty code is rejected here; the address is passed on as typed, trimmed.
            string address = server.Text.Trim(); string code = pairing.Text.Trim();
            if (code.Length == 0) { ShowStatus("请输入一次性 Codex 桥配对码。", true); pairing.Focus(); return; }
            SetBusy(true); ShowStatus("正在验证主控身份并配对…", false);
            try
            {
                // rebindMode is read inside the worker delegate; it cannot change meanwhile
                // because the recovery handler returns while busy.
                await Task.Run(delegate { SetupWorkflow.Pair(address, code, rebindMode); });
                // The code is cleared only on success; on failure it stays in the box and is
                // passed to SafeError so it is masked in the message.
                pairing.Clear();
                SetupState state = await Task.Run(delegate { return SetupWorkflow.Inspect(); });
                ApplyState(state);
                ShowStatus("配对成功。桥已安装到当前 Windows 用户目录。点击“安装到 Codex”完成连接。", false);
            }
            catch (Exception error) { ShowStatus(SafeError(error, code), true); }
            finally { SetBusy(false); }
        }

        private async Task Install()
        {
            if (busy) return;
            SetBusy(true); ShowStatus("正在检查现有 Codex 配置并安装…", false);
            try
            {
                // The installer returns the text shown to the user as a normal status.
                string result = await Task.Run(delegate { return CodexInstaller.Install(); });
                ShowStatus(result, false);
            }
            catch (Exception error) { ShowStatus(SafeError(error, null), true); }
            finally { SetBusy(false); }
        }

        private static string SafeError(Exception error, string code)
        {
            // For a RelayException its Detail is used instead of Message; a null detail falls back
            // to a generic retry message.
            RelayException relay = error as RelayException;
            string detail = relay == null ? error.Message : relay.Detail;
            if (detail == null) detail = "操作未完成，请检查配置后重试。";
            // Masks the pairing code, then any token matching the rwbridge_ pattern, then flattens
            // line breaks and cuts the text to 800 characters. For example, "bad ABC1\nretry" with
            // code ABC1 becomes "bad [配对码已隐藏] retry".
            if (!String.IsNullOrEmpty(code)) detail = detail.Replace(code, "[配对码已隐藏]");
            detail = System.Text.RegularExpressions.Regex.Replace(detail, "rwbridge_[A-Za-z0-9_-]+", "[凭据已隐藏]");
            detail = detail.Replace("\r", " ").Replace("\n", " ");
            return detail.Length <= 800 ? detail : detail.Substring(0, 800);
        }
    }
}
