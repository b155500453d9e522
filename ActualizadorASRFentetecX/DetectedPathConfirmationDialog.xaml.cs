/*
 * Shows a detected path and records whether the user accepts it, both in UseDetectedPath and in
 * DialogResult, which closes the window when it was opened with ShowDialog. The borderless window
 * can be dragged with the left mouse button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ActualizadorASRFentetecX
{
    /// <summary>
    /// Lógica de interacción para DetectedPathConfirmationDialog.xaml
    /// </summary>
    public partial class DetectedPathConfirmationDialog : Window
    {
        #region Properties 
        /// <summary>
        /// Stays false if the window is closed without pressing either button.
        /// </summary>
        public bool UseDetectedPath { get; private set; }
        #endregion
        #region Initialization

        public DetectedPathConfirmationDialog(string detectedPath)
        {
            InitializeComponent();
            txtDetectedPath.Text = detectedPath;
        }

        #endregion

        #region Events

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            UseDetectedPath = true;
            DialogResult = true;
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            UseDetectedPath = false;
            DialogResult = false;
        }

        /// <summary>
        /// DragMove only works while the left button is down, hence the state check.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if( e.ButtonState== MouseButtonState.Pressed )
                this.DragMove();
        }
        #endregion 
    }
}
