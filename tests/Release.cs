/*
 * Test helper: packs an archive and serves it with the ReleaseServer stand-in on loopback HTTP,
 * collecting the request lines the server prints.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
sealed class Release : IDisposable
{
    public const string UserKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\6cfea8b6-f1a0-5857-841f-08d06fe5b00b", OperationsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VeldaroOperations";
    public readonly string folder = Ui.TemporaryFolder(), zip;
    public string url;
    readonly List<string> lines = new List<string>();
    readonly Process server;
    /// <summary>
    /// Packs the Setup stand-in under each of the entry names, plus the extra names as small files.
    /// </summary>
    public Release(string product, string ticket, string[] entries, params string[] extras)
    {
        zip = Path.Combine(folder, "package.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var entry in entries) archive.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"), entry);
            foreach (var extra in extras) using (var writer = new StreamWriter(archive.CreateEntry(extra).Open())) writer.Write(extra);
        }
        var stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
        var dll = Directory.GetFiles(Path.Combine(stubs, "stubs", "ReleaseServer", "bin"), "ReleaseServer.dll", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
        var ready = new ManualResetEventSlim();
        server = new Process { StartInfo = new ProcessStartInfo("dotnet", "\"" + dll + "\" --zip \"" + zip + "\" --product " + product + " --version 1.4.2 --urls http://127.0.0.1:0" + (ticket == null ? "" : " --ticket " + ticket)) { UseShellExecute = false, RedirectStandardOutput = true } };
        server.OutputDataReceived += (s, e) => { if (e.Data == null) return; if (e.Data.StartsWith("ready ")) { url = e.Data.Substring(6); ready.Set(); } else lock (lines) lines.Add(e.Data); };
        server.Start(); server.BeginOutputReadLine();
        Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "the release server did not start");
    }
    public string[] Requests { get { Thread.Sleep(200); lock (lines) return lines.ToArray(); } }
    /// <summary>
    /// The release values of this archive, as release.json would carry them.
    /// </summary>
    public ReleaseConfig Config(string product, string root, string entry)
    {
        using (var stream = File.OpenRead(zip)) using (var sha = SHA256.Create())
            return new ReleaseConfig { product = product, version = "1.4.2", manifestUrl = url + "/manifest", fileSize = stream.Length, sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), entry = entry, acceptanceRoot = root };
    }
    public static Dictionary<string, object> Result(string root) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(root + ".result.json")); }
    public void Stop() { if (!server.HasExited) server.Kill(); server.WaitForExit(); }
    /// <summary>
    /// Also removes the user edition's key, which the Setup stand-in writes in acceptance runs too.
    /// </summary>
    public void Dispose() { Stop(); Directory.Delete(folder, true); Registry.CurrentUser.DeleteSubKeyTree(UserKey, false); }
}
