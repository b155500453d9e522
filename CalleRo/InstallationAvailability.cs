/*
 * Checks that an installation folder can be replaced by renaming, by trying to open every
 * directory and file under it with delete access. EnsureAvailable walks the tree depth-first with
 * an explicit stack. It hands each directory, and any child flagged as a reparse point, to
 * UpdatePackageSecurity.EnsureNotReparsePoint, and probes each entry with CheckRenameAccess. The
 * first failure stops the walk by throwing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CalleRo;

/// <summary>
/// Indica que la ruta no puede migrarse completa con rename atómico.
/// </summary>
public sealed class InstallationInUseException : IOException
{
    public InstallationInUseException(string blockedPath, Exception cause) : base(
        "La carpeta de instalación está en uso y no se puede sustituir en este momento.\n\n" +
        $"Elemento bloqueado: {blockedPath}\n\n" +
        "Cierre FenteTec X y sus componentes, espere unos segundos y vuelva a intentarlo. " +
        "Si continúa, otro programa puede estar utilizando la carpeta.", cause)
    {
        BlockedPath = blockedPath;
    }

    public string BlockedPath { get; }
}

internal static class InstallationAvailability
{
    private const uint DeleteAccess = 0x00010000;
    /// <summary>
    /// Sharing read, write and delete keeps the probe from conflicting with other handles. A
    /// failure therefore comes from some other handle that refused to share delete.
    /// </summary>
    private const uint ShareReadWriteDelete = 0x00000007;
    private const uint OpenExisting = 3;
    /// <summary>
    /// CreateFileW needs this flag to open a directory handle; without it, directory probes fail.
    /// </summary>
    private const uint BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    internal static void EnsureAvailable(string targetDirectory, CancellationToken ct = default)
    {
        // Off Windows, or when the folder does not exist, nothing is checked and the call
        // succeeds.
        if (!OperatingSystem.IsWindows() || !Directory.Exists(targetDirectory)) return;
        var pending = new Stack<string>();
        pending.Push(targetDirectory);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var path = pending.Pop();
            UpdatePackageSecurity.EnsureNotReparsePoint(path, "La carpeta de instalación");
            CheckRenameAccess(path);
            foreach (var child in Directory.EnumerateFileSystemEntries(path))
            {
                ct.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(child);
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                    UpdatePackageSecurity.EnsureNotReparsePoint(child, "El elemento de instalación");
                // A pushed directory is checked, including its own delete access, only when it is
                // later popped.
                if (attributes.HasFlag(FileAttributes.Directory)) pending.Push(child); else CheckRenameAccess(child);
            }
        }
    }

    private static void CheckRenameAccess(string path)
    {
        // The handle is released as soon as the method returns, so the probe holds no lock.
        using var handle = CreateFileW(path, DeleteAccess, ShareReadWriteDelete, 0, OpenExisting, BackupSemantics, 0);
        if (!handle.IsInvalid) return;
        var error = Marshal.GetLastWin32Error();
        var ex = new Win32Exception(error);
        // Sharing and lock violations mean another process holds the entry open. Any other error
        // becomes a plain IOException.
        if (error is 32 or 33) throw new InstallationInUseException(path, ex);
        if (error == 5) throw new UnauthorizedAccessException($"No se puede comprobar la sustitución de '{path}': acceso denegado.", ex);
        throw new IOException($"No se puede comprobar la disponibilidad de '{path}': {ex.Message}", ex);
    }
}
