namespace CalleRo.Models;

/// <summary>Configuración persistida del actualizador.</summary>
public class UpdaterSettings
{
    public int LogLevel { get; set; }
    public bool InitialSetupCompleted { get; set; }
    public string? FentetecInstallPath { get; set; }
    public DateTime? LastConfiguredAtUtc { get; set; }
    public string? LastDetectionSource { get; set; }
    /// <summary>Dirección de la API de versiones; vacía, el actualizador usa la suya.</summary>
    public string? VersionsApiBaseUrl { get; set; }
}
