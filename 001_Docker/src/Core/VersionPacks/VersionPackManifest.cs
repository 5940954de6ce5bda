namespace Docker.Core.VersionPacks
{
    /// <summary>
    /// manifest.json at the root of a version pack archive, e.g. {"version": "19.03.5"}.
    /// </summary>
    public class VersionPackManifest
    {
        public string Version { get; set; }
    }

    public class VersionPackInstallResult
    {
        public string Version { get; set; }
    }
}
