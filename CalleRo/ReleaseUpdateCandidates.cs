using System.Text.Json.Serialization;

namespace CalleRo;

/// <summary>Selección cumulativa de releases posteriores a la instalada.</summary>
public static class ReleaseUpdateCandidates
{
    public static IEnumerable<SyreRaASRVersion> AfterInstalledRelease(
        IReadOnlyCollection<SyreRaASRVersion> versions, string? installedLabel)
    {
        var label = NormalizeReleaseLabel(installedLabel);
        var installedRelease = string.IsNullOrWhiteSpace(label)
            ? null
            : versions
                .Where(v => string.Equals(NormalizeReleaseLabel(v.VersionDisplay), label,
                    StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(v => v.publishedAtUtc)
                .FirstOrDefault();

        // Filtering needs a real publish date; a default date would make every dated release count
        // as newer.
        if (installedRelease is { publishedAtUtc: var installedPublishedAt }
            && installedPublishedAt != default)
            return versions.Where(v => v.publishedAtUtc == default
                                       || v.publishedAtUtc > installedRelease.publishedAtUtc);

        // No se conoce la release instalada o su fecha de publicación:
        // no se aplica ninguna exclusión y se devuelven todas las versiones.
        return versions;
    }

    /// <summary>
    /// Labels "v1,2" and "1.2" both become "1.2", so a prefix or decimal comma from the local
    /// format still matches; the comparison above also ignores case.
    /// </summary>
    internal static string NormalizeReleaseLabel(string? label) =>
        (label ?? string.Empty).Trim().TrimStart('v', 'V').Replace(',', '.');
}

/// <summary>Release disponible para una app/canal/plataforma.</summary>
public class SyreRaASRVersion
{
    public string versionLabel { get; set; } = string.Empty;
    /// <summary>Valor numérico de la versión.</summary>
    public float version { get; set; }
    public string description { get; set; } = string.Empty;
    public string downloadUrl { get; set; } = string.Empty;
    /// <summary>The package hash that the versions API publishes as packageSha256.</summary>
    [JsonInclude]
    internal string PackageSha256 { get; set; } = string.Empty;
    public bool isBeta { get; set; }
    /// <summary>Subcarpeta de instalación.</summary>
    public string installSubfolder { get; set; }
    /// <summary>Visibilidad de la entrada en la lista del updater.</summary>
    public bool? visibleInUpdaterUi { get; set; }
    public bool? isSelfUpdate { get; set; }
    public string notasVersion { get; set; } = string.Empty;
    public string updateId { get; set; } = string.Empty;
    public short channelId { get; set; }
    public string appId { get; set; } = string.Empty;
    public string appTitle { get; set; } = string.Empty;
    public string channelName { get; set; } = string.Empty;
    public short platformId { get; set; }
    public string platformName { get; set; } = string.Empty;
    public DateTime publishedAtUtc { get; set; }
    public long? fileSizeBytes { get; set; }

    // Versión consolidada con requisito de hardware mínimo. Cuando está informada,
    // el usuario debe confirmar explícitamente antes de instalarla.
    public string? minimumRequirementId { get; set; }
    public string? minimumRequirementTitle { get; set; }
    public string? minimumRequirementDescription { get; set; }
    /// <summary>
    /// Only a non-blank requirement id triggers confirmation; a title or description alone does
    /// not.
    /// </summary>
    public bool RequiresHardwareConfirmation => !string.IsNullOrWhiteSpace(minimumRequirementId);

    /// <summary>Indica si la versión está instalada en la máquina del usuario.</summary>
    public bool IsInstalled { get; set; }
    /// <summary>Versión que aún no está instalada, pero es posterior a la última instalada.</summary>
    public bool IsNewItem { get; set; }

    /// <summary>
    /// Installed takes precedence over new, so an item with both flags set shows as installed.
    /// </summary>
    public string InstallStatusText => IsInstalled
        ? "Instalada"
        : IsNewItem ? "A instalar" : "No instalada";

    /// <summary>Clave del pincel XAML para el texto del estado.</summary>
    public string InstallStatusBrushKey => IsInstalled
        ? "Brush.State.Success" : IsNewItem ? "Brush.State.Info" : "MutedTextBrush";

    /// <summary>Clave del pincel XAML para el fondo de la píldora de estado.</summary>
    public string InstallStatusBackgroundBrushKey => IsInstalled
        ? "Brush.Channel.Stable.Background" : IsNewItem ? "Brush.Channel.Beta.Background" : "PlatformBadgeBackgroundBrush";

    /// <summary>Clave del pincel XAML para el borde de la píldora de estado.</summary>
    public string InstallStatusBorderBrushKey => IsInstalled
        ? "Brush.Channel.Stable.Border" : IsNewItem ? "Brush.Channel.Beta.Border" : "PlatformBadgeBorderBrush";

    /// <summary>Texto legible de la versión: la etiqueta o, si falta, el valor numérico formateado.</summary>
    public string VersionDisplay => string.IsNullOrWhiteSpace(versionLabel) ? VersionFormated : versionLabel;

    /// <summary>Valor numérico formateado con punto como separador decimal.</summary>
    public string VersionFormated => version.ToString("0.0").Replace(",", ".");

    /// <summary>Tamaño del paquete para mostrar, p. ej. "5.3 MB" o "150 KB".</summary>
    public string FileSizeDisplay
    {
        get
        {
            // Null, zero and negative sizes all show "N/D" instead of "0 KB".
            if (fileSizeBytes is not > 0) return "N/D";
            var bytes = fileSizeBytes.Value;
            double gb = bytes / 1024.0 / 1024.0 / 1024.0;
            // Units are binary and the largest unit with a value of at least 1 is chosen, e.g.
            // 1,610,612,736 bytes gives "1.50 GB" and 153,600 bytes gives "150 KB".
            if (gb >= 1) return $"{gb:F2} GB";
            double mb = bytes / 1024.0 / 1024.0;
            if (mb >= 1) return $"{mb:F1} MB";
            double kb = bytes / 1024.0;
            return $"{kb:F0} KB";
        }
    }
}
