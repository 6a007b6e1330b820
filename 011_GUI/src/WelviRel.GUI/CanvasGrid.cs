using System;
using System.Windows;
using System.Windows.Media;
using Synevan.Data;

namespace WelviRel.GUI
{
    /// <summary>
    /// The grid of a canvas: lines every grid spacing of the project over its boundaries, the axis of symmetry
    /// (axisymmetric stages) and snapping to the grid's points.
    /// </summary>
    public class CanvasGrid : FrameworkElement
    {
        public static readonly DependencyProperty ShowGridProperty = DependencyProperty.Register("ShowGrid", typeof(bool), typeof(CanvasGrid),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly WelviRelCanvas canvas;
        private bool showAxisOfSymmetry;
        private bool showOnlyQuadrant;

        public CanvasGrid(WelviRelCanvas canvas)
        {
            this.canvas = canvas;
            IsHitTestVisible = false;
        }

        public bool ShowGrid
        {
            get { return (bool)GetValue(ShowGridProperty); }
            set { SetValue(ShowGridProperty, value); }
        }

        public bool ShowAxisOfSymmetry
        {
            get { return showAxisOfSymmetry; }
            set { showAxisOfSymmetry = value; InvalidateVisual(); }
        }

        /// <summary>Whether only the quadrant right of the axis of symmetry is drawn.</summary>
        public bool ShowOnlyQuadrant
        {
            get { return showOnlyQuadrant; }
            set { showOnlyQuadrant = value; InvalidateVisual(); }
        }

        private static double Spacing => SynevanProject.Current == null ? 1 : Math.Max(SynevanProject.Current.GridSpacing, 1);

        /// <summary>The grid point nearest the point (model units), or null when it is farther than the threshold or the grid is hidden.</summary>
        public Point? GetSnappedGridPoint(Point point, double threshold)
        {
            if (!ShowGrid)
                return null;
            var snapped = new Point(Math.Round(point.X / Spacing) * Spacing, Math.Round(point.Y / Spacing) * Spacing);
            return (snapped - point).Length <= threshold ? snapped : (Point?)null;
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (SynevanProject.Current == null)
                return;
            double scale = ScreenCoordinates.Scale;
            Rect bounds = SynevanProject.Current.Boundaries;
            if (ShowOnlyQuadrant)
                bounds.Intersect(new Rect(0, bounds.Top, Math.Max(0, bounds.Right), bounds.Height));
            if (bounds.IsEmpty)
                return;
            var pen = new Pen(Brushes.LightGray, 1 / canvas.ScaledZoomFactor);
            if (ShowGrid)
            {
                for (double x = Math.Ceiling(bounds.Left / Spacing) * Spacing; x <= bounds.Right; x += Spacing)
                    dc.DrawLine(pen, new Point(x * scale, bounds.Top * scale), new Point(x * scale, bounds.Bottom * scale));
                for (double y = Math.Ceiling(bounds.Top / Spacing) * Spacing; y <= bounds.Bottom; y += Spacing)
                    dc.DrawLine(pen, new Point(bounds.Left * scale, y * scale), new Point(bounds.Right * scale, y * scale));
            }
            if (ShowAxisOfSymmetry)
            {
                var axis = new Pen(Brushes.DarkGray, 2 / canvas.ScaledZoomFactor) { DashStyle = DashStyles.DashDot };
                dc.DrawLine(axis, new Point(0, bounds.Top * scale), new Point(0, bounds.Bottom * scale));
            }
        }
    }
}
