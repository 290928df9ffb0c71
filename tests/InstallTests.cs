using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
/// <summary>
/// Every install job, run through InstallerForm in a message loop against the ReleaseServer stand-in.
/// </summary>
public class InstallTests
{
    const string Operations = "工某运维端.exe";
    internal static readonly string[] Setup = { "setup.exe" };
    internal static string Nested(string root) { return Path.Combine(root, "veldaro-windows-client-acceptance", "online-bootstrap", "install"); }
    [Fact]
    public void UserInteractiveHandsOffToSetupAndMirrorsItsExitCode()
    {
        using (var release = new Release("user", null, Setup))
        {
            var root = Path.Combine(release.folder, "accept");
            var config = release.Config("user", root, "setup.exe"); config.acceptanceDebugPort = 9222;
            var code = Ui.Run(() => new InstallerForm(config, false), form => { Ui.Find<CheckBox>(form).Checked = false; Ui.Find<BrandButton>(form).PerformClick(); });
            Assert.Equal(0, code);
            Assert.Equal("setup.exe --install-on-ready --install-dir=" + Nested(root) + " --no-desktop-shortcut --acceptance-profile=online-bootstrap --acceptance-root=" + root + " --remote-debugging-port=9222",
                File.ReadAllText(Path.Combine(Nested(root), "starts.log")).Trim());
        }
    }
    [Fact]
    public void UserAutomaticRunsSetupSilentlySendsTheTicketAndRecordsTheResult()
    {
        using (var release = new Release("user", "ticket-1", Setup))
        {
            var root = Path.Combine(release.folder, "accept");
            var config = release.Config("user", root, "setup.exe"); config.ticket = "ticket-1";
            Assert.Equal(0, Ui.Run(() => new InstallerForm(config, true)));
            Assert.Equal("setup.exe --silent --acceptance-profile=online-bootstrap --acceptance-root=" + root + " --install-dir=" + Nested(root),
                File.ReadAllText(Path.Combine(Nested(root), "starts.log")).Trim());
            var result = Release.Result(root); var cache = InstallerStorage.CacheDirectory(Nested(root), "user", "1.4.2", config.sha256);
            Assert.Equal(true, result["passed"]); Assert.Null(result["error"]); Assert.Equal(Nested(root), result["installDirectory"]);
            Assert.Equal(cache, result["cacheDirectory"]); Assert.Equal(Path.Combine(cache, "tmp"), result["temporaryDirectory"]);
            Assert.False(Directory.Exists(cache));
            Assert.Contains("GET /manifest  200", release.Requests);
        }
    }
    [Fact]
    public void OperationsInstallsThenUpgradesInPlaceAndDoneClosesTheWindow()
    {
        using (var release = new Release("operations", null, new[] { Operations }, "lib/data.txt"))
        {
            var root = Path.Combine(release.folder, "accept");
            var config = release.Config("operations", root, Operations);
            string label = null;
            Assert.Equal(0, Ui.Run(() => new InstallerForm(config, false), async form => { var action = Ui.Find<BrandButton>(form); await form.Install(); label = action.Text; action.PerformClick(); }));
            Assert.Equal("完成", label);
            Assert.Equal("1.4.2", File.ReadAllText(Path.Combine(root, ".veldaro-operations")));
            Assert.True(File.Exists(Path.Combine(root, "卸载工某运维端.exe")) && File.Exists(Path.Combine(root, Operations)) && File.Exists(Path.Combine(root, "lib", "data.txt")));
            File.WriteAllText(Path.Combine(root, "old.txt"), "");
            Assert.Equal(0, Ui.Run(() => new InstallerForm(config, true)));
            Assert.False(File.Exists(Path.Combine(root, "old.txt")));
            Assert.True(File.Exists(Path.Combine(root, ".veldaro-operations")));
            Assert.Equal(new[] { root }, Directory.GetDirectories(release.folder));
        }
    }
    [Fact]
    public void UninstallRemovesTheRegisteredFolderAndKey()
    {
        using (var release = new Release("operations", null, new[] { Operations }))
        {
            var root = Path.Combine(release.folder, "accept");
            Assert.Equal(0, Ui.Run(() => new InstallerForm(release.Config("operations", root, Operations), true)));
            using (var registered = Registry.CurrentUser.CreateSubKey(Release.OperationsKey)) registered.SetValue("InstallLocation", root);
            InstallerForm.UninstallOperations(Operations);
            Assert.False(Directory.Exists(root));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Release.OperationsKey));
            Assert.Equal("未找到已安装的工某运维端", Assert.Throws<Exception>(() => InstallerForm.UninstallOperations(Operations)).Message);
        }
    }
    [Fact]
    public void AFailureShowsRetryAndTheRetryReusesTheVerifiedArchive()
    {
        using (var release = new Release("operations", null, new[] { Operations }))
        {
            var root = Path.Combine(release.folder, "accept");
            Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "foreign.txt"), "");
            var config = release.Config("operations", root, Operations);
            Button action = null;
            Assert.Equal(1, Ui.Run(() => new InstallerForm(config, true), form => action = Ui.Find<BrandButton>(form)));
            Assert.Equal("重试", action.Text);
            Assert.Equal(false, Release.Result(root)["passed"]);
            Assert.Equal("安装目录包含其他文件，请先移走这些文件后重试", Release.Result(root)["error"]);
            File.Delete(Path.Combine(root, "foreign.txt"));
            // The service is gone: only the archive left in the cache can serve the retry.
            release.Stop();
            Assert.Equal(0, Ui.Run(() => new InstallerForm(config, true)));
            Assert.True(File.Exists(Path.Combine(root, Operations)));
        }
    }
    [Fact]
    public void ClosingTheWindowWhileDownloadingCancels()
    {
        using (var release = new Release("user", null, Setup))
        {
            Label status = null;
            var config = release.Config("user", Path.Combine(release.folder, "accept"), "setup.exe");
            Assert.Equal(2, Ui.Run(() => new InstallerForm(config, false), form => { status = form.Controls.OfType<Label>().First(l => l.Text == ""); Ui.Find<BrandButton>(form).PerformClick(); form.Close(); }));
            Assert.Equal("安装已取消", status.Text);
        }
    }
}
