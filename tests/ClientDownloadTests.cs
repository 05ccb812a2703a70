/*
 * Runs UpdateService against a StandIn that serves a temporary patch folder and installs into a
 * second temporary root. The cases are: a full install followed by an up-to-date run, a
 * half-downloaded bundle that resumes, a full-size bundle with a wrong hash that is dropped, and a
 * hash failure that leaves the installed files as they were. Tests either write manifest.json
 * themselves or let StandIn generate one from the folder's files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BelraRex.Core;
using BelraRex.Stubs;

namespace BelraRex.Tests;

public class ClientDownloadTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty patch and
    /// install folders.
    /// </summary>
    private readonly string patch = Directory.CreateTempSubdirectory().FullName;
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Collects every progress report so a test can check the percentages. Add runs under a lock,
    /// so the list stays whole if reports come from more than one thread.
    /// </summary>
    private sealed class Steps : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) { lock (this) Add(value); }
    }

    /// <summary>
    /// Port 0 binds a free port. PatchFolder is absolute, so Path.Combine with the content root
    /// returns it unchanged.
    /// </summary>
    private Task<StandIn> Servers() => StandIn.Start(["--urls=https://127.0.0.1:0"], new() { PatchFolder = patch });

    /// <summary>
    /// Produces uppercase hex, so the manifest hashes are uppercase, and the kept-archive name
    /// lowercases it.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Writes UTF-8 text into the patch folder and returns the bytes, so the caller can hash
    /// exactly what is served.
    /// </summary>
    private byte[] Put(string path, string text)
    {
        var data = System.Text.Encoding.UTF8.GetBytes(text);
        File.WriteAllBytes(Path.Combine(patch, path), data);
        return data;
    }

    /// <summary>
    /// A manifest.json in the folder is served as it is, in place of the generated one.
    /// </summary>
    private void Publish(UpdateManifest manifest) =>
        File.WriteAllText(Path.Combine(patch, "manifest.json"), JsonSerializer.Serialize(manifest));

    [Fact]
    public async Task InstallsFilesThenReportsClientUpToDate()
    {
        // No manifest is published, so StandIn hashes a.txt and data/b.txt into a generated
        // manifest.
        Put("a.txt", "uno");
        Directory.CreateDirectory(Path.Combine(patch, "data"));
        Put("data/b.txt", "dos");
        await using var servers = await Servers();
        using var http = new HttpClient();
        var update = new UpdateService(http, root, () => { });

        Assert.StartsWith("Actualización completa", await update.RunAsync(servers.ManifestUrl, false, new Steps(), CancellationToken.None));
        Assert.Equal(("uno", "dos"), (File.ReadAllText(Path.Combine(root, "a.txt")), File.ReadAllText(Path.Combine(root, "data", "b.txt"))));
        // A second run against the same manifest finds the installed files current.
        Assert.StartsWith("Cliente al día", await update.RunAsync(servers.ManifestUrl, false, new Steps(), CancellationToken.None));
    }

    /// <summary>
    /// A stored ZIP of random bytes is barely larger than the file, so Select takes it; the file
    /// itself is not in the patch folder, so only the bundle can bring it. Returns the content and
    /// where BundleDownload keeps the archive.
    /// </summary>
    private (byte[] Content, byte[] Archive, string Kept) PublishBundle()
    {
        // Random bytes do not compress, and NoCompression stores them as they are, so the archive
        // is barely larger than the content.
        var content = RandomNumberGenerator.GetBytes(256 * 1024);
        using (var zip = ZipFile.Open(Path.Combine(patch, "client.zip"), ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("data/c.bin", CompressionLevel.NoCompression).Open())
            entry.Write(content);
        // Read after the using block has closed the ZIP, so the central directory is already
        // written.
        var archive = File.ReadAllBytes(Path.Combine(patch, "client.zip"));
        Publish(new()
        {
            Version = "2",
            Files = [new() { Path = "data/c.bin", Size = content.Length, Sha256 = Sha(content) }],
            Bundles = [new() { Url = "client.zip", Size = archive.Length, Sha256 = Sha(archive), Files = ["data/c.bin"] }],
        });
        // Created so the tests can place a partial or damaged archive before the run.
        Directory.CreateDirectory(Path.Combine(root, ".launcher-bundles"));
        // The kept name is the archive's SHA-256 in lowercase hex plus ".zip".
        return (content, archive, Path.Combine(root, ".launcher-bundles", Sha(archive).ToLowerInvariant() + ".zip"));
    }

    [Fact]
    public async Task InterruptedBundleResumesAndInstalls()
    {
        var (content, archive, kept) = PublishBundle();
        // The first half, as an interrupted run leaves it.
        File.WriteAllBytes(kept, archive[..(archive.Length / 2)]);
        await using var servers = await Servers();
        using var http = new HttpClient();
        var steps = new Steps();

        // The exact message carries the published Version "2".
        Assert.Equal("Actualización completa · Versión 2", await new UpdateService(http, root, () => { }).RunAsync(servers.ManifestUrl, false, steps, CancellationToken.None));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "data", "c.bin")));
        // The ZIP download went on from the half on disk (answered 206); a fresh start shows 20%.
        Assert.True(steps.First(s => s.Message.StartsWith("Descargando ZIP")).Percent > 50);
    }

    [Fact]
    public async Task DamagedFullSizeBundleIsDroppedAndFetchedAnew()
    {
        // Zeros of the right length match the size but not the hash.
        var (content, archive, kept) = PublishBundle();
        // Already at full size, so it is not asked for again, but its hash is wrong.
        File.WriteAllBytes(kept, new byte[archive.Length]);
        await using var servers = await Servers();
        using var http = new HttpClient();
        var update = new UpdateService(http, root, () => { });

        // The first run fails on the hash and deletes the kept archive, as the next assert shows.
        await Assert.ThrowsAsync<InvalidDataException>(() => update.RunAsync(servers.ManifestUrl, false, new Steps(), CancellationToken.None));
        Assert.False(File.Exists(kept));
        // With the bad file gone, this run downloads the archive anew and installs from it.
        Assert.StartsWith("Actualización completa", await update.RunAsync(servers.ManifestUrl, false, new Steps(), CancellationToken.None));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "data", "c.bin")));
        // Archives are deleted once the commit succeeded.
        Assert.False(File.Exists(kept));
    }

    [Fact]
    public async Task WrongHashFailsRunAndKeepsInstalledFiles()
    {
        // An older a.txt is already installed.
        File.WriteAllText(Path.Combine(root, "a.txt"), "viejo");
        var fresh = Put("a.txt", "nuevo");
        var broken = Put("b.txt", "dañado");
        // The hash for b.txt is sixty-four '0' characters, not the hash of its content.
        Publish(new()
        {
            Version = "3",
            Files = [new() { Path = "a.txt", Size = fresh.Length, Sha256 = Sha(fresh) }, new() { Path = "b.txt", Size = broken.Length, Sha256 = new string('0', 64) }],
        });
        await using var servers = await Servers();
        using var http = new HttpClient();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateService(http, root, () => { }).RunAsync(servers.ManifestUrl, false, new Steps(), CancellationToken.None));
        Assert.Contains("SHA-256: b.txt", error.Message);
        // Even though the new a.txt verifies, it is not installed when another file fails.
        Assert.Equal("viejo", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, "b.txt")));
    }
}
