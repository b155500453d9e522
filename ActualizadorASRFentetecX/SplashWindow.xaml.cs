using System.Windows;
using System.Windows.Threading;

namespace ActualizadorASRFentetecX
{
    /// <summary>
    /// Ventana de arranque que muestra el paso en curso mientras App.OnStartup continúa.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OnStartup keeps the UI thread busy, so the dispatcher is let through its render
        /// priority for the new text to be drawn at once.
        /// </summary>
        public void PublicarEstado(string estado)
        {
            txtEstado.Text = estado;
            Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        }
    }
}
