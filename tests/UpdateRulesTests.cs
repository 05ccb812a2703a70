/*
 * Checks the update rules: resolving manifest paths inside the client folder, keeping downloads on
 * the manifest's HTTPS host, filtering and validating the manifest, choosing and checking zip
 * bundles, staging files from a bundle, and committing or rolling back replacements through a
 * journal.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelraRex.Core;

namespace BelraRex.Tests;

public class UpdateRulesTests
{
    static string Temp() => Directory.CreateTempSubdirectory("update-").FullName;
    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 text, the same bytes from which Entry takes its size.
    /// </summary>
    static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    static UpdateFile Entry(string path, string text = "x", string client = "common", params string[] aliases) =>
        new() { Path = path, Size = Encoding.UTF8.GetByteCount(text), Sha256 = Hash(text), Client = client, ClassicAliases = [.. aliases] };
    /// <summary>
    /// Every bundle shares one URL and hash; only its declared size and file list vary.
    /// </summary>
    static UpdateBundle Zip(long size, params string[] files) => new() { Url = "packs/data.zip", Sha256 = Hash("zip"), Size = size, Files = [.. files] };

    [Fact]
    public void ResolveKeepsPathsInsideTheClientFolder()
    {
        var root = Temp();
        // Backslashes are accepted and turned into the platform's separator.
        Assert.Equal(Path.Combine(root, "Data", "Item.bmd"), UpdatePaths.Resolve(root, @"Data\Item.bmd"));
        // Refused: a .. segment, an absolute or drive-relative path, a reserved device name, a
        // trailing dot, a wildcard, Config.ini, and the launcher's update workspace.
        foreach (var bad in new[] { "Data/../x", "/etc/passwd", "C:x", "NUL.txt", "Data/a.", "a?b", "Config.ini", "Data/.launcher-update/j" })
            Assert.Throws<InvalidDataException>(() => UpdatePaths.Resolve(root, bad));
        // A symbolic link inside the root that points elsewhere is refused like a .. path.
        Directory.CreateSymbolicLink(Path.Combine(root, "Link"), Temp());
        Assert.Throws<InvalidDataException>(() => UpdatePaths.Resolve(root, "Link/a.txt"));
    }

    [Fact]
    public void DownloadsStayOnTheManifestHostOverHttpsAndCarryTheVersion()
    {
        var manifest = new Uri("https://patch.example/win/manifest.json");
        // A relative path resolves against the manifest's folder.
        Assert.Equal("https://patch.example/win/Data/a.bmd", UpdatePaths.DownloadUri(manifest, "Data/a.bmd").AbsoluteUri);
        // Plain HTTP, another host, another port and embedded user info are all refused.
        foreach (var bad in new[] { "http://patch.example/a", "https://other.example/a", "https://patch.example:8443/a", "https://user@patch.example/a" })
            Assert.Throws<InvalidDataException>(() => UpdatePaths.DownloadUri(manifest, bad));
        // The version is added as an escaped query parameter after any existing one.
        Assert.Equal("https://patch.example/a?x=1&syriren_version=1.0%20b", UpdatePaths.WithVersion(new("https://patch.example/a?x=1"), "1.0 b").AbsoluteUri);
        Assert.Equal("https://patch.example/a?syriren_version=2", UpdatePaths.WithVersion(new("https://patch.example/a"), "2").AbsoluteUri);
    }

    [Fact]
    public void ValidateManifestFiltersByClientAndRefusesBadEntries()
    {
        // The service writes under a temporary root and is given an empty callback.
        var service = new UpdateService(new HttpClient(), Temp(), () => { });
        static UpdateManifest Manifest(params UpdateFile[] files) => new() { Version = "1", Files = [.. files] };
        var manifest = Manifest(Entry("common.dll", "x", "common", "Classic/common.dll"), Entry("Vulkan/Main.exe", client: "modern"), Entry("Classic/Main.exe", client: "classic"));
        // The modern client gets common and modern entries, the classic client common and classic
        // ones, and both: true keeps all three.
        Assert.Equal(new[] { "common.dll", "Vulkan/Main.exe" }, service.ValidateManifest(manifest, false).Select(f => f.Path));
        Assert.Equal(new[] { "common.dll", "Classic/Main.exe" }, service.ValidateManifest(manifest, true).Select(f => f.Path));
        Assert.Equal(3, service.ValidateManifest(manifest, false, both: true).Count);
        // Refused: no version, two paths equal but for case and separator, an unknown client, a
        // bad hash, a classic alias on a modern entry, an alias clashing with another path, and
        // null bundles.
        UpdateManifest[] refused = [
            new() { Files = [Entry("a")] },
            Manifest(Entry(@"Data\A"), Entry("data/a")),
            Manifest(Entry("a", client: "server")),
            Manifest(new UpdateFile { Path = "a", Sha256 = "zz" }),
            Manifest(Entry("a", "x", "modern", "Classic/a")),
            Manifest(Entry("b"), Entry("a", "x", "common", "B")),
            new() { Version = "1", Files = [Entry("a")], Bundles = null! }];
        foreach (var bad in refused) Assert.Throws<InvalidDataException>(() => service.ValidateManifest(bad, false));
    }

    [Fact]
    public void BundleValidateBoundsEachZipByTheDeclaredFiles()
    {
        var root = Temp();
        UpdateManifest With(UpdateBundle bundle) => new() { Version = "1", Files = [Entry("a"), Entry("b")], Bundles = [bundle] };
        // Declared names match manifest paths regardless of case, so B stands for b.
        BundleUpdates.Validate(With(Zip(10, "a", "B")), root);
        var exe = Zip(10, "a");
        exe.Url = "packs/data.exe";
        // Refused: 33 GiB, an .exe URL, no files, a file not in the manifest, one listed twice by
        // case, and a path leaving the root.
        foreach (var bad in new[] { Zip(33L << 30, "a"), exe, Zip(10), Zip(10, "a", "c"), Zip(10, "a", "A"), Zip(10, "../a") })
            Assert.Throws<InvalidDataException>(() => BundleUpdates.Validate(With(bad), root));
    }

    [Fact]
    public void SelectTakesOnlyBundlesWorthTheFilesTheyBring()
    {
        // Each file is 100 bytes, so this 104-byte bundle for a alone stays within 5%.
        var taken = Zip(104, "a");
        // Once "a" is taken, the pair is judged on "b" alone; the single "b" costs over 5% more.
        Assert.Same(taken, Assert.Single(BundleUpdates.Select([Zip(150, "a", "b"), Zip(106, "b"), taken], [Entry("a", new('x', 100)), Entry("b", new('x', 100))])));
        // 200 one-byte files total 200 bytes: 205 is within 5% of that and 400 exactly twice.
        var many = Enumerable.Range(0, 200).Select(i => Entry("f" + i)).ToList();
        var all = many.Select(f => f.Path).ToArray();
        // From 128 files, one bundle covering them all within 5% wins over a cheaper partial one,
        // and a bundle may cost up to twice the files it brings.
        var whole = Zip(205, all);
        Assert.Same(whole, Assert.Single(BundleUpdates.Select([Zip(10, all[..10]), whole], many)));
        var twice = Zip(400, all);
        Assert.Same(twice, Assert.Single(BundleUpdates.Select([twice], many)));
    }

    [Fact]
    public async Task ExtractStagesWantedFilesAndRefusesATamperedZip()
    {
        var root = Temp();
        UpdateFile[] manifest = [Entry("a.txt", "alpha"), Entry("b.txt", "beta")];
        // Builds a zip from the given entries, declares a.txt and b.txt for it, and asks only for
        // b.txt.
        async Task<List<(UpdateFile File, string Temp)>> Extract(params (string Name, string Text)[] entries)
        {
            var zip = Path.Combine(Temp(), "bundle.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var (name, text) in entries)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
            return await BundleUpdates.Extract(zip, Zip(9, "a.txt", "b.txt"), manifest, new HashSet<string> { "b.txt" }, Temp(), root, new Progress<UpdateProgress>(), CancellationToken.None);
        }
        // Only the wanted file is staged, to a temporary path holding its bytes.
        var staged = Assert.Single(await Extract(("a.txt", "alpha"), ("b.txt", "beta")));
        Assert.Equal("beta", File.ReadAllText(staged.Temp));
        // A missing file, an undeclared one, a wrong size and wrong bytes of the right size.
        (string, string)[][] tampered = [[("a.txt", "alpha")], [("a.txt", "alpha"), ("c.txt", "x")], [("a.txt", "alpha"), ("b.txt", "bet")], [("a.txt", "alpha"), ("b.txt", "BETA")]];
        foreach (var entries in tampered) await Assert.ThrowsAsync<InvalidDataException>(() => Extract(entries));
    }

    [Fact]
    public void CommitReplacesFilesAndRollsBackWhenInterrupted()
    {
        var root = Temp();
        var transaction = new UpdateTransaction(root);
        // Staged parts are written into the workspace that Prepare returns, where the journal also
        // lives.
        var workspace = transaction.Prepare();
        (UpdateFile, string) Staged(string path, string text)
        {
            var temp = Path.Combine(workspace, Guid.NewGuid().ToString("N") + ".part");
            File.WriteAllText(temp, text);
            return (new UpdateFile { Path = path }, temp);
        }
        var a = Path.Combine(root, "a.txt");
        File.WriteAllText(a, "old");
        // The progress callback throws on the second file, so the first replacement must be
        // undone, the new Data/b.txt removed and the journal deleted.
        Assert.Throws<IOException>(() => transaction.Commit([Staged("a.txt", "new"), Staged("Data/b.txt", "new")], (done, _, _) => { if (done == 2) throw new IOException("stop"); }));
        Assert.Equal("old", File.ReadAllText(a));
        Assert.False(File.Exists(Path.Combine(root, "Data", "b.txt")));
        Assert.False(File.Exists(Path.Combine(workspace, "journal.json")));
        // The same transaction commits normally after a rollback.
        transaction.Commit([Staged("a.txt", "new")]);
        Assert.Equal("new", File.ReadAllText(a));
    }

    [Fact]
    public void RecoverUndoesAJournalLeftByACrash()
    {
        var root = Temp();
        var workspace = new UpdateTransaction(root).Prepare();
        File.WriteAllText(Path.Combine(workspace, "k.bak"), "old");
        File.WriteAllText(Path.Combine(root, "a.txt"), "new");
        File.WriteAllText(Path.Combine(root, "n.txt"), "new");
        // A tampered backup path is cut to its file name inside the workspace.
        UpdateJournalEntry[] journal = [new("a.txt", "../../k.bak", true), new("n.txt", "n.bak", false)];
        File.WriteAllText(Path.Combine(workspace, "journal.json"), JsonSerializer.Serialize(journal));
        // A fresh transaction on the same root finds the journal and undoes it.
        new UpdateTransaction(root).Recover();
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, "n.txt")));
        Assert.False(File.Exists(Path.Combine(workspace, "journal.json")));
    }
}
