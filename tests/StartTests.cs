using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;
public class StartTests
{
    [Fact]
    public void WindowShowsEditionVersionAndPathByPrecedence()
    {
        var root = Ui.TemporaryFolder();
        var registered = Path.Combine(root, "registered");
        Registry.CurrentUser.DeleteSubKeyTree(Release.OperationsKey, false);
        try
        {
            Ui.On(() =>
            {
                // An acceptance root comes first: the user edition nests below it, operations uses it as is.
                using (var form = new InstallerForm(Ui.Config("user", root), true))
                {
                    Assert.Equal("工某用户端安装", form.Text);
                    Assert.Equal("用户端 · 1.4.2", Ui.Find<Label>(form, "用户端 · 1.4.2").Text);
                    Assert.Equal(InstallTests.Nested(root), Ui.Find<TextBox>(form).Text);
                    Assert.False(Ui.Find<Button>(form, "更改").Enabled);
                }
                using (var form = new InstallerForm(Ui.Config("operations", root), true))
                {
                    Assert.Equal("工某运维端安装", form.Text);
                    Assert.Equal(root, Ui.Find<TextBox>(form).Text);
                }
                // Then LocalApplicationData\Programs with the edition's folder; the path may be changed.
                using (var form = new InstallerForm(Ui.Config("operations", null), false))
                {
                    Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "工某运维端"), Ui.Find<TextBox>(form).Text);
                    Assert.True(Ui.Find<Button>(form, "更改").Enabled);
                }
                // A registered operations install becomes the path and locks it.
                using (var key = Registry.CurrentUser.CreateSubKey(Release.OperationsKey)) key.SetValue("InstallLocation", registered);
                using (var form = new InstallerForm(Ui.Config("operations", null), false))
                {
                    Assert.Equal(registered, Ui.Find<TextBox>(form).Text);
                    Assert.False(Ui.Find<Button>(form, "更改").Enabled);
                }
                return 0;
            });
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(Release.OperationsKey, false); Directory.Delete(root, true); }
    }
}
