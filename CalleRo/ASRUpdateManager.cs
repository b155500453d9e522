using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalleRo.Services;

namespace CalleRo;

/// <summary>
/// Cliente de la API de versiones: catálogos, versiones y requisitos, y la descarga e
/// instalación de releases en la carpeta raíz de FenteTec X.
/// </summary>
public class ASRUpdateManager
{
    /// <summary>
    /// One client is shared by every instance, so connections are reused across calls.
    /// </summary>
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Uri _baseUri;

    public ASRUpdateManager(string baseUrl)
    {
        _baseUri = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
    }

    /// <summary>Raíz de instalación configurada; cuando falta se usa la carpeta padre del actualizador.</summary>
    public string? ConfiguredFentetecRootPath { get; set; }

    #region Tipos

    public class UpdateAppProduct
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        [JsonPropertyName("visibleInUpdaterUi")]
        public bool IsVisibleInUpdaterUi { get; set; } = true;
        [JsonPropertyName("isSelfUpdate")]
        public bool IsSelfUpdateProduct { get; set; }
        public bool HasNewItem { get; set; }
        public bool HasUpdate { get; set; }
        public int PendingVersionCount { get; set; }

        /// <summary>The title, with the pending count while there is something to install.</summary>
        public string DisplayTitle => HasUpdate || HasNewItem ? $"{Title} ({PendingVersionCount})" : Title;
    }

    public class UpdateReleaseChannel
    {
        public string Name { get; set; } = string.Empty;
    }

    public class UpdatePlatform
    {
        public string Name { get; set; } = string.Empty;
    }

    public class UpdateCatalogs
    {
        public List<UpdateAppProduct> Apps { get; set; } = new();
        public List<UpdateReleaseChannel> Channels { get; set; } = new();
        public List<UpdatePlatform> Platforms { get; set; } = new();
    }

    public class MinimumRequirementDto
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    public enum ASRInstallationStatus
    {
        Downloading,
        Installing
    }

    /// <summary>
    /// Downloading reports fill the byte, speed and ETA fields. Installing reports fill only
    /// Percentage and ExtraMessage, the latter with the entry name.
    /// </summary>
    public class DownloadProgress
    {
        public ASRInstallationStatus Status { get; set; }
        public double? Percentage { get; set; }
        public long BytesReceived { get; set; }
        public long? TotalBytes { get; set; }
        public double SpeedBytesPerSecond { get; set; }
        public TimeSpan? Eta { get; set; }
        public string? ExtraMessage { get; set; }
    }

    public enum VersionFilterKind
    {
        Latest,
        Previous,
        Beta
    }

    public class VersionFilterOption
    {
        public string Name { get; set; } = string.Empty;
        public VersionFilterKind Kind { get; set; }
    }

    #endregion

    #region API de versiones

    public async Task<UpdateCatalogs> GetCatalogsAsync(bool includeHidden, CancellationToken ct, bool includeSelfUpdate)
    {
        var uri = new Uri(_baseUri,
            $"api/catalogs?includeHidden={includeHidden.ToString().ToLowerInvariant()}&includeSelfUpdate={includeSelfUpdate.ToString().ToLowerInvariant()}");
        return await Http.GetFromJsonAsync<UpdateCatalogs>(uri, JsonOptions, ct) ?? new UpdateCatalogs();
    }

    /// <summary>Newest first, by publish date and then by version.</summary>
    public async Task<List<SyreRaASRVersion>> GetAvailableVersionsAsync(string? appId = null)
    {
        var path = string.IsNullOrWhiteSpace(appId) ? "api/versions" : $"api/versions?appId={Uri.EscapeDataString(appId)}";
        var versions = await Http.GetFromJsonAsync<List<SyreRaASRVersion>>(new Uri(_baseUri, path), JsonOptions) ?? new();
        return versions
            .OrderByDescending(v => v.publishedAtUtc)
            .ThenByDescending(v => v.version)
            .ToList();
    }

    public async Task<List<MinimumRequirementDto>> GetMinimumRequirementsAsync(CancellationToken ct)
    {
        return await Http.GetFromJsonAsync<List<MinimumRequirementDto>>(new Uri(_baseUri, "api/requirements"), JsonOptions, ct) ?? new();
    }

    /// <summary>
    /// Versions without a positive size take the Content-Length of a HEAD request to their
    /// package; a failure leaves the version as it was.
    /// </summary>
    public async Task ResolveMissingFileSizesAsync(List<SyreRaASRVersion> versions)
    {
        // "is not > 0" matches null, zero and negative sizes.
        foreach (var version in versions.Where(v => v.fileSizeBytes is not > 0 && !string.IsNullOrWhiteSpace(v.downloadUrl)))
        {
            try
            {
                // Without a Content-Length the size stays unchanged. Failures are logged and the
                // loop goes on to the next version.
                version.fileSizeBytes = await GetRemoteSizeAsync(version.downloadUrl, CancellationToken.None) ?? version.fileSizeBytes;
            }
            catch (Exception ex)
            {
                CLogFile.addError($"No se pudo obtener el tamaño de {version.downloadUrl}", ex);
            }
        }
    }

    private static async Task<long?> GetRemoteSizeAsync(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, url);
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return response.Content.Headers.ContentLength;
    }

    #endregion

    #region Instalación local

    /// <summary>The parent of the updater's own folder, since it runs from a subfolder of the install root.</summary>
    public string? TryGetParentAppParentDirectory()
    {
        // This is null when the updater folder is a drive root. Labels then come back null and
        // DownloadVersion throws.
        return Directory.GetParent(SelfUpdateService.GetCurrentAppDirectory())?.FullName;
    }

    private string? GetFentetecRootPath() => ConfiguredFentetecRootPath ?? TryGetParentAppParentDirectory();

    /// <summary>The trimmed text of the subfolder's version.txt; null when it is absent or blank.</summary>
    public string? GetInstalledVersionLabel(string subfolder)
    {
        var root = GetFentetecRootPath();
        if (root == null)
            return null;

        var versionFile = Path.Combine(root, subfolder, "version.txt");
        if (!File.Exists(versionFile))
            return null;

        var label = File.ReadAllText(versionFile).Trim();
        return string.IsNullOrWhiteSpace(label) ? null : label;
    }

    /// <summary>The installed label as a number; "1.4.2" keeps 1.4, and 0 means unknown.</summary>
    public float GetInstalledVersion(string subfolder)
    {
        var label = ReleaseUpdateCandidates.NormalizeReleaseLabel(GetInstalledVersionLabel(subfolder));
        // The invariant culture makes "1.4" parse the same under any locale. As a float, "1.10"
        // and "1.1" give the same value.
        if (float.TryParse(label, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        // Version.TryParse needs at least major.minor. Anything that fails both parses returns 0.
        if (Version.TryParse(label, out var systemVersion))
            return float.Parse($"{systemVersion.Major}.{systemVersion.Minor}", CultureInfo.InvariantCulture);

        return 0;
    }

    public void MarkInstalledStatuses(List<SyreRaASRVersion> versions)
    {
        // Grouping by subfolder means each folder's version.txt is read once, and releases are
        // compared only against their own folder.
        foreach (var group in versions.GroupBy(ResolveSubfolderForVersion))
        {
            var installedLabel = GetInstalledVersionLabel(group.Key);
            var normalizedInstalled = ReleaseUpdateCandidates.NormalizeReleaseLabel(installedLabel);
            var candidates = ReleaseUpdateCandidates.AfterInstalledRelease(group.ToList(), installedLabel).ToHashSet();

            foreach (var version in group)
            {
                // Without a version.txt nothing is marked installed. Labels are compared
                // normalized and case-insensitively.
                version.IsInstalled = installedLabel != null && string.Equals(
                    ReleaseUpdateCandidates.NormalizeReleaseLabel(version.VersionDisplay), normalizedInstalled,
                    StringComparison.OrdinalIgnoreCase);
                // An installed release is never new, even if it is among the candidates.
                version.IsNewItem = !version.IsInstalled && candidates.Contains(version);
            }
        }
    }

    /// <summary>Catalog titles are the names of the install subfolders.</summary>
    public static string ResolveSubfolderForApp(UpdateAppProduct app) => ResolveSubfolderForApp(app.Title);

    /// <summary>
    /// A null title gives an empty subfolder name.
    /// </summary>
    public static string ResolveSubfolderForApp(string title) => (title ?? string.Empty).Trim();

    public static string ResolveSubfolderForVersion(SyreRaASRVersion version)
    {
        // An explicit installSubfolder takes precedence over the title.
        return string.IsNullOrWhiteSpace(version.installSubfolder)
            ? ResolveSubfolderForApp(version.appTitle)
            : version.installSubfolder.Trim();
    }

    public static string ResolveDisplayTitle(string subfolder, string appTitle)
    {
        return string.IsNullOrWhiteSpace(appTitle) ? subfolder : appTitle;
    }

    public static bool IsBetaLike(string? channelName)
    {
        // This is a substring match, so "Beta" and "pre-beta" both count. A null channel returns
        // false.
        return channelName?.Contains("beta", StringComparison.OrdinalIgnoreCase) == true;
    }

    #endregion

    #region Descarga e instalación

    /// <summary>
    /// Downloads the release's package into downloadDirectory and installs it into its subfolder
    /// of the install root. Returns the install folder.
    /// </summary>
    public async Task<string> DownloadVersion(
        SyreRaASRVersion version,
        string downloadDirectory,
        IProgress<DownloadProgress> progress,
        CancellationToken ct,
        int chunkSizeBytes)
    {
        // The root is resolved before downloading, so no package is fetched without a target
        // folder.
        var root = GetFentetecRootPath()
                   ?? throw new InvalidOperationException("No se ha determinado la carpeta de instalación de FenteTec X.");
        var target = Path.Combine(root, ResolveSubfolderForVersion(version));

        var packagePath = await DownloadPackageAsync(version, downloadDirectory, progress, ct, chunkSizeBytes);
        try
        {
            InstallationAvailability.EnsureAvailable(target, ct);
            InstallPackage(packagePath, target, version.VersionDisplay, progress, ct);
            return target;
        }
        finally
        {
            // The package is removed whether installation succeeds or fails. Download failures are
            // cleaned up inside DownloadPackageAsync.
            File.Delete(packagePath);
        }
    }

    /// <summary>
    /// Checks the free space, downloads the package in Range requests and verifies its SHA-256.
    /// A cancelled, failed or mismatched download leaves no file behind.
    /// </summary>
    internal static async Task<string> DownloadPackageAsync(
        SyreRaASRVersion version,
        string downloadDirectory,
        IProgress<DownloadProgress> progress,
        CancellationToken ct,
        int chunkSizeBytes)
    {
        var uri = new Uri(version.downloadUrl);
        // The size can stay null. The loop then runs until the server signals the end.
        long? total = version.fileSizeBytes is > 0 ? version.fileSizeBytes : await GetRemoteSizeAsync(version.downloadUrl, ct);

        Directory.CreateDirectory(downloadDirectory);
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(downloadDirectory))!);
        // A comparison with a null total is false, so an unknown size skips the space check.
        if (total > drive.AvailableFreeSpace)
            throw new InsufficientDownloadSpaceException(drive.Name, total.Value, drive.AvailableFreeSpace);

        // The file name is taken from the unescaped URL path: ".../My%20App.zip" gives "My
        // App.zip". FileMode.Create overwrites an existing file of that name.
        var packagePath = Path.Combine(downloadDirectory, Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)));
        var buffer = new byte[81920];
        var stopwatch = Stopwatch.StartNew();
        long received = 0;
        try
        {
            await using (var file = new FileStream(packagePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                while (total == null || received < total)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    // Range ends are inclusive. With received 0 and a chunk of 1048576, this is
                    // bytes=0-1048575. chunkSizeBytes must be at least 1 for a valid range.
                    request.Headers.Range = new RangeHeaderValue(received, received + chunkSizeBytes - 1);
                    using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    // With the size unknown, a last chunk of exactly chunkSizeBytes leads to one
                    // more request. Its 416 marks the end.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        break;
                    response.EnsureSuccessStatusCode();
                    // ContentRange.Length is preferred because on a 206 it holds the full package
                    // size.
                    total ??= response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength;

                    long chunkReceived = 0;
                    await using var stream = await response.Content.ReadAsStreamAsync(ct);
                    int read;
                    while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        received += read;
                        chunkReceived += read;
                        // Speed is averaged over the whole download. The 0.001 s floor avoids
                        // division by zero on the first read.
                        var speed = received / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
                        progress?.Report(new DownloadProgress
                        {
                            Status = ASRInstallationStatus.Downloading,
                            BytesReceived = received,
                            TotalBytes = total,
                            Percentage = total > 0 ? received * 100.0 / total : null,
                            SpeedBytesPerSecond = speed,
                            Eta = total > 0 ? TimeSpan.FromSeconds((total.Value - received) / speed) : null
                        });
                    }

                    // A server that ignores Range sends the whole package at once.
                    if (response.StatusCode != HttpStatusCode.PartialContent || chunkReceived < chunkSizeBytes)
                        break;
                }
            }

            // Hash checking happens only when a hash is supplied. A mismatch throws, and the catch
            // below removes the file.
            if (!string.IsNullOrWhiteSpace(version.PackageSha256))
                UpdatePackageSecurity.EnsurePackageHash(packagePath, version.PackageSha256);

            return packagePath;
        }
        catch
        {
            // The stream is already disposed when this runs, so the delete does not hit its own
            // lock.
            File.Delete(packagePath);
            throw;
        }
    }

    /// <summary>Extracts every entry, reporting each one as Installing progress.</summary>
    internal static void ExtractPackage(string packagePath, string destination, IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        // The percentage counts entries, not bytes.
        for (var i = 0; i < archive.Entries.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = archive.Entries[i];
            progress?.Report(new DownloadProgress
            {
                Status = ASRInstallationStatus.Installing,
                Percentage = (i + 1) * 100.0 / archive.Entries.Count,
                ExtraMessage = entry.FullName
            });

            var path = UpdatePackageSecurity.ResolveEntryPath(destination, entry.FullName);
            // Directory entries have an empty Name and are only created.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(path);
                continue;
            }

            // Archives may omit directory entries, so parent folders are created per file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwrite: true);
        }
    }

    /// <summary>
    /// Extracts into a staging folder beside the target and swaps it in by renames, so a failure
    /// before the swap leaves the old install as it was.
    /// </summary>
    private static void InstallPackage(string packagePath, string target, string versionLabel, IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        // A fresh suffix on each run keeps leftovers from an earlier failed run from colliding.
        var suffix = Guid.NewGuid().ToString("N");
        // Staging beside the target keeps it on the same volume, which Directory.Move requires.
        var staging = $"{target}.staging-{suffix}";
        var previous = $"{target}.old-{suffix}";
        try
        {
            ExtractPackage(packagePath, staging, progress, ct);
            // Written after extraction, this overrides any version.txt in the package.
            // GetInstalledVersionLabel reads this file.
            File.WriteAllText(Path.Combine(staging, "version.txt"), versionLabel);
            // This is the last cancellation point; the swap below runs through once started.
            ct.ThrowIfCancellationRequested();

            if (Directory.Exists(target))
            {
                try
                {
                    // An IOException here usually means files in the target are open, and it is
                    // reported as in use.
                    Directory.Move(target, previous);
                }
                catch (IOException ex)
                {
                    throw new InstallationInUseException(target, ex);
                }
            }
        }
        catch
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            throw;
        }

        try
        {
            Directory.Move(staging, target);
        }
        catch
        {
            // The old install is put back before the staging folder is removed. On a first install
            // there is no previous folder.
            if (Directory.Exists(previous))
                Directory.Move(previous, target);
            Directory.Delete(staging, recursive: true);
            throw;
        }

        if (Directory.Exists(previous))
            Directory.Delete(previous, recursive: true);
    }

    #endregion
}
