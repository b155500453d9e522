using System.Text.Json;
using CalleRo.Models;

namespace CalleRo.Services;

/// <summary>Lee y guarda la configuración en un archivo JSON junto al programa.</summary>
public class UpdaterSettingsService
{
    private const string LocalAppExecutable = "FenteTecX Local.exe";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _settingsPath = Path.Combine(AppContext.BaseDirectory, "updater-settings.json");

    /// <summary>A missing or unreadable file gives the default settings.</summary>
    public UpdaterSettings Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<UpdaterSettings>(File.ReadAllText(_settingsPath), JsonOptions) ?? new UpdaterSettings();
        }
        catch (Exception ex)
        {
            CLogFile.addError("No se pudo leer la configuración", ex);
        }

        return new UpdaterSettings();
    }

    public void Save(UpdaterSettings settings)
    {
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public bool IsPathConfiguredAndValid(UpdaterSettings settings)
    {
        return settings.InitialSetupCompleted
               && !string.IsNullOrWhiteSpace(settings.FentetecInstallPath)
               && Directory.Exists(settings.FentetecInstallPath);
    }

    /// <summary>
    /// The full path without a trailing separator. A folder that is itself an app's install
    /// folder (it holds the local app's executable) gives its parent, the install root.
    /// </summary>
    public string? NormalizeToParentRootPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        if (File.Exists(Path.Combine(fullPath, LocalAppExecutable)))
            return Path.GetDirectoryName(fullPath) ?? fullPath;

        return fullPath;
    }

    /// <summary>
    /// The detected parent root wins when it exists; otherwise the saved path, while it stays
    /// valid; otherwise null.
    /// </summary>
    public (string Path, string Source)? TryResolveAutomaticInstallPath(UpdaterSettings settings, string? parentRoot)
    {
        var normalizedRoot = NormalizeToParentRootPath(parentRoot);
        if (normalizedRoot != null && Directory.Exists(normalizedRoot))
            return (normalizedRoot, "auto");

        if (IsPathConfiguredAndValid(settings))
            return (settings.FentetecInstallPath!, settings.LastDetectionSource ?? "manual");

        return null;
    }
}
