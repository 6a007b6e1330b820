using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Synevan.Data;

namespace ZalmeRel
{
    /// <summary>
    /// The colour scale of the results: blue (lowest) to red (highest), stretched over the part of the data
    /// range that is shown (the range's lower and upper values, when set).
    /// </summary>
    public static class ResultGradientSlider
    {
        private static readonly Color[] Colors = { System.Windows.Media.Colors.Blue, System.Windows.Media.Colors.Cyan, System.Windows.Media.Colors.Lime, System.Windows.Media.Colors.Yellow, System.Windows.Media.Colors.Red };

        public static void InitializeGradientBrush(LinearGradientBrush brush)
        {
            brush.GradientStops.Clear();
            // The stops are evenly spaced from 0 to 1; with the five colours their offsets are 0,
            // 0.25, 0.5, 0.75 and 1.
            for (int i = 0; i < Colors.Length; i++)
                brush.GradientStops.Add(new GradientStop(Colors[i], (double)i / (Colors.Length - 1)));
        }

        /// <summary>The scale as an image, lowest value on the left: the texture of the contours that MeshRenderer draws.</summary>
        public static BitmapSource CreateTexture()
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            InitializeGradientBrush(brush);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawRectangle(brush, null, new Rect(0, 0, 256, 1));
            // The bitmap is 256 by 1 pixels at 96 dpi, so each pixel takes one unit of the
            // rectangle drawn: pixel 0 is blue and pixel 255 is red.
            var texture = new RenderTargetBitmap(256, 1, 96, 96, PixelFormats.Pbgra32);
            texture.Render(visual);
            return texture;
        }

        /// <summary>Spreads the stops over the shown range, in the data's units, along the brush's absolute axis.</summary>
        public static void UpdateGradient(LinearGradientBrush brush, ResultRange range)
        {
            // A range whose lower value is above its upper one counts as not set, and the data's
            // minimum and maximum are used instead.
            double lower = range.LowerValue <= range.UpperValue ? range.LowerValue : range.DataMinimumValue;
            double upper = range.LowerValue <= range.UpperValue ? range.UpperValue : range.DataMaximumValue;
            brush.MappingMode = BrushMappingMode.Absolute;
            brush.StartPoint = new Point(lower, 0);
            // With a zero-width range (lower = upper = 5) the start and end would coincide, so the
            // end is moved one unit on (to 6) to keep the gradient's direction.
            brush.EndPoint = new Point(upper > lower ? upper : lower + 1, 0);
        }
    }
}
