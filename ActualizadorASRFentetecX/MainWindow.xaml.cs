/*
 * Main window of a desktop updater that installs and updates a set of apps from a versions
 * service. On the first Loaded event it saves a detected install path to settings and passes that
 * root to the update manager. It then loads the app, channel and platform catalogs, sets update
 * badges, may download a new updater build and restart, shows a one-time summary of pending items,
 * and lists the versions for the selected tab and filter. Download requests pass through a
 * hardware-requirement dialog into DownloadAndInstallVersion, which reports through
 * UpdateDownloadProgress and blocks other downloads through CanDownload. The shared state is
 * _availableVersions, _requirementsById and _catalogApps, and _isLoadingFilters stops the
 * selection handlers from reloading while the filters are being bound.
 */
using CalleRo;
using CalleRo.Models;
using CalleRo.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static CalleRo.ASRUpdateManager;

namespace ActualizadorASRFentetecX
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string VersionsApiBaseUrl = "https://versions.example/";

        /// <summary>
        /// Registered as a dependency property so XAML bindings see changes; it defaults to true,
        /// and its private setter is only reached through SetDownloadButtonsEnabled. Both download
        /// paths check it first, so a second download cannot start while one is running.
        /// </summary>
        public static readonly DependencyProperty CanDownloadProperty = DependencyProperty.Register(nameof(CanDownload), typeof(bool), typeof(MainWindow), new PropertyMetadata(true));
        public bool CanDownload
        {
            get { return (bool)GetValue(CanDownloadProperty); }
            private set { SetValue(CanDownloadProperty, value); }
        }

        private readonly ASRUpdateManager _updateManager;
        private readonly UpdaterSettingsService _settingsService;
        private readonly SelfUpdateService _selfUpdateService;
        /// <summary>
        /// Each download or self-update creates a new source here; the cancel button and OnClosed
        /// cancel whichever one is current, and it stays null until the first download.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// True while LoadCatalogsAsync assigns ItemsSource and SelectedItem, so the three
        /// SelectionChanged handlers do not each start a version load halfway through setup.
        /// </summary>
        private bool _isLoadingFilters;
        /// <summary>
        /// Makes the Loaded handler run its setup once, even if the Loaded event is raised again.
        /// </summary>
        private bool _hasInitialized;
        /// <summary>
        /// Set when the startup summary dialog is shown, so it appears at most once per window.
        /// </summary>
        private bool _startupUpdateNoticeShown;
        /// <summary>
        /// Set before the self-update starts; PrepareUpdaterSelfUpdateAsync clears it again on a
        /// space or general error so that a later check can retry.
        /// </summary>
        private bool _selfUpdateNoticeShown;
        /// <summary>
        /// Set once the updater has prepared its own replacement and is about to restart; finally
        /// blocks and the Loaded handler check it so they leave the UI alone while the app shuts
        /// down.
        /// </summary>
        private bool _selfUpdateTriggeredRestart;
        private UpdaterSettings _settings = new();
        /// <summary>
        /// First channel whose name contains "beta" in any case; it is only used to decide whether
        /// the Beta filter option is offered.
        /// </summary>
        private ASRUpdateManager.UpdateReleaseChannel? _betaChannel;
        /// <summary>
        /// Requirement catalog keyed by id, ignoring case; it is rebuilt only after a successful
        /// fetch.
        /// </summary>
        private readonly Dictionary<string, ASRUpdateManager.MinimumRequirementDto> _requirementsById = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The filtered list currently bound to lstVersions; the install button takes its newest
        /// entry.
        /// </summary>
        private List<SyreRaASRVersion> _availableVersions = new();
        /// <summary>
        /// The full app catalog, including hidden apps and the self-update product, so the
        /// updater's own entry can be found in it.
        /// </summary>
        private List<ASRUpdateManager.UpdateAppProduct> _catalogApps = new();

        public MainWindow()
        {
            InitializeComponent();
            ShowVersionInfo();

            // Settings are read here only for the API address; EnsureInitialSetupCompleted loads
            // them again and replaces _settings.
            _settingsService = new UpdaterSettingsService();
            // A versions API address in the settings replaces the built-in one.
            var configuredApiUrl = _settingsService.Load().VersionsApiBaseUrl;
            _updateManager = new ASRUpdateManager(string.IsNullOrWhiteSpace(configuredApiUrl) ? VersionsApiBaseUrl : configuredApiUrl);
            _selfUpdateService = new SelfUpdateService();
            // Setup waits for Loaded so that its message boxes and a possible Close happen on a
            // window that exists.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Runs the startup sequence once: settings check, install root, catalogs and versions. If
        /// setup fails, the window closes.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_hasInitialized)
                return;

            _hasInitialized = true;
            // Forces the window to be visible and in front before any setup dialog appears over
            // it.
            Visibility = Visibility.Visible;
            Activate();

            if (!EnsureInitialSetupCompleted())
            {
                Close();
                return;
            }

            // Must follow EnsureInitialSetupCompleted, because it reads the path that method has
            // just saved.
            ApplyConfiguredInstallPathToUpdateManager();
            ShowParentDirectoryInfo();
            await InitializeCatalogsAndVersionsAsync();

            // After a self-update restart has begun, the window is not brought forward again.
            if (!_selfUpdateTriggeredRestart)
            {
                Visibility = Visibility.Visible;
                Activate();
            }
        }

        /// <summary>
        /// Reloads the visible list and then fetches all versions once for the badges; that same
        /// list feeds the self-update check, so the service is not queried again for it.
        /// </summary>
        private async void btnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnCheckUpdate.IsEnabled = false;
                btnCheckUpdate.Content = "Comprobando...";
                await LoadAvailableVersionsAsync();
                var allVersions = await UpdateAppBadgesAsync();
                await ShowUpdaterSelfUpdateNoticeIfNeededAsync(allVersions);
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
                MessageBox.Show("Error al verificar actualizaciones: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally block puts the button back even when the check failed.
                btnCheckUpdate.IsEnabled = true;
                btnCheckUpdate.Content = "Comprobar ahora";
            }
        }

        /// <summary>
        /// Installs the newest entry in the currently filtered list. Under the "Anteriores" filter
        /// this is the newest of the earlier releases, not the overall latest.
        /// </summary>
        private async void btnInstallUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (_availableVersions.Count == 0)
            {
                MessageBox.Show("No hay versiones disponibles para instalar.", "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Publication time decides first and the numeric version breaks ties; for example,
                // two entries published at the same moment as 3.1 and 3.2 give 3.2.
                var latestVersion = _availableVersions.OrderByDescending(v => v.publishedAtUtc).ThenByDescending(v => v.version).First();
                // The install stops quietly if the user declines the hardware requirement.
                if (!await EnsureMinimumRequirementAcceptedAsync(latestVersion))
                    return;

                await DownloadAndInstallVersion(latestVersion);
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
                MessageBox.Show("Error al instalar la actualización: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void btnDownloadVersion_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry their version in Tag from the list template; a click from any
            // other sender does nothing.
            if (sender is Button button && button.Tag is SyreRaASRVersion version)
            {
                // A version without a download link is rejected before the requirement dialog is
                // shown.
                if (string.IsNullOrWhiteSpace(version.downloadUrl))
                {
                    MessageBox.Show("Esta versión no tiene enlace de descarga.", "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                try
                {
                    if (!await EnsureMinimumRequirementAcceptedAsync(version))
                        return;

                    await DownloadAndInstallVersion(version);
                }
                catch (Exception ex)
                {
                    CLogFile.addError(ex);
                    MessageBox.Show("Error al descargar la versión: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Does nothing when no download has been started yet; otherwise the pending download ends
        /// through OperationCanceledException.
        /// </summary>
        private void btnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            _downloadCts?.Cancel();
        }

        private async void cmbUpdateChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded skips events raised while InitializeComponent builds the controls, and
            // _isLoadingFilters skips those raised while the catalogs are bound.
            if (IsLoaded && !_isLoadingFilters)
                await LoadAvailableVersionsAsync();
        }

        private async void tabApps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded && !_isLoadingFilters)
                await LoadAvailableVersionsAsync();
        }

        private async void cmbPlatform_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded && !_isLoadingFilters)
                await LoadAvailableVersionsAsync();
        }

        private void btnCloseApp_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The order matters: catalogs must be bound before the badges can be computed, and the
        /// badges set HasUpdate and HasNewItem, which both the startup notice and the tab
        /// preselection read.
        /// </summary>
        private async Task InitializeCatalogsAndVersionsAsync()
        {
            try
            {
                btnCheckUpdate.IsEnabled = false;
                btnCheckUpdate.Content = "Cargando...";

                await LoadCatalogsAsync();
                var allVersions = await UpdateAppBadgesAsync();
                await ShowUpdaterSelfUpdateNoticeIfNeededAsync(allVersions);

                // A self-update restart is in progress and the app is shutting down, so the rest
                // of the setup is skipped.
                if (_selfUpdateTriggeredRestart)
                    return;

                ShowStartupUpdateNoticeIfNeeded(allVersions);

                if (tabApps.ItemsSource is List<ASRUpdateManager.UpdateAppProduct> apps && apps.Count > 0)
                {
                    // Preselects the "FenteTecX Local" tab only when that app is not installed but
                    // has a release. Otherwise it falls back to the first tab, which
                    // GetAppDisplayOrder keeps as the local app when it is present.
                    var firstVisibleLocalApp = apps.FirstOrDefault(app => ASRUpdateManager.ResolveSubfolderForApp(app) == "FenteTecX Local");
                    if (firstVisibleLocalApp != null)
                    {
                        string subfolder = ASRUpdateManager.ResolveSubfolderForApp(firstVisibleLocalApp);
                        string instalada = _updateManager.GetInstalledVersionLabel(subfolder);

                        if (string.IsNullOrWhiteSpace(instalada) && firstVisibleLocalApp.HasNewItem)
                            tabApps.SelectedItem = firstVisibleLocalApp;
                        else
                            tabApps.SelectedIndex = 0;
                    }
                    else
                    {
                        tabApps.SelectedIndex = 0;
                    }
                }

                // Loads the list explicitly so it is filled even when the tab selection above did
                // not change.
                await LoadAvailableVersionsAsync();
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
                MessageBox.Show("Error cargando catálogos: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The button stays disabled while a restart is pending.
                if (!_selfUpdateTriggeredRestart)
                {
                    btnCheckUpdate.IsEnabled = true;
                    btnCheckUpdate.Content = "Comprobar ahora";
                }
            }
        }

        private void ShowVersionInfo()
        {
            var assemblyVersion = typeof(MainWindow).Assembly.GetName().Version;
            Title = assemblyVersion == null
                ? "Instalador de FenteTec X"
                : $"Instalador de FenteTec X - {assemblyVersion.ToString(2)}";
            txtTitulo.Text = Title;
        }

        /// <summary>
        /// Shows the install location in this order of preference: a valid configured path, then
        /// the parent directory found by the update manager, then a not-detected message. Any
        /// exception is logged and replaced with a fallback text.
        /// </summary>
        private void ShowParentDirectoryInfo()
        {
            try
            {
                if (_settingsService.IsPathConfiguredAndValid(_settings))
                {
                    txtParentAppDirectory.Text = _settings.FentetecInstallPath ?? string.Empty;
                    txtParentAppDirectory.ToolTip = txtParentAppDirectory.Text;
                    return;
                }

                string parentDir = _updateManager.TryGetParentAppParentDirectory();
                if (!string.IsNullOrWhiteSpace(parentDir))
                {
                    txtParentAppDirectory.Text = parentDir;
                    txtParentAppDirectory.ToolTip = parentDir;
                }
                else
                {
                    txtParentAppDirectory.Text = "No se detectó la instalación de FenteTec X.";
                    txtParentAppDirectory.ToolTip = txtParentAppDirectory.Text;
                }
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
                txtParentAppDirectory.Text = "No fue posible resolver la instalación automáticamente.";
                txtParentAppDirectory.ToolTip = txtParentAppDirectory.Text;
            }
        }

        /// <summary>
        /// Always rewrites settings with the automatically detected path and the current UTC time,
        /// keeping the log level and the versions API address.
        /// Returns false (and the window closes) when no install path can be resolved from the
        /// parent directory.
        /// </summary>
        private bool EnsureInitialSetupCompleted()
        {
            _settings = _settingsService.Load();

            var parentRoot = _updateManager.TryGetParentAppParentDirectory();
            var autoPath = _settingsService.TryResolveAutomaticInstallPath(_settings, parentRoot);
            if (autoPath == null)
            {
                MessageBox.Show(
                    "No se pudo determinar la carpeta de destino. Ejecuta el actualizador desde una subcarpeta del directorio donde quieras instalar FenteTec X.",
                    "Carpeta de destino no disponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // A new object is built rather than the loaded one being changed, so only the fields
            // listed here carry over.
            _settings = new UpdaterSettings
            {
                LogLevel = _settings.LogLevel,
                VersionsApiBaseUrl = _settings.VersionsApiBaseUrl,
                InitialSetupCompleted = true,
                FentetecInstallPath = autoPath.Value.Path,
                LastConfiguredAtUtc = DateTime.UtcNow,
                LastDetectionSource = autoPath.Value.Source
            };
            _settingsService.Save(_settings);
            return true;
        }

        /// <summary>
        /// The manager gets the normalized root only when the settings path is valid; otherwise its
        /// configured root is cleared to null.
        /// </summary>
        private void ApplyConfiguredInstallPathToUpdateManager()
        {
            string rootPath = _settingsService.NormalizeToParentRootPath(_settings.FentetecInstallPath);
            if (!_settingsService.IsPathConfiguredAndValid(_settings))
            {
                _updateManager.ConfiguredFentetecRootPath = null;
                return;
            }

            _updateManager.ConfiguredFentetecRootPath = rootPath;
        }

        /// <summary>
        /// Binds the tabs, the platform combo and the version filter options from one catalog
        /// fetch; the try/finally makes sure _isLoadingFilters is cleared even when the fetch
        /// throws.
        /// </summary>
        private async Task LoadCatalogsAsync()
        {
            _isLoadingFilters = true;
            try
            {
                var catalogs = await _updateManager.GetCatalogsAsync(true, default, true);
                var apps = catalogs.Apps.ToList();
                var channels = catalogs.Channels.ToList();
                var platforms = catalogs.Platforms.ToList();

                _catalogApps = apps;

                // Tabs show only visible apps that are not the self-updater, sorted by
                // GetAppDisplayOrder. Because OrderBy is stable, apps that all get 99 keep their
                // catalog order.
                var visibleApps = apps
                    .Where(app => app.IsVisibleInUpdaterUi && !app.IsSelfUpdateProduct)
                    .OrderBy(GetAppDisplayOrder)
                    .ToList();
                tabApps.ItemsSource = visibleApps;
                cmbPlatform.ItemsSource = platforms;

                _betaChannel = channels.FirstOrDefault(c => c.Name.Contains("beta", StringComparison.OrdinalIgnoreCase));

                var filterOptions = new List<VersionFilterOption>
                {
                    new() { Name = "Última", Kind = VersionFilterKind.Latest },
                    new() { Name = "Anteriores", Kind = VersionFilterKind.Previous }
                };
                // The Beta option is added only when the app-wide switch is on and the catalog has
                // a beta channel.
                if (App.BetaChannelEnabled && _betaChannel != null)
                    filterOptions.Add(new VersionFilterOption { Name = "Beta", Kind = VersionFilterKind.Beta });
                cmbUpdateChannel.ItemsSource = filterOptions;
                // "Última" is the default filter; no load starts here because _isLoadingFilters is
                // still true.
                cmbUpdateChannel.SelectedItem = filterOptions[0];

                if (platforms.Count > 0)
                {
                    // A Windows 64-bit platform is preferred; otherwise the first one listed is
                    // chosen.
                    var preferredPlatform = platforms.FirstOrDefault(p => IsWindowsX64Platform(p.Name));
                    cmbPlatform.SelectedItem = preferredPlatform ?? platforms[0];
                }
            }
            finally
            {
                _isLoadingFilters = false;
            }
        }

        /// <summary>
        /// Fixed tab order by resolved subfolder: the local app first, then recognition engine,
        /// automatic punctuation and local chat (two spellings), and 99 for anything else.
        /// </summary>
        private static int GetAppDisplayOrder(ASRUpdateManager.UpdateAppProduct app)
        {
            return ASRUpdateManager.ResolveSubfolderForApp(app) switch
            {
                "FenteTecX Local" => 0,
                "Motor de reconocimiento" => 1,
                "Puntuación automática" => 2,
                "ChatFenteTecLocal" or "ChatFenteTec Local" => 3,
                _ => 99
            };
        }

        /// <summary>
        /// Builds the list for the selected app and filter: fetch, platform filter, beta or
        /// non-beta split, then the Latest/Previous cut, sizes, installed flags and requirement
        /// text. The list is bound only after all of these steps. On error the list is emptied and
        /// a message is shown.
        /// </summary>
        private async Task LoadAvailableVersionsAsync()
        {
            try
            {
                // Unbinding first empties the list while the fetch is running.
                lstVersions.ItemsSource = null;

                var selectedApp = tabApps.SelectedItem as ASRUpdateManager.UpdateAppProduct;
                // With no app or no filter selected, the list stays empty and the method returns.
                if (selectedApp == null || cmbUpdateChannel.SelectedItem is not VersionFilterOption selectedFilter)
                {
                    _availableVersions.Clear();
                    return;
                }

                var versions = await _updateManager.GetAvailableVersionsAsync(selectedApp.Id);
                var appVersions = versions.Where(IsApplicableVersion).ToList();
                appVersions = selectedFilter.Kind == VersionFilterKind.Beta
                    ? appVersions.Where(v => ASRUpdateManager.IsBetaLike(v.channelName)).ToList()
                    : appVersions.Where(v => !ASRUpdateManager.IsBetaLike(v.channelName)).ToList();

                // Take and Skip work on the order the manager returned, since nothing is sorted
                // here; for example [3.2, 3.1, 3.0] gives [3.2] under Latest and [3.1, 3.0] under
                // Previous. The Beta filter keeps every beta entry.
                if (selectedFilter.Kind == VersionFilterKind.Latest)
                    appVersions = appVersions.Take(1).ToList();
                else if (selectedFilter.Kind == VersionFilterKind.Previous)
                    appVersions = appVersions.Skip(1).ToList();

                await _updateManager.ResolveMissingFileSizesAsync(appVersions);
                _availableVersions = appVersions;

                // Installed statuses are marked after sizes are resolved and before the
                // requirement details are attached, so every row is complete when it is bound.
                _updateManager.MarkInstalledStatuses(_availableVersions);
                await TryLoadMinimumRequirementsCatalogAsync();
                AttachRequirementDetails(_availableVersions);

                lstVersions.ItemsSource = _availableVersions;
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
                _availableVersions.Clear();
                lstVersions.ItemsSource = null;
                MessageBox.Show("Error al cargar las versiones: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the summary dialog once, listing apps with updates and apps not yet installed. It
        /// does nothing if the badges could not be computed (null list) or if no app has either
        /// flag.
        /// </summary>
        private void ShowStartupUpdateNoticeIfNeeded(List<SyreRaASRVersion>? allVersions)
        {
            if (_startupUpdateNoticeShown)
                return;

            if (allVersions == null || tabApps.ItemsSource is not List<ASRUpdateManager.UpdateAppProduct> apps)
                return;

            var pendingApps = apps
                .Where(a => a.HasUpdate)
                .Select(app => BuildSummaryItem(app, allVersions, isNewItem: false))
                .ToList();

            var newItemApps = apps
                .Where(a => a.HasNewItem)
                .Select(app => BuildSummaryItem(app, allVersions, isNewItem: true))
                .ToList();

            if (pendingApps.Count == 0 && newItemApps.Count == 0)
                return;

            // The flag is set before the modal dialog opens, so a second call while it is open
            // returns at once.
            _startupUpdateNoticeShown = true;
            var dialog = new UpdatesSummaryDialog(pendingApps, newItemApps)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Compares the updater's newest non-beta Windows release with the highest local version.
        /// It starts an automatic self-update when that release is newer or when no local version
        /// is known.
        /// </summary>
        private async Task ShowUpdaterSelfUpdateNoticeIfNeededAsync(List<SyreRaASRVersion>? allVersions)
        {
            if (_selfUpdateNoticeShown || allVersions == null)
                return;

            // The updater entry is matched by its self-update flag or by the id "updater",
            // ignoring case, and it is searched in the full catalog because the tabs leave it out.
            var updaterApp = _catalogApps.FirstOrDefault(app =>
                app.IsSelfUpdateProduct || string.Equals(app.Id, "updater", StringComparison.OrdinalIgnoreCase));

            if (updaterApp == null)
                return;

            var latest = GetLatestVersionForApp(updaterApp, allVersions);
            if (latest == null)
                return;

            var installedLabel = GetCurrentUpdaterInstalledVersionLabel();
            var installedVersion = ParseInstalledVersion(installedLabel);
            // A blank installed label counts as outdated; otherwise IsNewerThanInstalled decides.
            bool needsSelfUpdate = string.IsNullOrWhiteSpace(installedLabel) || IsNewerThanInstalled(latest, installedVersion, installedLabel);

            if (!needsSelfUpdate)
                return;

            // Set before the download, so a concurrent check cannot start a second self-update.
            _selfUpdateNoticeShown = true;
            Visibility = Visibility.Visible;
            Activate();
            await PrepareUpdaterSelfUpdateAsync(latest, autoRestart: true);
        }

        /// <summary>
        /// Downloads and stages a new updater build through SelfUpdateService. With autoRestart it
        /// starts a new instance of the current executable and shuts this one down; without it, it
        /// only reports that the build will apply on the next start.
        /// </summary>
        private async Task PrepareUpdaterSelfUpdateAsync(SyreRaASRVersion version, bool autoRestart = false)
        {
            // Skipped while another download holds CanDownload false.
            if (!CanDownload)
                return;

            _downloadCts = new CancellationTokenSource();
            var progress = new Progress<ASRUpdateManager.DownloadProgress>(UpdateDownloadProgress);

            try
            {
                if (autoRestart)
                {
                    txtDownloadLabel.Text = "Se procede a la actualización del propio Actualizador de versiones.\n\nPor favor, espere…";
                    // An automatic self-update cannot be cancelled from the UI, because the cancel
                    // button is hidden.
                    btnCancelDownload.Visibility = Visibility.Collapsed;
                }

                downloadProgressPanel.Visibility = Visibility.Visible;
                btnCheckUpdate.IsEnabled = false;
                SetDownloadButtonsEnabled(false);

                await _selfUpdateService.PrepareCurrentAppAsync(version, progress, _downloadCts.Token);

                if (autoRestart)
                {
                    // Set before the new process starts, so the finally block below and the
                    // callers skip their UI resets during shutdown.
                    _selfUpdateTriggeredRestart = true;
                    string? restartPath = Environment.ProcessPath;
                    // Shutdown happens even if the process path is missing or not a file; in that
                    // case no new instance is started.
                    if (!string.IsNullOrWhiteSpace(restartPath) && File.Exists(restartPath))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = restartPath,
                            UseShellExecute = false
                        });
                    }

                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                MessageBox.Show(
                    "La nueva versión del actualizador ya está descargada. Se instalará sola la próxima vez que reinicie el actualizador.",
                    "Actualización del actualizador",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // A cancelled automatic update shows no message.
                if (!autoRestart)
                {
                    MessageBox.Show("Descarga cancelada.", "Actualización cancelada", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (InstallationInUseException ex)
            {
                CLogFile.addError(ex);
                MessageBox.Show(ex.Message, "Instalación en uso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (InsufficientDownloadSpaceException ex)
            {
                CLogFile.addError(ex);
                // Clearing the flag lets a later check try the self-update again.
                _selfUpdateNoticeShown = false;
                MessageBox.Show(ex.Message, "Espacio insuficiente", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
                _selfUpdateNoticeShown = false;
                MessageBox.Show("No se pudo descargar la nueva versión del actualizador.\n\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the download panel label, the cancel button and the progress fields to
                // their defaults, unless a restart is under way.
                if (!_selfUpdateTriggeredRestart)
                {
                    downloadProgressPanel.Visibility = Visibility.Collapsed;
                    txtDownloadLabel.Text = "Descargando e instalando…";
                    btnCancelDownload.Visibility = Visibility.Visible;
                    btnCheckUpdate.IsEnabled = true;
                    SetDownloadButtonsEnabled(true);
                    ResetProgressDisplay();
                }
            }
        }

        /// <summary>
        /// Sets the pending count and badge flags on each tab app and returns the full version list
        /// it used. It returns null when there are no tabs or when anything throws, and callers
        /// treat null as "skip the notices".
        /// </summary>
        private async Task<List<SyreRaASRVersion>?> UpdateAppBadgesAsync(List<SyreRaASRVersion>? allVersions = null)
        {
            var apps = tabApps.ItemsSource as List<ASRUpdateManager.UpdateAppProduct>;
            if (apps == null || apps.Count == 0)
                return null;

            try
            {
                if (allVersions == null)
                    allVersions = await _updateManager.GetAvailableVersionsAsync();

                foreach (var app in apps)
                {
                    var subfolder = ASRUpdateManager.ResolveSubfolderForApp(app);
                    var installedLabel = _updateManager.GetInstalledVersionLabel(subfolder);
                    var installedVersion = _updateManager.GetInstalledVersion(subfolder);
                    bool appInstalled = !string.IsNullOrWhiteSpace(installedLabel);

                    // Keeps non-beta Windows releases of this app and removes duplicates by
                    // display label, ignoring case and surrounding spaces, keeping the first entry
                    // of each label.
                    var appVersions = allVersions
                        .Where(v => string.Equals(v.appId, app.Id, StringComparison.OrdinalIgnoreCase))
                        .Where(IsApplicableVersion)
                        .Where(v => !ASRUpdateManager.IsBetaLike(v.channelName))
                        .GroupBy(v => v.VersionDisplay.Trim(), StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToList();

                    // For an installed app, counts the candidates after the installed release that
                    // are also newer than it; otherwise counts every distinct release. For
                    // example, installed 2.0 with 2.1 and 2.2 available gives HasUpdate with 2,
                    // and not installed with three releases gives HasNewItem with 3.
                    app.PendingVersionCount = appInstalled
                        ? ReleaseUpdateCandidates.AfterInstalledRelease(appVersions, installedLabel)
                            .Count(v => IsNewerThanInstalled(v, installedVersion, installedLabel!))
                        : appVersions.Count;

                    app.HasNewItem = !appInstalled && app.PendingVersionCount > 0;
                    app.HasUpdate = appInstalled && app.PendingVersionCount > 0;
                }

                // Re-renders the tab headers so the new badge values are shown.
                tabApps.Items.Refresh();
                return allVersions;
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
                return null;
            }
        }

        /// <summary>
        /// Builds one summary row. The installed text is "No instalado" for new items; otherwise it
        /// is the label, else the numeric version with one decimal, else a dash. The latest column
        /// falls back to "N/D".
        /// </summary>
        private AppUpdateSummaryItem BuildSummaryItem(
            ASRUpdateManager.UpdateAppProduct app,
            IReadOnlyCollection<SyreRaASRVersion> allVersions,
            bool isNewItem)
        {
            var subfolder = ASRUpdateManager.ResolveSubfolderForApp(app);
            var label = _updateManager.GetInstalledVersionLabel(subfolder);
            var version = _updateManager.GetInstalledVersion(subfolder);
            var latest = GetLatestVersionForApp(app, allVersions);
            string installed = isNewItem
                ? "No instalado"
                : !string.IsNullOrWhiteSpace(label) ? label : version > 0 ? version.ToString("0.0") : "—";
            return new AppUpdateSummaryItem(app.DisplayTitle, installed, latest?.VersionDisplay ?? "N/D");
        }

        /// <summary>
        /// Uses the same app, platform and non-beta filters as the badges, without removing
        /// duplicates, and picks the newest by publication time and then by numeric version. It
        /// returns null when nothing matches.
        /// </summary>
        private static SyreRaASRVersion? GetLatestVersionForApp(
            ASRUpdateManager.UpdateAppProduct app,
            IEnumerable<SyreRaASRVersion> allVersions)
        {
            return allVersions
                .Where(v => string.Equals(v.appId, app.Id, StringComparison.OrdinalIgnoreCase))
                .Where(IsApplicableVersion)
                .Where(v => !ASRUpdateManager.IsBetaLike(v.channelName))
                .OrderByDescending(v => v.publishedAtUtc)
                .ThenByDescending(v => v.version)
                .FirstOrDefault();
        }

        private static bool IsApplicableVersion(SyreRaASRVersion version)
        {
            // Releases without a platform name count as applicable on every machine.
            return string.IsNullOrWhiteSpace(version.platformName) ||
                   IsWindowsX64Platform(version.platformName);
        }

        /// <summary>
        /// Decides in three steps. Equal trimmed labels (ignoring case) are never newer. If both
        /// labels parse as System.Version, they are compared part by part, so "2.10" beats "2.9".
        /// Otherwise the float versions are compared, and only when the installed one is above
        /// zero.
        /// </summary>
        private static bool IsNewerThanInstalled(
            SyreRaASRVersion latestVersion,
            float installedVersion,
            string? installedLabel)
        {
            string latestVersionLabel = latestVersion.VersionDisplay.Trim();
            string? installedVersionLabel = installedLabel?.Trim();

            if (!string.IsNullOrWhiteSpace(installedVersionLabel) &&
                string.Equals(installedVersionLabel, latestVersionLabel, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (TryParseSystemVersion(latestVersionLabel, out var latestSystemVersion) &&
                TryParseSystemVersion(installedVersionLabel, out var installedSystemVersion))
            {
                return CompareSystemVersions(latestSystemVersion!, installedSystemVersion!) > 0;
            }

            if (installedVersion > 0 && latestVersion.version > installedVersion)
                return true;

            return false;
        }

        private static int CompareSystemVersions(Version left, Version right)
        {
            var parts = new[]
            {
                (L: left.Major, R: right.Major),
                (L: left.Minor, R: right.Minor),
                (L: Math.Max(left.Build, 0), R: Math.Max(right.Build, 0)),
                (L: Math.Max(left.Revision, 0), R: Math.Max(right.Revision, 0))
            };

            foreach (var part in parts)
            {
                int comparison = part.L.CompareTo(part.R);
                if (comparison != 0)
                    return comparison;
            }

            return 0;
        }

        /// <summary>
        /// Trims the label, strips a leading v or V and turns commas into dots before parsing, so
        /// "v1,4,2" becomes 1.4.2. Version.TryParse needs two to four parts, so "5" fails. On
        /// failure the out value is 0.0, not null.
        /// </summary>
        private static bool TryParseSystemVersion(string? versionLabel, out Version? version)
        {
            version = new Version(0, 0);
            if (string.IsNullOrWhiteSpace(versionLabel))
                return false;

            string normalized = versionLabel.Trim().TrimStart('v', 'V').Replace(',', '.');
            if (!Version.TryParse(normalized, out var parsedVersion))
                return false;

            version = parsedVersion;
            return true;
        }

        /// <summary>
        /// Returns the highest of the assembly version and any parseable version.txt among the
        /// candidates. A read error is logged and the best value found so far is kept. The result
        /// is Version.ToString, so "1.5" from a file stays "1.5".
        /// </summary>
        private static string? GetCurrentUpdaterInstalledVersionLabel()
        {
            var fallback = typeof(MainWindow).Assembly.GetName().Version;

            try
            {
                foreach (var candidatePath in GetCurrentUpdaterVersionFileCandidates().Where(File.Exists))
                {
                    if (!TryParseSystemVersion(File.ReadAllText(candidatePath).Trim(), out var candidateVersion))
                        continue;

                    // candidateVersion is never null here, because TryParseSystemVersion returned
                    // true for it.
                    if (fallback == null || CompareSystemVersions(candidateVersion!, fallback) > 0)
                        fallback = candidateVersion!;
                }
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
            }

            return fallback == null ? null : fallback.ToString();
        }

        /// <summary>
        /// Files are yielded lazily in this order: the app directory, a "net8.0-windows" subfolder,
        /// then a sibling "ActualizadorASRFentetecX" folder under the parent. Order does not affect
        /// the result, because the caller keeps the maximum.
        /// </summary>
        private static IEnumerable<string> GetCurrentUpdaterVersionFileCandidates()
        {
            var currentDirectory = SelfUpdateService.GetCurrentAppDirectory();
            yield return Path.Combine(currentDirectory, "version.txt");
            yield return Path.Combine(currentDirectory, "net8.0-windows", "version.txt");

            var parentDirectory = Directory.GetParent(currentDirectory)?.FullName;
            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                yield return Path.Combine(parentDirectory, "ActualizadorASRFentetecX", "version.txt");
            }
        }

        /// <summary>
        /// The float parse is tried first with the invariant culture, so a dot is the decimal
        /// separator under any locale: "1.4" gives 1.4. A label with three or four parts such as
        /// "1.4.2" fails that parse and falls back to major.minor, also 1.4. A blank or unparseable
        /// label gives 0.
        /// </summary>
        private static float ParseInstalledVersion(string? versionLabel)
        {
            if (string.IsNullOrWhiteSpace(versionLabel))
                return 0;

            string normalized = versionLabel.Trim().TrimStart('v', 'V').Replace(',', '.');
            if (float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                return parsed;

            if (TryParseSystemVersion(normalized, out var systemVersion))
                return float.Parse($"{systemVersion!.Major}.{systemVersion.Minor}", CultureInfo.InvariantCulture);

            return 0;
        }

        /// <summary>
        /// Versions that need no hardware confirmation pass at once. Otherwise the modal dialog
        /// must both return true and report Accepted.
        /// </summary>
        private async Task<bool> EnsureMinimumRequirementAcceptedAsync(SyreRaASRVersion version)
        {
            if (!version.RequiresHardwareConfirmation)
                return true;

            string title = ResolveRequirementTitle(version);
            string description = ResolveRequirementDescription(version);

            var dialog = new HardwareRequirementDialog(version, title, description)
            {
                Owner = this
            };

            return dialog.ShowDialog() == true && dialog.Accepted;
        }

        /// <summary>
        /// Clears and refills the dictionary only after the fetch succeeds, so a failed fetch is
        /// logged and leaves the earlier entries in place. Items with blank ids are skipped, and
        /// for a repeated id the last item wins.
        /// </summary>
        private async Task TryLoadMinimumRequirementsCatalogAsync(CancellationToken ct = default)
        {
            try
            {
                var items = await _updateManager.GetMinimumRequirementsAsync(ct);
                _requirementsById.Clear();
                foreach (var item in items)
                {
                    if (string.IsNullOrWhiteSpace(item.Id))
                        continue;
                    _requirementsById[item.Id] = item;
                }
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
            }
        }

        /// <summary>
        /// The catalog description always replaces the version's description, while the catalog
        /// title is only used when the version has none.
        /// </summary>
        private void AttachRequirementDetails(IEnumerable<SyreRaASRVersion> versions)
        {
            foreach (var version in versions)
            {
                if (string.IsNullOrWhiteSpace(version.minimumRequirementId))
                    continue;

                if (_requirementsById.TryGetValue(version.minimumRequirementId, out var requirement))
                {
                    version.minimumRequirementDescription = requirement.Description;
                    if (string.IsNullOrWhiteSpace(version.minimumRequirementTitle))
                        version.minimumRequirementTitle = requirement.Title;
                }
            }
        }

        /// <summary>
        /// Title precedence: the version's own title, then the catalog entry's title, then a
        /// generic heading.
        /// </summary>
        private string ResolveRequirementTitle(SyreRaASRVersion version)
        {
            if (!string.IsNullOrWhiteSpace(version.minimumRequirementTitle))
                return version.minimumRequirementTitle!;

            if (!string.IsNullOrWhiteSpace(version.minimumRequirementId) &&
                _requirementsById.TryGetValue(version.minimumRequirementId!, out var req) &&
                !string.IsNullOrWhiteSpace(req.Title))
            {
                return req.Title;
            }

            return "Requisito mínimo de hardware";
        }

        /// <summary>
        /// Description precedence: the version's own description, then the catalog's, then a
        /// generated text that names the title or a placeholder.
        /// </summary>
        private string ResolveRequirementDescription(SyreRaASRVersion version)
        {
            if (!string.IsNullOrWhiteSpace(version.minimumRequirementDescription))
                return version.minimumRequirementDescription!;

            if (!string.IsNullOrWhiteSpace(version.minimumRequirementId) &&
                _requirementsById.TryGetValue(version.minimumRequirementId!, out var req) &&
                !string.IsNullOrWhiteSpace(req.Description))
            {
                return req.Description;
            }

            string title = string.IsNullOrWhiteSpace(version.minimumRequirementTitle)
                ? "(sin título disponible)"
                : version.minimumRequirementTitle!;

            return
                "Antes de continuar, confirma que tu equipo cumple este requisito: " + title + ".\n\n" +
                "Si necesitas el detalle técnico completo, solicita la ficha al administrador del sistema.";
        }

        /// <summary>
        /// Creates the desktop shortcut only when the target executable exists and no shortcut of
        /// that name is there yet, so an existing shortcut is never overwritten. The COM object is
        /// created from its CLSID and used late-bound through dynamic, and any failure is only
        /// logged.
        /// </summary>
        private void CreateDesktopShortcut(string targetExePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(targetExePath) || !File.Exists(targetExePath))
                    return;

                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var shortcutPath = Path.Combine(desktop, "FenteTec X Local.lnk");

                if (File.Exists(shortcutPath))
                    return;

                var wshType = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                dynamic shell = Activator.CreateInstance(wshType!)!;
                dynamic shortcut = shell.CreateShortcut(shortcutPath);

                shortcut.TargetPath = targetExePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetExePath);
                shortcut.Description = "Acceso directo a FenteTec X Local";
                // The ",0" suffix selects the first icon resource inside the executable.
                shortcut.IconLocation = targetExePath + ",0";
                shortcut.Save();
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
            }
        }

        /// <summary>
        /// Refuses to install while a "FenteTecX Local" process is running. Downloads go to the
        /// parent of the updater's base directory in 10 MiB (10,485,760-byte) chunks.
        /// </summary>
        private async Task DownloadAndInstallVersion(SyreRaASRVersion version)
        {
            if (!CanDownload)
                return;

            // GetProcessesByName takes the process name without ".exe".
            var appExeProcs = System.Diagnostics.Process.GetProcessesByName("FenteTecX Local");
            if (appExeProcs.Length > 0)
            {
                MessageBox.Show("FenteTec X se está ejecutando actualmente.\n\nPor favor, cierre la aplicación FenteTec X antes de descargar e instalar la actualización.",
                    "Aplicación en ejecución", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _downloadCts = new CancellationTokenSource();
            var progress = new Progress<ASRUpdateManager.DownloadProgress>(UpdateDownloadProgress);

            try
            {
                downloadProgressPanel.Visibility = Visibility.Visible;
                btnCheckUpdate.IsEnabled = false;
                SetDownloadButtonsEnabled(false);

                // Resolves to the parent directory of the updater's base folder.
                string downloadDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
                int chunkSizeBytes = 10 * 1024 * 1024;
                // An empty returned path signals a cancelled or failed download without an
                // exception.
                string downloadedPath = await _updateManager.DownloadVersion(version, downloadDirectory, progress, _downloadCts.Token, chunkSizeBytes);

                if (!string.IsNullOrEmpty(downloadedPath))
                {
                    string installedDisplayName = ASRUpdateManager.ResolveDisplayTitle(
                        ASRUpdateManager.ResolveSubfolderForVersion(version),
                        version.appTitle);

                    string subfolder = ASRUpdateManager.ResolveSubfolderForVersion(version);
                    // Only the local app gets a desktop shortcut, and its path is built from the
                    // saved install path; without a saved path, no shortcut is made.
                    if (subfolder == "FenteTecX Local")
                    {
                        var root = _settings.FentetecInstallPath ?? string.Empty;
                        if (!string.IsNullOrEmpty(root))
                        {
                            var installedExePath = Path.Combine(root, subfolder, "FenteTecX Local.exe");
                            CreateDesktopShortcut(installedExePath);
                        }
                    }

                    MessageBox.Show(
                        $"La versión {version.VersionDisplay} de {installedDisplayName} ha sido descargada e instalada con éxito.\n\nSi no hay más elementos por descargar, reinicie FenteTec X con el acceso directo creado automáticamente en su escritorio.",
                        "Actualización descargada e instalada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // Refreshes the list and the badges so the new version shows as installed.
                    await LoadAvailableVersionsAsync();
                    await UpdateAppBadgesAsync();
                }
                else
                {
                    MessageBox.Show("La descarga fue cancelada o falló.", "Descarga Cancelada", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show("Descarga cancelada.", "Descarga Cancelada", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (InstallationInUseException ex)
            {
                CLogFile.addError(ex);
                MessageBox.Show(ex.Message, "Instalación en uso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (InsufficientDownloadSpaceException ex)
            {
                CLogFile.addError(ex);
                MessageBox.Show(ex.Message, "Espacio insuficiente", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                CLogFile.addError(ex);
                MessageBox.Show("Error durante la descarga o instalación: " + ex.Message + "\n\nArchivo de diagnóstico: " + CLogFile.fileName,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                downloadProgressPanel.Visibility = Visibility.Collapsed;
                btnCheckUpdate.IsEnabled = true;
                SetDownloadButtonsEnabled(true);
                ResetProgressDisplay();
            }
        }

        /// <summary>
        /// Progress&lt;T&gt; posts its callbacks to the SynchronizationContext it captured on the
        /// UI thread, and Dispatcher.Invoke runs the update on that same thread. Statuses other
        /// than Downloading and Installing change nothing.
        /// </summary>
        private void UpdateDownloadProgress(ASRUpdateManager.DownloadProgress progress)
        {
            Dispatcher.Invoke(() =>
            {
                switch (progress.Status)
                {
                    case ASRUpdateManager.ASRInstallationStatus.Downloading:
                        txtDownloadLabel.Text = "Descargando actualización...";
                        var porcentaje = progress.Percentage.HasValue ? progress.Percentage.Value.ToString("0.0") : "0";
                        // Bytes are divided by 1,048,576; for example, 15,728,640 bytes shows as
                        // "15.00" MB. An unknown total shows "?", and an unknown ETA shows dashes.
                        var bytesDescargados = (progress.BytesReceived / (1024.0 * 1024.0)).ToString("0.00");
                        var bytesTotales = progress.TotalBytes.HasValue ? (progress.TotalBytes.Value / (1024.0 * 1024.0)).ToString("0.00") : "?";
                        var velocidad = (progress.SpeedBytesPerSecond / (1024.0 * 1024.0)).ToString("0.00");
                        var eta = progress.Eta.HasValue ? progress.Eta.Value.ToString(@"hh\:mm\:ss") : "--:--:--";

                        progressBarDownload.Value = progress.Percentage ?? 0;
                        txtDownloadProgress.Text = $"{porcentaje}%";
                        txtDownloadSize.Text = $"{bytesDescargados} MB de {bytesTotales} MB";
                        txtDownloadSpeed.Text = $"{velocidad} MB/s";
                        txtDownloadETA.Text = $"Tiempo restante: {eta}";
                        break;

                    case ASRUpdateManager.ASRInstallationStatus.Installing:
                        txtDownloadLabel.Text = "Instalando actualización...";
                        progressBarDownload.Value = progress.Percentage ?? 0;
                        txtDownloadETA.Text = progress.ExtraMessage;
                        // While installing, the ETA field shows the manager's extra message, and a
                        // missing percentage reads "Instalando...".
                        txtDownloadProgress.Text = progress.Percentage.HasValue ? $"{progress.Percentage.Value:0.0}%" : "Instalando...";
                        break;
                }
            });
        }

        /// <summary>
        /// False disables every "Descargar e instalar" button through the CanDownload binding, true
        /// enables them again.
        /// </summary>
        private void SetDownloadButtonsEnabled(bool enable)
        {
            CanDownload = enable;
        }

        /// <summary>
        /// Puts every progress field back to its zero state before the next download.
        /// </summary>
        private void ResetProgressDisplay()
        {
            progressBarDownload.Value = 0;
            txtDownloadProgress.Text = "0%";
            txtDownloadSize.Text = "0 MB de 0 MB";
            txtDownloadSpeed.Text = "0 MB/s";
            txtDownloadETA.Text = "Tiempo restante: --:--:--";
        }

        /// <summary>
        /// True only when the name contains both "windows" and "64", ignoring case; for example
        /// "Windows x64" passes, while "Windows x86" and "win-x64" do not.
        /// </summary>
        private static bool IsWindowsX64Platform(string? platformName)
        {
            if (string.IsNullOrWhiteSpace(platformName))
                return false;

            return platformName.Contains("windows", StringComparison.OrdinalIgnoreCase) &&
                   (platformName.Contains("x64", StringComparison.OrdinalIgnoreCase) ||
                    platformName.Contains("64", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T, visiting each child
        /// before that child's own children; null if there is none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                    return typedChild;

                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Cancels any running download and disposes its source before the base close handling
        /// runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            base.OnClosed(e);
        }
    }
}
