/*
 * A manifest has a version, bundles that group file paths under one download with its own hash and
 * size, and individual file entries.
 */
namespace BelraRex.Core;

public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public List<UpdateBundle> Bundles { get; set; } = [];
    public List<UpdateFile> Files { get; set; } = [];
}

public sealed class UpdateBundle
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public List<string> Files { get; set; } = [];
}
