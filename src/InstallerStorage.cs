/*
 * Where the installer keeps its download cache and the child's temporary folder, and the free-space
 * checks made before downloading, extracting and installing.
 */
using System;
using System.Diagnostics;
using System.IO;
static class InstallerStorage
{
    /// <summary>
    /// Every check leaves the same margin on top of the bytes it needs.
    /// </summary>
    public const long Margin = 64L * 1024 * 1024;
    /// <summary>
    /// A folder beside the install folder, never inside it, because the operations edition moves that
    /// folder away. The name comes from the release alone, so a retry or a later run finds its archive.
    /// </summary>
    public static string CacheDirectory(string installPath, string product, string version, string sha256)
    {
        var full = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar);
        return Path.Combine(Path.GetDirectoryName(full) ?? full, ".veldaro-installer-" + product + "-" + version + "-" + sha256.Substring(0, 16).ToLowerInvariant());
    }
    public static string TemporaryDirectory(string cacheDirectory) { return Path.Combine(cacheDirectory, "tmp"); }
    /// <summary>
    /// Points the child's TEMP and TMP at directory, which is created first.
    /// </summary>
    public static void ConfigureTemporaryDirectory(ProcessStartInfo info, string directory)
    {
        Directory.CreateDirectory(directory);
        info.EnvironmentVariables["TEMP"] = directory; info.EnvironmentVariables["TMP"] = directory;
    }
    /// <summary>
    /// Throws when the drive that holds directory (which may not exist yet) has fewer free bytes than
    /// asked. The drive is the one with the longest root that contains the path.
    /// </summary>
    public static void RequireSpace(string directory, long bytes, string what)
    {
        var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        DriveInfo drive = null; string root = null;
        foreach (var candidate in DriveInfo.GetDrives())
        {
            var name = candidate.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full.StartsWith(name, StringComparison.OrdinalIgnoreCase) && (root == null || name.Length > root.Length)) { drive = candidate; root = name; }
        }
        if (drive != null && drive.AvailableFreeSpace < bytes) throw new Exception(what + "空间不足，需要 " + (bytes + 1048575) / 1048576 + " MB 可用空间");
    }
    /// <summary>
    /// The bytes still to download plus the margin.
    /// </summary>
    public static long DownloadBytesRequired(long fileSize, long existing) { return fileSize - existing + Margin; }
}
