/// <summary>
/// The release built into the installer (release.json), plus the acceptance flags from the command line.
/// </summary>
class ReleaseConfig
{
    // product is "user" or "operations"; entry is the entry program's path inside the archive.
    public string product, version, manifestUrl, ticket, sha256, entry, acceptanceRoot;
    public long fileSize;
    public int acceptanceDebugPort;
}
