using System.Collections.Generic;
using System.Windows;

namespace ActualizadorASRFentetecX
{
    /// <summary>Una aplicación del resumen de arranque: título, versión instalada y última disponible.</summary>
    public sealed record AppUpdateSummaryItem(string Title, string Installed, string Latest);

    /// <summary>
    /// Resumen que se muestra al arrancar: aplicaciones con actualizaciones y aplicaciones aún no
    /// instaladas. Una lista vacía oculta su apartado.
    /// </summary>
    public partial class UpdatesSummaryDialog : Window
    {
        public UpdatesSummaryDialog(List<AppUpdateSummaryItem> pendingApps, List<AppUpdateSummaryItem> newApps)
        {
            InitializeComponent();
            lstPending.ItemsSource = pendingApps;
            lstNew.ItemsSource = newApps;
            pendingPanel.Visibility = pendingApps.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            newPanel.Visibility = newApps.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
