/*
 * STAND-IN, not the real program. It stands in for the user edition's setup program (setup.exe in
 * the archive), for the installed 客小工.exe and for the operations edition's entry program. Every
 * start appends its own file name and its arguments to starts.log in the folder it installs to or
 * runs from. With --silent or --install-on-ready it installs: it copies itself as 客小工.exe into
 * --install-dir (default LocalApplicationData\Programs\工某), registers that folder as
 * InstallLocation under the user edition's uninstall key, and exits 0.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
static class Program
{
    static int Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location, folder = Path.GetDirectoryName(self);
        bool install = args.Contains("--silent") || args.Contains("--install-on-ready");
        if (install)
        {
            var option = args.FirstOrDefault(arg => arg.StartsWith("--install-dir="));
            folder = option != null ? option.Substring("--install-dir=".Length).Trim('"') : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "工某");
            Directory.CreateDirectory(folder);
        }
        File.AppendAllText(Path.Combine(folder, "starts.log"), Path.GetFileName(self) + " " + string.Join(" ", args) + Environment.NewLine);
        if (!install) return 0;
        File.Copy(self, Path.Combine(folder, "客小工.exe"), true);
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\6cfea8b6-f1a0-5857-841f-08d06fe5b00b"))
            key.SetValue("InstallLocation", folder);
        return 0;
    }
}
