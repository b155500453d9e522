/*
 * Reports in Spanish that a drive lacks room for an update download. Byte counts are divided by
 * 1,048,576, so 5,242,880 bytes shows as 5 MB with two decimals.
 */
namespace CalleRo;

public sealed class InsufficientDownloadSpaceException : IOException
{
    public InsufficientDownloadSpaceException(string driveName, long requiredBytes, long availableBytes)
        : base(
            $"No hay espacio suficiente para descargar la actualización en '{driveName}'.\n\n" +
            $"Espacio necesario: {(requiredBytes / 1_048_576d):N2} MB.\n" +
            $"Espacio disponible: {(availableBytes / 1_048_576d):N2} MB.\n\n" +
            "Libere espacio y vuelva a pulsar Descargar.")
    {
    }
}
