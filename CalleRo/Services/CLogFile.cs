namespace CalleRo.Services;

/// <summary>
/// Log de texto en la carpeta Logs junto al programa. Los errores se escriben siempre; la
/// información, con LogLevel 1 o superior.
/// </summary>
public static class CLogFile
{
    private static readonly object Sync = new();

    public static int LogLevel { get; set; }

    /// <summary>Ruta completa del archivo de log; null hasta que se llama a startLog.</summary>
    public static string? fileName { get; private set; }

    public static void startLog(string appName, int level)
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "Logs");
        Directory.CreateDirectory(directory);
        fileName = Path.Combine(directory, $"{appName}_{DateTime.Now:yyyyMMdd}.log");
        LogLevel = level;
    }

    public static void addInfo(string message)
    {
        if (LogLevel >= 1)
            Write("INFO", message);
    }

    public static void addError(string message) => Write("ERROR", message);

    public static void addError(Exception exception) => Write("ERROR", exception.ToString());

    public static void addError(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

    private static void Write(string kind, string message)
    {
        if (fileName == null)
            return;

        lock (Sync)
        {
            File.AppendAllText(fileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{kind}] {message}{Environment.NewLine}");
        }
    }
}
