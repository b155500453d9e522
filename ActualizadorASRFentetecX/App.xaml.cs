/*
 * Starts the updater and decides whether to open its main window or hand off to a pending
 * self-update. Startup first switches the working directory to the executable's folder, starts
 * logging at a level read from settings, and hooks global exception logging. It then enforces a
 * single running instance through a named mutex and shows a splash. Next it reads any error file
 * left by an earlier self-update attempt and looks for a pending update manifest. If a manifest
 * exists, the helper files are copied to a new temp folder and the helper is launched, after which
 * this process shuts down; otherwise any error is shown and the main window opens. OnExit logs the
 * exit code and releases the mutex only if this instance created it.
 */
using CalleRo.Services;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ActualizadorASRFentetecX
{
    public partial class App : Application
    {
        #region Variables

        /// <summary>
        /// Static so the mutex stays referenced for the whole process until OnExit releases and
        /// disposes it.
        /// </summary>
        private static Mutex _mutex;
        /// <summary>
        /// True only when this instance created the mutex; ReleaseMutex throws if the calling
        /// thread does not own it, so a second instance must skip it.
        /// </summary>
        private static bool _ownsMutex;
        /// <summary>
        /// True when any startup argument equals "--beta", ignoring case; only App sets it.
        /// </summary>
        public static bool BetaChannelEnabled { get; private set; }
        #endregion
        #region Overrides
        protected override void OnStartup(StartupEventArgs e)
        {
            // Captured before the change so the log can record both the launch directory and the
            // one used afterwards.
            var inheritedWorkingDirectory = Environment.CurrentDirectory;
            // Relative paths used later now resolve against the executable's folder rather than
            // the caller's directory.
            Environment.CurrentDirectory = AppContext.BaseDirectory;

            CLogFile.startLog("ActualizadorASRFentetecX", 1);
            CLogFile.addInfo(
                $"Directorio de trabajo heredado: '{inheritedWorkingDirectory}'; " +
                $"directorio de trabajo del actualizador: '{Environment.CurrentDirectory}'"
            );
            // The stored level is clamped into 0..3, so a stored 7 becomes 3 and -1 becomes 0.
            CLogFile.LogLevel = Math.Clamp(
                new UpdaterSettingsService().Load().LogLevel,
                0,
                3);
            CLogFile.addInfo($"Nivel configurado: {CLogFile.LogLevel}");

            // These handlers only log; none marks the exception as handled or observed, so each
            // event keeps its default outcome.
            DispatcherUnhandledException += (_, args) =>
            {
                CLogFile.addError("Excepción no controlada en la interfaz", args.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // ExceptionObject is typed as object, so a thrown value that is not an Exception
                // is not logged.
                if (args.ExceptionObject is Exception exception)
                {
                    CLogFile.addError("Excepción no controlada", exception);
                }
            };
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                CLogFile.addError("Excepción de tarea no observada", args.Exception);
            };

            bool createdNew;
            // With initiallyOwned true, the caller owns the mutex only when createdNew comes back
            // true.
            _mutex = new Mutex(true, "ActualizadorASRFentetecX_Mutex_9E4F82B3-7F11-4B9F", out createdNew);
            _ownsMutex = createdNew;

            // A second instance warns and quits before the splash or any update work; the return
            // is needed because Shutdown does not stop the rest of OnStartup from running.
            if (!createdNew)
            {
                MessageBox.Show(
                    "Atención: el Actualizador ya se está ejecutando…",
                    "Actualizador FenteTecX",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                Current.Shutdown();
                return;
            }

            var splash = new SplashWindow();
            splash.Show();

            BetaChannelEnabled = e.Args.Any(arg => string.Equals(arg, "--beta", StringComparison.OrdinalIgnoreCase));

            splash.PublicarEstado("Comprobando registros de errores previos...");
            // Read before the pending-update check, so the earlier failure is logged and its file
            // removed even when a new update starts now.
            var previousSelfUpdateError = TryReadPreviousSelfUpdateError();

            splash.PublicarEstado("Verificando manifiesto de auto-actualización...");

            // On success this process exits immediately; the helper was given its PID and the path
            // to relaunch.
            if (TryStartPendingSelfUpdate(out var pendingUpdateError))
            {
                splash.Close();
                Shutdown();
                return;
            }

            // A fresh failure to start the pending update takes precedence over the stored message
            // from a previous run, so at most one box appears.
            if (!string.IsNullOrWhiteSpace(pendingUpdateError))
            {
                MessageBox.Show(
                    pendingUpdateError,
                    "Actualización pendiente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else if (!string.IsNullOrWhiteSpace(previousSelfUpdateError))
            {
                MessageBox.Show(
                    previousSelfUpdateError,
                    "Actualización pendiente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            splash.PublicarEstado("Iniciando interfaz principal...");

            var startupWindow = new MainWindow();
            // The splash stays visible until the main window has finished loading.
            startupWindow.Loaded += (_, _) => splash.Close();
            startupWindow.Show();

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            CLogFile.addInfo($"Cierre del actualizador. Código: {e.ApplicationExitCode}");

            // _mutex is still null if exit happens before the mutex was created.
            if (_mutex != null)
            {
                if (_ownsMutex)
                {
                    _mutex.ReleaseMutex();
                }
                _mutex.Dispose();
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Returns false with error null when there is no manifest, and false with a message when
        /// the helper exe is missing or any step throws. It returns true only when the helper is
        /// still running one second after it starts.
        /// </summary>
        private static bool TryStartPendingSelfUpdate(out string error)
        {
            error = null;

            var manifestPath = SelfUpdateService.GetPendingManifestPathForCurrentApp();
            if (!File.Exists(manifestPath))
            {
                return false;
            }

            try
            {
                var appDirectory = SelfUpdateService.GetCurrentAppDirectory();
                // Collected before the exe check; every file with this prefix is copied, not just
                // the exe.
                var helperFiles = Directory.GetFiles(appDirectory, "ActualizadorASRFentetecX.SelfUpdate.*");
                var helperExe = Path.Combine(appDirectory, "ActualizadorASRFentetecX.SelfUpdate.exe");
                if (!File.Exists(helperExe))
                {
                    error = "Había una actualización del actualizador lista, pero falta un archivo. Vuelva a descargarla.";
                    return false;
                }

                // A new GUID folder ("N" format, 32 hex digits without hyphens) for each attempt,
                // so repeated runs never overwrite one another and the helper runs from copies
                // outside the application directory.
                var temporaryDirectory = Path.Combine(
                    Path.GetTempPath(),
                    "ActualizadorASRFentetecX",
                    "self-update-runner",
                    Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporaryDirectory);

                foreach (var helperFile in helperFiles)
                {
                    File.Copy(
                        helperFile,
                        Path.Combine(temporaryDirectory, Path.GetFileName(helperFile)),
                        overwrite: true);
                }

                // ProcessPath can be null, so the expected exe path in the app folder is built as
                // a fallback.
                var actualizerPath = Environment.ProcessPath
                    ?? Path.Combine(appDirectory, "ActualizadorASRFentetecX.exe");
                var helperPath = Path.Combine(
                    temporaryDirectory,
                    "ActualizadorASRFentetecX.SelfUpdate.exe");
                // UseShellExecute must be false for RedirectStandardError; ArgumentList passes
                // each entry separately, so paths containing spaces arrive intact.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = helperPath,
                    WorkingDirectory = temporaryDirectory,
                    UseShellExecute = false,
                    ArgumentList =
                    {
                        "--manifest", manifestPath,
                        "--pid", Environment.ProcessId.ToString(),
                        "--launch", actualizerPath
                    },
                    RedirectStandardError = true
                };

                using var process = System.Diagnostics.Process.Start(startInfo)
                    ?? throw new InvalidOperationException("No se pudo crear el proceso de autoactualización.");
                // Reading starts at once so the helper cannot block on a full stderr pipe; the
                // text is only awaited if the helper exits early.
                var helperError = process.StandardError.ReadToEndAsync();

                // Exiting within 1000 ms counts as failure and is reported with its exit code and
                // stderr; still running counts as success. The using only disposes the Process
                // handle and leaves the helper running.
                if (process.WaitForExit(1000))
                {
                    throw new InvalidOperationException(
                        $"El auxiliar terminó antes de aplicar la actualización (código {process.ExitCode}).\n" +
                        helperError.GetAwaiter().GetResult());
                }

                return true;
            }
            catch (Exception exception)
            {
                CLogFile.addError("No se pudo iniciar la autoactualización pendiente", exception);
                error = "No se pudo instalar la actualización del actualizador.\n\n" + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads, logs and deletes the last-error file, so each stored failure is reported only
        /// once. It returns null when there is no file or any step throws, including a failed
        /// delete after the message was already logged.
        /// </summary>
        private static string TryReadPreviousSelfUpdateError()
        {
            try
            {
                var errorPath = Path.Combine(
                    SelfUpdateService.GetCurrentAppDirectory(),
                    ".self-update",
                    "last-error.txt");
                if (!File.Exists(errorPath))
                {
                    return null;
                }

                var message = File.ReadAllText(errorPath);
                CLogFile.addError("Error de la autoactualización anterior: " + message);
                File.Delete(errorPath);
                return string.IsNullOrWhiteSpace(message)
                    ? "No se pudo instalar la actualización del actualizador."
                    : "No se pudo instalar la actualización del actualizador.\n\n" + message;
            }
            catch (Exception exception)
            {
                CLogFile.addError("No se pudo leer el error de autoactualización anterior", exception);
                return null;
            }
        }

        #endregion
    }
}
