/*
 * Test helpers. Mono's WinForms posts every await continuation to the thread that made the first
 * control, so all forms are made and run on one long-lived UI thread, one after another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
static class Ui
{
    static readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
    static Ui()
    {
        var thread = new Thread(() => { foreach (var job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    /// <summary>
    /// Runs work on the UI thread and returns its result.
    /// </summary>
    public static T On<T>(Func<T> work)
    {
        T result = default(T); Exception failure = null; var finished = new ManualResetEventSlim();
        jobs.Add(() => { try { result = work(); } catch (Exception e) { failure = e; } finally { finished.Set(); } });
        Assert.True(finished.Wait(TimeSpan.FromSeconds(120)), "the UI thread did not finish");
        if (failure != null) throw new Exception("on the UI thread", failure);
        return result;
    }
    /// <summary>
    /// Makes the form and runs it as Program does, calling shown when it first appears. Dialogs are
    /// closed as they open and their captions collected, then the window. Returns the exit code the form set.
    /// </summary>
    public static int Run(Func<InstallerForm> make, Action<InstallerForm> shown = null, List<string> dialogs = null)
    {
        return On(() =>
        {
            Environment.ExitCode = -1;
            var form = make();
            if (shown != null) form.Shown += (s, e) => shown(form);
            var closer = new System.Windows.Forms.Timer { Interval = 200 };
            bool dismissed = false;
            closer.Tick += (s, e) =>
            {
                var others = Application.OpenForms.Cast<Form>().Where(f => f != form).ToList();
                foreach (var other in others) { if (dialogs != null) dialogs.Add(other.Text); other.Close(); dismissed = true; }
                // A window that stays open after its dialog is closed as a user would.
                if (others.Count == 0 && dismissed) form.Close();
            };
            closer.Start();
            Application.Run(form);
            closer.Dispose();
            return Environment.ExitCode;
        });
    }
    public static T Find<T>(Form form, string text = null) where T : Control
    {
        return form.Controls.OfType<T>().First(c => text == null || c.Text == text);
    }
    public static ReleaseConfig Config(string product, string root)
    {
        return new ReleaseConfig { product = product, version = "1.4.2", manifestUrl = "http://127.0.0.1:1/manifest", fileSize = 1, sha256 = new string('0', 64), entry = "setup.exe", acceptanceRoot = root };
    }
    public static string TemporaryFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "veldaro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder); return folder;
    }
}
