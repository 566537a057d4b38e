/*
 * Tests SetupWorkflow, Program.Main and SetupForm against state built with the Harness helpers,
 * starting from an empty state folder each time. Steps that reach SaveConfig or InstallBinary are
 * expected to end in NotImplementedException under Mono. Those tests check what happens before
 * that point: the backup, the used-up pairing code and the binding check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RemoteWorkspaceBridge;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
        public SetupTests() { State.Reset(); }

        [Fact]
        public void InspectTellsFirstPairingUpdateAndRepair()
        {
            // Inspect is taken through three states in turn: no state, a stored binding with no
            // installed executable (empty version), and a config.dat of three arbitrary bytes.
            Assert.Equal(SetupMode.FirstPairing, SetupWorkflow.Inspect().Mode);

            State.Store(State.Config("http://127.0.0.1:9/"));
            var bound = SetupWorkflow.Inspect();
            Assert.Equal(SetupMode.Update, bound.Mode);
            Assert.Equal("http://127.0.0.1:9/", bound.Config.ServerUrl);
            Assert.Equal("", bound.InstalledVersion);
            State.InstallExe();
            Assert.Equal("0.5.0", SetupWorkflow.Inspect().InstalledVersion);

            File.WriteAllBytes(Platform.ConfigPath, new byte[] { 1, 2, 3 });
            var broken = SetupWorkflow.Inspect();
            Assert.Equal(SetupMode.RepairRequired, broken.Mode);
            Assert.False(string.IsNullOrEmpty(broken.Detail));
            // Inspect must report the broken config as needing repair without rewriting or
            // deleting the file.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Platform.ConfigPath));
        }

        [Fact]
        public void PairRefusesBadAddressAndWrongCode()
        {
            using (var stub = new Stub())
            {
                // An ftp address fails with ArgumentException. A wrong code is rejected by the
                // server with 403 and its detail text.
                Assert.Throws<ArgumentException>(() => SetupWorkflow.Pair("ftp://127.0.0.1/", stub.Code, false));
                var refused = Assert.Throws<RelayException>(() => SetupWorkflow.Pair(stub.Url, "wrong", false));
                Assert.Equal(403, refused.StatusCode);
                Assert.Equal("配对码无效或已使用。", refused.Detail);
            }
        }

        // On Windows SaveConfig and InstallBinary finish the job; under Mono SecureDirectory's
        // WindowsIdentity.GetCurrent().User throws NotImplementedException.
        [Fact]
        public void RebindBacksUpAndConsumesCodeUpToSaveConfig()
        {
            State.Store(State.Config("http://127.0.0.1:9/"));
            byte[] old = File.ReadAllBytes(Platform.ConfigPath);
            using (var stub = new Stub())
            {
                Assert.Throws<NotImplementedException>(() => SetupWorkflow.Pair(stub.Url, stub.Code, true));
                // Rebinding leaves exactly one backup, and its bytes equal the old config.dat, so
                // the backup was made before the save failed.
                string backup = Directory.GetFiles(Platform.StateRoot, "config.dat.backup-*").Single();
                Assert.Equal(old, File.ReadAllBytes(backup));
                // The first attempt used up the code even though the save failed, so trying it
                // again is refused with 403.
                Assert.Equal(403, Assert.Throws<RelayException>(() => SetupWorkflow.Pair(stub.Url, stub.Code, true)).StatusCode);
            }
        }

        [Fact]
        public void UpdateNeedsBindingThenInstalls()
        {
            // Update refuses while there is no binding. With a binding it continues until the
            // Windows-only step throws.
            Assert.Contains("尚未配置桥", Assert.Throws<InvalidOperationException>(() => SetupWorkflow.Update()).Message);
            State.Store(State.Config("http://127.0.0.1:9/"));
            Assert.Throws<NotImplementedException>(() => SetupWorkflow.Update());
        }

        [Fact]
        public void OtherArgumentsPrintUsage()
        {
            // A known mode followed by an extra argument is not accepted, and Main returns 2.
            Assert.Equal(2, Program.Main(new[] { "stdio", "extra" }));
        }

        [Fact]
        public void WindowShowsInspectedStateAndCopiesSnippet()
        {
            State.Store(State.Config("http://127.0.0.1:9/"));
            State.InstallExe();
            string version = null, address = null, clipboard = null;
            // The form runs on its own STA thread because Windows Forms and the clipboard need a
            // single-threaded apartment. A timer checks every 100 ms and acts only once the first
            // button is enabled, which the test takes to mean the inspected state has been loaded.
            var thread = new Thread(() =>
            {
                var form = new SetupForm();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    var pair = Find<Button>(form).First();
                    if (!pair.Enabled) return;
                    timer.Stop();
                    version = Find<Label>(form).First(label => label.Text.StartsWith("安装包版本")).Text;
                    address = Find<TextBox>(form).First().Text;
                    // Reading the clipboard right after the click, on the same thread, checks that
                    // the copied text equals Platform.TomlSnippet. Closing the form ends
                    // Application.Run, so the join can succeed.
                    Find<Button>(form).First(button => button.Text == "复制配置片段").PerformClick();
                    clipboard = Clipboard.GetText();
                    form.Close();
                };
                timer.Start();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000));
            Assert.Equal("安装包版本 0.5.0 · 已安装 0.5.0", version);
            Assert.Equal("http://127.0.0.1:9/", address);
            Assert.Equal(Platform.TomlSnippet(), clipboard);
        }

        private static IEnumerable<T> Find<T>(Control parent) where T : Control
        {
            // Depth-first search that yields a control before its children, so First returns the
            // earliest match in control order.
            foreach (Control child in parent.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (var inner in Find<T>(child)) yield return inner;
            }
        }
    }
}
