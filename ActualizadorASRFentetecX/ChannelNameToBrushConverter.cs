/*
 * Turns a bound channel name and a role parameter into a brush. The name maps to Stable, Beta,
 * Alpha or Default, and the parameter maps to Primary, Background, Border or Dark. The resource
 * "Brush.Channel.{channel}.{role}" is tried first, then the Default channel's resource for the
 * same role, then a fixed brush. Conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ActualizadorASRFentetecX
{
    public sealed class ChannelNameToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Used only when neither resource key resolves, including when there is no running
        /// Application.
        /// </summary>
        private static readonly Brush FallbackPrimaryBrush = Brushes.SteelBlue;
        private static readonly Brush FallbackBackgroundBrush = Brushes.AliceBlue;
        private static readonly Brush FallbackBorderBrush = Brushes.LightBlue;
        private static readonly Brush FallbackDarkBrush = Brushes.Teal;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Example: value "Versión Beta 2" with parameter "text" gives channel Beta and role
            // Dark, so the key tried is "Brush.Channel.Beta.Dark".
            var channelKey = ResolveChannelKey(value?.ToString());
            var role = ResolveRole(parameter?.ToString());

            var channelResource = $"Brush.Channel.{channelKey}.{role}";
            if (TryFindBrush(channelResource) is Brush brush)
            {
                return brush;
            }

            var defaultResource = $"Brush.Channel.Default.{role}";
            if (TryFindBrush(defaultResource) is Brush defaultBrush)
            {
                return defaultBrush;
            }

            return role switch
            {
                "Background" => FallbackBackgroundBrush,
                "Border" => FallbackBorderBrush,
                "Dark" => FallbackDarkBrush,
                _ => FallbackPrimaryBrush
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string ResolveChannelKey(string channelName)
        {
            if (string.IsNullOrWhiteSpace(channelName))
            {
                return "Default";
            }

            // Order matters: a name containing both "stable" and "beta" resolves to Stable.
            // Matches are substrings, so "Developer" resolves to Alpha through "dev".
            if (channelName.Contains("stable", StringComparison.OrdinalIgnoreCase)
                || channelName.Contains("estable", StringComparison.OrdinalIgnoreCase))
            {
                return "Stable";
            }

            if (channelName.Contains("beta", StringComparison.OrdinalIgnoreCase))
            {
                return "Beta";
            }

            if (channelName.Contains("alpha", StringComparison.OrdinalIgnoreCase)
                || channelName.Contains("alfa", StringComparison.OrdinalIgnoreCase)
                || channelName.Contains("dev", StringComparison.OrdinalIgnoreCase))
            {
                return "Alpha";
            }

            return "Default";
        }

        /// <summary>
        /// Blank or unrecognised roles become Primary, and "text" is an alias for Dark.
        /// </summary>
        private static string ResolveRole(string rawRole)
        {
            if (string.IsNullOrWhiteSpace(rawRole))
            {
                return "Primary";
            }

            if (rawRole.Equals("background", StringComparison.OrdinalIgnoreCase))
            {
                return "Background";
            }

            if (rawRole.Equals("border", StringComparison.OrdinalIgnoreCase))
            {
                return "Border";
            }

            if (rawRole.Equals("dark", StringComparison.OrdinalIgnoreCase)
                || rawRole.Equals("text", StringComparison.OrdinalIgnoreCase))
            {
                return "Dark";
            }

            return "Primary";
        }

        /// <summary>
        /// Returns null when there is no Application or when the key maps to a resource that is not
        /// a Brush.
        /// </summary>
        private static Brush TryFindBrush(string resourceKey)
        {
            return Application.Current?.TryFindResource(resourceKey) as Brush;
        }
    }
}
