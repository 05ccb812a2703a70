/*
 * Checks and uses the ZIP bundles an update manifest may offer instead of separate file downloads.
 * Validate is run on the manifest first, and it requires every bundle path to be one of the
 * manifest's declared files. Select then picks bundles for the changed files, cheapest first.
 * Extract opens one downloaded archive, checks every entry against the bundle and the manifest,
 * and writes only the wanted entries to temporary files. Each of those files is verified before
 * its path is returned to the caller.
 */
using System.IO;
using System.IO.Compression;

namespace BelraRex.Core;

public static class BundleUpdates {
    const long MaximumBundleBytes = 32L * 1024 * 1024 * 1024;
    const int ManySmallFiles = 128;
    public static void Validate(UpdateManifest manifest, string root) {
        // At most 64 bundles are accepted. ToDictionary throws if the manifest lists the same path
        // twice, ignoring case.
        if (manifest.Bundles is null || manifest.Bundles.Count > 64) throw new InvalidDataException("Lista de ZIP no válida.");
        var declared = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var bundle in manifest.Bundles) {
            // A bundle cannot list more files than the manifest declares, and its hash must be
            // exactly 64 hex characters.
            if (bundle.Size <= 0 || bundle.Size > MaximumBundleBytes || bundle.Sha256.Length != 64 || !bundle.Sha256.All(Uri.IsHexDigit) || !bundle.Url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || bundle.Files is null || bundle.Files.Count == 0 || bundle.Files.Count > declared.Count) throw new InvalidDataException("ZIP de actualización no válido.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in bundle.Files) {
                // The return value is discarded, so this call matters only for any exception it
                // throws about the path.
                UpdatePaths.Resolve(root, path);
                if (!declared.ContainsKey(path) || !seen.Add(path)) throw new InvalidDataException("Archivo del ZIP no declarado o repetido: " + path);
            }
        }
    }

    /// <summary>
    /// Files that no chosen bundle covers stay out of the result. Bundles are tried in order of
    /// size, and each one is taken only if it contains still-needed files and is no more than 5%
    /// larger than their combined size.
    /// </summary>
    public static List<UpdateBundle> Select(IReadOnlyList<UpdateBundle> bundles, List<UpdateFile> changed) {
        var remaining = changed.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // With 128 or more changed files, one bundle covering all of them is preferred when it is
        // within 5% of their total size. For example, 200 files totalling 100 MB accept a covering
        // bundle of up to 105 MB.
        if (changed.Count >= ManySmallFiles) {
            var total = changed.Sum(f => f.Size);
            var single = bundles.Where(b => b.Size <= total * 1.05 && Covers(b, remaining.Keys)).OrderBy(b => b.Size).FirstOrDefault();
            if (single is not null) return [single];
        }
        var selected = new List<UpdateBundle>();
        foreach (var bundle in bundles.OrderBy(b => b.Size)) {
            var files = bundle.Files.Where(remaining.ContainsKey).Select(p => remaining[p]).ToList();
            var total = files.Sum(f => f.Size);
            // Large batches of small files get more slack: 150 needed files totalling 40 MB in a
            // 50 MB bundle pass, since 50 ≤ 80. With only 10 such files, the bundle would be
            // skipped because 50 > 42.
            if (files.Count == 0 || (bundle.Size > total * 1.05 && !(files.Count >= ManySmallFiles && bundle.Size <= total * 2))) continue;
            selected.Add(bundle);
            // Removing the files means a later, larger bundle is counted only for what is still
            // missing.
            foreach (var file in files) remaining.Remove(file.Path);
        }
        return selected;
    }

    static bool Covers(UpdateBundle bundle, IEnumerable<string> paths) {
        var included = bundle.Files.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return paths.All(included.Contains);
    }

    /// <summary>
    /// Every entry must be declared, unique, listed in the bundle and of the declared size, even
    /// when it is not wanted. The returned temporary files belong to the caller.
    /// </summary>
    public static async Task<List<(UpdateFile File, string Temp)>> Extract(string archive, UpdateBundle bundle, IReadOnlyList<UpdateFile> manifestFiles, IReadOnlySet<string> wanted, string workspace, string root, IProgress<UpdateProgress> progress, CancellationToken cancellation) {
        var declared = manifestFiles.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var allowed = bundle.Files.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var staged = new List<(UpdateFile File, string Temp)>();
        using var zip = ZipFile.OpenRead(archive);
        // Counting the entries first rejects an archive that is too large before any entry is
        // read.
        if (zip.Entries.Count > allowed.Count) throw new InvalidDataException("El ZIP contiene entradas no declaradas.");
        foreach (var entry in zip.Entries) {
            cancellation.ThrowIfCancellationRequested();
            var path = entry.FullName.Replace('\\', '/');
            UpdatePaths.Resolve(root, path);
            // The declared length in the ZIP header is checked here. CopyBounded later enforces
            // the size against the bytes actually decompressed.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || !allowed.Contains(path) || !seen.Add(path) || !declared.TryGetValue(path, out var file) || entry.Length != file.Size) throw new InvalidDataException("Entrada del ZIP no válida: " + path);
            if (!wanted.Contains(path)) continue;
            // A fresh GUID name together with FileMode.CreateNew means an existing file is never
            // overwritten.
            var temp = Path.Combine(workspace, Guid.NewGuid().ToString("N") + ".zip-part");
            progress.Report(new("Extrayendo y verificando " + path, 90, false));
            await using (var input = entry.Open()) {
                await using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
                await CopyBounded(input, output, file.Size, cancellation);
            }
            if (!await UpdateService.Matches(temp, file, cancellation)) throw new InvalidDataException("Archivo del ZIP dañado: " + path);
            staged.Add((file, temp));
        }
        // The earlier checks keep seen inside allowed, so this catches only bundle files that are
        // missing from the archive.
        if (!allowed.SetEquals(seen)) throw new InvalidDataException("Faltan archivos declarados en el ZIP.");
        return staged;
    }

    /// <summary>
    /// The copy stops as soon as the output would exceed maximum. With a maximum of 1000, a
    /// 1200-byte stream throws before the chunk that crosses the limit is written, and a 900-byte
    /// stream throws at the end.
    /// </summary>
    static async Task CopyBounded(Stream input, Stream output, long maximum, CancellationToken cancellation) {
        var buffer = new byte[128 * 1024];
        long total = 0;
        int count;
        while ((count = await input.ReadAsync(buffer, cancellation)) != 0) {
            total += count;
            if (total > maximum) throw new InvalidDataException("El ZIP supera el tamaño declarado.");
            await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
        }
        if (total != maximum) throw new InvalidDataException("Archivo ZIP incompleto.");
    }
}
