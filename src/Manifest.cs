/// <summary>
/// The data object of the release service's manifest.
/// </summary>
class Manifest
{
    public string product, version, checksumSha256, downloadUrl;
    public long fileSize;
}
