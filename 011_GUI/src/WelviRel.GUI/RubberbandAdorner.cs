using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Synevan.Shapes;

namespace WelviRel.GUI
{
    /// <summary>
    /// The rubber band drawn over a canvas while the mouse moves from the point where a drawing or editing
    /// operation began: the line, rectangle or circle being drawn, the selection rectangle, or the shapes being
    /// moved, scaled or rotated. It puts itself in the canvas' adorner layer; the main window removes it.
    /// </summary>
    public class RubberbandAdorner : Adorner
    {
        private readonly WelviRelCanvas canvas;
        private readonly Point begin;
        private readonly Dictionary<SynevanShape, Node> participants;
        private readonly ETool tool;
        private Point end;

        public RubberbandAdorner(WelviRelCanvas canvas, Point beginPoint, Dictionary<SynevanShape, Node> participants, ETool tool)
            : base(canvas)
        {
            this.canvas = canvas;
            // The begin point is scaled by ScreenCoordinates.Scale so it is in the same units as
            // the canvas positions read in Canvas_MouseMove. End starts equal to begin, so the
            // first render draws a zero-size shape.
            begin = end = new Point(beginPoint.X * ScreenCoordinates.Scale, beginPoint.Y * ScreenCoordinates.Scale);
            this.participants = participants;
            this.tool = tool;
            // Not hit-testable, so mouse events pass through to the canvas underneath, which keeps
            // raising MouseMove.
            IsHitTestVisible = false;
            // Dividing by the canvas' scaled zoom factor keeps the dashed line the same width on
            // screen at any zoom.
            StrokeThickness = 1 / canvas.ScaledZoomFactor;
            // The handler is added on Loaded and removed on Unloaded, so taking the adorner out of
            // the layer stops the mouse tracking.
            Loaded += (s, e) => canvas.MouseMove += Canvas_MouseMove;
            Unloaded += (s, e) => canvas.MouseMove -= Canvas_MouseMove;
            AdornerLayer.GetAdornerLayer(canvas)?.Add(this);
        }

        public double StrokeThickness { get; set; }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            end = e.GetPosition(canvas);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var pen = new Pen(Brushes.DimGray, StrokeThickness) { DashStyle = DashStyles.Dash };
            switch (tool)
            {
                case ETool.Select:
                case ETool.Zoom:
                case ETool.Rectangle:
                    dc.DrawRectangle(null, pen, new Rect(begin, end));
                    break;
                case ETool.Circle:
                    dc.DrawEllipse(null, pen, begin, (end - begin).Length, (end - begin).Length);
                    break;
                case ETool.Move:
                case ETool.Copy:
                case ETool.Scale:
                case ETool.Rotate:
                    dc.DrawLine(pen, begin, end);
                    // Participants may be null. Only non-circle edges get a preview line; nodes
                    // and circle edges are not previewed.
                    foreach (var edge in (participants ?? new Dictionary<SynevanShape, Node>()).Keys.OfType<Edge>().Where(e => !e.IsCircle))
                        dc.DrawLine(pen, Transform(edge.NodBgn.Position), Transform(edge.NodEnd.Position));
                    break;
                default:
                    dc.DrawLine(pen, begin, end);
                    break;
            }
        }

        /// <summary>Where a point of a moved shape is drawn: moved by the offset, scaled or rotated about the begin point.</summary>
        private Point Transform(Point p)
        {
            var point = new Point(p.X * ScreenCoordinates.Scale, p.Y * ScreenCoordinates.Scale);
            Vector offset = end - begin;
            if (tool == ETool.Move || tool == ETool.Copy)
                return point + offset;
            if (tool == ETool.Scale)
                return begin + (point - begin) * (offset.Length * canvas.ScaledZoomFactor / ScaleDistance);
            // The rotation angle is the direction of the mouse offset from the begin point: 0
            // along +X.
            var angle = Math.Atan2(offset.Y, offset.X);
            var d = point - begin;
            return begin + new Vector(Math.Cos(angle) * d.X - Math.Sin(angle) * d.Y, Math.Sin(angle) * d.X + Math.Cos(angle) * d.Y);
        }

        // the screen distance that scales by one, as the main window scales the shapes
        private const double ScaleDistance = 30;
    }
}
