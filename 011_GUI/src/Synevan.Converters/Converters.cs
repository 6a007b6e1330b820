using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Synevan.App;
using Synevan.Data;
using Synevan.Shapes;

namespace Synevan.Converters
{
    /// <summary>
    /// The brush of a shape's or feature's visual: the selection brush when the visual is selected (its IsEnabled),
    /// else the material's colour, the colour the feature is associated with in the drawing settings, or the plain
    /// line colour. ConverterParameter: { the shape or feature, the Shape property (Fill or Stroke) }.
    /// </summary>
    public class SelectedBrushConverter : IValueConverter
    {
        /// <summary>
        /// Frozen brushes are cached by colour and shared between visuals.
        /// </summary>
        private static readonly Dictionary<ARGB, Brush> MaterialBrushes = new Dictionary<ARGB, Brush>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var settings = SynevanAppContext.Current.CurrentSettings;
            // The cast throws when ConverterParameter is not an object array.
            var parameters = (object[])parameter;
            // Selection wins over every other brush.
            if (value is bool && (bool)value)
                return settings.SelectedBrush;
            var face = parameters[0] as Face;
            // A face without a Solid feature is drawn transparent.
            if (face != null)
                return face.ContainsFeature(typeof(Solid)) ? GetMaterialRenderBrush(face.FeatureOfType<Solid>().Material, false) : Brushes.Transparent;
            var structural = parameters[0] as Structural;
            if (structural != null)
                return GetMaterialRenderBrush(structural.Material, false);
            // With inherit set to true, a colour attribute on a base class also applies.
            var color = parameters[0]?.GetType().GetCustomAttributes(typeof(AssociatedColorAttribute), true).OfType<AssociatedColorAttribute>().FirstOrDefault();
            // A missing settings property, or one that is not a Brush, falls back to
            // NotSelectedBrush.
            var brush = color == null ? null : typeof(SynevanCustomSettings).GetProperty(color.ColorName)?.GetValue(settings) as Brush;
            return brush ?? settings.NotSelectedBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>The brush of a material's colour (the selection brush when selected; gray without material).</summary>
        public static Brush GetMaterialRenderBrush(Material material, bool selected)
        {
            if (selected)
                return SynevanAppContext.Current.CurrentSettings.SelectedBrush;
            if (material == null)
                return Brushes.Gray;
            Brush brush;
            if (!MaterialBrushes.TryGetValue(material.MaterialColor, out brush))
            {
                var c = material.MaterialColor;
                brush = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
                brush.Freeze();
                MaterialBrushes[c] = brush;
            }
            return brush;
        }
    }

    /// <summary>
    /// Values as the labels of the drawing show them: four significant digits, with the unit if asked.
    /// </summary>
    public static class FriendlyValueConverter
    {
        public static string ConvertValue(double value, string unit = "kN", bool appendUnits = false)
        {
            // Invariant culture, so the separator is always '.'. For example, 1234.567 gives
            // "1235", and 12345.6 gives "1.235E+04".
            var text = value.ToString("G4", CultureInfo.InvariantCulture);
            return appendUnits ? text + " " + unit : text;
        }
    }
}
