/*
 * Brings an install directory in line with a JSON manifest fetched over HTTPS. Each listed file
 * whose size or SHA-256 differs on disk is fetched into a workspace folder, first from any ZIP
 * bundles that cover it and then one by one in parallel. The staged files go to UpdateTransaction,
 * which journals them and moves them over the installed ones, so a failure rolls back. RunAsync
 * drives the whole path and reports progress in bands: 0–20 while hashing, 20–85 per bundle, 20–90
 * for single downloads and 95–99 while installing. The ensureClientClosed callback runs before
 * anything is touched and again right before the commit.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Buffers;
using System.Text.Json;

namespace BelraRex.Core;

public sealed class UpdateService
{
    private readonly HttpClient http;
    private readonly string root;
    private readonly Action ensureClientClosed;
    private const int MaximumManifestBytes = 8 * 1024 * 1024;
    private const int BufferBytes = 128 * 1024;
    private const int MaximumFiles = 100_000;
    private const int MaximumDownloadAttempts = 3;
    public const int MaximumConcurrentDownloads = 12;

    /// <summary>
    /// root is the install directory that every manifest path is resolved against;
    /// ensureClientClosed is called synchronously, and any exception it throws stops the update.
    /// </summary>
    public UpdateService(HttpClient http, string root, Action ensureClientClosed)
    {
        this.http = http;
        this.root = root;
        this.ensureClientClosed = ensureClientClosed;
    }

    public async Task<string> RunAsync
    (
        string manifestUrl,
        bool classic,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellation,
        bool both = false
    )
    {
        ensureClientClosed();
        var transaction = new UpdateTransaction(root);
        // A journal left by an interrupted earlier commit is rolled back before anything else,
        // even when no manifest URL is configured.
        await Task.Run(transaction.Recover, cancellation);
        if (string.IsNullOrWhiteSpace(manifestUrl)) return "Actualizaciones sin configurar · Puedes jugar";
        // Only an absolute https address with no user-name or password part is accepted.
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException
                ("Configura una dirección HTTPS válida para las actualizaciones.");
        progress.Report(new("Buscando actualizaciones…", 0, true));
        var manifest = await FetchManifest(uri, cancellation);
        var files = ValidateManifest(manifest, classic, both);
        // Prepare runs only after the manifest has passed validation, so a bad manifest leaves the
        // previous workspace in place.
        var workspace = await Task.Run(transaction.Prepare, cancellation);
        var changed = await FindChanges(files, progress, cancellation);
        var downloads = new ConcurrentBag<(UpdateFile File, string Temp)>();
        var bundles = BundleUpdates.Select(manifest.Bundles, changed);
        var archives = new List<string>();
        var total = changed.Sum(f => f.Size);
        var completed = 0L;
        // The space needed is the new files, plus a copy of each existing file that will be
        // replaced (the commit backs each one up in the workspace), plus the bundles and a 64 MiB
        // margin. For 1 GiB of changes replacing 300 MiB of old files with no bundles, at least 1
        // GiB + 364 MiB must be free.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        var replaced = changed.Where(f => File.Exists(UpdatePaths.Resolve(root, f.Path)))
            .Sum(f => new FileInfo(UpdatePaths.Resolve(root, f.Path)).Length);
        if (drive.AvailableFreeSpace < total + replaced +
            bundles.Sum(b => b.Size) + 64L * 1024 * 1024)
            throw new IOException("No hay espacio suficiente en la unidad para completar la instalación.");
        foreach (var bundle in bundles)
        {
            var archive = await new BundleDownload(http, root).Fetch
            (
                uri,
                bundle,
                bytes => progress.Report
                (
                    new
                    (
                        $"Descargando ZIP {Path.GetFileName(bundle.Url)}",
                        20 + 65.0 * bytes / bundle.Size,
                        false
                    )
                ),
                cancellation
            );
            // needed is rebuilt on each pass from the shrinking changed list, so a later bundle is
            // not asked for files that an earlier one already supplied.
            var needed = changed.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var extracted = await BundleUpdates.Extract
            (
                archive,
                bundle,
                manifest.Files,
                needed,
                workspace,
                root,
                progress,
                cancellation
            );
            foreach (var item in extracted) downloads.Add(item);
            completed += extracted.Sum(e => e.File.Size);
            var delivered = extracted.Select(e => e.File.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Files delivered by bundles are removed from changed, so the parallel step below
            // fetches only what no bundle covered.
            changed = changed.Where(f => !delivered.Contains(f.Path)).ToList();
            archives.Add(archive);
        }

        await Parallel.ForEachAsync
        (
            changed,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = MaximumConcurrentDownloads,
                CancellationToken = cancellation
            },
            async (file, token) =>
            {
                var temp = Path.Combine(workspace, Guid.NewGuid().ToString("N") + ".part");
                var reported = 0L;
                // An empty Url falls back to the manifest path with forward slashes, which is
                // passed to UpdatePaths.DownloadUri together with the manifest address.
                var relative = file.Url.Length == 0
                    ? file.Path.Replace('\\', '/')
                    : file.Url;
                var source = UpdatePaths.DownloadUri(uri, relative);
                await Download(file, UpdatePaths.WithVersion(source, file.Sha256), temp, bytes =>
                {
                    // completed is shared by all downloads, so each callback adds only the bytes
                    // gained since its own last report; with 100 MB in total and 50 MB counted,
                    // the bar shows 20 + 70 × 0.5 = 55.
                    var current = Interlocked.Add(ref completed, bytes - reported);
                    reported = bytes;
                    progress.Report(new("Descargando " + file.Path, total == 0 ? 90 : 20 + 70.0 * current / total));
                }, token);
                downloads.Add((file, temp));
            }
        );
        var staged = downloads.ToList();
        // Aliases are staged only when classic files are part of this install.
        if (classic || both)
            await Task.Run
            (
                () => StageClassicAliases(files, staged, workspace, cancellation),
                cancellation
            );
        // Past this check the commit runs without the token, so cancellation cannot stop it
        // halfway.
        cancellation.ThrowIfCancellationRequested();
        ensureClientClosed();
        progress.Report(new("Instalando actualización…", 95));
        await Task.Run(() => CommitWithProgress(transaction, staged, progress));
        // Bundle archives are deleted only after a successful commit.
        foreach (var archive in archives) File.Delete(archive);
        // downloads holds extracted and downloaded files but not aliases, so an update that only
        // restaged aliases still reports the client as up to date.
        return downloads.IsEmpty
            ? $"Cliente al día · Versión {manifest.Version}"
            : $"Actualización completa · Versión {manifest.Version}";
    }

    private static void CommitWithProgress
    (
        UpdateTransaction transaction,
        List<(UpdateFile File, string Temp)> staged,
        IProgress<UpdateProgress> progress
    )
    {
        // Reports are throttled to one per 100 ms, except the last, which always goes out; the bar
        // runs from 95 to 99, so 50 of 200 files shows 96.
        var previousReport = 0L;
        transaction.Commit
        (
            staged,
            (completed, total, path) =>
            {
                var now = Environment.TickCount64;
                if (completed != total && now - previousReport < 100) return;
                previousReport = now;
                progress.Report(new($"Instalando {completed:N0}/{total:N0}: {path}", 95.0 + 4.0 * completed / total));
            }
        );
    }

    private async Task<UpdateManifest> FetchManifest(Uri uri, CancellationToken cancellation)
    {
        // The current Unix time in milliseconds is passed to WithVersion as the version value.
        // Reading only the headers first lets the body be size-checked while it streams.
        using var response = await http.GetAsync
            (
                UpdatePaths.WithVersion
                (
                    uri,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString
                        (System.Globalization.CultureInfo.InvariantCulture)
                ),
                HttpCompletionOption.ResponseHeadersRead,
                cancellation
            );
        response.EnsureSuccessStatusCode();
        // The declared length is checked up front, and the loop below also counts bytes, because
        // the header can be missing or wrong.
        if (response.Content.Headers.ContentLength > MaximumManifestBytes)
            throw new InvalidDataException("El manifiesto es demasiado grande.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
        using var output = new MemoryStream();
        var buffer = new byte[BufferBytes];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
        {
            if (output.Length + read > MaximumManifestBytes)
                throw new InvalidDataException("El manifiesto es demasiado grande.");
            output.Write(buffer, 0, read);
        }
        return JsonSerializer.Deserialize<UpdateManifest>(output.ToArray(), LauncherSettings.JsonOptions)
            ?? throw new InvalidDataException("El manifiesto está vacío.");
    }

    public List<UpdateFile> ValidateManifest
        (UpdateManifest manifest, bool classic, bool both = false)
    {
        // Every file in the manifest is validated, including those for the other client, but only
        // the files for the chosen client are returned.
        if (string.IsNullOrWhiteSpace(manifest.Version) ||
            manifest.Files is null ||
            manifest.Files.Count > MaximumFiles)
            throw new InvalidDataException
                ("El manifiesto no tiene una versión o lista de archivos válida.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // The resolved path is discarded; the call is here only for the checks Resolve makes
            // on the path.
            UpdatePaths.Resolve(root, file.Path);
            // One set holds paths and aliases, normalised to forward slashes and compared without
            // case, so "A\b.dat" and "a/B.dat" count as the same target and an alias cannot reuse
            // any file path.
            if (!paths.Add(file.Path.Replace('\\', '/')) ||
                file.Size < 0 ||
                file.Size > 32L * 1024 * 1024 * 1024 ||
                file.Sha256.Length != 64 ||
                !file.Sha256.All(Uri.IsHexDigit) ||
                file.Client is not ("common" or "modern" or "classic"))
                throw new InvalidDataException("Entrada de actualización no válida: " + file.Path);
            // A file may carry at most one classic alias, and only a common file may carry one; a
            // null list is rejected rather than treated as empty.
            if (file.ClassicAliases is null ||
                file.ClassicAliases.Count > 1 ||
                (file.ClassicAliases.Count != 0 && file.Client != "common"))
                throw new InvalidDataException("Recurso compartido no válido: " + file.Path);
            foreach (var alias in file.ClassicAliases)
            {
                UpdatePaths.Resolve(root, alias);
                if (!paths.Add(alias.Replace('\\', '/')))
                    throw new InvalidDataException("Destino repetido: " + alias);
            }
        }
        BundleUpdates.Validate(manifest, root);
        // With both set, every file is returned; otherwise the result is the common files plus
        // those of the selected client.
        return manifest.Files.Where(f => both || f.Client == "common" || f.Client == (classic ? "classic" : "modern")).ToList();
    }

    private async Task StageClassicAliases
        (
            List<UpdateFile> files,
            List<(UpdateFile File, string Temp)> staged,
            string workspace,
            CancellationToken cancellation
        )
    {
        // The lookup is built before any alias is added, so aliases are only ever copied from real
        // files.
        var sources = staged.ToDictionary
            (s => s.File.Path, s => s.Temp, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            foreach (var alias in file.ClassicAliases)
            {
                // An alias is staged in two cases. If its file was just staged, the alias comes
                // from that staged copy. If the alias on disk no longer matches, it comes from the
                // installed file, which matched the manifest because it was not among the changes.
                if (sources.TryGetValue(file.Path, out var source) ||
                    !await Matches(UpdatePaths.Resolve(root, alias), file, cancellation))
                {
                    source ??= UpdatePaths.Resolve(root, file.Path);
                    var aliasPath = Path.Combine
                        (workspace, Guid.NewGuid().ToString("N") + ".alias");
                    SharedFiles.LinkOrCopy(source, aliasPath);
                    // The alias entry reuses the file's size and hash, so the commit treats it
                    // like any other staged file.
                    staged.Add(new(new() { Path = alias, Size = file.Size, Sha256 = file.Sha256 }, aliasPath));
                }
            }
        }
    }

    private async Task<List<UpdateFile>> FindChanges
        (
            List<UpdateFile> files,
            IProgress<UpdateProgress> progress,
            CancellationToken cancellation
        )
    {
        var changed = new List<UpdateFile>();
        // Files are hashed one at a time, and progress climbs from 0 toward 20, so the 50th of 200
        // files reports 5.
        for (var i = 0; i < files.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new("Verificando " + file.Path, 20.0 * i / Math.Max(1, files.Count)));
            if (!await Matches(UpdatePaths.Resolve(root, file.Path), file, cancellation))
                changed.Add(file);
        }
        return changed;
    }

    public static async Task<bool> Matches(string path, UpdateFile file, CancellationToken cancellation)
    {
        // A missing file or a length mismatch returns false without reading, so only files of the
        // right size are hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        await using var stream = new FileStream
            (path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes, true);
        var hash = await SHA256.HashDataAsync(stream, cancellation);
        // The hex comparison ignores case, in line with the validator, which accepts digits in
        // either case.
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Network and I/O failures are retried after the partial destination is deleted, since
    /// DownloadOnce creates it with CreateNew; cancellation and a hash mismatch are not retried.
    /// </summary>
    private async Task Download
        (
            UpdateFile file,
            Uri uri,
            string destination,
            Action<long> report,
            CancellationToken cancellation
        )
    {
        // With three attempts, the first two failures of the retried kinds are retried and the
        // third propagates. A restart counts from zero bytes, so the progress delta turns negative
        // and the shared total drops back instead of counting the same bytes twice.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadOnce(file, uri, destination, report, cancellation);
                return;
            }
            catch (Exception error) when ((error is HttpRequestException or IOException) && attempt < MaximumDownloadAttempts && !cancellation.IsCancellationRequested)
            {
                File.Delete(destination);
            }
        }
    }

    private async Task DownloadOnce
        (
            UpdateFile file,
            Uri uri,
            string destination,
            Action<long> report,
            CancellationToken cancellation
        )
    {
        using var response = await http.GetAsync
            (uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        // A declared length different from the manifest size fails before any file is created, and
        // InvalidDataException is not one of the retried errors.
        if (response.Content.Headers.ContentLength is { } length && length != file.Size)
            throw new InvalidDataException("Tamaño de descarga incorrecto: " + file.Path);
        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The rented buffer may be larger than requested, which is why reads are limited to
        // BufferBytes.
        var buffer = ArrayPool<byte>.Shared.Rent(BufferBytes);
        try
        {
            // CreateNew fails on an existing file; the output stream closes at the end of this
            // block, before the hash is checked.
            await using var output = new FileStream
            (
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                BufferBytes,
                true
            );
            await CopyDownload(input, output, file, buffer, hash, report, cancellation);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals
            (file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("La descarga no pasó la verificación SHA-256: " + file.Path);
        // A final report of the full size makes up for throttled reports that lagged behind.
        report(file.Size);
    }

    private static async Task CopyDownload
    (
        Stream input,
        Stream output,
        UpdateFile file,
        byte[] buffer,
        IncrementalHash hash,
        Action<long> report,
        CancellationToken cancellation
    )
    {
        // lastReport starts at 0, so the first chunk is always reported.
        long received = 0, lastReport = 0;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(0, BufferBytes), cancellation)) > 0)
        {
            received += read;
            // The read stops as soon as the count passes the manifest size, and the chunk that
            // crosses the limit is never written.
            if (received > file.Size)
                throw new InvalidDataException("La descarga supera el tamaño esperado: " + file.Path);
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
            if (Environment.TickCount64 - lastReport >= 150)
            {
                report(received);
                lastReport = Environment.TickCount64;
            }
        }
        // A body shorter than the manifest size is rejected here even if the connection closed
        // normally.
        if (received != file.Size)
            throw new InvalidDataException("Descarga incompleta: " + file.Path);
    }
}
