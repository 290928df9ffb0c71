using System;
using System.IO;
using Xunit;
public class StorageTests
{
    [Fact]
    public void SpaceCheckRefusesWhenTheDriveIsShort()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "install");
        InstallerStorage.RequireSpace(missing, 1, "安装磁盘");
        var error = Assert.Throws<Exception>(() => InstallerStorage.RequireSpace(missing, 1L << 60, "解压磁盘"));
        Assert.Contains("解压磁盘", error.Message);
        Assert.Contains(((1L << 60) / 1048576).ToString(), error.Message);
        Assert.Equal(1000 - 400 + 64L * 1024 * 1024, InstallerStorage.DownloadBytesRequired(1000, 400));
    }
    [Fact]
    public void OneReleaseMapsToOneCacheFolderOutsideTheInstallFolder()
    {
        var install = Path.Combine(Path.GetTempPath(), "apps", "工某运维端");
        var hash = "AB" + new string('0', 62);
        var cache = InstallerStorage.CacheDirectory(install, "operations", "1.4.2", hash);
        Assert.Equal(cache, InstallerStorage.CacheDirectory(install + Path.DirectorySeparatorChar, "operations", "1.4.2", hash.ToLowerInvariant()));
        Assert.Equal(Path.GetDirectoryName(install), Path.GetDirectoryName(cache));
        Assert.NotEqual(cache, InstallerStorage.CacheDirectory(install, "operations", "1.4.3", hash));
        Assert.NotEqual(cache, InstallerStorage.CacheDirectory(install, "operations", "1.4.2", "CD" + new string('0', 62)));
    }
}
