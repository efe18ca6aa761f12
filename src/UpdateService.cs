using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObdaVik.Launcher;

/// <summary>
/// Checks the signed client and patch manifests, installs the client and applies updates under the
/// client root. Every await keeps the caller's context, so progress is reported on the caller's
/// thread; hashing and extraction run on the thread pool in between.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Partial downloads, client archives and the staged launcher all stay in this folder under the
    /// client root, which is where LauncherCleanup looks for them.
    /// </summary>
    internal const string DownloadFolder = ".launcher-update";
    private readonly string _clientRoot;
    private readonly HttpClient _http = new();
    private TaskCompletionSource? _pause;

    public UpdateService(string clientRoot)
    {
        _clientRoot = Path.GetFullPath(clientRoot);
    }

    /// <summary>
    /// Zero is unlimited. It is read after every chunk, so a change applies to a running download.
    /// </summary>
    public long DownloadLimitBytesPerSecond { get; set; }

    public bool IsPaused => Volatile.Read(ref _pause) is not null;

    public void Pause() => Interlocked.CompareExchange(ref _pause,
        new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), null);

    public void Resume() => Interlocked.Exchange(ref _pause, null)?.TrySetResult();

    public void Dispose()
    {
        Resume();
        _http.Dispose();
    }

    /// <summary>Null when no client manifest is configured.</summary>
    public async Task<ClientBootstrapPlan?> CheckClientAsync(IReadOnlyList<string> urls,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        if (urls.Count == 0) return null;
        var (manifest, _) = await FetchManifestAsync<ClientManifest>(urls, progress, cancellationToken);
        ManifestSecurity.Verify(manifest.Payload(), manifest.Signature);
        progress?.Report(new UpdateProgress(0, "Verificando instalacion del cliente..."));
        return PlanClient(manifest);
    }

    /// <summary>
    /// Runs only on a verified manifest: lists each client file that is missing or has another size.
    /// </summary>
    internal ClientBootstrapPlan PlanClient(ClientManifest manifest) => new(manifest, manifest.Files
        .Where(file => Local(file.Path) is var path && (!File.Exists(path) || new FileInfo(path).Length != file.Size))
        .ToList());

    public async Task InstallClientAsync(ClientBootstrapPlan plan, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        var archives = plan.Manifest.Archives;
        long total = Math.Max(1, archives.Sum(archive => archive.Size)), before = 0;
        for (var i = 0; i < archives.Count; i++)
        {
            var archive = archives[i];
            var path = Local(DownloadFolder + "/" + Path.GetFileName(archive.FileName));
            var file = $"Archivo {i + 1} de {archives.Count}";
            var done = before;
            before += archive.Size;
            var percent = (int)(before * 100 / total);
            // An archive downloaded and verified by an earlier attempt is used again.
            if (await Task.Run(() => Matches(path, archive.Size, archive.Sha256), cancellationToken))
                progress?.Report(new UpdateProgress(percent, "Archivo recuperado: " + archive.FileName,
                    file + " | SHA-256 correcto"));
            else
            {
                await DownloadAsync(archive.Urls, path + ".part", archive.Size, archive.Sha256, archive.FileName,
                    "Descargando cliente: " + archive.FileName, file, bytes => (int)((done + bytes) * 100 / total),
                    progress, cancellationToken);
                File.Move(path + ".part", path, overwrite: true);
            }

            using (LauncherMaintenance.Acquire(_clientRoot))
            using (var zip = ZipFile.OpenRead(path))
                for (var k = 0; k < zip.Entries.Count; k++)
                {
                    var entry = zip.Entries[k];
                    progress?.Report(new UpdateProgress(percent, "Instalando cliente: " + archive.FileName,
                        $"Archivo {k + 1} de {zip.Entries.Count}"));
                    var destination = Local(entry.FullName);
                    if (entry.FullName.EndsWith('/'))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    await Task.Run(() => entry.ExtractToFile(destination, overwrite: true), cancellationToken);
                }
        }

        progress?.Report(new UpdateProgress(100, "Verificando cliente instalado..."));
        var missing = PlanClient(plan.Manifest).MissingFiles;
        if (missing.Count > 0)
            throw new InvalidDataException(
                $"El cliente instalado esta incompleto: faltan {missing.Count} archivos, como {missing[0].Path}.");
        progress?.Report(new UpdateProgress(100, "Cliente completo instalado", "Proceso completado"));
    }

    public async Task<UpdatePlan> CheckAsync(IReadOnlyList<string> urls, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        if (urls.Count == 0)
            throw new InvalidOperationException("No hay manifiesto de actualizacion configurado.");
        var (manifest, source) = await FetchManifestAsync<PatchManifest>(urls, progress, cancellationToken);
        ManifestSecurity.Verify(manifest.Payload(), manifest.Signature);
        // A manifest that only a fallback URL served suggests the primary host is down, so the
        // file mirrors are tried first.
        return await PlanAsync(manifest, source > 0, progress, cancellationToken);
    }

    /// <summary>
    /// Runs only on a verified manifest: lists each file that is missing or differs in size or
    /// SHA-256.
    /// </summary>
    internal async Task<UpdatePlan> PlanAsync(PatchManifest manifest, bool preferMirrors,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        var required = new List<PatchFile>();
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            progress?.Report(new UpdateProgress(i * 100 / manifest.Files.Count, "Verificando " + file.Path,
                $"Archivo {i + 1} de {manifest.Files.Count}"));
            var path = Local(file.Path);
            if (!await Task.Run(() => Matches(path, file.Size, file.Sha256), cancellationToken))
                required.Add(file);
        }
        return new UpdatePlan(manifest, required, preferMirrors);
    }

    /// <summary>
    /// Each file is verified before it replaces anything. The launcher's own file is never replaced
    /// here: it is staged for SelfUpdater, which swaps it once this process has exited.
    /// </summary>
    public async Task<UpdateApplyResult> ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        var result = UpdateApplyResult.Complete;
        var files = plan.RequiredFiles;
        long total = Math.Max(1, files.Sum(file => file.Size)), before = 0;
        var launcher = Local(SelfUpdater.LauncherFileName);
        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var target = Local(file.Path);
            var part = Local(DownloadFolder + "/" + file.Sha256.ToLowerInvariant() + ".part");
            var direct = plan.Manifest.BaseUrl.TrimEnd('/') + "/" + file.Path.TrimStart('/');
            var mirrors = file.Mirrors ?? [];
            string[] urls = plan.PreferMirrors ? [.. mirrors, direct] : [direct, .. mirrors];
            var done = before;
            before += file.Size;
            var percent = (int)(before * 100 / total);
            await DownloadAsync(urls, part, file.Size, file.Sha256, file.Path, "Descargando " + file.Path,
                $"Archivo {i + 1} de {files.Count}", bytes => (int)((done + bytes) * 100 / total),
                progress, cancellationToken);
            if (target.Equals(launcher, StringComparison.OrdinalIgnoreCase))
            {
                progress?.Report(new UpdateProgress(percent, "Preparando reinicio seguro del launcher...",
                    "reemplazo pendiente"));
                var staged = Local(DownloadFolder + "/" + SelfUpdater.LauncherFileName);
                File.Move(part, staged, overwrite: true);
                result = new UpdateApplyResult(true, staged, target, file.Sha256);
                continue;
            }

            progress?.Report(new UpdateProgress(percent, "Instalando " + file.Path, "aplicando cambios"));
            using (LauncherMaintenance.Acquire(_clientRoot))
            {
                // Checked again under the lock, in case a folder was redirected while downloading.
                target = Local(file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(part, target, overwrite: true);
            }
        }

        progress?.Report(new UpdateProgress(100, "Cliente actualizado a " + plan.Manifest.Version,
            "Proceso completado"));
        return result;
    }

    /// <summary>The manifest comes from the first URL that answers, with the index of that URL.</summary>
    private async Task<(T Manifest, int Source)> FetchManifestAsync<T>(IReadOnlyList<string> urls,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        Exception? failure = null;
        for (var i = 0; i < urls.Count; i++)
        {
            progress?.Report(new UpdateProgress(0, "Consultando manifiesto firmado...",
                $"Origen {i + 1} de {urls.Count}"));
            try
            {
                var text = await _http.GetStringAsync(urls[i], cancellationToken);
                return (JsonSerializer.Deserialize<T>(text, JsonOptions.Read)
                    ?? throw new InvalidDataException("Manifiesto vacio."), i);
            }
            catch (Exception exception) when (Failed(exception, cancellationToken) || exception is JsonException or InvalidDataException)
            {
                failure = exception;
            }
        }
        throw new IOException("No se pudo descargar el manifiesto firmado: " + failure?.Message, failure);
    }

    /// <summary>
    /// Downloads into part from each URL in order, the next one on failure. A partial file is
    /// resumed where the server answers 206 and started over where it answers 200. Returns only
    /// when part holds exactly size bytes that hash to sha256.
    /// </summary>
    private async Task DownloadAsync(IReadOnlyList<string> urls, string part, long size, string sha256,
        string name, string status, string file, Func<long, int> percent, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        Exception? failure = null;
        for (var i = 0; i < urls.Count; i++)
        {
            var origin = $"{file} | Origen {i + 1} de {urls.Count}";
            try
            {
                if (File.Exists(part) && new FileInfo(part).Length >= size) File.Delete(part);
                var offset = File.Exists(part) ? new FileInfo(part).Length : 0;
                progress?.Report(new UpdateProgress(percent(offset), "Conectando para descargar " + name,
                    origin + " | conectando"));
                using var request = new HttpRequestMessage(HttpMethod.Get, urls[i]);
                if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                response.EnsureSuccessStatusCode();
                if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
                else progress?.Report(new UpdateProgress(percent(offset), status,
                    $"{origin} | reanudando desde {Megabytes(offset)}"));
                await using (var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 81920, useAsync: true))
                await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
                    await CopyAsync(input, output, offset, size, status, origin, percent, progress, cancellationToken);
                progress?.Report(new UpdateProgress(percent(size), "Verificando descarga " + name,
                    origin + " | comprobando SHA-256"));
                if (await Task.Run(() => Matches(part, size, sha256), cancellationToken))
                {
                    progress?.Report(new UpdateProgress(percent(size), "Verificando descarga " + name,
                        origin + " | SHA-256 correcto"));
                    return;
                }
                // A mismatching file cannot be resumed, so the next source starts from nothing.
                File.Delete(part);
                failure = new InvalidDataException("La descarga no coincide con el manifiesto: " + name);
            }
            catch (Exception exception) when (Failed(exception, cancellationToken))
            {
                failure = exception;
            }
        }
        throw new IOException("No se pudo descargar " + name + ": " + failure?.Message, failure);
    }

    /// <summary>
    /// Waits between two reads while paused, and keeps the average rate since the last pause or
    /// limit change within the limit.
    /// </summary>
    private async Task CopyAsync(Stream input, Stream output, long offset, long size, string status,
        string origin, Func<long, int> percent, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        var reported = TimeSpan.Zero;
        long counted = 0, limit = DownloadLimitBytesPerSecond;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            offset += read;
            counted += read;
            if (clock.Elapsed - reported >= TimeSpan.FromMilliseconds(250) || offset >= size)
            {
                reported = clock.Elapsed;
                var remaining = clock.Elapsed.TotalSeconds < 1
                    ? "calculando tiempo restante"
                    : $"{Math.Ceiling(Math.Max(0, size - offset) * clock.Elapsed.TotalSeconds / counted)} s restantes";
                progress?.Report(new UpdateProgress(percent(offset), status,
                    $"{origin} | {Megabytes(offset)} de {Megabytes(size)} | {remaining}"));
            }
            if (Volatile.Read(ref _pause) is { } pause)
            {
                await pause.Task.WaitAsync(cancellationToken);
                (counted, reported) = (0, TimeSpan.Zero);
                clock.Restart();
            }
            if (DownloadLimitBytesPerSecond != limit)
            {
                (limit, counted, reported) = (DownloadLimitBytesPerSecond, 0, TimeSpan.Zero);
                clock.Restart();
            }
            // A timer may fire a little early, so the wait is repeated until the rate holds.
            while (limit > 0 && TimeSpan.FromSeconds((double)counted / limit) - clock.Elapsed is var wait
                   && wait > TimeSpan.Zero)
                await Task.Delay(wait, cancellationToken);
        }
    }

    /// <summary>Network and file errors move on to the next source; the caller's cancellation does not.</summary>
    private static bool Failed(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or IOException or InvalidOperationException
        || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested;

    private static string Megabytes(long bytes) => $"{bytes / 1024d / 1024d:F1} MB";

    private static bool Matches(string path, long size, string sha256)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every path the manifests name must pass LauncherMaintenance.SafePath.</summary>
    private string Local(string relative)
    {
        var path = Path.GetFullPath(Path.Combine(_clientRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        return LauncherMaintenance.SafePath(_clientRoot, path)
            ? path
            : throw new InvalidDataException("Ruta no permitida fuera del cliente: " + relative);
    }
}
