using System.Text.Json;

namespace CalleRo.Services;

/// <summary>
/// Prepara la actualización del propio actualizador: descarga y extrae el paquete en
/// .self-update y deja un manifiesto que el auxiliar ActualizadorASRFentetecX.SelfUpdate aplica
/// en el siguiente arranque.
/// </summary>
public class SelfUpdateService
{
    private const int ChunkSizeBytes = 10 * 1024 * 1024;

    public static string GetCurrentAppDirectory() => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    public static string GetPendingManifestPathForCurrentApp() =>
        Path.Combine(GetCurrentAppDirectory(), ".self-update", "pending-update.json");

    public async Task PrepareCurrentAppAsync(
        SyreRaASRVersion version,
        IProgress<ASRUpdateManager.DownloadProgress> progress,
        CancellationToken ct)
    {
        var manifestPath = GetPendingManifestPathForCurrentApp();
        var selfUpdateDirectory = Path.GetDirectoryName(manifestPath)!;
        var staging = Path.Combine(selfUpdateDirectory, "staging");

        // The package is saved in .self-update beside staging, and the finally block deletes it
        // whether extraction succeeds or throws.
        var packagePath = await ASRUpdateManager.DownloadPackageAsync(version, selfUpdateDirectory, progress, ct, ChunkSizeBytes);
        try
        {
            // Removes leftovers of an earlier attempt, so staging holds only this package.
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            ASRUpdateManager.ExtractPackage(packagePath, staging, progress, ct);
            // version.txt holds the label that the installed-version lookup reads.
            File.WriteAllText(Path.Combine(staging, "version.txt"), version.VersionDisplay);
        }
        finally
        {
            File.Delete(packagePath);
        }

        // Written only after extraction succeeded in this call.
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(new
        {
            StagingDirectory = staging,
            TargetDirectory = GetCurrentAppDirectory()
        }));
    }
}
