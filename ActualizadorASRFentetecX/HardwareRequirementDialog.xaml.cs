/*
 * Asks the user to confirm a hardware requirement before downloading a version. Continue is
 * enabled only while the confirmation box is checked, and the choice is returned through Accepted
 * and DialogResult.
 */
using CalleRo;
using System.Windows;

namespace ActualizadorASRFentetecX
{
    public partial class HardwareRequirementDialog : Window
    {
        /// <summary>
        /// False unless Continue was pressed, including when the window is closed another way.
        /// </summary>
        public bool Accepted { get; private set; }

        public HardwareRequirementDialog(
            SyreRaASRVersion version,
            string requirementTitle,
            string requirementDescription)
        {
            InitializeComponent();
            txtVersionContext.Text = $"Vas a descargar la versión {version.VersionDisplay}.";
            // A blank title or description is replaced by generic text; supplied text is trimmed.
            txtRequirementTitle.Text = string.IsNullOrWhiteSpace(requirementTitle)
                ? "Requisito mínimo"
                : requirementTitle.Trim();
            txtRequirementDescription.Text = string.IsNullOrWhiteSpace(requirementDescription)
                ? "Antes de continuar, confirma que tu equipo cumple este requisito. Si necesitas el detalle técnico, solicita la ficha al administrador del sistema."
                : requirementDescription.Trim();
        }

        private void chkConfirm_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so a null or indeterminate state counts as unchecked and
            // keeps Continue disabled.
            btnContinue.IsEnabled = chkConfirm.IsChecked == true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            DialogResult = false;
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            DialogResult = true;
        }
    }
}
