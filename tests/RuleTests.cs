using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
/// <summary>
/// The manifest, download and archive rules the install jobs rest on, each through an automatic
/// acceptance run that must fail with the rule's message.
/// </summary>
public class RuleTests
{
    static string Refusal(ReleaseConfig config)
    {
        Assert.Equal(1, Ui.Run(() => new InstallerForm(config, true)));
        return (string)Release.Result(config.acceptanceRoot)["error"];
    }
    [Fact]
    public void ManifestForAnotherReleaseAndPlainHttpOutsideAcceptanceAreRefused()
    {
        using (var release = new Release("user", null, InstallTests.Setup))
        {
            var config = release.Config("user", Path.Combine(release.folder, "accept"), "setup.exe"); config.version = "1.4.3";
            Assert.Equal("安装版本与发布清单不一致，请重新获取安装程序", Refusal(config));
            Assert.Equal(new[] { "GET /manifest  200" }, release.Requests);
            // Outside acceptance runs plain HTTP is refused before any request; the message is shown.
            config = release.Config("user", null, "setup.exe");
            var install = Path.Combine(release.folder, "install");
            using (var key = Registry.CurrentUser.CreateSubKey(Release.UserKey)) key.SetValue("InstallLocation", install);
            var dialogs = new List<string>();
            Assert.Equal(1, Ui.Run(() => new InstallerForm(config, true), null, dialogs));
            Assert.Equal(new[] { "工某安装" }, dialogs);
            Assert.Single(release.Requests);
        }
    }
    [Fact]
    public void HashMismatchDeletesTheFileWithoutRetryAndAPartialFileIsResumed()
    {
        using (var release = new Release("user", null, InstallTests.Setup))
        {
            var root = Path.Combine(release.folder, "accept");
            var config = release.Config("user", root, "setup.exe");
            var cache = InstallerStorage.CacheDirectory(InstallTests.Nested(root), "user", "1.4.2", config.sha256);
            var bytes = File.ReadAllBytes(release.zip);
            // Half of the archive is already on disk: only the rest is asked for.
            Directory.CreateDirectory(cache);
            File.WriteAllBytes(Path.Combine(cache, "package.zip.download"), bytes.Take(bytes.Length / 2).ToArray());
            Assert.Equal(0, Ui.Run(() => new InstallerForm(config, true)));
            Assert.Contains("GET /package.zip bytes=" + bytes.Length / 2 + "- 206", release.Requests);
            // The service now sends other bytes of the same size than the manifest's hash.
            File.WriteAllBytes(release.zip, new byte[bytes.Length]);
            Assert.Equal("安装包校验失败，请重新下载", Refusal(config));
            Assert.Single(release.Requests.Where(line => line.StartsWith("GET /package.zip  ")));
            Assert.False(File.Exists(Path.Combine(cache, "package.zip.download")) || File.Exists(Path.Combine(cache, "package.zip")));
        }
    }
    [Fact]
    public void ArchiveWithAnEntryOutsideTheDestinationOrWithoutTheEntryProgramIsRefused()
    {
        using (var outside = new Release("user", null, InstallTests.Setup, "../outside.txt"))
        {
            Assert.Equal("安装包包含无效路径", Refusal(outside.Config("user", Path.Combine(outside.folder, "accept"), "setup.exe")));
            Assert.Empty(Directory.GetFiles(outside.folder, "outside.txt", SearchOption.AllDirectories));
        }
        using (var missing = new Release("user", null, new string[0], "readme.txt"))
            Assert.Equal("安装包缺少主程序", Refusal(missing.Config("user", Path.Combine(missing.folder, "accept"), "setup.exe")));
    }
}
