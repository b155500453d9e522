using System.Security.Cryptography;

namespace CalleRo;

/// <summary>Comprobaciones de seguridad sobre paquetes y carpetas de instalación.</summary>
public static class UpdatePackageSecurity
{
    /// <summary>
    /// Throws when the path is a link or junction, so that no walk or rename leaves the install
    /// tree through it.
    /// </summary>
    public static void EnsureNotReparsePoint(string path, string description)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException($"{description} '{path}' es un enlace o unión y no se puede utilizar.");
    }

    /// <summary>The package's SHA-256 must match the hash the versions API published.</summary>
    internal static void EnsurePackageHash(string packagePath, string expectedSha256)
    {
        using var stream = File.OpenRead(packagePath);
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"El paquete descargado no supera la comprobación de integridad (SHA-256 {actual}, se esperaba {expectedSha256}).");
    }

    /// <summary>A package entry may not be extracted outside the destination folder.</summary>
    internal static string ResolveEntryPath(string destinationDirectory, string entryName)
    {
        var root = Path.GetFullPath(destinationDirectory) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, entryName));
        if (!path.StartsWith(root, StringComparison.Ordinal))
            throw new InvalidDataException($"El paquete contiene una ruta no válida: {entryName}");
        return path;
    }
}
