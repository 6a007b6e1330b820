/*
 * Draws a results overlay on a WelviRelCanvas: OnRender looks up the Nodes, Solids and Structs
 * result blocks of the current Stage and, depending on which block holds the chosen ResultSet and
 * on the Variable's type, draws value bands along edges, flow arrows, paired line glyphs, mesh
 * outlines and model features. Stage and TheCanvas are captured when DataContext changes, while
 * ResultSet, Variable and SelectedShape are set by the owner before a render. Mesh coordinates are
 * multiplied by 1024 to reach canvas units, and glyph sizes and pen widths are divided by the
 * canvas ScaledZoomFactor so they keep a fixed on-screen size. Arrow and tensor paths are kept in
 * geometry fields and refilled on each render rather than rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Synevan.App;
using Synevan.Converters;
using Synevan.Data;
using ZalmeRel;
using Synevan.Localize.Resources;
using Synevan.Numeric;
using Synevan.Shapes;
using WelviRel.Data;
using Path = System.Windows.Shapes.Path;

namespace WelviRel.GUI
{
    /// <summary>
    /// Lightweight drawing element with no children; everything it shows is emitted straight into
    /// the DrawingContext in OnRender, so it must be invalidated by its owner to refresh.
    /// </summary>
    public class ResultRenderer : FrameworkElement
    {
        //==================================================
        // Drawing configuration
        private const double VectorSize = 40.0;
        /// <summary>
        /// Screen length, in device-independent units, that the largest absolute scalar value is
        /// offset from its edge in RenderStructDistributions.
        /// </summary>
        private const double StructAmplitude = 80.0;
        /// <summary>
        /// Screen length given to the largest component magnitude of the first two tensor
        /// references in RenderTensors.
        /// </summary>
        private const double TensorSize = 30.0;
        //==================================================

        private Stage Stage;
        /// <summary>
        /// Zero margin used as the reference when deciding whether a generated Path needs its
        /// margin turned into a translation.
        /// </summary>
        private readonly Thickness nullMargin = new Thickness(0);
        /// <summary>
        /// One open, unfilled figure holding every arrow; kept between renders so its segment
        /// collection can be cleared and reused.
        /// </summary>
        private readonly PathGeometry ArrowGeometry = new PathGeometry();
        /// <summary>
        /// Figure for the first pair of tensor references; shares its reuse decision with
        /// TensorGeometryBlue.
        /// </summary>
        private readonly PathGeometry TensorGeometryRed = new PathGeometry();
        private readonly PathGeometry TensorGeometryBlue = new PathGeometry();
        /// <summary>
        /// Dash pattern built once from VisualGenerator.shearJointDash and shared by shear joints
        /// and drain flow boundaries.
        /// </summary>
        private readonly DashStyle shearJointDash = new DashStyle(VisualGenerator.shearJointDash.ToArray(), 0.0);
        /// <summary>
        /// Parent canvas captured on DataContextChanged; OnRender and every helper dereference it,
        /// so the renderer must sit directly inside a WelviRelCanvas once it has a Stage.
        /// </summary>
        private WelviRelCanvas TheCanvas;

        /// <summary>
        /// Result set to show; compared by value against each block's ResultSets to pick which
        /// blocks draw, and its Averaged flag decides how mesh nodes map to value slots.
        /// </summary>
        public ResultSet ResultSet { private get; set; }

        /// <summary>
        /// Variable whose values are drawn; when null, OnRender draws only outlines and features.
        /// </summary>
        public ResultVariable Variable { private get; set; }

        /// <summary>
        /// Compared by reference with result shapes and feature shapes to switch to the selected
        /// brush.
        /// </summary>
        public SynevanShape SelectedShape { get; set; }

        /// <summary>
        /// Hit testing is turned off so pointer input reaches the canvas beneath. Stage and
        /// TheCanvas are refreshed only when DataContext changes, so a later change of Parent alone
        /// is not picked up.
        /// </summary>
        public ResultRenderer()
        {
            this.Variable = null;
            this.IsHitTestVisible = false;
            this.DataContextChanged += (obj, args) =>
            {
                this.Stage = this.DataContext as Stage;
                this.TheCanvas = this.Parent as WelviRelCanvas;
            };
        }

        /// <summary>
        /// Order matters: the dimmed undeformed outline is drawn first, then scalar bands, then
        /// outlines and features, then arrows or tensors, so later layers cover earlier ones. If
        /// several blocks contain the result set, outlines and features are drawn once per matching
        /// block.
        /// </summary>
        protected override void OnRender(DrawingContext context)
        {
            // Nothing is drawn until a Stage with results is attached.
            if (this.Stage == null || this.Stage.Result == null)
                return;
            //------------------------------------------------
            // Draw
            RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);
            // Each block is null when the result has no entry of that type; every renderer below
            // handles a null block or is only reached when its block exists.
            ResultBlock nodes = this.Stage.Result.ContainsKey(EResType.Nodes) ? this.Stage.Result[EResType.Nodes] : null;
            ResultBlock solids = this.Stage.Result.ContainsKey(EResType.Solids) ? this.Stage.Result[EResType.Solids] : null;
            ResultBlock structs = this.Stage.Result.ContainsKey(EResType.Structs) ? this.Stage.Result[EResType.Structs] : null;
            //
            if (this.TheCanvas.GeometryOverlay)
            {
                // The nodes block is passed here and as the first argument of every
                // RenderGeometriesAndFeatures call below, so its edges form the drawn outline.
                RenderUndeformedGeometries(context, nodes);
            }
            if (this.Variable != null)
            {
                // Bands are drawn only for Scalar variables; other types still get the outline and
                // features for this block.
                if (structs != null && structs.ResultSets.ContainsValue(this.ResultSet))
                {
                    if (this.Variable.Type == EResVarType.Scalar)
                        this.RenderStructDistributions(context, structs);
                    this.RenderGeometriesAndFeatures(context, nodes, solids);
                }
                if (solids != null && solids.ResultSets.ContainsValue(this.ResultSet))
                {
                    // Same handling as the struct block, applied to the solids block.
                    if (this.Variable.Type == EResVarType.Scalar)
                        this.RenderStructDistributions(context, solids);
                    this.RenderGeometriesAndFeatures(context, nodes, solids);
                }
                if (nodes != null && nodes.ResultSets.ContainsValue(this.ResultSet))
                {
                    // Outline and features go first so the arrow or tensor glyphs drawn next stay
                    // on top.
                    this.RenderGeometriesAndFeatures(context, nodes, solids);
                    if (this.Variable.Type == EResVarType.Flow)
                    {
                        // Flow variables are drawn as arrows, Stress variables as two line glyphs
                        // per node; other types show only the outline.
                        this.RenderArrows(context);
                        return;
                    }
                    else if (this.Variable.Type == EResVarType.Stress)
                    {
                        this.RenderTensors(context);
                        return;
                    }
                }
            }
            else
            {
                // Without a variable the geometry and features are still drawn, using deformed
                // points when the block has them.
                this.RenderGeometriesAndFeatures(context, nodes, solids);
            }
        }

        /// <summary>
        /// Builds one polyline path where each mesh node above the size threshold adds five
        /// segments: an unstroked move to the node, the shaft to the tip, one head barb, back to
        /// the tip, and the second barb. The whole set is then stroked with one pen.
        /// </summary>
        private void RenderArrows(DrawingContext context)
        {
            ResultVariable vector = this.Variable;
            // The x and y components come from the first two references; without both there is
            // nothing to draw.
            if (vector.Refs == null || vector.Refs.Count < 2 || vector.Refs[0] == null || vector.Refs[1] == null) return;
            // A width of one over the zoom factor gives a one-unit line on screen at any zoom; the
            // pen is frozen because it is not changed after this.
            Pen pen = new Pen(SynevanAppContext.Current.CurrentSettings.Vectors, 1.0 / this.TheCanvas.ScaledZoomFactor);
            pen.LineJoin = PenLineJoin.Bevel;
            pen.Freeze();
            //
            ResultRange range = ResultRange.Combine(vector.Refs[0].Range, vector.Refs[1].Range);
            // Largest magnitude over both components maps to VectorSize on screen. Example:
            // maximum 0.5, minimum -2 gives 2, so factor is 40/2/zoom = 20/zoom, and a component
            // of 2 becomes 40/zoom canvas units, that is 40 units on screen.
            double factor = VectorSize / Math.Max(range.DataMaximumValue, Math.Abs(range.DataMinimumValue)) / this.TheCanvas.ScaledZoomFactor;
            // Only reached from the nodes branch of OnRender, where the Nodes block is known to
            // exist.
            Point[] meshNodes = this.Stage.Result[EResType.Nodes].Points;
            int[] indexes = this.Stage.Result[EResType.Nodes].Indexes;
            // With averaged results, indexes[j] maps mesh node j to its value slot; otherwise node
            // j reads slot j directly.
            bool averaged = this.ResultSet.Averaged;
            Stopwatch w = new Stopwatch();
            w.Start();
            //------------------------------------------------
            PathFigure figure;
            // The segment collection is cleared and reused only if the previous pass left at least
            // five segments per node, which happens only when every node got an arrow; otherwise a
            // new figure with room for five segments per node replaces it.
            if (this.ArrowGeometry.Figures.Count < 1 || this.ArrowGeometry.Figures[0].Segments.Count < meshNodes.Length * 5)
            {
                PathFigure fig = new PathFigure()
                {
                    IsClosed = false,
                    IsFilled = false,
                    Segments = new PathSegmentCollection(meshNodes.Length * 5)
                };
                this.ArrowGeometry.Figures = new PathFigureCollection(new PathFigure[] { fig });
            }
            else
            {
                this.ArrowGeometry.Figures[0].Segments.Clear();
            }
            figure = this.ArrowGeometry.Figures[0];
            //------------------------------------------------
            for (int j = 0; j < meshNodes.Length; j++)
            {
                // Mesh points are multiplied by 1024 into canvas units, the same scale used for
                // every mesh point in this class.
                Point node = new Point(meshNodes[j].X * 1024.0, meshNodes[j].Y * 1024.0);
                int index = averaged ? indexes[j] : j;
                Vector arrow = new Vector(vector.Refs[0].Values[index] * factor, vector.Refs[1].Values[index] * factor);
                // Arrows shorter than one screen unit are skipped; arrow length times zoom is the
                // on-screen length.
                if (arrow.Length * this.TheCanvas.ScaledZoomFactor > 1.0)
                {
                    // Angle of the direction from tip back to node; barbs are rotated by plus and
                    // minus 0.3 radians from it and are a quarter of the shaft length long.
                    double arrowAngle = Math.Atan2(-arrow.Y, -arrow.X);
                    double arrowHeadSize = arrow.Length / 4.0;
                    Point arrowEnd = node + arrow;
                    // The unstroked segment moves the pen to the node, because all arrows share
                    // one continuous figure.
                    figure.Segments.Add(new LineSegment(node, false));
                    figure.Segments.Add(new LineSegment(arrowEnd, true));
                    figure.Segments.Add(new LineSegment(new Point(arrowEnd.X + Math.Cos(arrowAngle + 0.3) * arrowHeadSize, arrowEnd.Y + Math.Sin(arrowAngle + 0.3) * arrowHeadSize), true));
                    figure.Segments.Add(new LineSegment(arrowEnd, true));
                    figure.Segments.Add(new LineSegment(new Point(arrowEnd.X + Math.Cos(arrowAngle - 0.3) * arrowHeadSize, arrowEnd.Y + Math.Sin(arrowAngle - 0.3) * arrowHeadSize), true));
                }
            }
            //------------------------------------------------
            context.DrawGeometry(null, pen, this.ArrowGeometry);
        }

        /// <summary>
        /// Draws two centred line glyphs per mesh node: the first from references 0 and 1 in the
        /// Tensor1 colour, the second from references 2 and 3 in the Tensor2 colour, each in its
        /// own reusable geometry.
        /// </summary>
        private void RenderTensors(DrawingContext context)
        {
            ResultVariable tensor = this.Variable;
            // All four component references must be present.
            if (tensor.Refs.Count < 4 || tensor.Refs.Any(r => r == null)) return;
            Pen pen = new Pen(SynevanAppContext.Current.CurrentSettings.Tensor1, 1.0 / this.TheCanvas.ScaledZoomFactor);
            pen.LineJoin = PenLineJoin.Bevel;
            pen.Freeze();
            Pen pen2 = new Pen(SynevanAppContext.Current.CurrentSettings.Tensor2, 1.0 / this.TheCanvas.ScaledZoomFactor);
            pen2.LineJoin = PenLineJoin.Bevel;
            pen.Freeze();
            //
            ResultRange range = ResultRange.Combine(tensor.Refs[0].Range, tensor.Refs[1].Range);
            // Uses MaximumValue and MinimumValue rather than the data extremes used for arrows.
            // Example: maximum 10, minimum -20 gives 20, so factor is 30/20/zoom = 1.5/zoom, and a
            // component vector (20, 0) becomes 30/zoom canvas units long, 30 units on screen.
            double factor = TensorSize / Math.Max(range.MaximumValue, Math.Abs(range.MinimumValue)) / this.TheCanvas.ScaledZoomFactor;
            Point[] meshNodes = this.Stage.Result[EResType.Nodes].Points;
            int[] indexes = this.Stage.Result[EResType.Nodes].Indexes;
            bool averaged = this.ResultSet.Averaged;
            //------------------------------------------------
            PathFigure figureRed, figureBlue;
            //------------------------------------------------
            if (this.TensorGeometryRed.Figures.Count < 1 || this.TensorGeometryRed.Figures[0].Segments.Count < meshNodes.Length)
            {
                PathFigure fig = new PathFigure()
                {
                    IsClosed = false,
                    IsFilled = false,
                    Segments = new PathSegmentCollection(meshNodes.Length)
                };
                this.TensorGeometryRed.Figures = new PathFigureCollection(new PathFigure[] { fig });
                fig = new PathFigure()
                {
                    IsClosed = false,
                    IsFilled = false,
                    Segments = new PathSegmentCollection(meshNodes.Length)
                };
                this.TensorGeometryBlue.Figures = new PathFigureCollection(new PathFigure[] { fig });
            }
            else
            {
                this.TensorGeometryRed.Figures[0].Segments.Clear();
                this.TensorGeometryBlue.Figures[0].Segments.Clear();
            }
            figureRed = this.TensorGeometryRed.Figures[0];
            figureBlue = this.TensorGeometryBlue.Figures[0];
            //------------------------------------------------
            for (int j = 0; j < meshNodes.Length; j++)
            {
                Point node = new Point(meshNodes[j].X * 1024.0, meshNodes[j].Y * 1024.0);
                int index = averaged ? indexes[j] : j;
                Vector tensorred = new Vector(tensor.Refs[0].Values[index] * factor, tensor.Refs[1].Values[index] * factor);
                if (tensorred.Length * this.TheCanvas.ScaledZoomFactor > 1.0)
                {
                    // Each glyph is centred on the node, running from node minus half the vector
                    // to node plus half.
                    figureRed.Segments.Add(new LineSegment(node - tensorred / 2.0, false));
                    figureRed.Segments.Add(new LineSegment(node + tensorred / 2.0, true));
                }
                Vector tensorblue = new Vector(tensor.Refs[2].Values[index] * factor, tensor.Refs[3].Values[index] * factor);
                // The second glyph has its own one-unit threshold, so either glyph can be drawn
                // without the other.
                if (tensorblue.Length * this.TheCanvas.ScaledZoomFactor > 1.0)
                {
                    figureBlue.Segments.Add(new LineSegment(node - tensorblue / 2.0, false));
                    figureBlue.Segments.Add(new LineSegment(node + tensorblue / 2.0, true));
                }
            }
            //------------------------------------------------
            context.DrawGeometry(null, pen, this.TensorGeometryRed);
            context.DrawGeometry(null, pen2, this.TensorGeometryBlue);
        }

        /// <summary>
        /// For each edge shape in the block, draws a filled band on every mesh segment, offset
        /// sideways by the scaled value at each end and shaded by a gradient placed along the
        /// segment so its colours match the values. Wedge gaps at bends are filled with solid
        /// triangles, and closed loops get a final triangle where the last segment meets the first.
        /// </summary>
        private void RenderStructDistributions(DrawingContext context, ResultBlock structs)
        {
            // Only variables without component references are drawn here, since their own Values
            // array is read directly.
            if (this.Variable == null || this.Variable.Refs != null && this.Variable.Refs.Count > 0) return;
            // Absolute mapping lets each segment's clone place StartPoint and EndPoint in canvas
            // coordinates.
            LinearGradientBrush brush = new LinearGradientBrush() { MappingMode = BrushMappingMode.Absolute };
            ZalmeRel.ResultGradientSlider.InitializeGradientBrush(brush);
            ZalmeRel.ResultGradientSlider.UpdateGradient(brush, this.Variable.Range);
            // Bands follow the deformed mesh when the block provides it.
            Point[] meshNodes = structs.DeformedPoints ?? structs.Points;
            ResultVariable value = this.Variable;
            int[] indexes = structs.Indexes;
            bool averaged = this.ResultSet.Averaged;
            Point firstEffPoint = new Point(), lastEffPoint = new Point();
            // Largest absolute value maps to StructAmplitude on screen. Example: maximum 50,
            // minimum -200 gives 200, factor 80/200/zoom = 0.4/zoom, so a value of 100 is offset
            // by 40 screen units.
            double factor = StructAmplitude / Math.Max(Math.Abs(value.Range.DataMaximumValue), Math.Abs(value.Range.DataMinimumValue)) / this.TheCanvas.ScaledZoomFactor;
            // Margin of 1.5 line thicknesses added in the direction of each value's sign, so bands
            // start just outside the stroked edge line.
            double selmar = SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 1.5 / this.TheCanvas.ScaledZoomFactor;
            //------------------------------------------------
            if (this.ResultSet.Name == Anl.Out_EarthPressures)
            {
                if (value.Name.Contains(Anl.Out_Right))
                {
                    factor = Math.Abs(value.Range.DataMaximumValue) > Math.Abs(value.Range.DataMinimumValue) ? factor : -factor;
                }
                else if (value.Name.Contains(Anl.Out_Left))
                {
                    factor = Math.Abs(value.Range.DataMaximumValue) > Math.Abs(value.Range.DataMinimumValue) ? -factor : factor;
                }
            }
            //------------------------------------------------
            foreach (int[,] simplexes in from s in structs.ShapeResults
            where s.Key is Edge
            select s.Value.Simplexes)
            {
                int length = simplexes.GetLength(0);
                bool positiveSign = false;
                double startdist = 0.0;
                double enddist = 0.0;
                for (int j = 0; j < length; j++)
                {
                    int indexBegin = averaged ? indexes[simplexes[j, 0]] : simplexes[j, 0];
                    int indexEnd = averaged ? indexes[simplexes[j, 1]] : simplexes[j, 1];
                    double startValue = value.Values[indexBegin] * factor;
                    double endValue = value.Values[indexEnd] * factor;
                    // A NaN value at either end stops the remaining segments of this edge; the
                    // loop-closure step below still runs with the points reached so far.
                    if (double.IsNaN(startValue) || double.IsNaN(endValue))
                    {
                        break;
                    }
                    // positiveSign is true when the value rises from begin to end. Example: 3 then
                    // 7 gives true, so minIn is the begin slot and maxIn the end slot.
                    positiveSign = value.Values[indexBegin] < value.Values[indexEnd];
                    int minIn = positiveSign ? indexBegin : indexEnd;
                    int maxIn = indexBegin != minIn ? indexBegin : indexEnd;
                    // Same min and max choice as above, but as mesh point indexes, used later to
                    // place the gradient axis.
                    int indexMinOut = positiveSign ? simplexes[j, 0] : simplexes[j, 1];
                    int indexMaxOut = simplexes[j, 0] != indexMinOut ? simplexes[j, 0] : simplexes[j, 1];
                    Point rawBeginPoint = meshNodes[simplexes[j, 0]];
                    Point rawEndPoint = meshNodes[simplexes[j, 1]];
                    Point realBeginPoint = new Point(rawBeginPoint.X * 1024.0, rawBeginPoint.Y * 1024.0);
                    Point realEndPoint = new Point(rawEndPoint.X * 1024.0, rawEndPoint.Y * 1024.0);
                    // orthogonalVector holds the segment from begin to end; parallelVector is that
                    // vector turned 90 degrees and normalised, and bands are offset along it.
                    Vector orthogonalVector = realEndPoint - realBeginPoint;
                    Vector parallelVector = new Vector(-orthogonalVector.Y, orthogonalVector.X);
                    parallelVector.Normalize();
                    // Offset points sit value plus signed margin away from the edge; Math.Sign of
                    // zero is 0, so a zero value lies on the edge with no margin.
                    Point realBeginPointPaint = realBeginPoint - (startValue + selmar * Math.Sign(startValue)) * parallelVector;
                    Point realEndPointPaint = realEndPoint - (endValue + selmar * Math.Sign(endValue)) * parallelVector;
                    // Each segment needs its own clone because the gradient endpoints differ per
                    // segment.
                    LinearGradientBrush edgeBrush = (LinearGradientBrush)brush.Clone();
                    // The floor of 2E-12 keeps the later divisions finite when both ends hold the
                    // same value.
                    double vabsDiff = Math.Max(2E-12, value.Values[maxIn] - value.Values[minIn]);
                    // How far the smaller end value sits above the range minimum and the larger
                    // below the maximum, in value units; used to extend the gradient axis and to
                    // choose joint colours.
                    startdist = Math.Max(0.0, value.Values[minIn] - value.Range.DataMinimumValue);
                    enddist = Math.Max(0.0, value.Range.DataMaximumValue - value.Values[maxIn]);
                    PathFigure pathFigure;
                    // From the second segment on, a triangle joins the previous segment's offset
                    // end, this segment's offset start and the shared node, filling the wedge left
                    // at a bend.
                    if (j > 0)
                    {
                        PathFigure endSquare = new PathFigure()
                        {
                            IsFilled = true,
                            IsClosed = true,
                            StartPoint = lastEffPoint,
                            Segments = new PathSegmentCollection(new PathSegment[]
                            { 
                                new LineSegment(realBeginPointPaint, true),
                                new LineSegment(realBeginPoint, true), 
                            })
                        };
                        pathFigure = endSquare;
                        // The offset is the begin value's position on the gradient, measured up
                        // from the minimum for rising segments and down from the maximum
                        // otherwise. A NaN offset, as 0/0 gives for a zero total range with zero
                        // distance, skips the joint fill.
                        double offset = positiveSign ? startdist / this.Variable.Range.TotalRange : Math.Max(0.0, 1.0 - enddist / this.Variable.Range.TotalRange);
                        if (!double.IsNaN(offset))
                        {
                            // Rising segments take the first stop at or above the offset, falling
                            // ones the last stop at or below, and fill the joint with that single
                            // colour.
                            GradientStop start2 = positiveSign ? edgeBrush.GradientStops.First((GradientStop n) => n.Offset >= offset) : edgeBrush.GradientStops.Last((GradientStop n) => n.Offset <= offset);
                            context.DrawGeometry(new SolidColorBrush(start2.Color), null, new PathGeometry()
                            {
                                Figures = { pathFigure }
                            });
                        }
                    }
                    else
                    {
                        // The first segment's offset start is kept for closing a loop.
                        firstEffPoint = realBeginPointPaint;
                    }
                    // When the scaled values at the two ends differ in sign the band crosses the
                    // edge. The crossing lies |start|/(|start|+|end|) along the segment; for 3 and
                    // -1 that is three quarters of the way, and the polygon passes through the
                    // margin points on both sides there.
                    if (Math.Sign(startValue) != Math.Sign(endValue))
                    {
                        Point turningPoint = (realBeginPoint + orthogonalVector * Math.Abs(startValue / (Math.Abs(startValue) + Math.Abs(endValue))));
                        Point turningPointPaintPosAxial = turningPoint - selmar * Math.Sign(startValue) * parallelVector;
                        Point turningPointPaintNegAxial = turningPoint - selmar * Math.Sign(endValue) * parallelVector;
                        PathFigure beginSquare = new PathFigure()
                        {
                            IsFilled = true,
                            IsClosed = true,
                            StartPoint = realBeginPointPaint,
                            Segments = new PathSegmentCollection(new PathSegment[]
                            { 
                                new LineSegment(turningPointPaintPosAxial, true),
                                new LineSegment(turningPointPaintNegAxial, true),
                                new LineSegment(realEndPointPaint, true),
                                new LineSegment(realEndPoint, true),
                                new LineSegment(realBeginPoint, true) 
                            })
                        };
                        pathFigure = beginSquare;
                    }
                    else
                    {
                        // Same-sign ends give a quadrilateral from the begin offset point to the
                        // end offset point and back along the edge.
                        PathFigure beginSquare = new PathFigure()
                        {
                            IsFilled = true,
                            IsClosed = true,
                            StartPoint = realBeginPointPaint,
                            Segments = new PathSegmentCollection(new PathSegment[]
                            { 
                                new LineSegment(realEndPointPaint, true),
                                new LineSegment(realEndPoint, true),
                                new LineSegment(realBeginPoint, true) 
                            })
                        };
                        pathFigure = beginSquare;
                    }
                    // Unit direction in raw mesh coordinates from the end holding the smaller
                    // value to the end holding the larger; left as zero for a degenerate segment.
                    Vector lineL = new Vector(meshNodes[indexMaxOut].X - meshNodes[indexMinOut].X, meshNodes[indexMaxOut].Y - meshNodes[indexMinOut].Y);
                    if (lineL.Length > 0.0) lineL.Normalize();
                    double fabsDiff = meshNodes[indexMaxOut].DistanceToPoint(meshNodes[indexMinOut]);
                    // Each value unit covers fabsDiff/vabsDiff of length, so the axis is pushed
                    // back by startdist and forward by enddist to where the range extremes would
                    // fall. Example: segment 0.01 long, values 2 to 4, range 0 to 10: distanceL =
                    // 10.24 and distanceU = 30.72 canvas units.
                    double distanceL = fabsDiff * startdist / vabsDiff * 1024.0;
                    double distanceU = fabsDiff * enddist / vabsDiff * 1024.0;
                    edgeBrush.StartPoint = new Point(meshNodes[indexMinOut].X * 1024.0, meshNodes[indexMinOut].Y * 1024.0) - lineL * distanceL;
                    edgeBrush.EndPoint = new Point(meshNodes[indexMaxOut].X * 1024.0, meshNodes[indexMaxOut].Y * 1024.0) + lineL * distanceU;
                    context.DrawGeometry(edgeBrush, null, new PathGeometry()
                    {
                        Figures = { pathFigure }
                    });
                    // Remembered so the next segment's joint and the loop closure can start from
                    // it.
                    lastEffPoint = realEndPointPaint;
                }
                // An edge whose first start point equals its last end point is treated as a closed
                // loop.
                if (!(meshNodes[simplexes[0, 0]] == meshNodes[simplexes[length - 1, 1]])) continue;
                int indValBegin = averaged ? indexes[simplexes[0, 0]] : simplexes[0, 0];
                int indValEnd = averaged ? indexes[simplexes[length - 1, 1]] : simplexes[length - 1, 1];
                if (double.IsNaN(value.Values[indValBegin]) || double.IsNaN(value.Values[indValEnd])) continue;
                // Closure is skipped when either end value is NaN or the two values differ in
                // sign, since their bands lie on opposite sides.
                if (Math.Sign(value.Values[indValBegin]) != Math.Sign(value.Values[indValEnd])) continue;
                // Triangle from the shared node to the first segment's offset start and the last
                // segment's offset end.
                PathFigure endSquare1 = new PathFigure()
                {
                    IsFilled = true,
                    IsClosed = true,
                    StartPoint = new Point(meshNodes[simplexes[0, 0]].X * 1024.0, meshNodes[simplexes[0, 0]].Y * 1024.0),
                    Segments = new PathSegmentCollection(new PathSegment[]
                    { 
                        new LineSegment(firstEffPoint, true),
                        new LineSegment(lastEffPoint, true), 
                    })
                };
                //------------------------------------------------
                var pathFigure1 = endSquare1;
                var gradBrush = brush.Clone();
                // Uses positiveSign, startdist and enddist left over from the last segment
                // processed.
                var offsetI = positiveSign ? startdist / this.Variable.Range.TotalRange : Math.Max(0.0, 1.0 - enddist / this.Variable.Range.TotalRange);
                if (double.IsNaN(offsetI)) continue;
                // Here rising picks the last stop at or above the offset and falling picks the
                // first stop at or below it.
                GradientStop stop2 = positiveSign ? gradBrush.GradientStops.Last((GradientStop n) => n.Offset >= offsetI) : gradBrush.GradientStops.First((GradientStop n) => n.Offset <= offsetI);
                context.DrawGeometry(new SolidColorBrush(stop2.Color), null, new PathGeometry()
                {
                    Figures = { pathFigure1 }
                });
            }
        }

        /// <summary>
        /// First strokes the edge outlines of the first block given, each side separately; then,
        /// for the second block given and then the first, draws every visible feature of every
        /// shape through DrawFeature.
        /// </summary>
        private void RenderGeometriesAndFeatures(DrawingContext context, ResultBlock solids, ResultBlock structs)
        {
            SynevanCustomSettings settings = SynevanAppContext.Current.CurrentSettings;
            // Both pens use the mesh thickness divided by the zoom factor, so outlines keep a
            // fixed screen width.
            Pen pen = new Pen(settings.NotSelectedBrush, settings.MeshThickness.Value / this.TheCanvas.ScaledZoomFactor);
            Pen penSel = new Pen(settings.SelectedBrush, settings.MeshThickness.Value / this.TheCanvas.ScaledZoomFactor);
            if (solids != null)
            {
                IEnumerable<KeyValuePair<SynevanShape, ShapeResults>> edges = from r in solids.ShapeResults
                                                                            where r.Key is Edge
                                                                            select r;
                // Outlines follow the deformed mesh when the block provides it.
                Point[] meshNodes = solids.DeformedPoints ?? solids.Points;
                foreach (KeyValuePair<SynevanShape, ShapeResults> item in edges)
                {
                    Pen usePen = (item.Key == this.SelectedShape) ? penSel : pen;
                    int[,] simplexes = item.Value.Simplexes;
                    // Right and left sides are drawn separately; either is null and skipped when
                    // no simplex carries that side.
                    Point[] nodes = GetMeshNodesForEdge(simplexes, EEdgeSide.Right, meshNodes);
                    if (nodes != null)
                    {
                        DrawEdge(context, nodes, usePen);
                    }
                    nodes = GetMeshNodesForEdge(simplexes, EEdgeSide.Left, meshNodes);
                    if (nodes != null)
                    {
                        DrawEdge(context, nodes, usePen);
                    }
                }

            }
            //------------------------------------------------
            foreach (ResultBlock resultBlock in new ResultBlock[] { structs, solids })
            {
                // A missing block is skipped, so either argument may be null.
                if (resultBlock == null) continue;
                foreach (KeyValuePair<SynevanShape, ShapeResults> item in resultBlock.ShapeResults)
                {
                    SynevanShape shape = item.Key;
                    int[,] simplexes = item.Value.Simplexes;
                    // Maps each set of feature types to the forceUndeformed flag: deformable
                    // features follow the deformed points (false), stationary ones stay on the
                    // undeformed points (true).
                    Dictionary<HashSet<System.Type>, bool> featureSets = new Dictionary<HashSet<System.Type>, bool>();
                    if (item.Value.DeformableFeatures != null) featureSets.Add(item.Value.DeformableFeatures, false);
                    if (item.Value.StationaryFeatures != null) featureSets.Add(item.Value.StationaryFeatures, true);
                    //------------------------------------------------
                    foreach (KeyValuePair<HashSet<System.Type>, bool> visibleFeatures in featureSets)
                    {
                        // A feature is drawn only when its exact runtime type is in the set;
                        // subclasses of listed types do not match.
                        foreach (SynevanFeature feature in shape.Features.Values.OfType<SynevanFeature>().Where(f => visibleFeatures.Key.Contains(f.GetType())))
                        {
                            // Body loads are drawn for any shape kind and carry no side.
                            if (feature is BodyLoad)
                            {
                                this.DrawFeature(context, feature, resultBlock, simplexes, null, visibleFeatures.Value);
                            }
                            else if (item.Key is Edge || item.Key is Node)
                            {
                                // Distributed loads and flow boundaries use their own side; these
                                // checks come before the association tests so such features are
                                // not also drawn on both sides.
                                if (feature is DistributedLoad)
                                {
                                    EEdgeSide side = (feature as DistributedLoad).Side;
                                    this.DrawFeature(context, feature, resultBlock, simplexes, side, visibleFeatures.Value);
                                }
                                else
                                {
                                    if (feature is FlowBC)
                                    {
                                        EEdgeSide side = (feature as FlowBC).Side;
                                        this.DrawFeature(context, feature, resultBlock, simplexes, side, visibleFeatures.Value);
                                    }
                                    else if (feature.IsAssociatedTo(typeof(Edge)))
                                    {
                                        this.DrawFeature(context, feature, resultBlock, simplexes, EEdgeSide.Right, visibleFeatures.Value);
                                        this.DrawFeature(context, feature, resultBlock, simplexes, EEdgeSide.Left, visibleFeatures.Value);
                                    }
                                    else if (feature.IsAssociatedTo(typeof(Node)))
                                    {
                                        this.DrawFeature(context, feature, resultBlock, simplexes, null, visibleFeatures.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Strokes every edge of the given block in the dimmed mesh colour, always from the
        /// undeformed points and with no side filter, as a reference under the deformed result.
        /// </summary>
        private void RenderUndeformedGeometries(DrawingContext context, ResultBlock solids)
        {
            SynevanCustomSettings settings = SynevanAppContext.Current.CurrentSettings;
            Pen pen = new Pen(settings.DimmedMesh, settings.MeshThickness.Value / this.TheCanvas.ScaledZoomFactor);
            if (solids != null)
            {
                IEnumerable<KeyValuePair<SynevanShape, ShapeResults>> edges = from r in solids.ShapeResults
                                                                            where r.Key is Edge
                                                                            select r;
                foreach (KeyValuePair<SynevanShape, ShapeResults> item in edges)
                {
                    int[,] simplexes = item.Value.Simplexes;
                    Point[] nodes = GetMeshNodesForEdge(simplexes, null, solids.Points);
                    if (nodes != null)
                    {
                        DrawEdge(context, nodes, pen);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the point of the first column of each simplex row; null when there are no rows
        /// or no columns.
        /// </summary>
        private static Point[] GetMeshNodesForNode(int[,] simplexes, Point[] points)
        {
            int length = simplexes.GetLength(0);
            //------------------------------------------------
            if (simplexes.GetLength(1) < 1 || length == 0) return null;
            //------------------------------------------------
            Point[] result = new Point[length];
            for (int i = 0; i < length; ++i)
            {
                result[i] = points[simplexes[i, 0]];
            }
            //------------------------------------------------
            return result;
        }

        /// <summary>
        /// Returns the start and end point of every matching row as consecutive pairs, not a joined
        /// chain. A null side keeps all rows; otherwise only rows whose third column equals the
        /// side's integer value are kept.
        /// </summary>
        private static Point[] GetMeshNodesForEdge(int[,] simplexes, EEdgeSide? side, Point[] points)
        {
            int length = simplexes.GetLength(0);
            int width = simplexes.GetLength(1);
            //------------------------------------------------
            if (width < 2) return null;
            // Two-column tables carry no side column, so the side filter is dropped and all rows
            // are kept.
            if (width < 3) side = null;
            //------------------------------------------------
            List<Point> result = new List<Point>();
            for (int i = 0; i < length; ++i)
            {
                if (!side.HasValue || (simplexes[i, 2] == (int)side.Value))
                {
                    result.Add(points[simplexes[i, 0]]);
                    result.Add(points[simplexes[i, 1]]);
                }
            }
            //------------------------------------------------
            if (result.Count <= 0) return null;
            //------------------------------------------------
            return result.ToArray();
        }

        /// <summary>
        /// Stroke only, no fill; the geometry is built from the point array by
        /// VisualGenerator.GenerateEdgeGeometry.
        /// </summary>
        private static void DrawEdge(DrawingContext context, Point[] points, Pen pen)
        {
            PathGeometry pathGeometry = VisualGenerator.GenerateEdgeGeometry(points);
            context.DrawGeometry(null, pen, pathGeometry);
        }

        /// <summary>
        /// Picks the point set, works out undeformed and deformed node arrays for the feature kind,
        /// and either draws the feature directly (connectors, line structures, drains) or hands
        /// both arrays to the visual generator and draws the Paths it returns. Plates and piles are
        /// drawn both ways.
        /// </summary>
        private void DrawFeature(DrawingContext context, SynevanFeature feature, ResultBlock block, int[,] simplexes, EEdgeSide? side, bool forceUndeformed = false)
        {
            // forceUndeformed pins stationary features to the original mesh; otherwise deformed
            // points are used when present.
            Point[] points = forceUndeformed ? block.Points : block.DeformedPoints ?? block.Points;
            //------------------------------------------------
            Point[] undeformedNodes = null;
            Point[] deformedNodes = null;
            SynevanCustomSettings settings = SynevanAppContext.Current.CurrentSettings;
            var shape = feature.RelatedShape;
            // Body loads sit at the shape midpoint. When the shape has a search tree, the simplex
            // around the projected midpoint is looked up and the deformed position is built from
            // its points in the chosen set and the weights FindSimplex writes into _N; the
            // undeformed position stays the midpoint.
            if (feature is BodyLoad)
            {
                double[] _N = null, _NT = null;
                deformedNodes = new Point[] { shape.MidPoint };
                undeformedNodes = new Point[] { shape.MidPoint };
                if (block.ShapeResults[shape].TreePoints != null)
                {
                    var coord = shape.ProjectPoint(shape.MidPoint, true);
                    double dist = double.MaxValue;
                    var simp = block.ShapeResults[shape].Trees.FindSimplex(coord, ref _N, block.ShapeResults[shape].TreePoints, ref dist, null, coord);
                    // The simplex is accepted only when no weight is below -1e-08; otherwise the
                    // midpoint is kept as the deformed position too.
                    if (simp != null && Vec.MinVal(_N) > -1e-08)
                    {
                        deformedNodes[0] = Dense.MatMul(simp.ToJagged(2, points), _N, ref _NT).ToPoint();
                    }
                }
            }
            //------------------------------------------------
            if (feature is Connector && shape is Edge)
            {
                Point p3 = points[simplexes[0, 0]];
                Point p4 = points[simplexes[0, 1]];
                Pen p2 = new Pen(shape == this.SelectedShape ? settings.SelectedBrush : SelectedBrushConverter.GetMaterialRenderBrush((feature as Connector).Material, false), settings.LineThickness.Value * 2 / this.TheCanvas.ScaledZoomFactor);
                var geom = this.TheCanvas.TheVisualGenerator.GenerateConnectorGeometry(p3, p4, shape as Edge);
                context.DrawGeometry(System.Windows.Media.Brushes.Transparent, p2, geom);
            }
            // Line-type structures are stroked along the edge points on the given side, with dots
            // at their ends.
            if (feature is Plate || feature is Pile || feature is Nail || feature is GeoGrid || feature is ShearJoint)
            {
                deformedNodes = GetMeshNodesForEdge(simplexes, side, points);
                if (deformedNodes == null && side.HasValue)
                {
                    // edges must have a side (Right or Left) - this is a bit of a hack, sometimes the two sides
                    // are in flipped order. this naturally happens for top edges for example. 
                    EEdgeSide? oppositeSide = side == EEdgeSide.Right ? EEdgeSide.Left : EEdgeSide.Right;
                    deformedNodes = GetMeshNodesForEdge(simplexes, oppositeSide, points);
                }
                // With no points on either side the feature is not drawn at all, including the
                // generic step below for plates and piles.
                if (deformedNodes == null) return;
                // End dots have twice the point radius and interior dots the line thickness, both
                // divided by zoom to keep a fixed screen size.
                double cRad = 2.0 * settings.PointRadius.Value / this.TheCanvas.ScaledZoomFactor;
                double smRad = 1.0 * settings.LineThickness.Value / this.TheCanvas.ScaledZoomFactor;
                // Shear joints get a 1.5 times line width and the shared dash; the other types get
                // 3 times.
                double pThicknessForceFix = (feature is ShearJoint) ? 1.5 : 3;
                Pen p2 = new Pen(shape == this.SelectedShape ? settings.SelectedBrush : SelectedBrushConverter.GetMaterialRenderBrush((feature as Structural).Material, false), pThicknessForceFix * settings.LineThickness.Value / this.TheCanvas.ScaledZoomFactor);
                if (feature is ShearJoint)
                {
                    p2.DashStyle = this.shearJointDash;
                }
                DrawEdge(context, deformedNodes, p2);
                // Dots sit on the first and last points of the array, scaled by 1024 into canvas
                // units.
                context.DrawEllipse(settings.NotSelectedBrush, null, deformedNodes[0].Mult(1024.0), cRad, cRad);
                context.DrawEllipse(settings.NotSelectedBrush, null, deformedNodes[deformedNodes.Length - 1].Mult(1024.0), cRad, cRad);
                // Interior node dots are shown only when the mesh overlay is on or the canvas
                // shows the solids view.
                if (this.TheCanvas.MeshOverlay || this.TheCanvas.ResultView == SynevanCanvasBase.EResultView.Solids)
                {
                    for (int j = 1; j < deformedNodes.Length - 1; j++)
                    {
                        context.DrawEllipse(settings.DimmedMesh, null, deformedNodes[j].Mult(1024.0), smRad, smRad);
                    }
                }
                // Plates and piles fall through so the generator's visuals for them are drawn as
                // well; the other line structures stop here.
                if (!(feature is Plate) && !(feature is Pile))
                {
                    return;
                }
            }
            //------------------------------------------------
            if (feature is FlowBC && (feature as FlowBC).IsDrain)
            {
                deformedNodes = GetMeshNodesForEdge(simplexes, side, points);
                if (deformedNodes == null && side.HasValue)
                {
                    // edges must have a side (Right or Left) - this is a bit of a hack, sometimes the two sides
                    // are in flipped order. this naturally happens for top edges for example. 
                    EEdgeSide? oppositeSide = side == EEdgeSide.Right ? EEdgeSide.Left : EEdgeSide.Right;
                    deformedNodes = GetMeshNodesForEdge(simplexes, oppositeSide, points);
                }
                if (deformedNodes != null)
                {
                    Pen p2 = new Pen(shape == this.SelectedShape ? settings.SelectedBrush : settings.WaterTable, settings.LineThickness.Value * 1.5 / this.TheCanvas.ScaledZoomFactor) { DashStyle = shearJointDash };
                    DrawEdge(context, deformedNodes, p2);
                }
                return;
            }
            //------------------------------------------------
            if (shape is Edge && !(feature is BodyLoad))
            {
                // Undeformed nodes always come from the block's original points; deformed nodes
                // come from the chosen set; both use the same opposite-side fallback.
                undeformedNodes = GetMeshNodesForEdge(simplexes, side, block.Points);
                if (undeformedNodes == null && side.HasValue)
                {
                    // see above
                    EEdgeSide? oppositeSide = side == EEdgeSide.Right ? EEdgeSide.Left : EEdgeSide.Right;
                    undeformedNodes = GetMeshNodesForEdge(simplexes, oppositeSide, block.Points);
                }
                //
                deformedNodes = GetMeshNodesForEdge(simplexes, side, points);
                if (deformedNodes == null && side.HasValue)
                {
                    // see above
                    EEdgeSide? oppositeSide = side == EEdgeSide.Right ? EEdgeSide.Left : EEdgeSide.Right;
                    deformedNodes = GetMeshNodesForEdge(simplexes, oppositeSide, points);
                }
            }
            else if (shape is Node && !(feature is BodyLoad))
            {
                // Node features use the first point of each simplex row.
                undeformedNodes = GetMeshNodesForNode(simplexes, block.Points);
                deformedNodes = GetMeshNodesForNode(simplexes, points);
            }
            //------------------------------------------------
            if (undeformedNodes != null && deformedNodes != null)
            {
                VisualGenerator.MeshInfo meshInfo = new VisualGenerator.MeshInfo()
                {
                    DeformedPoints = deformedNodes,
                    UndeformedPoints = undeformedNodes,
                };
                // Only the Path items among the generated shapes are drawn; other shape kinds are
                // ignored.
                IEnumerable<Shape> visualFeatures = this.TheCanvas.TheVisualGenerator.GenerateVisualFeature(feature, meshInfo);
                if (visualFeatures != null)
                {
                    foreach (Path p in visualFeatures.OfType<Path>())
                    {

                        Geometry p2 = p.Data;
                        // Keeps the Path's own stroke width and swaps in the selected brush for a
                        // selected shape.
                        Pen p3 = new Pen(shape == this.SelectedShape ? settings.SelectedBrush : p.Stroke, p.StrokeThickness);
                        if (p.StrokeDashArray != null && p.StrokeDashArray.Count > 0)
                        {
                            p3.DashStyle = new DashStyle(p.StrokeDashArray, 0.0);
                        }
                        // Drawing the geometry directly skips layout, so a non-zero Margin is
                        // turned into a translation set on the Path's own geometry.
                        if (!p.Margin.Equals(this.nullMargin))
                        {
                            p2.Transform = new TranslateTransform(p.Margin.Left, p.Margin.Top);
                        }
                        // The Path's fill is used as is, so a null fill gives an outline only.
                        context.DrawGeometry(p.Fill, p3, p2);
                    }
                }
            }
        }
    }
}
