/*
 * Starts the installer: reads the release values built into the assembly, applies the
 * command-line flags and runs the installer window. The process exits with the code the window set.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ReleaseConfig config;
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream("release.json"))
        using (var reader = new StreamReader(stream))
            config = new JavaScriptSerializer().Deserialize<ReleaseConfig>(reader.ReadToEnd());
        // The registered uninstaller (卸载工某运维端.exe --uninstall) removes the operations edition.
        if (Array.IndexOf(args, "--uninstall") >= 0)
        {
            try { InstallerForm.UninstallOperations(config.entry); }
            catch (Exception error) { BrandDialog.Show(null, error.Message, "工某运维端卸载", MessageBoxButtons.OK); Environment.Exit(1); }
            Environment.Exit(0);
        }
        bool automatic = false;
        // --auto installs as soon as the window appears; the acceptance flags turn on an acceptance run.
        foreach (var arg in args)
        {
            if (arg == "--auto") automatic = true;
            else if (arg.StartsWith("--acceptance-root=")) config.acceptanceRoot = arg.Substring("--acceptance-root=".Length);
            else if (arg.StartsWith("--acceptance-debug-port=")) config.acceptanceDebugPort = int.Parse(arg.Substring("--acceptance-debug-port=".Length));
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm(config, automatic));
        Environment.Exit(Environment.ExitCode);
    }
}
