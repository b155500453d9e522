/*
 * First-run dialog for choosing the FenteTecX install folder, with validation, beta-exe detection
 * and path normalisation supplied by the caller as delegates. A detected path may be offered;
 * taking it sets SelectionSource to "auto", while browsing sets "manual". Every choice is
 * normalised, stored in SelectedInstallPath and validated, and the result colours the status text
 * and enables Save. Save checks the path again before accepting.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ActualizadorASRFentetecX
{
    public partial class InitialFentetecPathDialog : Window
    {
        /// <summary>
        /// All three delegates are required; the constructor throws ArgumentNullException for any
        /// that is null.
        /// </summary>
        private readonly Func<string, bool> _pathValidator;
        private readonly Func<string, bool> _betaExecutableDetector;
        private readonly Func<string, string> _rootPathNormalizer;
        private readonly string _detectedInstallPath;

        public bool Accepted { get; private set; }
        public string SelectedInstallPath { get; private set; }
        public string SelectionSource { get; private set; } = "manual";

        public InitialFentetecPathDialog(
            string detectedInstallPath,
            Func<string, bool> pathValidator,
            Func<string, bool> betaExecutableDetector,
            Func<string, string> rootPathNormalizer)
        {
            InitializeComponent();

            // A blank detected path becomes null, so the detected panel stays hidden and the use
            // button does nothing.
            _detectedInstallPath = string.IsNullOrWhiteSpace(detectedInstallPath)
                ? null
                : detectedInstallPath;
            _pathValidator = pathValidator ?? throw new ArgumentNullException(nameof(pathValidator));
            _betaExecutableDetector = betaExecutableDetector
                ?? throw new ArgumentNullException(nameof(betaExecutableDetector));
            _rootPathNormalizer = rootPathNormalizer
                ?? throw new ArgumentNullException(nameof(rootPathNormalizer));

            if (!string.IsNullOrWhiteSpace(_detectedInstallPath))
            {
                detectedPathPanel.Visibility = Visibility.Visible;
                txtDetectedInstallPath.Text = _detectedInstallPath;
            }
        }

        private void btnUseDetectedPath_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_detectedInstallPath))
            {
                return;
            }

            SelectionSource = "auto";
            SetSelectedPath(_detectedInstallPath);
        }

        private void btnRejectDetectedPath_Click(object sender, RoutedEventArgs e)
        {
            // Set before browsing, so it reads "manual" even if the browse is cancelled and a
            // previously selected path stays in place.
            SelectionSource = "manual";
            BrowseManualPath();
        }

        private void btnBrowseManualPath_Click(object sender, RoutedEventArgs e)
        {
            SelectionSource = "manual";
            BrowseManualPath();
        }

        private void BrowseManualPath()
        {
            // An OpenFileDialog acts as a folder picker: CheckFileExists false and a placeholder
            // file name let the user confirm inside a folder. The folder is then taken with
            // GetDirectoryName, e.g. "C:\Apps\FenteTecX\Selecciona esta carpeta" gives
            // "C:\Apps\FenteTecX".
            var dialog = new OpenFileDialog
            {
                Title = "Selecciona la carpeta de la última versión instalada de FenteTec X",
                Filter = "Carpeta|*.folder",
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false,
                FileName = "Selecciona esta carpeta"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var selectedDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
            if (string.IsNullOrWhiteSpace(selectedDirectory))
            {
                return;
            }

            SetSelectedPath(selectedDirectory);
        }

        private void SetSelectedPath(string path)
        {
            // The normaliser may return null; the text box then shows empty and the validator
            // receives null.
            var normalizedPath = _rootPathNormalizer(path);
            SelectedInstallPath = normalizedPath;
            txtSelectedPath.Text = normalizedPath ?? string.Empty;

            var valid = _pathValidator(normalizedPath);
            btnSaveAndContinue.IsEnabled = valid;
            // Theme brushes are used when present, with fixed colours as a fallback.
            var successBrush = TryFindResource("SuccessTextBrush") as Brush ?? Brushes.SeaGreen;
            var dangerBrush = TryFindResource("DangerTextBrush") as Brush ?? Brushes.IndianRed;

            if (valid)
            {
                // Both the raw and the normalised path are checked, so the beta message appears if
                // either one contains the beta exe; this affects only the message, not validity.
                var originalHasBeta = _betaExecutableDetector(path);
                var normalizedHasBeta = _betaExecutableDetector(normalizedPath);

                txtValidationState.Text = originalHasBeta || normalizedHasBeta
                    ? "Instalación detectada: se encontró FenteTecX Beta.exe. Puedes guardar y continuar."
                    : "Ruta válida: clicar Guardar y continuar";
                txtValidationState.Foreground = successBrush;
            }
            else
            {
                txtValidationState.Text = "La ruta seleccionada no parece una instalación válida de FenteTecX.";
                txtValidationState.Foreground = dangerBrush;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            DialogResult = false;
        }

        private void btnSaveAndContinue_Click(object sender, RoutedEventArgs e)
        {
            // The stored path is validated again at click time, so Save never accepts a path the
            // validator now rejects.
            if (!_pathValidator(SelectedInstallPath))
            {
                return;
            }

            Accepted = true;
            DialogResult = true;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
