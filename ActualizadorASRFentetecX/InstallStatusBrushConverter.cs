using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ActualizadorASRFentetecX
{
    /// <summary>
    /// Convierte una clave de recurso (el valor enlazado) en un pincel del
    /// diccionario de recursos. Si no existe, usa la clave indicada en el
    /// parámetro y, en último caso, gris.
    /// </summary>
    public class InstallStatusBrushConverter : IValueConverter
    {
        /// <summary>
        /// Application.Current is dereferenced directly here, so a missing running Application
        /// throws rather than falling back to gray.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var defaultResourceKey = parameter as string;
            var requestedResourceKey = value as string;

            // The bound value is a resource key, not a status; an unknown key falls through to the
            // parameter's key.
            if (!string.IsNullOrWhiteSpace(requestedResourceKey)
                && Application.Current.TryFindResource(requestedResourceKey) is Brush requestedBrush)
            {
                return requestedBrush;
            }

            if (!string.IsNullOrWhiteSpace(defaultResourceKey)
                && Application.Current.TryFindResource(defaultResourceKey) is Brush defaultBrush)
            {
                return defaultBrush;
            }

            return Brushes.Gray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
