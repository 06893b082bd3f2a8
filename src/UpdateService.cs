/*
 * Finds, downloads and caches the newest BRHelper.exe build, falling back to a local copy when the
 * update server cannot be used. GetLatestExecutableAsync first asks a maintenance endpoint whether
 * downloads are allowed, then reads a JSON manifest from the first address that answers. If the
 * manifest's version folder under "updates" has no exe yet, it streams the archive, checks its
 * SHA-256, extracts it into a staging folder and moves that into place. Manifest and API addresses
 * learned from a successful manifest are written to two JSON files beside the launcher and are
 * read again on later runs. Older version folders are then pruned.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrhLauncher;

sealed class UpdateService {
    private const string DefaultManifestUrl = "https://updates.example/downloads/latest.json";
    private const string DefaultApiUrl = "https://updates.example/api/";
    private const string DownloadMaintenanceUrl = "https://updates.example/api/v1/downloads/maintenance";
    /// <summary>
    /// Archive size limit of 2 GiB, checked against both the Content-Length header and the bytes
    /// actually received.
    /// </summary>
    private const long MaximumArchiveSize = 2147483648;
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromMinutes(15) };
    private readonly string _updatesDirectory = Path.Combine(AppContext.BaseDirectory, "updates");
    private readonly string _sourcesPath = Path.Combine(AppContext.BaseDirectory, "update-sources.json");
    private readonly string _apiSourcesPath = Path.Combine(AppContext.BaseDirectory, "api-sources.json");

    public Version GetCurrentVersion() => FindLatestCachedExecutable()?.Version;

    /// <summary>
    /// Progress is reported as a percentage and a status text: 20 when a download starts, up to 75
    /// while bytes arrive, and 80 when an exe is ready.
    /// </summary>
    public async Task<UpdateResult> GetLatestExecutableAsync(Action<int, string> progress) {
        try {
            await EnsureDownloadsAvailableAsync();
            var manifest = await GetManifestAsync();
            var target = Path.Combine(_updatesDirectory, $"BRHelper-{manifest.Version}");
            var wasDownloaded = !File.Exists(Path.Combine(target, "BRHelper.exe"));
            if (wasDownloaded) {
                progress(20, "Скачиваю обновление…");
                await DownloadAndExtractAsync(manifest, target, progress);
            }
            PruneVersions(target);
            progress(80, $"Версия {manifest.Version} готова.");
            return new UpdateResult(Path.Combine(target, "BRHelper.exe"), manifest.Version, wasDownloaded, manifest.ApiBaseUrl);
        } catch (DownloadMaintenanceException) {
            return GetFallbackExecutable(progress, "Идёт обновление; запускаю сохранённую версию.");
        } catch {
            return GetFallbackExecutable(progress, "Нет связи; запускаю сохранённую версию.");
        }
    }

    /// <summary>
    /// Prefers the highest cached version folder. Otherwise it uses BRHelper.exe beside the
    /// launcher and reports the launcher assembly's own version, or 0.0 if that has none.
    /// </summary>
    private UpdateResult GetFallbackExecutable(Action<int, string> progress, string cachedVersionStatus) {
        var cached = FindLatestCachedExecutable();
        if (cached != null) {
            progress(80, cachedVersionStatus);
            return new UpdateResult(cached.Path, cached.Version, false, GetSavedApiUrl());
        }

        var installed = Path.Combine(AppContext.BaseDirectory, "BRHelper.exe");
        if (File.Exists(installed)) {
            progress(80, cachedVersionStatus.Replace("сохранённую", "установленную"));
            var version = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
            return new UpdateResult(installed, version, false, GetSavedApiUrl());
        }

        throw new InvalidOperationException("Нет установленной версии BR Helper для запуска.");
    }

    private async Task EnsureDownloadsAvailableAsync() {
        // The BRHELPER_DOWNLOAD_MAINTENANCE_URL environment variable overrides the built-in
        // endpoint. Status 503 means maintenance; any other non-success status throws
        // HttpRequestException.
        using var response = await _client.GetAsync(Environment.GetEnvironmentVariable("BRHELPER_DOWNLOAD_MAINTENANCE_URL") ?? DownloadMaintenanceUrl);
        if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
            throw new DownloadMaintenanceException();
        response.EnsureSuccessStatusCode();
    }

    private sealed class DownloadMaintenanceException : Exception;

    private async Task<Manifest> GetManifestAsync() {
        // Addresses are tried in order. The exception from the latest failed attempt becomes the
        // inner exception if none succeeds.
        Exception? last = null;
        foreach (var manifestUri in GetManifestUris()) {
            try {
                using var response = await _client.GetAsync(manifestUri);
                response.EnsureSuccessStatusCode();
                var document = await response.Content.ReadFromJsonAsync<ManifestDocument>()
                    ?? throw new InvalidDataException("Сервер вернул пустой манифест обновления.");
                // A launcher whose file name ends in ".net10", for example "Launcher.net10.exe",
                // takes the Net10 archive and hash from the manifest instead of the default ones.
                var useNet10 = Path.GetFileNameWithoutExtension(Environment.ProcessPath)!.EndsWith(".net10", StringComparison.OrdinalIgnoreCase);
                var archiveUrl = useNet10 ? document.Net10Url : document.Url;
                var archiveSha = useNet10 ? document.Net10Sha256 : document.Sha256;
                // A relative archive URL is resolved against the manifest address. The hash must
                // be 64 characters, the length of hex-encoded SHA-256.
                if (!Version.TryParse(document.Version, out var version) || string.IsNullOrWhiteSpace(archiveUrl) || string.IsNullOrWhiteSpace(archiveSha) || archiveSha.Length != 64
                    || !Uri.TryCreate(manifestUri, archiveUrl, out var url) || url.Scheme is not ("https" or "http"))
                    throw new InvalidDataException("Манифест обновления некорректен.");
                var apiUrl = GetValidUrls(document.ApiUrls).FirstOrDefault();
                // Saving happens only after the manifest validates, so a broken manifest cannot
                // replace the stored address lists.
                SaveManifestUris(document.UpdateUrls);
                SaveApiUrls(document.ApiUrls);
                // If the manifest lists no usable API address, the saved list or the default is
                // used.
                return new Manifest(version, url, archiveSha, apiUrl ?? GetSavedApiUrl());
            } catch (Exception ex) { last = ex; }
        }
        throw new HttpRequestException("Не удалось получить манифест обновления ни по одному адресу.", last);
    }

    private IEnumerable<Uri> GetManifestUris() {
        var environmentUrl = Environment.GetEnvironmentVariable("BRHELPER_UPDATE_MANIFEST_URL");
        var saved = File.Exists(_sourcesPath) ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(_sourcesPath)) ?? [] : [];
        // Order: environment override, then saved addresses, then the default. Null or non-HTTP(S)
        // values are dropped, and duplicates compared case-insensitively keep their first
        // position.
        return new[] { environmentUrl }.Concat(saved).Append(DefaultManifestUrl)
            .Where(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
            .Select(value => new Uri(value)).DistinctBy(uri => uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase);
    }

    private void SaveManifestUris(string[]? urls) {
        // An empty or missing list leaves the existing file untouched, so a manifest without
        // update URLs keeps the earlier sources.
        if (urls == null || urls.Length == 0) return;
        var valid = urls.Where(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (valid.Length > 0) File.WriteAllText(_sourcesPath, JsonSerializer.Serialize(valid));
    }

    /// <summary>
    /// Returns the first valid saved API address, or DefaultApiUrl when the file is missing or
    /// holds none.
    /// </summary>
    private string? GetSavedApiUrl() => GetValidUrls(File.Exists(_apiSourcesPath) ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(_apiSourcesPath)) : null)
        .Append(DefaultApiUrl).FirstOrDefault();

    private void SaveApiUrls(string[]? urls) {
        var valid = GetValidUrls(urls).ToArray();
        if (valid.Length > 0) File.WriteAllText(_apiSourcesPath, JsonSerializer.Serialize(valid));
    }

    private static IEnumerable<string> GetValidUrls(string[]? urls) => (urls ?? [])
        .Where(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
        .Distinct(StringComparer.OrdinalIgnoreCase);

    private async Task DownloadAndExtractAsync(Manifest manifest, string target, Action<int, string> progress) {
        Directory.CreateDirectory(_updatesDirectory);
        // Temporary names start with a dot and a random GUID. They never match the "BRHelper-*"
        // pattern, so the lookup and pruning code ignore them.
        var archive = Path.Combine(_updatesDirectory, $".{Guid.NewGuid():N}.zip");
        var staging = Path.Combine(_updatesDirectory, $".{Guid.NewGuid():N}.tmp");
        try {
            using var response = await _client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var size = response.Content.Headers.ContentLength;
            // When the header is absent, size is null, this comparison is false, and only the
            // running count below enforces the limit.
            if (size > MaximumArchiveSize) throw new InvalidDataException("Архив слишком большой.");
            await using var source = await response.Content.ReadAsStreamAsync();
            await using (var destination = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true)) {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) != 0) {
                    received += read;
                    if (received > MaximumArchiveSize) throw new InvalidDataException("Архив слишком большой.");
                    await destination.WriteAsync(buffer.AsMemory(0, read));
                    // With a known size, progress runs from 20 to 75. For example, 500 of 1000
                    // bytes gives 20 + 500*55/1000 = 20 + 27 = 47. Without a size it stays at 50.
                    progress(size > 0 ? 20 + (int)(received * 55 / size.Value) : 50, "Скачиваю обновление…");
                }
            }
            // The hash is computed only after the write stream above is closed, so it covers the
            // complete file.
            await using var archiveStream = File.OpenRead(archive);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(archiveStream));
            if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Контрольная сумма обновления не совпала.");
            ExtractArchive(archive, staging);
            if (!File.Exists(Path.Combine(staging, "BRHelper.exe"))) throw new InvalidDataException("В архиве нет BRHelper.exe.");
            // An existing target folder without an exe is removed so the move can succeed. The
            // finally block deletes leftover archive and staging files on both success and
            // failure.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
        } finally {
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private static void ExtractArchive(string archive, string destination) {
        // The trailing separator stops a sibling such as "dest2" from passing the prefix check
        // meant for "dest".
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(destination);
        using var zip = ZipFile.OpenRead(archive);
        foreach (var entry in zip.Entries) {
            var path = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Небезопасный путь в архиве.");
            // Entries with an empty Name are directory entries. ExtractToFile does not overwrite,
            // so a duplicate file entry throws.
            if (entry.Name.Length == 0) Directory.CreateDirectory(path);
            else {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path);
            }
        }
    }

    private CachedExecutable? FindLatestCachedExecutable() {
        if (!Directory.Exists(_updatesDirectory)) return null;
        // Only folders whose suffix parses as a Version and that contain BRHelper.exe are
        // considered, and the highest version wins.
        return Directory.GetDirectories(_updatesDirectory, "BRHelper-*")
            .Select(path => new { Path = path, Version = TryGetVersion(path) })
            .Where(item => item.Version != null && File.Exists(Path.Combine(item.Path, "BRHelper.exe")))
            .OrderByDescending(item => item.Version)
            .Select(item => new CachedExecutable(Path.Combine(item.Path, "BRHelper.exe"), item.Version!))
            .FirstOrDefault();
    }

    private static Version? TryGetVersion(string path) {
        var name = Path.GetFileName(path);
        // Skips the 9-character "BRHelper-" prefix. For example, "BRHelper-1.4.2" yields 1.4.2.
        return name.StartsWith("BRHelper-", StringComparison.OrdinalIgnoreCase) && Version.TryParse(name[9..], out var version) ? version : null;
    }

    /// <summary>
    /// Sorts the current folder first, then the rest by version descending, and deletes everything
    /// after the first two. This keeps the current version plus the newest other one as a fallback.
    /// </summary>
    private void PruneVersions(string current) => Directory.GetDirectories(_updatesDirectory, "BRHelper-*")
        .OrderByDescending(path => string.Equals(path, current, StringComparison.OrdinalIgnoreCase))
        .ThenByDescending(TryGetVersion).Skip(2).ToList().ForEach(path => Directory.Delete(path, true));

    private sealed record Manifest(Version Version, Uri Url, string Sha256, string ApiBaseUrl);
    /// <summary>
    /// Shape of the manifest JSON as read by ReadFromJsonAsync. Only Version and the archive URL
    /// and hash fields for the chosen build are required.
    /// </summary>
    private sealed record ManifestDocument(string Version, string Url, string Sha256, long? SizeBytes, string? Net10Url, string? Net10Sha256, long? Net10SizeBytes, string[]? UpdateUrls, string[]? ApiUrls);
    private sealed record CachedExecutable(string Path, Version Version);
}
