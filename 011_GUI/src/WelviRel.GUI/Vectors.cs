/*
 * Builds the WPF geometry and Path objects that draw model shapes (nodes, edges, faces) and the
 * features attached to them (loads, supports, flow and pressure conditions, plates, anchors, mesh
 * and result markers) on a zoomable canvas. GenerateVisualShape picks a builder by type test, and
 * GenerateVisualFeature uses reflection to call the private GenerateVisuals overload that matches
 * the feature's runtime type. World coordinates are multiplied by ScaleFactor to get canvas units,
 * and sizes given in symbol units are divided by ScaledZoomFactor, which reads the canvas zoom on
 * each access. Each feature overload can take a MeshInfo of deformed point pairs in place of the
 * shape's own geometry; geometry built from undeformed shapes is usually frozen, and mesh-based
 * geometry mostly is not. GeneratePath is the common endpoint: it sets the stroke thickness and
 * binds the selection brush and, for features, the visibility of the host shape's visual.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Synevan.App;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Shapes;
using System.Linq;
using Synevan.Converters;
using WelviRel.Data;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Shapes;
using System.Globalization;
using System.Windows.Data;

namespace WelviRel.GUI
{
    /// <summary>
    /// Generates the visual corresponding to the SynevanShape or SynevanFeature, and updates it accordingly.
    /// </summary>
    public class VisualGenerator
    {
        /// <summary>
        /// For handling selection coloring
        /// </summary>
        private static readonly SelectedBrushConverter BrushConverter = new SelectedBrushConverter();

        /// <summary>
        /// Dash pattern for shear joint drawing
        /// </summary>
        public static readonly DoubleCollection shearJointDash = new DoubleCollection(new double[] { 5, 5 });

        /// <summary>
        /// Converter for visibility 
        /// </summary>
        private static readonly BooleanToVisibilityConverter VisibilityConverter = new BooleanToVisibilityConverter();

        /// <summary>
        /// Minimum length at which an arrow is drawn as an arrow
        /// </summary>
        private const double MinimumArrowLength = 5d;

        /// <summary>
        /// The radius for interface and hinge drawings
        /// </summary>
        private const double InterfaceAndHingeRadius = 6d;

        /// <summary>
        /// Reduction factor for load arrows and boundary condition arrows.
        /// </summary>
        private const double ArrowDistanceFactor = 30d;

        /// <summary>
        /// Length of drawn arrow head
        /// </summary>
        private const double ArrowHeadLength = 12d;

        /// <summary>
        /// Length of drawn gravity head
        /// </summary>
        private const double GravityHeadLength = 9d;

        /// <summary>
        /// Scale the mesh coordinates with this factor to rescale the drawing
        /// </summary>
        public const double ScaleFactor = 1024;

        /// <summary>
        /// Maximum number of symbols drawn on a single edge
        /// </summary>
        private const int MaxSymbolsPerEdge = 100;

        /// <summary>
        /// Special factor for concentrated loads, which are drawn a bit shorter
        /// </summary>
        private const double ConcentratedLoadFactor = 1.3;

        /// <summary>
        /// If a Multiplier and Fixed load are colinear within this factor (in degrees), they are stacked by Visual Generator
        /// </summary>
        private const double LoadColinearity = 15;

        /// <summary>
        /// Multiplier 0.7 applied to the local coordinates of the figure from
        /// GenerateWaterTableFigure and to several coordinates of the figure from
        /// GenerateMeshSizeFigure.
        /// </summary>
        private const double WTScale = 0.7;

        /// <summary>
        /// Reference to the Canvas.
        /// </summary>
        private readonly WelviRelCanvas TheCanvas;

        /// <summary>
        /// The current zoom factor, amplified with the MM scaling factor (1 meter = ScaleFactor mm)
        /// </summary>
        private double ScaledZoomFactor
        {
            // Read on each access, so geometry built after a zoom change uses the new zoom;
            // dividing a size in symbol units by this value gives canvas units. Example:
            // ZoomFactor 2 gives 2048, so an ArrowHeadLength of 12 becomes 12/2048 canvas units.
            get { return TheCanvas.ZoomFactor * ScaleFactor; }
        }

            /// <summary>
            /// Initializes a new instance of the <see cref="VisualGenerator"/> class.
            /// </summary>
            /// <param name="canvas">The canvas.</param>
        public VisualGenerator(WelviRelCanvas canvas)
        {
            // The canvas supplies the zoom factor and, through its Stage, the maximum load and
            // flow values that the log scaling in NewLoadVector and GetFlowBCPoint divides by.
            TheCanvas = canvas;
        }

        /// <summary>
        /// Generates the visual shape of an Synevan shape
        /// </summary>
        /// <param name="shape"></param>
        /// <returns></returns>
        public Shape GenerateVisualShape(SynevanShape shape)
        {
            Shape s = null;
            // The type tests pick the builder; a shape that is none of Node, Edge or Face leaves s
            // null.
            if (shape is Node)
                s = GenerateVisualNode(shape as Node);
            else if (shape is Edge)
                s = GenerateVisualEdge(shape as Edge);
            else if (shape is Face)
                s = GenerateVisualFace(shape as Face);

            // The visual is stored under the key typeof(Shape) in the shape's Features only when
            // one was built, so a null result leaves any earlier entry in place.
            if (s != null)
                shape.Features[typeof(Shape)] = s;

            return s;
        }

        /// <summary>
        /// Generates the visual feature of an SynevanFeature
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="meshNodes"></param>
        /// <returns></returns>
        public IEnumerable<Shape> GenerateVisualFeature(SynevanFeature feature, MeshInfo meshNodes)
        {
            // Looks up a non-public instance method named GenerateVisuals whose parameters accept
            // the feature's runtime type and a MeshInfo, so supporting a new feature type needs a
            // private overload with exactly that name and parameter shape.
            var method = GetType().GetMethod("GenerateVisuals", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[] { feature.GetType(), typeof(MeshInfo)}, null);
            if (method != default(System.Reflection.MethodInfo))
            {
                // The result is cast with as, so an overload returning anything but Shape[] yields
                // null; unlike the other overload, this one neither disables the shapes nor
                // records them in RelatedVisuals, and the array may contain null entries.
                return method.Invoke(this, new object[] { feature, meshNodes }) as Shape[];
            }
            else
            {
                // No matching overload: callers get null rather than an empty sequence.
                return null;
            }
        }

        /// <summary>
        /// Builds visuals for the feature's own undeformed geometry: meshNodes is passed as null,
        /// so each overload reads positions from RelatedShape.
        /// </summary>
        public IEnumerable<Shape> GenerateVisualFeature(SynevanFeature feature)
        {
            var method = GetType().GetMethod("GenerateVisuals", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { feature.GetType(), typeof(MeshInfo) }, null);
            if (method != default(System.Reflection.MethodInfo))
            {
                var shapes = method.Invoke(this, new object[] { feature, null }) as Shape[];
                if (shapes != null)
                {
                    // Null entries, such as a label slot left empty, are skipped; IsEnabled is the
                    // property the brush bindings in GeneratePath read through BrushConverter.
                    foreach (var s in shapes.Where(s => s != null)) s.IsEnabled = false;
                    // RelatedVisuals keeps every element of the array, including nulls, so code
                    // reading it must tolerate null entries.
                    feature.RelatedVisuals = shapes.Cast<object>().ToArray();
                }
                return shapes;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Generates geometry to depict four-way arrow
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public Geometry GenerateQuadrantGeometry(double angle, double length)
        {
            // The three figures are in symbol units: both axis arrows of the given length, a pair
            // of crossing strokes, and a mark made of one short and one long stroke.
            var figs = GenerateQuadrantFigures(length);
            var geoGroup = new GeometryGroup();
            // Inverse zoom turns symbol units into canvas units; with ScaledZoomFactor 1024, a
            // length of 20 becomes about 0.0195.
            var zoomFactor = 1d / ScaledZoomFactor;

            var geo = new PathGeometry(new[] { figs[0] });
            var tg = new TransformGroup();
            // The axis pair is rotated first and then scaled, so it turns about the origin; the
            // angle arrives in radians and RotateTransform takes degrees.
            tg.Children.Add(new RotateTransform { Angle = angle.ToDegrees() });
            tg.Children.Add(new ScaleTransform { ScaleX = zoomFactor, ScaleY = zoomFactor });
            geo.Transform = tg;
            geoGroup.Children.Add(geo);

            // Distance from the origin to the end marks: the arrow length plus 6 symbol units,
            // converted here because the translation runs after the scaling and is not scaled
            // itself. Example: length 20 and ScaledZoomFactor 1024 give 26/1024 ≈ 0.0254.
            var arrowOffset = (length + 6) * zoomFactor;

            geo = new PathGeometry(new[] { figs[1] });
            tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform { ScaleX = zoomFactor, ScaleY = zoomFactor });
            // The crossing strokes sit past the tip of the rotated first axis along angle; this
            // mark is scaled but not rotated, so it keeps its orientation.
            tg.Children.Add(new TranslateTransform(arrowOffset * Math.Cos(angle), arrowOffset * Math.Sin(angle)));
            geo.Transform = tg;
            geoGroup.Children.Add(geo);

            geo = new PathGeometry(new[] { figs[2] });
            tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform { ScaleX = zoomFactor, ScaleY = zoomFactor });
            // (−sin, cos) is the direction turned a quarter turn, so the second mark sits past the
            // tip of the perpendicular axis.
            tg.Children.Add(new TranslateTransform(-arrowOffset * Math.Sin(angle), arrowOffset * Math.Cos(angle)));
            geo.Transform = tg;
            geoGroup.Children.Add(geo);

            return geoGroup;
        }

        /// <summary>
        /// Generates geometry to depict axisymmetry arrow thingy
        /// </summary>
        /// <returns></returns>
        public Geometry GenerateAxisOfSymmetryGeometry()
        {
            // Angle π/2 centres the gap of the arc; the endpoints at ±0.5 rad around it leave a
            // one-radian opening.
            var angle = Math.PI / 2;

            var figs = new PathFigure();
            var zoomFactor = 1d / ScaledZoomFactor;

            // Horizontal radius of ArrowDistanceFactor symbol units; the vertical radius is half
            // of it, giving a flat ellipse.
            var radius = ArrowDistanceFactor * zoomFactor * 1;

            // Start and end lie on the ellipse at π/2+0.5 and π/2−0.5, and with isLargeArc and a
            // clockwise sweep the arc takes the long way round, leaving only the gap between them
            // open.
            figs.StartPoint = new Point(Math.Cos(angle + 0.5) * radius, Math.Sin(angle + 0.5) * radius / 2);
            var end = new Point(Math.Cos(angle - 0.5) * radius, Math.Sin(angle - 0.5) * radius / 2);
            figs.Segments.Add(new ArcSegment(end, new Size(radius, radius / 2), 0,
                isLargeArc: true,
                sweepDirection: SweepDirection.Clockwise, isStroked: true));

            // The barbs are oriented by rotating the symbol-unit vectors (10, ±3) by π/2 + 1.15.
            angle = angle + 1.15;
            // An unstroked move to one barb tip, then strokes to the end point and out to the
            // other barb, give an open arrowhead at the end of the arc.
            figs.Segments.Add(new LineSegment(end - new Vector(10, 3).Rotate(angle) / ScaledZoomFactor, false));
            figs.Segments.Add(new LineSegment(end, true));
            figs.Segments.Add(new LineSegment(end - new Vector(10, -3).Rotate(angle) / ScaledZoomFactor, true));

            return new PathGeometry { Figures = { figs } };
        }

        /// <summary>
        /// Calculates the center of circle fitted through 3 points and determines if arc is to be reversed
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <param name="point3"></param>
        /// <param name="mustInvert">true if the arc to be drawn, must invert</param>
        /// <returns></returns>
        public static Point CalculateClockwiseArcCenter(Point point1, Point point2, Point point3, out bool mustInvert)
        {
            // Copies of the inputs named A, B and C to match the circumcircle formula below.
            var A = new Point(point1.X, point1.Y);
            var B = new Point(point2.X, point2.Y);
            var C = new Point(point3.X, point3.Y);
            // d is proportional to the signed area of the triangle; it is zero for collinear
            // points, and the division below then yields infinite or NaN coordinates.
            var d = 2 * (A.X - C.X) * (C.Y - B.Y) + 2 * (B.X - C.X) * (A.Y - C.Y);
            // x1 and x2 are |A|²−|C|² and |C|²−|B|², the right-hand sides of the
            // perpendicular-bisector equations that the center satisfies.
            var x1 = Math.Pow(A.X, 2) - Math.Pow(C.X, 2) + Math.Pow(A.Y, 2) - Math.Pow(C.Y, 2);
            var x2 = Math.Pow(C.X, 2) - Math.Pow(B.X, 2) + Math.Pow(C.Y, 2) - Math.Pow(B.Y, 2);

            var x = x1 * (C.Y - B.Y) + x2 * (C.Y - A.Y);
            var y = x1 * (B.X - C.X) + x2 * (A.X - C.X);

            // Worked example: A=(1,0), B=(0,1), C=(−1,0) give d = −4, x1 = 0 and x2 = 0, so the
            // center is (0,0).
            var center = new Point(x / d, y / d);

            //check if they are clockwise or not
            //if they are not clockwise the sweep-flag is invert
            //http://stackoverflow.com/questions/3162574/svg-determining-large-arc-flag-and-sweep-flag-for-an-arc-command
            //determinant
            var det = (B.X - A.X) * (C.Y - A.Y) - (C.X - A.X) * (B.Y - A.Y);
            // det is the cross product of AB and AC; negative counts as clockwise. For the example
            // above det = (−1)(0) − (−2)(1) = 2, so clockwise is false and mustInvert comes back
            // true.
            var clockwise = det < 0;

            // In the flow-condition overload of GenerateVisuals this flag becomes invertHead,
            // which decides where the begin and end labels are anchored.
            mustInvert = !clockwise;
            return center;
        }

        /// <summary>
        /// Updates graphics representation of an edge - after updating nodes
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="edge"></param>
        public void UpdateEdgeGeometry(Path shape, Edge edge)
        {
            // A new geometry replaces Data instead of editing the old one, which is required
            // because GenerateVisualEdge freezes the geometry it builds; connectors keep their
            // circle-and-line form.
            shape.Data = edge.IsConnector ? 
                GenerateConnectorGeometry(edge.NodBgn.Position, edge.NodEnd.Position, edge) : 
                GenerateEdgeGeometry(edge);
            // The DataContext is set to the edge again, the same object GeneratePath assigned when
            // the path was created.
            shape.DataContext = edge;
        }

        /// <summary>
        /// Creates a circle with the specified radius and optionally fills it.
        /// </summary>
        /// <param name="origin">Origin of the circle.</param>
        /// <param name="radius">Radius of the circle.</param>
        /// <param name="isFilled">true if this figure's area is filled; otherwise, false.</param>
        /// <returns>
        /// A PathFigure that represents a circular area.
        /// </returns>
        public static PathFigure CreateCircleFigure(Point origin, double radius, bool isFilled)
        {
            // Two half-circle arcs from (x, y−r) to (x, y+r) and back trace a full circle, because
            // one arc cannot start and end at the same point; with equal radii the rotationAngle
            // argument has no visible effect.
            return new PathFigure
            {
                StartPoint = new Point(origin.X, origin.Y - radius),
                IsClosed = true,
                IsFilled = isFilled,
                Segments =
                {
                    new ArcSegment(
                        point: new Point(origin.X, origin.Y + radius),
                        size: new Size(radius, radius),
                        rotationAngle: Math.PI,
                        isLargeArc: false,
                        sweepDirection: SweepDirection.Clockwise,
                        isStroked: true),
                    new ArcSegment(
                        point: new Point(origin.X, origin.Y - radius),
                        size: new Size(radius, radius),
                        rotationAngle: Math.PI,
                        isLargeArc: false,
                        sweepDirection: SweepDirection.Clockwise,
                        isStroked: true),
                }
            };
        }

        /// <summary>
        /// Generates the shape of a node.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private Path GenerateVisualNode(Node node)
        {
            // Radius 8·PointRadius/4 = 2·PointRadius symbol units, converted to canvas units;
            // example: PointRadius 3 and ScaledZoomFactor 1024 give 6/1024.
            var nodeRadius = 8 * SynevanAppContext.Current.CurrentSettings.PointRadius.Value / ScaledZoomFactor / 4;

            // The circle is built around (0,0) and placed by Margin below, so the geometry depends
            // on the zoom but not on the node position.
            var figure = CreateCircleFigure(new Point(), nodeRadius, true);
            var pathGeometry = new PathGeometry(new[] { figure });
            var path = GeneratePath(pathGeometry, node);

            // Margin offsets the path by the node position in canvas units.
            path.Margin = new Thickness(node.Position.X * ScaleFactor, node.Position.Y * ScaleFactor, 0, 0);

            // The Fill brush comes from BrushConverter applied to the path's own IsEnabled, with
            // the node and the target property as parameter; this binding replaces the Fill
            // binding GeneratePath set up for a NaN stroke.
            var binding = new Binding
            {
                Mode = BindingMode.OneWay,
                Source = path,
                Path = new PropertyPath(UIElement.IsEnabledProperty),
                Converter = BrushConverter,
                ConverterParameter = new object[] { node, Shape.FillProperty }
            };

            path.SetBinding(Shape.FillProperty, binding);
            return path;
        }

        /// <summary>
        /// Generates the shape of an edge.
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        private Path GenerateVisualEdge(Edge edge)
        {
            // Connectors get double line thickness and the circle-and-line geometry of
            // GenerateConnectorGeometry.
            if (edge.IsConnector)
            {
                Geometry geometry = GenerateConnectorGeometry(edge.NodBgn.Position, edge.NodEnd.Position, edge);
                // Frozen geometry cannot be changed afterwards, which is why UpdateEdgeGeometry
                // assigns new Data rather than editing this object.
                geometry.Freeze();
                var path0 = GeneratePath(geometry, edge, SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 2);
                return path0;
            }
            else
            {
                Geometry geometry = GenerateEdgeGeometry(edge);
                geometry.Freeze();
                var path0 = GeneratePath(geometry, edge, SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
                return path0;
            }
        }

        /// <summary>
        /// Generates the shape of a face.
        /// </summary>
        /// <param name="face"></param>
        /// <returns></returns>
        private Path GenerateVisualFace(Face face)
        {
            // The outer loop starts from its first EdgeKey; when that edge is a circle, only that
            // edge is drawn.
            var edge = face.Edges.First.Value.Edge;
            var figure = new PathFigure { IsClosed = true };

            if (edge.IsCircle)
            {
                // AddCircleToFigure expects the current point at the circle's rightmost point,
                // center plus (r, 0).
                figure.StartPoint = new Point((edge.Center.X + edge.Radius) * ScaleFactor, edge.Center.Y * ScaleFactor);
                AddCircleToFigure(figure, edge);
            }
            else
            {
                // A negative key means the edge is walked from end to begin, so the loop starts at
                // NodEnd and each such segment is added with invert set, ending at NodBgn.
                var begin = face.Edges.First.Value.Key < 0 ? edge.NodEnd.Position : edge.NodBgn.Position;
                figure.StartPoint = new Point(begin.X * ScaleFactor, begin.Y * ScaleFactor);

                foreach (EdgeKey edgeKey in face.Edges)
                {
                    AddPathSegmentToFigure(figure, edgeKey.Edge, edgeKey.Key < 0);
                }
            }

            Geometry geometry = new PathGeometry(new[] { figure });

            // Carve holes.
            foreach (var innerFace in face.Holes)
            {
                // Each hole is built like the outer loop and subtracted with Exclude; the
                // CombinedGeometry nests, so two holes give Exclude(Exclude(outer, hole1), hole2).
                var holeFigure = new PathFigure { IsClosed = true };
                edge = innerFace.Edges.First.Value.Edge;

                if (edge.IsCircle)
                {
                    holeFigure.StartPoint = new Point((edge.Center.X + edge.Radius) * ScaleFactor, edge.Center.Y * ScaleFactor);
                    AddCircleToFigure(holeFigure, edge);
                }
                else
                {
                    var begin = innerFace.Edges.First.Value.Key < 0 ? edge.NodEnd.Position : edge.NodBgn.Position;
                    holeFigure.StartPoint = new Point(begin.X * ScaleFactor, begin.Y * ScaleFactor);
                    // An empty segment collection sized for the hole's edge count is set before
                    // the loop fills it.
                    holeFigure.Segments = new PathSegmentCollection(innerFace.Edges.Count);

                    foreach (EdgeKey edgeKey in innerFace.Edges)
                    {
                        AddPathSegmentToFigure(holeFigure, edgeKey.Edge, edgeKey.Key < 0);
                    }
                }

                var holeGeometry = new PathGeometry(new[] { holeFigure });
                geometry = new CombinedGeometry(GeometryCombineMode.Exclude, geometry, holeGeometry);
            }

            // Freezing also freezes the whole nested chain of combined geometries.
            geometry.Freeze();
            return GeneratePath(geometry, face);
        }

        /// <summary>
        /// The codes below are used to generate a shape for Loads and Boundary Conditions
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="meshNodes"></param>
        /// <returns></returns>
        private Shape[] GenerateVisuals(Connector connector, MeshInfo meshNodes = null)
        {
            // Only prestressed connectors on an edge get a symbol; anything else returns null,
            // which GenerateVisualFeature passes through.
            if (connector.RelatedShape is Edge == false || connector.UsePrestress != EYesNo.Yes)
            {
                return null;
            }

            var edge = (Edge)connector.RelatedShape;

            Point nodBgn;
            Point nodEnd;
            if (meshNodes != null)
            {
                // With mesh data, the first two deformed points are taken as the connector's ends.
                nodBgn = meshNodes.DeformedPoints[0];
                nodEnd = meshNodes.DeformedPoints[1];
            }
            else
            {
                nodBgn = edge.NodBgn.Position;
                nodEnd = edge.NodEnd.Position;
            }

            var vector = nodEnd - nodBgn;
            // The symbol is skipped when the connector length in symbol units (world length times
            // ScaleFactor and ScaledZoomFactor) is below ten line thicknesses.
            if (vector.Length * ScaledZoomFactor * ScaleFactor < SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 10)
            {
                return null;
            }

            var midPoint = nodBgn + vector / 2;
            var geometry = new PathGeometry();
            var figure = GeneratePrestressFigure();
            geometry.Figures.Add(figure);
            // The prestress figure is drawn around (0,0) in symbol units; the group scales and
            // rotates it to the connector direction, and the translation appended next moves it to
            // the midpoint in canvas units.
            var group = (TransformGroup)GenerateTransformGroup(vector.DirAngle());
            group.Children.Add(new TranslateTransform(midPoint.X * ScaleFactor, midPoint.Y * ScaleFactor));
            geometry.Transform = group;
            // The geometry is frozen only in the undeformed case.
            if (meshNodes == null)
            {
                geometry.Freeze();
            }
            var path = GeneratePath(geometry, connector, SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 2);
            // Assigning Stroke directly replaces the one-way selection binding GeneratePath put on
            // Stroke, so this symbol keeps the prestress colour.
            path.Stroke = SynevanAppContext.Current.CurrentSettings.Prestress;

            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals(FixedConcentratedLoad load, MeshInfo meshNodes = null)
        {
            // Fixed and multiplier concentrated loads share GenerateConcentratedLoadShape;
            // separate overloads are needed because the reflection lookup is keyed on the runtime
            // type.
            return GenerateConcentratedLoadShape(load, meshNodes);
        }

        private Shape[] GenerateVisuals(MultiplierConcentratedLoad load, MeshInfo meshNodes = null)
        {
            return GenerateConcentratedLoadShape(load, meshNodes);
        }

        private Shape[] GenerateVisuals(FixedDistributedLoad load, MeshInfo meshNodes = null)
        {
            // Fixed and multiplier distributed loads share GenerateDistributedLoadShape, for the
            // same reflection reason.
            return GenerateDistributedLoadShape(load, meshNodes);
        }

        private Shape[] GenerateVisuals(MultiplierDistributedLoad load, MeshInfo meshNodes = null)
        {
            return GenerateDistributedLoadShape(load, meshNodes);
        }

        private Shape[] GenerateVisuals(FlowBC flowBC, MeshInfo meshNodes = null)
        {
            // Type = Min means that no visual is desired
            if (flowBC.Type == EFlowBCType.Min)
            {
                return null;
            }

            Edge edge = (Edge)flowBC.RelatedShape;

            if (flowBC.Type == EFlowBCType.SinkCircle)
            {
                double length = 0;
                // One symbol per 40 symbol units of length, capped at MaxSymbolsPerEdge; with mesh
                // data the length is measured on the undeformed points and returned through
                // length.
                int intermediates = Math.Min(MaxSymbolsPerEdge, meshNodes != null ? CalcIntermediatePointsCount(meshNodes.UndeformedPoints, out length) : CalcIntermediatePointsCount(edge));
                // The count is forced odd and then to at least 3, because symbols go on odd rows
                // only: 4 becomes 5 and gives symbols at rows 1 and 3, while 1 becomes 3 and gives
                // a single symbol at row 1.
                if (intermediates % 2 == 0)
                {
                    intermediates++;
                }
                intermediates = Math.Max(3, intermediates);
                // Each offset row is x, y and a direction angle in radians; the deformed variant
                // maps positions found on the undeformed points onto the deformed ones.
                double[,] offsets = meshNodes != null ? GetDeformedOffsets(meshNodes, intermediates, length, false) : edge.GetIntermediatePoints(intermediates, false);
                PathGeometry geometry = new PathGeometry();
                int count = offsets.GetLength(0);
                for (int i = 1; i < count; i += 2)
                {
                    Point position = new Point(offsets[i, 0], offsets[i, 1]);
                    double baseAngle = offsets[i, 2];
                    // The angle is converted to degrees because GenerateSupportFigure feeds it to
                    // a RotateTransform; SlidingHinge draws both line pairs.
                    geometry.Figures.Add(GenerateSupportFigure(position, baseAngle.ToDegrees(), ESupportType.SlidingHinge));
                }
                // Add hinge at node only when appropriate
                if (edge.IsCircle && meshNodes != null)
                {
                    // For a circle edge in the mesh view, an extra symbol is placed on the first
                    // undeformed point, turned toward the second, and the geometry stays unfrozen;
                    // every other case freezes it.
                    Point position = meshNodes.UndeformedPoints[0];
                    double baseAngle = position.DirectionToPoint(meshNodes.UndeformedPoints[1]);
                    geometry.Figures.Add(GenerateSupportFigure(position, baseAngle.ToDegrees(), ESupportType.SlidingHinge));
                }
                else
                {
                    geometry.Freeze();
                }

                return new Shape[] { GeneratePath(geometry, flowBC, SynevanAppContext.Current.CurrentSettings.LineThickness.Value) };
            }
            else if (flowBC.IsDrain) // seepage/watertable
            {
                PathGeometry geometry;
                if (meshNodes != null)
                {
                    geometry = GenerateEdgeGeometry(meshNodes.DeformedPoints);
                }
                else
                {
                    geometry = GenerateEdgeGeometry(flowBC.RelatedShape as Edge);
                    geometry.Freeze();
                }
                // Drains are drawn as the edge line itself, or the deformed polyline, at 1.5 line
                // thicknesses, dashed 5 on and 5 off in the water table colour, which replaces the
                // selection binding on Stroke.
                var path = GeneratePath(geometry, flowBC, 1.5 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
                path.StrokeDashArray = new DoubleCollection(new[] { 5.0, 5.0 });
                path.Stroke = SynevanAppContext.Current.CurrentSettings.WaterTable;
                return new Shape[] { path };
            }
            else // fixed
            {
                // Magnitudes are absolute values of the head or of the pressure fields, depending
                // on the condition type.
                double beginMag = Math.Abs(flowBC.Type == EFlowBCType.Head ? flowBC.BeginFH : flowBC.BeginFP);
                double endMag = Math.Abs(flowBC.Type == EFlowBCType.Head ? flowBC.EndFH : flowBC.EndFP);
                // The largest flow value in the stage is the reference for the log scale in
                // GetFlowBCPoint.
                double maxMag = TheCanvas.Stage.GetMaxFlowBC(flowBC);

                if (beginMag < 0.1 * maxMag && endMag < 0.1 * maxMag)
                {
                    // When both ends are below a tenth of the maximum, both become (max+1)^0.1 −
                    // 1, which GetFlowBCPoint maps to exactly 10 % of full size. Example: max 99
                    // gives 100^0.1 − 1 ≈ 0.585, and log10(1.585)/log10(100) = 0.1.
                    beginMag = endMag = Math.Pow(10, 0.1 * Math.Log10(maxMag + 1)) - 1;
                }
                // MinusCenter keeps the offset direction; any other side adds π so the band is
                // drawn on the opposite side of the edge.
                var additionalAngle = flowBC.Side == EEdgeSide.MinusCenter ? 0 : Math.PI;
                var magnitude = (beginMag + endMag) / 2;

                if (meshNodes == null)
                {
                    // A full circle in the undeformed view, closed or spanning 2π or more, becomes
                    // a ring between two concentric circles.
                    if (edge.IsCircle || Math.Abs(edge.Span) >= 2 * Math.PI)
                    {
                        // Reference point on the circle's left; GetFlowBCPoint offsets it along
                        // GetLeftTurnAngle of the base angle, and its distance to the center gives
                        // a ring radius.
                        var startDummy = edge.Center - new Vector(edge.Radius, 0);
                        var r1 = edge.Center.DistanceToPoint(GetFlowBCPoint(flowBC, startDummy, magnitude, Math.PI / 2 + additionalAngle));
                        // r2 uses value 0, which GetFlowBCPoint still scales to one symbol unit
                        // off the edge, so the ring does not sit on the edge line; Max and Min
                        // make the result independent of which radius is larger.
                        var r2 = edge.Center.DistanceToPoint(GetFlowBCPoint(flowBC, startDummy, 0, Math.PI / 2 + additionalAngle));
                        var circleCenter = new Point(edge.Center.X * ScaleFactor, edge.Center.Y * ScaleFactor);
                        var geometry0 = new CombinedGeometry(
                                GeometryCombineMode.Exclude,
                                new EllipseGeometry(circleCenter, Math.Max(r2, r1) * ScaleFactor, Math.Max(r2, r1) * ScaleFactor),
                                new EllipseGeometry(circleCenter, Math.Min(r2, r1) * ScaleFactor, Math.Min(r2, r1) * ScaleFactor));
                        geometry0.Freeze();
                        return new Shape[] { GeneratePath(geometry0, flowBC) };
                    }
                }

                Point beginPoint;
                Point endPoint;

                if (meshNodes != null)
                {
                    PathGeometry geometry = new PathGeometry();
                    // Deformed polyline length, used to interpolate the band width along the edge.
                    CalcIntermediatePointsCount(meshNodes.DeformedPoints, out double fullLength);
                    // distance from the first intermediate node to the start of the line
                    var currentLenght = 0d;
                    // distance from pivot to the start of the line
                    var dummy = default(Point);
                    // Measured from a dummy origin at angle 0, these three points only turn
                    // magnitudes into distances: beginDist and endDist are the scaled widths
                    // measured from the zero-value offset.
                    beginPoint = GetFlowBCPoint(flowBC, dummy, beginMag, 0, false);
                    endPoint = GetFlowBCPoint(flowBC, dummy, endMag, 0, false);
                    var pivotPoint = GetFlowBCPoint(flowBC, dummy, 0, 0, false);
                    var beginDist = pivotPoint.DistanceToPoint(beginPoint);
                    var endDist = pivotPoint.DistanceToPoint(endPoint);
                    var deltaDist = endDist - beginDist;
                    // magnitude is reused from here on as the average distance, which circle edges
                    // use for every segment.
                    magnitude = (beginDist + endDist) / 2;

                    // Mesh points come in pairs, one pair per segment, and each pair gets its own
                    // filled quadrilateral.
                    for (int i = 1; i < meshNodes.DeformedPoints.Length; i += 2)
                    {
                        var partialLength = meshNodes.DeformedPoints[i - 1].DistanceToPoint(meshNodes.DeformedPoints[i]);
                        var angle = meshNodes.DeformedPoints[i - 1].DirectionToPoint(meshNodes.DeformedPoints[i]) + additionalAngle;

                        // Widths on non-circle edges are interpolated by the distance walked so
                        // far. Example: fullLength 10, beginDist 2, endDist 4 and a segment from 4
                        // to 6 give magBgn 2 + 2·4/10 = 2.8 and magEnd 2.8 + 2·2/10 = 3.2.
                        var magBgn = edge.IsCircle ? magnitude : beginDist + deltaDist * currentLenght / fullLength;
                        var magEnd = edge.IsCircle ? magnitude : magBgn + deltaDist * partialLength / fullLength;
                        // dontScale passes the computed distances through unchanged; the inner
                        // corners use value 0, the one-symbol-unit offset from the edge.
                        beginPoint = GetFlowBCPoint(flowBC, meshNodes.DeformedPoints[i - 1], magBgn, angle, dontScale: true);
                        endPoint = GetFlowBCPoint(flowBC, meshNodes.DeformedPoints[i], magEnd, angle, dontScale: true);
                        pivotPoint = GetFlowBCPoint(flowBC, meshNodes.DeformedPoints[i - 1], 0, angle);
                        var pivotEnd = GetFlowBCPoint(flowBC, meshNodes.DeformedPoints[i], 0, angle);
                        // Corners run outer begin, outer end, inner end, inner begin and back to
                        // the start, in canvas units.
                        var figure = new PathFigure
                        {
                            StartPoint = new Point(beginPoint.X * ScaleFactor, beginPoint.Y * ScaleFactor),
                            IsClosed = true,
                            IsFilled = true,
                        };
                        figure.Segments.Add(new PolyLineSegment(new[] {
                            new Point(endPoint.X * ScaleFactor, endPoint.Y * ScaleFactor),
                            new Point(pivotEnd.X * ScaleFactor, pivotEnd.Y * ScaleFactor),
                            new Point(pivotPoint.X * ScaleFactor, pivotPoint.Y * ScaleFactor),
                            new Point(beginPoint.X * ScaleFactor, beginPoint.Y * ScaleFactor)
                        }, false));
                        geometry.Figures.Add(figure);
                        currentLenght += partialLength;
                    }

                    // A NaN stroke means no outline and a Fill binding, so the band is a filled
                    // area.
                    var meshPath = GeneratePath(geometry, flowBC, double.NaN);
                    return new Shape[] { meshPath };
                }

                // First flow arrow at begin of edge
                beginPoint = GetFlowBCPoint(flowBC, edge.NodBgn.Position, beginMag, edge.AngleBgn + additionalAngle);
                // Last flow arrow at end of edge
                endPoint = GetFlowBCPoint(flowBC, edge.NodEnd.Position, endMag, edge.AngleEnd + additionalAngle);
                // Middle flow arrow, for a circular edge, we need to draw on a mid circle, with average magnitude
                var edgeAngle = edge.Type == EdgeType.Straight ? edge.AngleBgn : edge.Center.DirectionToPoint(edge.MidPoint).GetRightTurnAngle();
                // Straight edges use their begin angle for the middle point; curved edges use the
                // tangent at the midpoint, the radial direction turned right.
                var midPoint = GetFlowBCPoint(flowBC, edge.MidPoint, magnitude, edgeAngle + additionalAngle);

                var invertHead = false;
                // For a circular edge, the circle through the three outer points gives the arc
                // center of the outer boundary, and invertHead is set when those points do not
                // turn clockwise.
                var center = edge.Type != EdgeType.Circular ? default(Point) : CalculateClockwiseArcCenter(beginPoint, midPoint, endPoint, out invertHead);
                // The centers list has one entry for circular edges and none otherwise; it is
                // passed to the temporary Edge objects below.
                var centers = new List<Point>(edge.Type == EdgeType.Circular ? new[] { center } : new Point[0]);

                // These are outward edges that we need for the shape of the symbol.
                // Symbols are drawn just outward of the edge so that they do not affect the shape of the edge or the area below it.
                // NB: Do not trust this implementation with thick lines
                PathGeometry geo = new PathGeometry();

                // p0 and p1 are the inner corners at the zero-value offset from each end node.
                var p0 = GetFlowBCPoint(flowBC, edge.NodBgn.Position, 0, edge.AngleBgn + additionalAngle);
                var p1 = GetFlowBCPoint(flowBC, edge.NodEnd.Position, 0, edge.AngleEnd + additionalAngle);

                var fig = new PathFigure
                {
                    StartPoint = new Point(beginPoint.X * ScaleFactor, beginPoint.Y * ScaleFactor),
                    IsClosed = true,
                    IsFilled = true
                };
                // The outer side is drawn by building a temporary Edge of the same type between
                // new nodes at the outer points, so AddPathSegmentToFigure produces a matching
                // line or arc.
                var edgeOuter = new Edge(edge.Type, new Node(beginPoint, false), new Node(endPoint, false), centers, false);
                AddPathSegmentToFigure(fig, edgeOuter, false);
                // A line crosses to the inner end, then the inner temporary edge is added inverted
                // so it runs from p1 back to p0, and a last line returns to the start.
                fig.Segments.Add(new LineSegment { Point = new Point(p1.X * ScaleFactor, p1.Y * ScaleFactor), IsStroked = true, IsSmoothJoin = true });
                var edgeOuter2 = new Edge(edge.Type, new Node(p0, false), new Node(p1, false), centers, false);
                AddPathSegmentToFigure(fig, edgeOuter2, invert: true);
                fig.Segments.Add(new LineSegment { Point = new Point(beginPoint.X * ScaleFactor, beginPoint.Y * ScaleFactor), IsStroked = true, IsSmoothJoin = true });
                geo.Figures.Add(fig);

                geo.Freeze();

                var path = GeneratePath(geo, flowBC, double.NaN);
               
                if (MainWindow.ShowLoadLabels)
                {
                    // Each row pairs an outer point with its inner corner; the label direction
                    // runs from inner to outer, reversed when invertHead is set, and the label
                    // anchors at the outer point, or at the inner one when inverted.
                    Point[,] sides = new Point[,] { { beginPoint, p0 }, { endPoint, p1 } };
                    Shape text1 = null;
                    Shape text2 = null;
                    // begin label end
                    for (int i = 0; i <= 1; i++)
                    {
                        Point fb = sides[i, 0];
                        Point inner = sides[i, 1];
                        double dir = (invertHead ? inner - fb : fb - inner).DirAngle().ToDegrees();
                        Point offsetForPhrasing = invertHead ? inner : fb;
                        var text = FriendlyValueConverter.ConvertValue(i == 0 ? beginMag : endMag, appendUnits: true);
                        // The symbol is p for pressure conditions and h for head conditions,
                        // followed by the formatted magnitude with its unit.
                        var symbol = flowBC.Type == EFlowBCType.Pressure ? "p" : "h";
                        var str = $"{symbol}={text}";
                        // Text height is ArrowHeadLength symbol units; GetTextGeometry places it
                        // around the anchor according to the direction in degrees.
                        var textGeometry = GetTextGeometry(str, ArrowHeadLength / ScaledZoomFactor, offsetForPhrasing, dir);
                        var tp = new Path
                        {
                            Data = textGeometry,
                            StrokeThickness = 0,
                            Fill = flowBC.Type == EFlowBCType.Pressure ? SynevanAppContext.Current.CurrentSettings.FlowBCFixedPressure : SynevanAppContext.Current.CurrentSettings.FlowBCFixedHead,
                            DataContext = flowBC
                        };
                        if (i == 0)
                        {
                            text1 = tp;

                        }
                        else
                        {
                            text2 = tp;
                        }
                    }
                    if (MainWindow.ShowLoadLabels)
                    {
                        return new Shape[] { path, text1, text2 };
                    }
                }

                return new Shape[] { path };
            }
        }

        /// <summary>
        /// Drawn like a drain: the edge line or deformed polyline at 1.5 line thicknesses, dashed
        /// 5/5, but with StrokeDashOffset 5, which shifts the pattern by one dash length.
        /// </summary>
        private Shape[] GenerateVisuals(FixedExcessPressure consolidationBC, MeshInfo meshNodes = null)
        {
            PathGeometry geometry;
            if (meshNodes != null)
            {
                geometry = GenerateEdgeGeometry(meshNodes.DeformedPoints);
            }
            else
            {
                geometry = GenerateEdgeGeometry(consolidationBC.RelatedShape as Edge);
                geometry.Freeze();
            }

            var path = GeneratePath(geometry, consolidationBC, 1.5 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
            path.StrokeDashArray = new DoubleCollection(new[] { 5.0, 5.0 });
            path.StrokeDashOffset = 5;
            path.Stroke = SynevanAppContext.Current.CurrentSettings.FixedExcessPressure;
            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals_tmp(ResultSection resultSection, MeshInfo meshNodes = null)
        {
            Edge edge = (Edge)resultSection.RelatedShape;

            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(GenerateSupportFigure(edge.NodBgn.Position, 0, ESupportType.Fixed));
            Shape path = GeneratePath(geometry, resultSection, 1.5 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
            path.Stroke = SynevanAppContext.Current.CurrentSettings.ResultSection;
            return new Shape[] { path };
        }

        /// <summary>
        /// A result section is drawn as the edge line itself, or the deformed polyline, at 1.5 line
        /// thicknesses, coloured by the selection binding of GeneratePath.
        /// </summary>
        private Shape[] GenerateVisuals(ResultSection resultSection, MeshInfo meshNodes = null)
        {
            PathGeometry geometry;
            if (meshNodes != null)
            {
                geometry = GenerateEdgeGeometry(meshNodes.DeformedPoints);
            }
            else
            {
                geometry = GenerateEdgeGeometry(resultSection.RelatedShape as Edge);
                geometry.Freeze();
            }

            var path = GeneratePath(geometry, resultSection, 1.5 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals(Support support, MeshInfo meshNodes = null)
        {
            // Free supports have no symbol.
            if (support.Type == ESupportType.Free)
            {
                return null;
            }

            Edge edge = (Edge)support.RelatedShape;
            var geometry = new PathGeometry();

            double length = 0;
            // Symbol count per 40 symbol units, capped and made odd; unlike sink conditions there
            // is no minimum of 3.
            int intermediates = Math.Min(MaxSymbolsPerEdge, meshNodes != null ? CalcIntermediatePointsCount(meshNodes.UndeformedPoints, out length) : CalcIntermediatePointsCount(edge));
            if (intermediates % 2 == 0)
            {
                intermediates++;
            }
            double[,] offsets = meshNodes != null ? GetDeformedOffsets(meshNodes, intermediates, length, false) : edge.GetIntermediatePoints(intermediates, false);
            // Symbols go on even rows 0, 2, 4 and so on; example: a count of 4 becomes 5 and
            // yields three symbols.
            for (int i = 0; i < intermediates; i += 2)
            {
                Point position = new Point(offsets[i, 0], offsets[i, 1]);
                double baseAngle = offsets[i, 2];
                geometry.Figures.Add(GenerateSupportFigure(position, baseAngle.ToDegrees(), support.Type));
            }

            if (meshNodes == null)
            {
                geometry.Freeze();
            }
            var path = GeneratePath(geometry, support, SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals(PlateBC plateBC, MeshInfo meshNodes = null)
        {
            Node node = (Node)plateBC.RelatedShape;
            // The node position, or the first deformed point, is where the symbol is translated
            // to.
            Point nodPos = meshNodes == null ? node.Position : meshNodes.DeformedPoints[0];
            var geometry = new PathGeometry { Figures = new PathFigureCollection(GeneratePlateBCFigures(plateBC)), Transform = GenerateTransformGroup(0) };

            // Tangential conditions are rotated to the angle of an edge that starts or ends at
            // this node; if no edge is found, or the node is neither of its ends, the zero-angle
            // transform from the initializer stays.
            if (plateBC.CoordinateSystem == ECoordinateSystem.Tangential)
            {
                Edge relatedEdge = plateBC.FindRelatedEdge();
                if (relatedEdge != null)
                {
                    if (relatedEdge.NodBgn == node)
                    {
                        geometry.Transform = GenerateTransformGroup(relatedEdge.AngleBgn);
                    }
                    else if (relatedEdge.NodEnd == node)
                    {
                        geometry.Transform = GenerateTransformGroup(relatedEdge.AngleEnd);
                    }
                }
            }
            else
            {
                geometry.Transform = GenerateTransformGroup(0);
            }

            ((TransformGroup)geometry.Transform).Children.Add(new TranslateTransform(nodPos.X * ScaleFactor, nodPos.Y * ScaleFactor));
            // Scale, rotation and then the appended translation place the symbol at the node,
            // turning it about the node first; the geometry is frozen only in the undeformed view.
            if (meshNodes == null)
            {
                geometry.Freeze();
            }

            var path = GeneratePath(geometry, plateBC, SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 1);
            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals(FixedEndAnchor anchor, MeshInfo meshNodes = null)
        {
            Node node = (Node)anchor.RelatedShape;
            Point nodPos = meshNodes == null ? node.Position : meshNodes.DeformedPoints[0];

            // InclinationAngle is in degrees and is converted to radians because
            // GenerateTransformGroup converts back with ToDegrees. Example: 30° becomes π/6 and
            // then 30° again.
            var group = (TransformGroup)GenerateTransformGroup(anchor.InclinationAngle / 180 * Math.PI);
            group.Children.Add(new TranslateTransform(nodPos.X * ScaleFactor, nodPos.Y * ScaleFactor));

            // The anchor circle is filled only when the node is a mid node.
            var geometry = new PathGeometry { Figures = { GenerateAnchorFigure(node.IsMidNode()) }, Transform = group };
            if (meshNodes == null)
            {
                geometry.Freeze();
            }
            // Double line thickness, with the fill set to the connector colour.
            var path = GeneratePath(geometry, anchor, SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 2);
            path.Fill = SynevanAppContext.Current.CurrentSettings.ConnectorFill;
            if (anchor.UsePrestress != EYesNo.Yes)
            {
                return new Shape[] { path };
            }

            // The prestress bar shares the same transform group, so both paths stay aligned; in
            // the undeformed view freezing the first geometry has already frozen that shared
            // group.
            geometry = new PathGeometry { Figures = { GenerateAnchorPrestressFigure() }, Transform = group };
            if (meshNodes == null)
            {
                geometry.Freeze();
            }
            var path2 = GeneratePath(geometry, anchor, SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 2);
            // Setting Stroke directly gives the bar the prestress colour in place of the selection
            // binding.
            path2.Stroke = SynevanAppContext.Current.CurrentSettings.Prestress;
            return new Shape[] { path, path2 };
        }

        private Shape[] GenerateVisuals(WaterTable wt, MeshInfo meshNodes = null)
        {
            if (wt.RelatedShape == null)
            {
                return null;
            }

            // Node-based water tables keep angle 0.
            var angle = 0.0d;
            Point position;
            double length = 0.0;
            if (wt.RelatedShape is Edge)
            {
                if (meshNodes != null)
                {
                    // Deformed polyline length, needed to place the single intermediate point
                    // halfway along the deformed line.
                    CalcIntermediatePointsCount(meshNodes.DeformedPoints, out length);
                }
                var edge = wt.RelatedShape as Edge;
                // With one intermediate point and no end rows, the mesh version puts the only row
                // at half the length, since step = length/2.
                var offset = meshNodes == null ? edge.GetIntermediatePoints(1, false) : GetIntermediatePoints(meshNodes.DeformedPoints, intermediates: 1, length: length, preprocess: false);

                // For an input in (−π, π], as Atan2 returns, the angle ends up in (−π/2, π/2].
                // Example: −2.0 becomes 1.14 and stays; 2.5 lies between π/2 and 3π/2 and becomes
                // about −0.64.
                angle = offset[0, 2];
                if (angle < 0)
                {
                    angle += Math.PI;
                }
                if (angle > Math.PI / 2 && angle < Math.PI * 3 / 2)
                {
                    angle -= Math.PI;
                }

                position = new Point(offset[0, 0], offset[0, 1]);
            }
            else
            {
                position = meshNodes == null ? ((Node)wt.RelatedShape).Position : meshNodes.DeformedPoints[0];
            }

            var figure = GenerateWaterTableFigure(angle);
            PathGeometry geometry = new PathGeometry(new[] { figure });
            if (meshNodes == null)
            {
                geometry.Freeze();
            }
            // Fixed stroke of 1.5 symbol units, not scaled by the line-thickness setting; the
            // figure sits at the origin and Margin places it.
            var path = GeneratePath(geometry, wt, 1.5);
            path.Margin = new Thickness(position.X * ScaleFactor, position.Y * ScaleFactor, 0, 0);
            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals(ShearJoint shearJoint, MeshInfo meshNodes = null)
        {
            Geometry geometry;
            // With mesh data the RelatedShape null check is not reached; the deformed polyline is
            // drawn directly.
            if (meshNodes != null)
            {
                geometry = GenerateEdgeGeometry(meshNodes.DeformedPoints);
            }
            else
            {
                if (shearJoint.RelatedShape == null)
                {
                    return null;
                }
                geometry = GenerateEdgeGeometry(shearJoint.RelatedShape as Edge);
                geometry.Freeze();
            }

            var path = GeneratePath(geometry, shearJoint, 1.5 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
            // All shear joints share the static dash collection shearJointDash.
            path.StrokeDashArray = shearJointDash;
            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals(Plate plate, MeshInfo meshNodes = null)
        {
            if (plate.RelatedShape == null)
            {
                return null;
            }

            Edge edge = (Edge)plate.RelatedShape;
            List<Shape> shapes = new List<Shape>();

            if (meshNodes == null)
            {
                // Innocent fix for plates that was generated with very long edges
                if (edge.HasVisual())
                {
                    // The host edge's own visual is set to three line thicknesses in canvas units,
                    // the same conversion GeneratePath uses for stroke widths.
                    edge.GetVisual().StrokeThickness = 3 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value / ScaledZoomFactor;
                }

                // rotation is the edge direction: the begin angle for straight edges, the tangent
                // at the midpoint for curved ones.
                var rotation = edge.Type == EdgeType.Straight ? edge.AngleBgn : edge.Center.DirectionToPoint(edge.MidPoint).GetRightTurnAngle();
                if (plate.InterfaceMinus != null)
                {
                    // The minus-side interface symbol sits 0.35·ArrowDistanceFactor, 10.5 symbol
                    // units, to one side of the midpoint, turned with the edge, and carries a
                    // minus bar; the plus side uses −0.35 and a plus sign.
                    var tail = GetArrowTail(edge.MidPoint, new Vector(0, 0.35), ECoordinateSystem.Tangential, rotation);
                    var geometry0 = new PathGeometry(new[] { GeneratePlateElementFigure(tail, false) });
                    geometry0.Freeze();
                    var path0 = GeneratePath(geometry0, plate, 1.0);
                    // Because a stroke width is given, GeneratePath binds Stroke, leaving Fill
                    // free for the interface material's brush.
                    path0.Fill = SelectedBrushConverter.GetMaterialRenderBrush(plate.InterfaceMinus, false);
                    shapes.Add(path0);
                }
                if (plate.InterfacePlus != null)
                {
                    var tail = GetArrowTail(edge.MidPoint, new Vector(0, -0.35), ECoordinateSystem.Tangential, rotation);
                    var geometry0 = new PathGeometry(new[] { GeneratePlateElementFigure(tail, true) });
                    geometry0.Freeze();
                    var path0 = GeneratePath(geometry0, plate, 1.0);
                    path0.Fill = SelectedBrushConverter.GetMaterialRenderBrush(plate.InterfacePlus, false);
                    shapes.Add(path0);
                }
            }

            if (plate.HingeBegin != null || plate.HingeEnd != null)
            {
                double length;
                if (meshNodes == null)
                {
                    length = edge.Length;
                }
                else
                {
                    CalcIntermediatePointsCount(meshNodes.DeformedPoints, out length);
                }
                // Hinges are drawn only when the edge is longer in symbol units than
                // ArrowHeadLength line thicknesses.
                if (length * ScaledZoomFactor * ScaleFactor > SynevanAppContext.Current.CurrentSettings.LineThickness.Value * ArrowHeadLength)
                {
                    // steps puts a point about every three hinge radii along the edge, at least
                    // one. Example: a length of 180 symbol units gives 180/6/3 = 10.
                    var steps = Math.Max(1, (int)(length * ScaledZoomFactor * ScaleFactor / InterfaceAndHingeRadius / 3));
                    // In the mesh version without end rows, the first and last offsets lie one
                    // step inside the ends: with 10 steps, at 1/11 and 10/11 of the length.
                    var offsets = meshNodes == null ? edge.GetIntermediatePoints(steps, false) : GetIntermediatePoints(meshNodes.DeformedPoints, steps, length, false, false);
                    if (plate.HingeBegin != null)
                    {
                        // No plus argument, so the figure is a plain circle.
                        var dummy0 = new Point(offsets[0, 0], offsets[0, 1]);
                        var geometry0 = new PathGeometry(new[] { GeneratePlateElementFigure(dummy0) });
                        // Stroke width 2 makes GeneratePath bind Stroke, so the hinge material's
                        // brush can be set as Fill.
                        var path0 = GeneratePath(geometry0, plate, 2);
                        path0.Fill = SelectedBrushConverter.GetMaterialRenderBrush(plate.HingeBegin, false);
                        shapes.Add(path0);
                    }

                    if (plate.HingeEnd != null)
                    {
                        var index = offsets.GetLength(0) - 1;
                        var dummy1 = new Point(offsets[index, 0], offsets[index, 1]);
                        var geometry1 = new PathGeometry(new[] { GeneratePlateElementFigure(dummy1) });
                        var path1 = GeneratePath(geometry1, plate, 2);
                        path1.Fill = SelectedBrushConverter.GetMaterialRenderBrush(plate.HingeEnd, false);
                        shapes.Add(path1);
                    }
                }
            }
            // The array can be empty when the plate has no interfaces in this view and no hinges
            // that are long enough to show.
            return shapes.ToArray();
        }

        private Shape[] GenerateVisuals(Pile pile, MeshInfo meshNodes = null)
        {
            // Deformed view: only the base arrow from mesh points; the edge visual is not changed.
            if (meshNodes != null)
            {
                return GeneratePileBaseShape(pile, meshNodes);
            }

            if (pile.RelatedShape == null)
            {
                return null;
            }

            var edge = (Edge)pile.RelatedShape;
            if (edge.HasVisual())
            {
                edge.GetVisual().StrokeThickness = 3 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value / ScaledZoomFactor;
            }
            // meshNodes is null here, so the base arrow uses the base node's own position.
            return GeneratePileBaseShape(pile, meshNodes);
        }

        private Shape[] GenerateVisuals(Nail nail, MeshInfo meshNodes = null)
        {
            // Deformed nail: a polyline at three line thicknesses stroked with the nail material's
            // brush, which replaces the selection binding on Stroke.
            if (meshNodes != null)
            {
                var geometry = GenerateEdgeGeometry(meshNodes.DeformedPoints);
                var path = GeneratePath(geometry, nail, 3 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
                path.Stroke = SelectedBrushConverter.GetMaterialRenderBrush(nail.Material, false);
                return new Shape[] { path };
            }

            if (nail.RelatedShape == null)
            {
                return null;
            }

            var edge = (Edge)nail.RelatedShape;
            if (edge.HasVisual())
            {
                edge.GetVisual().StrokeThickness = 3 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value / ScaledZoomFactor;
            }

            // Undeformed nails get no extra shapes; only the host edge visual is thickened.
            return new Shape[] {};
        }

        private Shape[] GenerateVisuals(GeoGrid geoGrid, MeshInfo meshNodes = null)
        {
            // Deformed geogrids are drawn like deformed nails; undeformed ones thicken the edge
            // visual and add the same interface symbols as plates.
            if (meshNodes != null)
            {
                var geometry = GenerateEdgeGeometry(meshNodes.DeformedPoints);
                var path = GeneratePath(geometry, geoGrid, 3 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
                path.Stroke = SelectedBrushConverter.GetMaterialRenderBrush(geoGrid.Material, false);
                return new Shape[] { path };
            }

            if (geoGrid.RelatedShape == null)
            {
                return null;
            }

            Edge edge = (Edge)geoGrid.RelatedShape;
            if (edge.HasVisual())
            {
                edge.GetVisual().StrokeThickness = 3 * SynevanAppContext.Current.CurrentSettings.LineThickness.Value / ScaledZoomFactor;
            }

            var rotation = edge.Type == EdgeType.Straight ? edge.AngleBgn : edge.Center.DirectionToPoint(edge.MidPoint).GetRightTurnAngle();
            var shapes = new List<Shape>();
            if (geoGrid.InterfaceMinus != null)
            {
                var tail = GetArrowTail(edge.MidPoint, new Vector(0, 0.35), ECoordinateSystem.Tangential, rotation);
                var geometry0 = new PathGeometry(new[] { GeneratePlateElementFigure(tail, false) });
                geometry0.Freeze();
                var path0 = GeneratePath(geometry0, geoGrid, 1.0);
                path0.Fill = SelectedBrushConverter.GetMaterialRenderBrush(geoGrid.InterfaceMinus, false);
                shapes.Add(path0);
            }
            if (geoGrid.InterfacePlus != null)
            {
                var tail = GetArrowTail(edge.MidPoint, new Vector(0, -0.35), ECoordinateSystem.Tangential, rotation);
                var geometry0 = new PathGeometry(new[] { GeneratePlateElementFigure(tail, true) });
                geometry0.Freeze();
                var path0 = GeneratePath(geometry0, geoGrid, 1.0);
                path0.Fill = SelectedBrushConverter.GetMaterialRenderBrush(geoGrid.InterfacePlus, false);
                shapes.Add(path0);
            }

            return shapes.ToArray();
        }

        private Shape[] GenerateVisuals(MeshFan fan, MeshInfo meshNodes = null)
        {
            if (fan.RelatedShape == null)
            {
                return null;
            }

            Point nodPos = meshNodes == null ? ((Node)fan.RelatedShape).Position : meshNodes.DeformedPoints[0];

            // The fan figure is built at the origin and Margin moves the path onto the node.
            var figure = GenerateMeshFanFigure();
            var geometry = new PathGeometry(new[] { figure });
            if (meshNodes == null)
            {
                geometry.Freeze();
            }
            var path = GeneratePath(geometry, fan, 1);
            path.Margin = new Thickness(nodPos.X * ScaleFactor, nodPos.Y * ScaleFactor, 0, 0);
            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals(MeshSize meshSize, MeshInfo meshNodes = null)
        {
            if (meshSize.RelatedShape == null)
            {
                return null;
            }

            // Position stays (0,0) if RelatedShape is none of the three types; mesh data is not
            // used for placement.
            var position = new Point();
            if (meshSize.RelatedShape is Node)
            {
                position = (meshSize.RelatedShape as Node).Position;
            }
            else if (meshSize.RelatedShape is Edge)
            {
                position = (meshSize.RelatedShape as Edge).MidPoint;
            }
            else if (meshSize.RelatedShape is Face)
            {
                position = (meshSize.RelatedShape as Face).MidPoint;
            }

            var figure = GenerateMeshSizeFigure();
            var geometry = new PathGeometry(new[] { figure });
            if (meshNodes == null)
            {
                geometry.Freeze();
            }
            var path = GeneratePath(geometry, meshSize, 1);
            path.Margin = new Thickness(position.X * ScaleFactor, position.Y * ScaleFactor, 0, 0);
            return new Shape[] { path };
        }

        private Shape[] GenerateVisuals(ResultPoint rp, MeshInfo meshNodes = null)
        {
            if (rp.RelatedShape == null)
            {
                return null;
            }

            Point nodPos = meshNodes == null ? ((Node)rp.RelatedShape).Position : meshNodes.DeformedPoints[0];

            // Radius of 7 symbol units.
            var radius = 7 / ScaledZoomFactor;
            var figure = CreateCircleFigure(default(Point), radius, true);
            var geometry = new PathGeometry(new[] { figure });
            if (meshNodes == null)
            {
                geometry.Freeze();
            }
            // A NaN stroke makes the circle a filled shape coloured by the selection binding.
            var path = GeneratePath(geometry, rp, double.NaN);
            path.Margin = new Thickness(nodPos.X * ScaleFactor, nodPos.Y * ScaleFactor, 0, 0);

            // number
            Geometry geometryText = GetTextGeometry(rp.ControlNumber.ToString(CultureInfo.InvariantCulture), ArrowHeadLength / ScaledZoomFactor);
            // Stroke width 0 makes GeneratePath bind Stroke; that binding is cleared next, so the
            // number is only a white fill.
            var path2 = GeneratePath(geometryText, rp, 0);
            path2.Fill = Brushes.White;
            BindingOperations.ClearBinding(path2, Shape.StrokeProperty);
            // The text shifts left by 0.9 of its width for control number 1 and by 0.6 otherwise,
            // and down by 0.8 of its height, relative to the circle's Margin.
            path2.Margin = new Thickness(
                path.Margin.Left - path2.Data.Bounds.Width * (rp.ControlNumber == 1 ? 0.9 : 0.6),
                path.Margin.Top + path2.Data.Bounds.Height * 0.8,
                0, 0);
            return new Shape[] { path, path2 };
        }

        private Shape[] GenerateVisuals(FixedBodyLoad bodyLoad, MeshInfo meshNodes = null)
        {
            if (bodyLoad.RelatedShape == null)
            {
                return null;
            }

            // Body loads are drawn at the midpoint of the related shape, or at the first deformed
            // point.
            Point point = meshNodes == null ? bodyLoad.RelatedShape.MidPoint : meshNodes.DeformedPoints[0];
            // ToArray gives the Shape[] that the cast in GenerateVisualFeature requires.
            return GenerateBodyLoadArrow(point, bodyLoad).ToArray();
        }

        private Shape[] GenerateVisuals(MultiplierBodyLoad bodyLoad, MeshInfo meshNodes = null)
        {
            if (bodyLoad.RelatedShape == null)
            {
                return null;
            }

            Point point = meshNodes == null ? bodyLoad.RelatedShape.MidPoint : meshNodes.DeformedPoints[0];
            return GenerateBodyLoadArrow(point, bodyLoad).ToArray();
        }

        /// <summary>
        /// Open figure for the edge in canvas units; a circle, or a circular edge whose begin and
        /// end angles are equal, becomes a full circle starting at its rightmost point.
        /// </summary>
        private static PathGeometry GenerateEdgeGeometry(Edge edge)
        {
            var geo = new PathGeometry();
            var fig = new PathFigure { IsClosed = false, IsFilled = true };

            if (edge.IsCircle || (edge.Type == EdgeType.Circular && edge.AngleBgn == edge.AngleEnd))
            {
                fig.StartPoint = new Point(edge.Center.X * ScaleFactor, edge.Center.Y * ScaleFactor) + new Vector(edge.Radius * ScaleFactor, 0);
                AddCircleToFigure(fig, edge);
            }
            else
            {
                fig.StartPoint = new Point(edge.NodBgn.Position.X * ScaleFactor, edge.NodBgn.Position.Y * ScaleFactor);
                AddPathSegmentToFigure(fig, edge, false);
            }

            geo.Figures.Add(fig);
            return geo;
        }

        /// <summary>
        /// Mesh points are segment pairs: each pair adds an unstroked move to its first point and a
        /// stroked line to its second, so gaps between segments stay undrawn; a final unpaired
        /// point is ignored, and an empty array fails on meshPoints[0].
        /// </summary>
        public static PathGeometry GenerateEdgeGeometry(Point[] meshPoints)
        {
            // Diagonal matrix: multiplying a Point by it scales both coordinates by ScaleFactor
            // with no offset.
            var vm = new Matrix { M11 = ScaleFactor, M22 = ScaleFactor };

            var fig = new PathFigure { IsClosed = false, IsFilled = true, StartPoint = meshPoints[0] * vm };
            for (var i = 1; i < meshPoints.Length; i += 2)
            {
                fig.Segments.Add(new LineSegment(meshPoints[i - 1] * vm, false));
                fig.Segments.Add(new LineSegment(meshPoints[i] * vm, true));
            }

            return new PathGeometry { Figures = { fig } };
        }

        /// <summary>
        /// Arrow from tail to head, both in world units; the figure comes back in canvas units.
        /// </summary>
        private static PathFigure GenerateLoadFigure(Point tail, Point head)
        {
            var figure = new PathFigure { StartPoint = new Point(tail.X * ScaleFactor, tail.Y * ScaleFactor) };

            var vec = head - tail;
            if (!vec.Length.IsZero())
            {
                figure.Segments.Add(new LineSegment(new Point(head.X * ScaleFactor, head.Y * ScaleFactor), true));
                // The barb vector points back from the head with 12/30 = 0.4 of the shaft length.
                // Example: a shaft of 30 symbol units gets barbs of 12.
                var t = -vec * ArrowHeadLength / ArrowDistanceFactor;

                // Barbs are rotated ±0.4 rad, about 23°, from the shaft.
                var head1 = head + t.Rotate(0.4);
                var head2 = head + t.Rotate(-0.4);

                // A stroke to one barb, an unstroked move to the other, then a stroke back to the
                // head give an open V.
                figure.Segments.Add(new LineSegment(new Point(head1.X * ScaleFactor, head1.Y * ScaleFactor), true) { IsSmoothJoin = true });
                figure.Segments.Add(new LineSegment(new Point(head2.X * ScaleFactor, head2.Y * ScaleFactor), false) { IsSmoothJoin = true });
                figure.Segments.Add(new LineSegment(new Point(head.X * ScaleFactor, head.Y * ScaleFactor), true));
            }
            else
            {
                // For drawng gravity instead of a load head, skip
                figure.Segments.Add(new LineSegment(new Point(head.X * ScaleFactor, head.Y * ScaleFactor), false));
            }

            return figure;
        }

        /// <summary>
        /// Same as GenerateLoadFigure but with barbs of 9/30 = 0.3 of the shaft length and no
        /// zero-length check.
        /// </summary>
        private static PathFigure GenerateGravityFigure(Point tail, Point head)
        {
            // Draw arrow in normalized coordinates and delegate transformation to subroutine
            var figure = new PathFigure { StartPoint = new Point(tail.X * ScaleFactor, tail.Y * ScaleFactor) };

            var vec = head - tail;
            figure.Segments.Add(new LineSegment(new Point(head.X * ScaleFactor, head.Y * ScaleFactor), true));
            var t = -vec * GravityHeadLength / ArrowDistanceFactor;

            var head1 = head + t.Rotate(0.4);
            var head2 = head + t.Rotate(-0.4);

            figure.Segments.Add(new LineSegment(new Point(head1.X * ScaleFactor, head1.Y * ScaleFactor), true) { IsSmoothJoin = true });
            figure.Segments.Add(new LineSegment(new Point(head2.X * ScaleFactor, head2.Y * ScaleFactor), false) { IsSmoothJoin = true });
            figure.Segments.Add(new LineSegment(new Point(head.X * ScaleFactor, head.Y * ScaleFactor), true));

            return figure;
        }

        /// <summary>
        /// Returns a point a certain distance along the direction defined by the vector
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="system"></param>
        /// <param name="angle"></param>
        /// <param name="tail"></param>
        /// <param name="invert"></param>
        /// <returns></returns>
        private Point GetArrowHead(Vector vector, ECoordinateSystem system, double angle, ref Point tail, bool invert)
        {
            // Matrix(cos, sin, −sin, cos) rotates counterclockwise by angle under WPF's row-vector
            // convention; only tangential systems use it.
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            var rotation = new Matrix(cos, sin, -sin, cos, 0, 0);
            var offset = system == ECoordinateSystem.Tangential ? rotation.Transform(vector) : vector;

            // A unit vector becomes ArrowDistanceFactor (30) symbol units, expressed in world
            // units; NewLoadVector lengths stay at or below 1 when the load does not exceed the
            // stage maximum.
            offset *= ArrowDistanceFactor / ScaledZoomFactor / ScaleFactor;

            // With invert, tail moves back by the offset and the returned head equals the original
            // tail: P becomes P − o and the result is P. Without it, tail stays P and the result
            // is P + o.
            tail = invert ? tail - offset : tail;
            return tail + offset;
        }

        private Point GetArrowTail(Point head, Vector xy, ECoordinateSystem system, double baseAngle)
        {
            if (system == ECoordinateSystem.Tangential)
            {
                // Tangential offsets follow the edge direction.
                xy = xy.Rotate(baseAngle);
            }
            else
            {
                // invert arrows 
                baseAngle = baseAngle.NormalizedAngle().ToDegrees();
                // Global offsets are turned half a turn when the base angle lies strictly between
                // 90° and 270°, and left unchanged otherwise.
                var angle = baseAngle > 90 && baseAngle < 270 ? Math.PI : 0;
                xy = xy.Rotate(angle);
            }

            // Same conversion as GetArrowHead: one unit of xy is ArrowDistanceFactor symbol units,
            // in world units.
            var t = ArrowDistanceFactor / ScaledZoomFactor / ScaleFactor;
            return new Point(head.X + xy.X * t, head.Y + xy.Y * t);
        }

        private Point GetFlowBCPoint(FlowBC flowBC, Point point, double value, double baseAngle, bool dontScale = false)
        {
            // The offset runs perpendicular to the base angle, on the side given by
            // GetLeftTurnAngle.
            var angle = baseAngle.GetLeftTurnAngle();
            if (!dontScale)
            {
                var maxMag = TheCanvas.Stage.GetMaxFlowBC(flowBC);
                // Log scale relative to the stage maximum, then 1 + percentage·30 symbol units in
                // world units, so value 0 still gives a one-unit offset. Example: value 9 and
                // maximum 99 give percentage 0.5 and 16 symbol units.
                var percentage = Math.Log10(value + 1) / Math.Log10(maxMag + 1); // logscaled percentage
                value = (1 + percentage * ArrowDistanceFactor) / ScaledZoomFactor / ScaleFactor;
            }
            return new Point(point.X + value * Math.Cos(angle), point.Y + value * Math.Sin(angle));
        }

        private PathFigure GenerateSupportFigure(Point position, double baseAngle, ESupportType type)
        {
            // The scale, rotate, translate chain is applied to each point directly, so the
            // returned figure already sits at the position and needs no Transform; many such
            // figures can share one PathGeometry.
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform { ScaleX = 1d / ScaledZoomFactor, ScaleY = 1d / ScaledZoomFactor });
            group.Children.Add(new RotateTransform { Angle = baseAngle });
            group.Children.Add(new TranslateTransform { X = position.X * ScaleFactor, Y = position.Y * ScaleFactor });

            var figure = new PathFigure { StartPoint = group.Transform(new Point(0, 0)) };

            if (type == ESupportType.Fixed || type == ESupportType.SlidingHinge)
            {
                // Two horizontal strokes, 16 symbol units long, at y = ±4, each reached by an
                // unstroked move.
                figure.Segments.Add(new LineSegment(group.Transform(new Point(-8, -4)), false));
                figure.Segments.Add(new LineSegment(group.Transform(new Point(8, -4)), true));
                figure.Segments.Add(new LineSegment(group.Transform(new Point(-8, 4)), false));
                figure.Segments.Add(new LineSegment(group.Transform(new Point(8, 4)), true));
            }

            if (type == ESupportType.Roller || type == ESupportType.SlidingHinge)
            {
                // Two vertical strokes at x = ±4; SlidingHinge gets both pairs, and any other type
                // only the start point.
                figure.Segments.Add(new LineSegment(group.Transform(new Point(-4, 8)), false));
                figure.Segments.Add(new LineSegment(group.Transform(new Point(-4, -8)), true));
                figure.Segments.Add(new LineSegment(group.Transform(new Point(4, 8)), false));
                figure.Segments.Add(new LineSegment(group.Transform(new Point(4, -8)), true));
            }

            return figure;
        }

        private PathFigure GenerateWaterTableFigure(double angle)
        {
            // Scale and rotation only; the caller places the figure with Margin.
            var t = GenerateTransformGroup(angle);
            // In symbol units times 0.7: a triangle spanning y from 2.1 to 10.5, then horizontal
            // strokes at y = −2.1 and y = −4.2, 21 and 11.2 units wide.
            return new PathFigure
            {
                StartPoint = t.Transform(new Point(0.0, 0.0)),
                Segments =
                {
                    new LineSegment(t.Transform(new Point(1 * WTScale, 3 * WTScale)), false),
                    new LineSegment(t.Transform(new Point(-15 * WTScale, 15 * WTScale)), true),
                    new LineSegment(t.Transform(new Point(15 * WTScale, 15 * WTScale)), true),
                    new LineSegment(t.Transform(new Point(0, 3 * WTScale)), true),

                    new LineSegment(t.Transform(new Point(-15 * WTScale, -3 * WTScale)), false),
                    new LineSegment(t.Transform(new Point(15 * WTScale, -3 * WTScale)), true),
                    new LineSegment(t.Transform(new Point(-8 * WTScale, -6 * WTScale)), false),
                    new LineSegment(t.Transform(new Point(8 * WTScale, -6 * WTScale)), true)
                }
            };
        }

        private PathFigure GenerateMeshFanFigure()
        {
            // Radius of 14 symbol units, already in canvas units, so no Transform is needed;
            // Margin places the figure.
            var radius = 14 / ScaledZoomFactor;
            var figure = CreateCircleFigure(new Point(), radius, false);
            // IsClosed is turned off so no closing line joins the last spoke back to the circle's
            // start.
            figure.IsClosed = false;

            for (var i = 0; i < 4; i++)
            {
                // Angles π/8, 3π/8, 5π/8 and 7π/8; each draws a full diameter, so four iterations
                // give eight evenly spaced spokes.
                var angle1 = Math.PI / 8 * (i * 2 + 1);
                figure.Segments.Add(new LineSegment(new Point(radius * Math.Cos(angle1), radius * Math.Sin(angle1)), false));
                figure.Segments.Add(new LineSegment(new Point(-radius * Math.Cos(angle1), -radius * Math.Sin(angle1)), true));
            }

            return figure;
        }

        private PathFigure GenerateMeshSizeFigure()
        {
            // Size of 24 symbol units; StartPoint stays at (0,0), and each stroke group begins
            // with an unstroked move.
            var radius = 24 / ScaledZoomFactor;
            return new PathFigure
            {
                IsFilled = false,
                IsClosed = false,
                Segments =
                {
                    new LineSegment(new Point(-radius * 0.3, radius * 0.3), false),
                    new LineSegment(new Point(radius * WTScale, radius * 0.3), true),
                    new LineSegment(new Point(-radius * 0.3, -radius * WTScale), true),
                    new LineSegment(new Point(-radius * 0.3, radius * 0.3), true),

                    new LineSegment(new Point(radius * 0.85, radius * 0.15), false),
                    new LineSegment(new Point(-radius * 0.15, -radius * 0.85), true),
                    new LineSegment(new Point(radius * WTScale, radius * 0.1), false),
                    new LineSegment(new Point(radius * 0.85, radius * 0.15), true),
                    new LineSegment(new Point(radius * 0.8, radius * 0.0), true),
                    new LineSegment(new Point(-radius * 0.1, -radius * WTScale), false),
                    new LineSegment(new Point(-radius * 0.15, -radius * 0.85), true),
                    new LineSegment(new Point(-radius * 0.0, -radius * 0.8), true),
                }
            };
        }

        private PathFigure GeneratePlateElementFigure(Point position, bool? plus = null)
        {
            // The position is converted once to canvas units; the circle radius of 6 and the bar
            // half-length of 4 are symbol units.
            var pos = new Point(position.X * ScaleFactor, position.Y * ScaleFactor);

            // The EllipseGeometry is converted to a PathGeometry so its figure can be extended
            // with the bar segments below.
            var figure = PathGeometry.CreateFromGeometry(new EllipseGeometry(pos, InterfaceAndHingeRadius / ScaledZoomFactor, InterfaceAndHingeRadius / ScaledZoomFactor)).Figures[0];
            var factor = 4.0 / ScaledZoomFactor;
            // null draws only the circle, as for hinges; false adds a horizontal bar; true adds
            // both bars.
            if (plus.HasValue)
            {
                figure.Segments.Add(new LineSegment(new Point(pos.X - factor, pos.Y), false));
                figure.Segments.Add(new LineSegment(new Point(pos.X + factor, pos.Y), true));
            }
            if (plus == true)
            {
                figure.Segments.Add(new LineSegment(new Point(pos.X, pos.Y), false));
                figure.Segments.Add(new LineSegment(new Point(pos.X, pos.Y - factor), false));
                figure.Segments.Add(new LineSegment(new Point(pos.X, pos.Y + factor), true));
                figure.Segments.Add(new LineSegment(new Point(pos.X, pos.Y), false));
            }
            figure.Segments.Add(new LineSegment(figure.StartPoint, false));

            return figure;
        }

        private Geometry[] GenerateWellGeometries(Point position)
        {
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform { ScaleX = 1d / ScaledZoomFactor, ScaleY = 1d / ScaledZoomFactor });
            transform.Children.Add(new TranslateTransform { X = position.X * ScaleFactor, Y = position.Y * ScaleFactor });

            var circleGeometry = new EllipseGeometry(new Rect(-10, -10, 20, 20)) { Transform = transform };
            var rectGeometry = new RectangleGeometry(new Rect(-3, 10, 6, 40)) { Transform = transform };
            return new Geometry[] { circleGeometry, rectGeometry };
        }
        
        private static PathFigure GenerateAnchorFigure(bool fill)
        {
            // r is 3·PointRadius − 1 symbol units, the same size GenerateConnectorGeometry uses
            // for connector end circles; the shaft is 8r long.
            var r = SynevanAppContext.Current.CurrentSettings.PointRadius.Value * 3 - 1;
            var h = r * 8;
            var figure = CreateCircleFigure(default(Point), r, fill);
            // From the circle's right edge a shaft runs to x = h with a cross bar 6r tall at its
            // end, followed by unstroked moves back.
            figure.Segments.Add(new LineSegment(new Point(r, 0), false));
            figure.Segments.Add(new LineSegment(new Point(h, 0), true));
            figure.Segments.Add(new LineSegment(new Point(h, -r * 3), false));
            figure.Segments.Add(new LineSegment(new Point(h, r * 3), true));
            figure.Segments.Add(new LineSegment(new Point(h, 0), false));
            figure.Segments.Add(new LineSegment(new Point(r, 0), false));
            figure.Segments.Add(new LineSegment(new Point(0, -r), false));

            return figure;
        }

        private static PathFigure GenerateAnchorPrestressFigure()
        {
            // A bar 6r tall at x = 6r, three quarters of the way along the anchor shaft.
            var r = SynevanAppContext.Current.CurrentSettings.PointRadius.Value * 3 - 1;
            return new PathFigure
            {
                IsClosed = false,
                IsFilled = false,
                StartPoint = new Point(r * 6, -r * 3),
                Segments =
                {
                    new LineSegment(new Point(r * 6, r * 3), true)
                }
            };
        }

        private static PathFigure GeneratePrestressFigure()
        {
            // r is five line thicknesses: two vertical strokes 1.6r tall at x = ±r and a
            // horizontal stroke between them along y = 0.
            var r = SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 5;
            return new PathFigure
            {
                IsClosed = false,
                IsFilled = false,
                StartPoint = new Point(),
                Segments =
                {
                    new LineSegment(new Point(-r, -r * 0.8), false),
                    new LineSegment(new Point(-r, r * 0.8), true),
                    new LineSegment(new Point(r, -r * 0.8), false),
                    new LineSegment(new Point(r, r * 0.8), true),
                    new LineSegment(new Point(r, 0), false),
                    new LineSegment(new Point(-r, 0), true)
                }
            };
        }

        /// <summary>
        /// Generates the points of a platebc
        /// </summary>
        /// <param name="platebc"></param>
        /// <returns></returns>
        private IEnumerable<PathFigure> GeneratePlateBCFigures(PlateBC platebc)
        {
            var figs = new List<PathFigure>();

            // Multiply thicknesses by *1.5 to ensure hinges and supports dont overlap, it is base unit anyway
            var multi = SynevanAppContext.Current.CurrentSettings.LineThickness.Value / 1.5;

            // Displacement cases are not null
            var prescribedRotation = platebc.Rotation.CurrentValue.Equals(EBCDisplacement.Fixed) || platebc.Rotation.CurrentValue.Equals(0d);
            // A component counts as prescribed when it is Fixed or equals 0, and as defined when
            // it is not prescribed and holds a value; a component can be neither.
            var prescribedX = platebc.XDisplacement.CurrentValue.Equals(EBCDisplacement.Fixed) || platebc.XDisplacement.CurrentValue.Equals(0d);
            var prescribedY = platebc.YDisplacement.CurrentValue.Equals(EBCDisplacement.Fixed) || platebc.YDisplacement.CurrentValue.Equals(0d);

            var definedRotation = !prescribedRotation && platebc.Rotation.IsValue;
            var definedX = !prescribedX && platebc.XDisplacement.IsValue;
            var definedY = !prescribedY && platebc.YDisplacement.IsValue;

            // Defined displacements are drawn as a single arrow toward the node.
            if (definedX || definedY)
            {
                var vec = new Vector(definedX ? platebc.XDisplacement.LastValue : 0, definedY ? platebc.YDisplacement.LastValue : 0);
                // A temporary load carries the displacement so NewLoadVector can be reused;
                // passing its own length as fixedSize makes the log factor exactly 1, a unit
                // vector. Example: X 5 with Y undefined gives (1, 0).
                var fcl = new FixedConcentratedLoad(null, null) { X = vec.X, Y = vec.Y };
                // Negated and multiplied by ScaledZoomFactor so that, after GetArrowHead divides
                // by it and the path transform divides again, the arrow is 30 symbol units long
                // and ends at the node.
                var drp = -NewLoadVector(fcl, false, vec.Length) * ScaledZoomFactor;
                Point center = default(Point);
                var head0 = GetArrowHead(drp, ECoordinateSystem.GlobalXY, 0, ref center, false);
                // center is left unchanged by GetArrowHead when invert is false, so noLengthVec is
                // the zero vector and the arrow runs from head0 to the origin.
                var noLengthVec = center - default(Point);
                var fig = GenerateLoadFigure(head0 - noLengthVec, center - noLengthVec);
                figs.Add(fig);
            }

            // Fixed rotation: a square 14·multi wide around the node.
            if (prescribedRotation)
            {
                var fig = new PathFigure
                {
                    StartPoint = new Point(-7 * multi, -7 * multi),
                    IsFilled = false,
                    IsClosed = true
                };
                fig.Segments.Add(new LineSegment(new Point(+7 * multi, -7 * multi), true));
                fig.Segments.Add(new LineSegment(new Point(+7 * multi, +7 * multi), true));
                fig.Segments.Add(new LineSegment(new Point(-7 * multi, +7 * multi), true));
                figs.Add(fig);
            }
            else if (definedRotation)
            {
                double start, end;
                if (definedX && definedY)
                {
                    // With both displacements defined, the arc's one-radian gap is centred on the
                    // direction of (−x, y); if DirAngle returns NaN, the gap goes to 3π/2.
                    var a = (-new Vector(platebc.XDisplacement.LastValue, -platebc.YDisplacement.LastValue)).DirAngle();
                    if (double.IsNaN(a))
                    {
                        a = 3 * Math.PI / 2;
                    }

                    start = a + 0.5;
                    end = a - 0.5;
                }
                else
                {
                    // Degree ranges already used by other symbols: 145–215° for the X triangle,
                    // 235–305° for the Y triangle, and single directions for defined displacement
                    // arrows; the moment arc goes into the largest free gap.
                    var occupied = new List<Vector>();
                    if (prescribedX) occupied.Add(new Vector(145, 215));
                    if (prescribedY) occupied.Add(new Vector(235, 305));
                    if (definedX)
                    {
                        var d = platebc.XDisplacement.LastValue > 0 ? 180 : 0;
                        occupied.Add(new Vector(d, d));
                    }
                    if (definedY)
                    {
                        var d = platebc.YDisplacement.LastValue > 0 ? 90 : 270;
                        occupied.Add(new Vector(d, d));
                    }
                    CalculateMomentStartEnd(occupied, out start, out end);
                }

                // The arc sits at the origin with factor 0.75, so its radius is 30·0.75·0.75 =
                // 16.875 symbol units; the head is reversed for negative rotations.
                figs.Add(GenerateMomentFigure(default(Point), start, end, platebc.Rotation.LastValue < 0, 0.75));
            }

            if (prescribedX)
            {
                // The triangle moves out to 8·multi when the rotation square (half-width 7·multi)
                // is also drawn, else 4·multi. Example: multi 1 with the square puts the apex at
                // (−8, 0) and the base at x = −17.
                var factor = multi * (prescribedRotation ? 8 : 4);
                var fig = new PathFigure
                {
                    StartPoint = new Point(-9 * multi - factor, -7 * multi),
                    IsFilled = false,
                    IsClosed = true
                };
                fig.Segments.Add(new LineSegment(new Point(-factor, 0), true));
                fig.Segments.Add(new LineSegment(new Point(-9 * multi - factor, 7 * multi), true));
                figs.Add(fig);
            }

            if (prescribedY)
            {
                // Same spacing for the Y triangle, on the negative y side.
                var factor = multi * (prescribedRotation ? 8 : 4);
                var fig = new PathFigure
                {
                    StartPoint = new Point(-7 * multi, -9 * multi - factor),
                    IsFilled = false,
                    IsClosed = true
                };
                fig.Segments.Add(new LineSegment(new Point(0, -factor), true));
                fig.Segments.Add(new LineSegment(new Point(7 * multi, -9 * multi - factor), true));
                fig.Segments.Add(new LineSegment(new Point(-7 * multi, -9 * multi - factor), true));
                figs.Add(fig);
            }

            return figs;
        }

        /// <summary>
        /// Tries to fit rotation arrows, such that their angles fall as nicely as possible on the quadrants
        /// </summary>
        /// <param name="occupied"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        private void CalculateMomentStartEnd(List<Vector> occupied, out double start, out double end)
        {
            // Ranges are (start, end) in degrees stored as Vector X and Y.
            var biggestGap = 0d;
            start = end = 0.0;

            // Sorting and the wrap-around entry below change the caller's list.
            occupied.Sort((a, b) => a.X.CompareTo(b.X));

            if (occupied.Count > 0)
            {
                // Cyclic circle workaround, smartness begins here
                occupied.Add(new Vector(occupied[0].X + 360, occupied[0].Y + 360));
                // A copy of the first range shifted by 360° lets the gap across 0°/360° be
                // measured; each gap is next start minus current end, and the chosen arc keeps 10°
                // clear of both neighbours.
                for (int i = 0; i < occupied.Count - 1; i++)
                {
                    var gap = occupied[i + 1].X - occupied[i].Y;
                    if (gap > biggestGap)
                    {
                        biggestGap = gap;
                        // Example: ranges (145,215) and (235,305) give gaps 20 and 505−305 = 200,
                        // so the arc runs from 315° to 495°, through 0°; if no gap is positive,
                        // start and end stay 0.
                        start = (occupied[i].Y + 10).ToRadians();
                        end = (occupied[i + 1].X - 10).ToRadians();
                    }
                }
                return;
            }

            // With nothing occupied, a default arc from 105° to 75° whose 30° opening is centred
            // on 90°.
            start = 105d.ToRadians();
            end = 75d.ToRadians();
        }

        public Geometry GenerateConnectorGeometry(Point begin, Point end, Edge edge)
        {
            var length = begin.DistanceToPoint(end);
            // Under 10 symbol units the connector is a plain line without end circles.
            if (length * ScaleFactor * ScaledZoomFactor < 10)
            {
                return new LineGeometry(new Point(begin.X * ScaleFactor, begin.Y * ScaleFactor), new Point(end.X * ScaleFactor, end.Y * ScaleFactor));
            }

            var center = new Point((begin.X + end.X) / 2 * ScaleFactor, (begin.Y + end.Y) / 2 * ScaleFactor);

            var direction = begin.DirectionToPoint(end);
            // End circle radius of 3·PointRadius − 1 symbol units, in canvas units.
            var head0 = (SynevanAppContext.Current.CurrentSettings.PointRadius.Value * 3 - 1) / ScaledZoomFactor;
            // Half the length in canvas units minus one circle radius, so the line stops at each
            // circle's edge; example: length 1 and ScaleFactor 1024 give 512 − head0.
            var offset = (length / 2 - head0 / ScaleFactor) * ScaleFactor;

            // Circles are filled for mid nodes; with no edge both stay hollow.
            bool beginMid = edge != null && edge.NodBgn.IsMidNode();
            bool endMid = edge != null && edge.NodEnd.IsMidNode();

            var fig0 = CreateCircleFigure(new Point(begin.X * ScaleFactor, begin.Y * ScaleFactor), head0, beginMid);
            fig0.Freeze();
            var fig1 = CreateCircleFigure(new Point(end.X * ScaleFactor, end.Y * ScaleFactor), head0, endMid);
            fig1.Freeze();

            var geo2 = new LineGeometry(
                    new Point(center.X + Math.Cos(direction) * offset, center.Y + Math.Sin(direction) * offset),
                    new Point(center.X - Math.Cos(direction) * offset, center.Y - Math.Sin(direction) * offset));

            geo2.Freeze();

            var geoGroup = new GeometryGroup();
            geoGroup.Children.Add(new PathGeometry(new[] { fig0 }));
            geoGroup.Children.Add(new PathGeometry(new[] { fig1 }));
            geoGroup.Children.Add(geo2);

            return geoGroup;
        }

        private static PathFigure[] GenerateQuadrantFigures(double length)
        {
            // fig0: both axes from the origin, each with a V head 4 units deep, with unstroked
            // moves between strokes.
            var fig0 = new PathFigure { StartPoint = new Point() };
            fig0.Segments.Add(new LineSegment(new Point(length, 0), true));
            fig0.Segments.Add(new LineSegment(new Point(length - 4, 4), true));
            fig0.Segments.Add(new LineSegment(new Point(length, 0), false));
            fig0.Segments.Add(new LineSegment(new Point(length - 4, -4), true));
            fig0.Segments.Add(new LineSegment(new Point(0, 0), false));
            fig0.Segments.Add(new LineSegment(new Point(0, length), true));
            fig0.Segments.Add(new LineSegment(new Point(4, length - 4), true));
            fig0.Segments.Add(new LineSegment(new Point(0, length), false));
            fig0.Segments.Add(new LineSegment(new Point(-4, length - 4), true));
            fig0.Freeze();

            // fig1: two crossing strokes through the origin.
            var fig1 = new PathFigure { StartPoint = new Point() };
            fig1.Segments.Add(new LineSegment(new Point(-3, 4), false));
            fig1.Segments.Add(new LineSegment(new Point(3, -4), true));
            fig1.Segments.Add(new LineSegment(new Point(-3, -4), false));
            fig1.Segments.Add(new LineSegment(new Point(3, 4), true));
            fig1.Freeze();

            // fig2: one short stroke into the origin and one longer stroke through it.
            var fig2 = new PathFigure { StartPoint = new Point() };
            fig2.Segments.Add(new LineSegment(new Point(-3, 4), false));
            fig2.Segments.Add(new LineSegment(new Point(0, 0), true));
            fig2.Segments.Add(new LineSegment(new Point(3, 4), false));
            fig2.Segments.Add(new LineSegment(new Point(-3, -4), true));
            fig2.Freeze();

            return new PathFigure[] { fig0, fig1, fig2 };
        }

        /// <summary>
        /// Create a load symbol, arrow with optional moment
        /// </summary>
        /// <param name="load">The load to create an arrow for</param>
        /// <param name="meshNodes">Deformed positions, if null: use the position of the node</param>
        /// <returns></returns>
        private Shape[] GenerateConcentratedLoadShape(ConcentratedLoad load, MeshInfo meshNodes = null)
        {
            Node node = (Node)load.RelatedShape;

            var geometry = new PathGeometry();
            // Parameters
            bool invertHead = false;
            Path dataShape = null;
            // Default side shift of 5 symbol units, in world units, later rotated perpendicular to
            // the load.
            Vector vec = new Vector(0, 5) / ScaledZoomFactor / ScaleFactor;
            double factor = 1;

            // Negated so the tail from GetArrowHead lies opposite the load direction and the
            // arrowhead lands on the node.
            Vector v = -NewLoadVector(load);
            // First detect if we are stacking or moving load
            // Stacking sibling loads
            if (load is MultiplierConcentratedLoad && load.SiblingOfType<FixedConcentratedLoad>() != null)
            {
                // A multiplier load with a fixed sibling shifts 3 units sideways when both vectors
                // lie within LoadColinearity (15°, as Vector.AngleBetween returns degrees); the
                // fixed load shifts −3 in the same case, so the stacked arrows sit apart.
                var sibling = load.SiblingOfType<FixedConcentratedLoad>();
                var vec2 = new Vector(-sibling.X, -sibling.Y);
                if (vec2.Length > 0                                                                 // Fixed load not zero
                    && Math.Abs(Vector.AngleBetween(v, vec2)) < LoadColinearity                     // Check if both loads are pointing in roughly the same direction
                    )
                {
                    vec = new Vector(3, 5) / ScaledZoomFactor / ScaleFactor;
                }

                // Large moments
                if (!sibling.M.IsZero())
                {
                    // A non-zero fixed moment makes this load's moment arc 1.25 times larger, so
                    // the two arcs do not coincide.
                    factor = 1.25;
                }
            }
            if (load is FixedConcentratedLoad && load.SiblingOfType<MultiplierConcentratedLoad>() != null)
            {
                var sibling = load.SiblingOfType<MultiplierConcentratedLoad>();
                var vec2 = new Vector(-sibling.X, -sibling.Y);
                if (vec2.Length > 0                                                                 // Fixed load not zero
                    && Math.Abs(Vector.AngleBetween(v, vec2)) < LoadColinearity                     // Check if both loads are pointing in roughly the same direction
                    )
                {
                    vec = new Vector(-3, 5) / ScaledZoomFactor / ScaleFactor;
                }
            }

            Point position = meshNodes == null ? ((Node)load.RelatedShape).Position : meshNodes.DeformedPoints[0];
            // origin is the node position as a vector; the figure is built relative to it and
            // moved back by the translation added later, so any rotation turns about the node.
            var origin = position - default(Point);

            geometry.Transform = new TransformGroup();
            // Draw load arrow
            if (!load.X.IsZero() || !load.Y.IsZero())
            {
                // Scale into symbol size and add some offset in terms of direction
                vec = vec.Rotate(v.DirAngle().GetRightTurnAngle());

                // origin2 is the tail, up to 30 symbol units away along v, plus the side shift;
                // position gets the same shift so the arrow stays parallel.
                var origin2 = GetArrowHead(v, ECoordinateSystem.GlobalXY, 0, ref position, invertHead) + vec;
                position += vec;

                // Tail to shifted node: the arrowhead ends at the node.
                var fig = GenerateLoadFigure(origin2 - origin, position - origin);
                geometry.Figures.Add(fig);

                // Tangential loads are rotated to the edge angle at this node; the RotateTransform
                // is added before the translation, so it turns about the node.
                if (load.CoordinateSystem == ECoordinateSystem.Tangential)
                {
                    var edge = load.FindRelatedEdge();
                    if (edge != null)
                    {
                        if (edge.NodBgn == node)
                        {
                            ((TransformGroup)geometry.Transform).Children.Add(new RotateTransform(edge.AngleBgn.ToDegrees()));
                        }
                        else if (edge.NodEnd == node)
                        {
                            ((TransformGroup)geometry.Transform).Children.Add(new RotateTransform(edge.AngleEnd.ToDegrees()));
                        }
                    }
                }

                // The label reads Q with the length of (X, Y), with the moment appended when it is
                // non-zero, anchored at the tail.
                if (MainWindow.ShowLoadLabels)
                {
                    var textAngle = (invertHead
                        ? position - origin2
                        : origin2 - position).DirAngle().ToDegrees();

                    // Try to offset opposite the direction of the arrow
                    Point offsetForPhrasing = invertHead
                       ? position
                       : origin2;
                    var valStr = FriendlyValueConverter.ConvertValue(new Vector(load.X, load.Y).Length, appendUnits: true);
                    var moment = FriendlyValueConverter.ConvertValue(load.M, appendUnits: true);
                    var text = $"Q={valStr}";
                    if (!load.M.IsZero())
                        text += $", M={moment}";

                    var tg = GetTextGeometry(text, ArrowHeadLength / ScaledZoomFactor, offsetForPhrasing, textAngle);
                    dataShape = new Path
                    {
                        Data = tg,
                        StrokeThickness = 0,
                        Fill = load is FixedConcentratedLoad ? SynevanAppContext.Current.CurrentSettings.LoadFixed : SynevanAppContext.Current.CurrentSettings.LoadMultiplier,
                        DataContext = load
                    };
                }
            }

            ((TransformGroup)geometry.Transform).Children.Add(new TranslateTransform(origin.X * ScaleFactor, origin.Y * ScaleFactor));

            // Draw moment
            if (!load.M.IsZero())
            {
                // The arc's one-radian gap is centred on v's direction, where the arrow's tail
                // lies, so arc and arrow do not overlap.
                var startAngle = v.DirAngle();
                if (double.IsNaN(startAngle))
                {
                    startAngle = 3 * Math.PI / 2; // down
                }

                Point dummy = default(Point);
                // Label offset of ±5 symbol units: positive when a fixed load has a multiplier
                // sibling, negative otherwise.
                vec = new Vector(load is FixedConcentratedLoad && load.SiblingOfType<MultiplierConcentratedLoad>() != null ? 5 : -5, 0) / ScaledZoomFactor / ScaleFactor;
                var radius = ArrowDistanceFactor * factor * 0.75 / ScaledZoomFactor / ScaleFactor;
                // factor/ScaledZoomFactor puts the arc in canvas units, since this geometry is
                // only translated (and possibly rotated), not scaled: its radius is 22.5·factor
                // symbol units.
                var fig = GenerateMomentFigure(dummy, startAngle + 0.5, startAngle - 0.5, load.M < 0, factor / ScaledZoomFactor);
                geometry.Figures.Add(fig);

                // A pure moment gets its own M label, placed 1.5 arc radii along +y from the node
                // plus the ±5 offset.
                if (load.X.IsZero() && load.Y.IsZero())
                {
                    var text = FriendlyValueConverter.ConvertValue(load.M, appendUnits: true);
                    var str = $"M={text}";
                    var tg = GetTextGeometry(str, ArrowHeadLength / ScaledZoomFactor, new Point(position.X, position.Y + 1.5 * radius) + vec);
                    dataShape = new Path
                    {
                        Data = tg,
                        StrokeThickness = 0,
                        Fill = load is FixedConcentratedLoad ? SynevanAppContext.Current.CurrentSettings.LoadFixed : SynevanAppContext.Current.CurrentSettings.LoadMultiplier,
                        DataContext = load
                    };
                }
            }

            var path = GeneratePath(geometry, load, SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 1.5);
            path.StrokeLineJoin = PenLineJoin.Round; // otherwise path edges with small angles can stick out too far

            // With labels on, the second entry is null when the load has neither force nor moment.
            if (MainWindow.ShowLoadLabels)
            {
                return new Shape[] { path, dataShape };
            }

            return new Shape[] { path };
        }

        /// <summary>
        /// Create an arrow at the base of a pile, pointing away from the pile
        /// </summary>
        /// <param name="pile">The pile to create an arrow for</param>
        /// <param name="meshNodes">Deformed positions, if null: use the position of the base node</param>
        /// <returns></returns>
        private Shape[] GeneratePileBaseShape(Pile pile, MeshInfo meshNodes = null)
        {
            var edge = pile.RelatedShape as Edge;
            // Only the Begin or End base locations get an arrow; any other value returns an empty
            // array.
            Node baseNode = pile.BaseLocation == EPileBaseLocation.Begin ? edge.NodBgn : pile.BaseLocation == EPileBaseLocation.End ? edge.NodEnd : null;
            if (baseNode == null)
            {
                return new Shape[0];
            }

            var geometry = new PathGeometry();
            var toMid = edge.MidPoint - baseNode.Position;
            var direction = edge.Tangent(baseNode.Position);
            // The tangent at the base is flipped to point away from the edge's midpoint, using the
            // sign of its dot product with the vector to the midpoint. Example: toMid (0,−1) and
            // tangent (0,1) give −1, so the tangent is kept.
            direction *= -Math.Sign(Vector.Multiply(toMid, direction));
            var vec = new Vector(0, 5) / ScaledZoomFactor / ScaleFactor;

            // The deformed position is the first or last mesh point, matching the base node's end.
            Point position = meshNodes == null
                ? baseNode.Position
                : baseNode == edge.NodBgn ? meshNodes.DeformedPoints[0] : meshNodes.DeformedPoints[meshNodes.DeformedPoints.Length - 1];
            var origin = position - default(Point);

            geometry.Transform = new TransformGroup();
            vec = vec.Rotate(direction.DirAngle().GetRightTurnAngle());
            // The tail lies 30 symbol units out along that direction, and GenerateLoadFigure puts
            // the arrowhead on the base node.
            var tail = GetArrowHead(direction, ECoordinateSystem.GlobalXY, 0, ref position, false) + vec;
            position += vec;

            var fig = GenerateLoadFigure(tail - origin, position - origin);
            geometry.Figures.Add(fig);
            ((TransformGroup)geometry.Transform).Children.Add(new TranslateTransform(origin.X * ScaleFactor, origin.Y * ScaleFactor));

            var path = GeneratePath(geometry, pile, SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 1.5);
            path.StrokeLineJoin = PenLineJoin.Round;
            // Setting Stroke directly gives the pile colour in place of the selection binding.
            path.Stroke = SynevanAppContext.Current.CurrentSettings.Pile;
            return new Shape[] { path };
        }

        /// <summary>
        /// Generate a plugged figure with specific size and begin and end angles
        /// </summary>
        /// <param name="center"></param>
        /// <param name="startAngle"></param>
        /// <param name="endAngle"></param>
        /// <param name="invertHead"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        private PathFigure GenerateMomentFigure(Point center, double startAngle, double endAngle, bool invertHead, double factor)
        {
            // Radius 22.5·factor in the units of center; callers pass a factor already divided by
            // ScaledZoomFactor when center is in canvas units.
            var radius = ArrowDistanceFactor * factor * 0.75;
            var start = center + new Vector(Math.Cos(startAngle), Math.Sin(startAngle)) * radius;
            var end = center + new Vector(Math.Cos(endAngle), Math.Sin(endAngle)) * radius;

            var fig = new PathFigure { StartPoint = start };
            // Clockwise large arc from start to end; with the ends 1 rad apart, it covers the
            // remaining 2π − 1.
            fig.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, true, SweepDirection.Clockwise, true));
            // The head goes on the end point, or on the start when invertHead is set, showing the
            // opposite sense of rotation.
            var head1 = invertHead
                ? fig.StartPoint
                : end;
            // Barbs are the vectors (10, ±4) scaled by factor and rotated by the radial angle
            // ±1.35 rad, about 77°, close to the arc's tangent at the head.
            var angle = center.DirectionToPoint(head1) + (invertHead ? -1.35 : 1.35);
            fig.Segments.Add(new LineSegment(head1 - new Vector(10, 4).Rotate(angle) * factor, false));
            fig.Segments.Add(new LineSegment(head1, true));
            fig.Segments.Add(new LineSegment(head1 - new Vector(10, -4).Rotate(angle) * factor, true));

            return fig;
        }

        /// <summary>
        /// Generates shape consisting of multiple arrows
        /// </summary>
        /// <param name="load"></param>
        /// <param name="meshNodes"></param>
        /// <returns></returns>
        private Shape[] GenerateDistributedLoadShape(DistributedLoad load, MeshInfo meshNodes = null)
        {
            var length = 0d;

            // Special draw: force wellbore distributed loads negative and invert if drawing in top
            double beginMagnitude = Math.Min(load.BeginY, load.EndY);
            double endMagnitude = Math.Max(load.BeginY, load.EndY);
            // beginMagnitude and endMagnitude are the smaller and larger Y values; invertHead is
            // set for tangential loads whose smaller value is negative and at least as large in
            // size as the other. Example: BeginY −10, EndY 5 inverts; BeginY −3, EndY 5 does not.
            bool invertHead = load.CoordinateSystem == ECoordinateSystem.Tangential && beginMagnitude < 0 && Math.Abs(beginMagnitude) >= Math.Abs(endMagnitude);
            var hostEdge = (Edge)load.RelatedShape;
            // Arrow count per 40 symbol units, capped at MaxSymbolsPerEdge; with mesh data the
            // length is taken from the undeformed points.
            var count = Math.Min(MaxSymbolsPerEdge, meshNodes != null ? CalcIntermediatePointsCount(meshNodes.UndeformedPoints, out length) : CalcIntermediatePointsCount(hostEdge));
            // Default shift of 1 symbol unit; a fixed and multiplier pair on the same side shifts
            // by (−2, 1) and (2, 4) so their arrows sit apart.
            Vector shift = new Vector(0, 1) / ScaledZoomFactor / ScaleFactor;

            // Stacking sibling loads
            if (load is MultiplierDistributedLoad && load.SiblingOfType<FixedDistributedLoad>() != null
                && load.Side == load.SiblingOfType<FixedDistributedLoad>().Side)
            {
                shift = new Vector(2, 4) / ScaledZoomFactor / ScaleFactor;
            }

            if (load is FixedDistributedLoad && load.SiblingOfType<MultiplierDistributedLoad>() != null
                && load.Side == load.SiblingOfType<MultiplierDistributedLoad>().Side)
            {
                shift = new Vector(-2, 1) / ScaledZoomFactor / ScaleFactor;
            }

            // Ensure at least one start and end point
            var visualLoadsCount = hostEdge.Type == EdgeType.Straight || meshNodes != null ? 0 : 5;
            // Curved edges in the undeformed view get five extra points between arrows so the
            // envelope follows the curve, while arrows go only on every sixth row. Example: count
            // 3 gives 3 + 5·4 = 23 intermediates; with 25 rows once ends are added, arrows fall at
            // rows 0, 6, 12, 18 and 24.
            var intermediates = count + visualLoadsCount * (count + 1); // Draw number of intermediate points reflecting the size of the visual
            // End rows are added except on circle edges, whose figure closes on itself instead.
            var offsets = meshNodes != null ? GetDeformedOffsets(meshNodes, intermediates, length, !hostEdge.IsCircle) : hostEdge.GetIntermediatePoints(intermediates, !hostEdge.IsCircle);
            var count2 = offsets.GetLength(0);
            Vector vec;
            Vector increment;

            if (hostEdge.IsCircle)
            {
                // Circle edges use one constant vector taken from the begin values.
                increment = default(Vector);
                vec = NewLoadVector(load);
            }
            else
            {
                var v0 = NewLoadVector(load);
                var v1 = NewLoadVector(load, false);
                // Linear interpolation from begin to end over count2 − 1 steps; example: 11 rows
                // move the vector a tenth of the way per row.
                increment = (v1 - v0) / (count2 - 1);
                vec = v0;
            }
            var fig = new PathFigure { IsFilled = false, IsClosed = hostEdge.IsCircle };
            var geo = new PathGeometry();
            // Angle 0 or π added to each row's angle puts arrows on the MinusCenter side or the
            // other side.
            var node = load.Side == EEdgeSide.MinusCenter ? 0 : Math.PI;

            Shape dataShape1 = null;
            Shape dataShape2 = null;

            // Intermediate loads are not drawn as separate entities, but as links to the edge, so that we get a nice _|- shape
            for (var i = 0; i < count2; i++)
            {
                var angle = offsets[i, 2];
                // The shift is rotated with each row's direction so the stack offset follows the
                // edge.
                var delta = shift.Rotate(angle + node);
                Point pos = new Point(offsets[i, 0], offsets[i, 1]);
                // pos is the point on the edge and head lies along the scaled load; with
                // invertHead, pos is moved back instead and head stays on the edge.
                Point head = GetArrowHead(vec, load.CoordinateSystem, angle + node, ref pos, invertHead);

                pos += delta;
                head += delta;

                if (meshNodes == null)
                {
                    // The envelope joins the ends away from the edge: head normally, pos when
                    // inverted.
                    var e = invertHead ? pos : head;
                    if (i == 0)
                    {
                        fig.StartPoint = new Point(e.X * ScaleFactor, e.Y * ScaleFactor);
                    }
                    else
                    {
                        fig.Segments.Add(new LineSegment(new Point(e.X * ScaleFactor, e.Y * ScaleFactor), true));
                    }
                }

                // Arrows shorter than MinimumArrowLength symbol units are left out, while the
                // envelope point is still added.
                if (head.DistanceToPoint(pos) * ScaledZoomFactor * ScaleFactor >= MinimumArrowLength)
                {
                    // load arrows
                    if (i % (visualLoadsCount + 1) == 0)
                    {
                        var load2 = GenerateLoadFigure(pos, head);
                        geo.Figures.Add(load2);
                    }
                }

                // Labels only on the first and last rows, showing the length of (BeginX, BeginY)
                // or (EndX, EndY).
                if (MainWindow.ShowLoadLabels && (i == 0 || i == count2 - 1))
                {
                    var textAngle = (invertHead ? pos - head : head - pos).DirAngle().ToDegrees();
                    var offsetForPhrasing = invertHead ? pos : head;
                    var forceMagString = new Vector(i == 0 ? load.BeginX : load.EndX, i == 0 ? load.BeginY : load.EndY).Length;
                    var valStr = FriendlyValueConverter.ConvertValue(forceMagString, appendUnits: true);
                    var str = $"q={valStr}";
                    var tg = GetTextGeometry(str, ArrowHeadLength / ScaledZoomFactor, offsetForPhrasing, textAngle);
                    var dataShape = new Path
                    {
                        Data = tg,
                        StrokeThickness = 0,
                        Fill = load is FixedDistributedLoad ? SynevanAppContext.Current.CurrentSettings.LoadFixed : SynevanAppContext.Current.CurrentSettings.LoadMultiplier,
                        DataContext = load
                    };

                    if (i == 0)
                    {
                        dataShape1 = dataShape;

                    }
                    else
                    {
                        dataShape2 = dataShape;
                    }
                }

                vec += increment;
            }

            // In the deformed view only the arrows are drawn, without the envelope, and the
            // geometry stays unfrozen.
            if (meshNodes == null)
            {
                geo.Figures.Add(fig);
                geo.Freeze();
            }

            var path = GeneratePath(geo, load, SynevanAppContext.Current.CurrentSettings.LineThickness.Value);
            path.StrokeLineJoin = PenLineJoin.Round; // otherwise path edges with small angles can stick out too far

            if (MainWindow.ShowLoadLabels)
            {
                return new Shape[] { path, dataShape1, dataShape2 };
            }

            return new Shape[] { path };
        }

        /// <summary>
        /// Generate a geometry for a gravity arrow, used in GenerateBodyLoadArrow to generate the shape corresponding to the body load shape
        /// </summary>
        /// <param name="point"></param>
        /// <param name="bodyLoad"></param>
        /// <returns></returns>
        private IEnumerable<Shape> GenerateBodyLoadArrow(Point point, BodyLoad bodyLoad)
        {
            // htt is the line-thickness setting, used as the arrow stroke and for the origin dot
            // size.
            var htt = SynevanAppContext.Current.CurrentSettings.LineThickness.Value;
            var shapes = new List<Shape>();

            var invert = false; // Not supported until we implement 10 degree inclined gravity lines ;)
            // useMult is true for a FixedBodyLoad; it selects which sibling type to look for and
            // whether the origin dot is drawn.
            var useMult = bodyLoad is FixedBodyLoad;
            BodyLoad sibling = null;

            var v0 = NewLoadVector(bodyLoad);
            // Has actual load arrow?
            if (v0.Length > 0)
            {
                // Find out if isnt associated with a load
                sibling = useMult ? (BodyLoad)bodyLoad.SiblingOfType<MultiplierBodyLoad>() : bodyLoad.SiblingOfType<FixedBodyLoad>();
                // Stacking applies when a sibling exists and the two vectors lie within
                // LoadColinearity degrees.
                var stackingGravityLoads = false;

                if (sibling != null)
                {
                    var v1 = sibling.GetCurrentVector();
                    stackingGravityLoads = Math.Abs(Vector.AngleBetween(v0, v1)) < LoadColinearity;
                }

                // Side shift of −3 (fixed) or +3 (multiplier) symbol units when stacking, plus 5
                // along y, rotated perpendicular to the load.
                var vec = new Vector(stackingGravityLoads ? (useMult ? -3 : 3) : 0, 5) / ScaledZoomFactor / ScaleFactor;
                vec = vec.Rotate(v0.DirAngle().GetRightTurnAngle());
                var p = point;
                // offset is the arrow's head, up to 30 symbol units along the load from the point;
                // the arrow runs from the shifted point to it.
                var offset = GetArrowHead(v0, ECoordinateSystem.GlobalXY, 0, ref p, invert) + vec;
                p = p + vec;

                var fgu = new PathGeometry(new[] { GenerateGravityFigure(p, offset) });
                var sh = GeneratePath(fgu, bodyLoad, htt);
                shapes.Add(sh);

                if (MainWindow.ShowLoadLabels)
                {
                    var textAngle = (invert
                        ? p - offset
                        : offset - p).DirAngle().ToDegrees();

                    // Try to offset opposite the direction of the arrow
                    Point offsetForPhrasing = invert
                       ? p
                       : offset;
                    var valStr = FriendlyValueConverter.ConvertValue(bodyLoad.BodyUnits == ELoadUnits.KiloNewton ? new Vector(bodyLoad.Xf, bodyLoad.Yf).Length : new Vector(bodyLoad.Xa, bodyLoad.Ya).Length, appendUnits: true);
                    // KiloNewton loads show the length of (Xf, Yf) labelled b; other units show
                    // the length of (Xa, Ya) labelled a.
                    var text = $"{(bodyLoad.BodyUnits == ELoadUnits.KiloNewton ? "b" : "a")}={valStr}";
                    var tg = GetTextGeometry(text, ArrowHeadLength / ScaledZoomFactor, offsetForPhrasing, textAngle);
                    var dataShape = new Path
                    {
                        Data = tg,
                        StrokeThickness = 0,
                        Fill = bodyLoad is FixedBodyLoad ? SynevanAppContext.Current.CurrentSettings.LoadFixed : SynevanAppContext.Current.CurrentSettings.LoadMultiplier,
                        DataContext = bodyLoad
                    };
                    shapes.Add(dataShape);
                }
            }

            // Has multiplier circle?
            if (useMult || sibling == null)
            {
                // The origin dot is drawn for fixed body loads, and for a multiplier load only
                // when sibling is null, which also holds when its own vector is zero because no
                // sibling is looked up then; radius is two line thicknesses, and the path carries
                // none of GeneratePath's bindings.
                var r = htt * 2 / ScaledZoomFactor;
                var figure = CreateCircleFigure(new Point(point.X * ScaleFactor, point.Y * ScaleFactor), r, true);
                figure.Freeze();
                var geometry = new PathGeometry(new[] { figure });
                var path = new Path
                {
                    StrokeThickness = 0,
                    Fill = SynevanAppContext.Current.CurrentSettings.GravityOrigin,
                    DataContext = bodyLoad,
                    Visibility = System.Windows.Visibility.Visible,
                    IsEnabled = false,
                    Data = geometry
                };
                shapes.Add(path);
            }

            return shapes.ToArray();
        }

        /// <summary>
        /// Gets a default vector or uses the fixed size, attention: ignores Drawing rotation
        /// </summary>
        /// <param name="load"></param>
        /// <param name="begin"></param>
        /// <param name="fixedSize"></param>
        /// <returns></returns>
        private Vector NewLoadVector(Load load, bool begin = true, double? fixedSize = null)
        {
            // fixedSize, when given, replaces the stage maximum as the reference.
            var maxLoad = fixedSize ?? TheCanvas.Stage.GetMaxLoad(load);

            Vector v = new Vector();
            if (load is BodyLoad)
            {
                var bl = load as BodyLoad;
                v = bl.BodyUnits == ELoadUnits.KiloNewton ? new Vector(bl.Xf, bl.Yf) : new Vector(bl.Xa, bl.Ya);
            }
            else if (load is ConcentratedLoad)
            {
                var cl = load as ConcentratedLoad;
                v = new Vector(cl.X, cl.Y);
            }
            else if (load is DistributedLoad)
            {
                var dl = load as DistributedLoad;
                v = begin ? new Vector(dl.BeginX, dl.BeginY) : new Vector(dl.EndX, dl.EndY);
            }

            // Log-scaled length relative to the maximum. Example: |v| = 9 and maximum 99 give
            // log10(10)/log10(100) = 0.5; |v| equal to the maximum gives 1.
            var factor = Math.Log10(v.Length + 1) / Math.Log10(maxLoad + 1);

            // A zero vector is not normalized and stays zero.
            if (v.Length > 0)
            {
                v.Normalize();
            }
            return v * factor;
        }

        /// <summary>
        /// Fills the PathFigure (of a Path) with ArcSegments or LineSegments based on the Edge's shape.  
        /// </summary>
        /// <param name="figure">The figure to fill</param>
        /// <param name="edge">The Edge where to take the shape from</param>
        /// <param name="invert">Invert the begin and the endpoints of the nodes</param>
        private static void AddPathSegmentToFigure(PathFigure figure, Edge edge, bool invert)
        {
            // A span of 2π or more puts begin and end at the same point, which one ArcSegment
            // cannot draw, so the arc goes first to MidPoint and then on to the end node.
            if (Math.Abs(edge.Span) >= 2 * Math.PI)
            {
                figure.Segments.Add(new ArcSegment
                {
                    Point = new Point(edge.MidPoint.X * ScaleFactor, edge.MidPoint.Y * ScaleFactor),
                    IsStroked = true,
                    SweepDirection = invert ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                    IsLargeArc = Math.Abs(edge.Span / 2) > Math.PI,
                    Size = new Size(edge.Radius * ScaleFactor, edge.Radius * ScaleFactor)
                });

                // The second half ends at the begin node instead when inverted.
                var p = invert ? edge.NodBgn.Position : edge.NodEnd.Position;
                var arcSegment = new ArcSegment
                {
                    Point = new Point(p.X * ScaleFactor, p.Y * ScaleFactor),
                    IsStroked = true,
                    SweepDirection = invert ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                    IsLargeArc = Math.Abs(edge.Span / 2) > Math.PI,
                    Size = new Size(edge.Radius * ScaleFactor, edge.Radius * ScaleFactor)
                };

                figure.Segments.Add(arcSegment);
            }
            else if (edge.Type == EdgeType.Circular)
            {
                // Sweep is counterclockwise in the edge's own direction and clockwise when walked
                // backwards; the large-arc flag is set for spans over π. Example: a span of 3π/2
                // gives IsLargeArc true.
                var p = invert ? edge.NodBgn.Position : edge.NodEnd.Position;
                var arcSegment = new ArcSegment
                {
                    Point = new Point(p.X * ScaleFactor, p.Y * ScaleFactor),
                    IsStroked = true,
                    SweepDirection = invert ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                    IsLargeArc = Math.Abs(edge.Span) > Math.PI,
                    Size = new Size(edge.Radius * ScaleFactor, edge.Radius * ScaleFactor)
                };

                figure.Segments.Add(arcSegment);
            }
            else
            {
                // Straight edges add a line to the far end; the current point must already be at
                // the near end, as the callers arrange.
                var p = invert ? edge.NodBgn.Position : edge.NodEnd.Position;
                var arcSegment = new LineSegment
                {
                    Point = new Point(p.X * ScaleFactor, p.Y * ScaleFactor),
                    IsStroked = true
                };

                figure.Segments.Add(arcSegment);
            }
        }

        /// <summary>
        /// Method to draw circular segments (Path with ArcSegments)
        /// </summary>
        /// <param name="figure">The figure to add arc segments to</param>
        /// <param name="edge">The circular edge</param>
        private static void AddCircleToFigure(PathFigure figure, Edge edge)
        {
            // The figure must already start at center + (r, 0); two half-circle arcs go to center
            // − (r, 0) and back.
            var r = edge.Radius * ScaleFactor;

            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(edge.Center.X * ScaleFactor, edge.Center.Y * ScaleFactor) + new Vector(-r, 0),
                IsStroked = true,
                SweepDirection = SweepDirection.Counterclockwise,
                IsLargeArc = true,
                Size = new Size(r, r)
            });

            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(edge.Center.X * ScaleFactor, edge.Center.Y * ScaleFactor) + new Vector(r, 0),
                IsStroked = true,
                SweepDirection = SweepDirection.Counterclockwise,
                IsLargeArc = true,
                Size = new Size(r, r)
            });
        }

        /// <summary>
        /// Method to generate a Path for a Visual
        /// </summary>
        /// <param name="geometry">The geometry to show</param>
        /// <param name="dataContext">The data context belonging to the SynevanEntity this path is attached to</param>
        /// <param name="stroke">The width of the line: the radius when dealing with plane</param>
        private Path GeneratePath(Geometry geometry, object dataContext, double stroke = double.NaN)
        {
            // A NaN stroke means a filled symbol with no outline; any other value is in symbol
            // units and is divided by ScaledZoomFactor. Fill starts Transparent, which WPF
            // hit-tests, unlike a null brush.
            Path path = new Path
            {
                StrokeThickness = double.IsNaN(stroke) ? 0 : stroke / ScaledZoomFactor,
                Fill = Brushes.Transparent,
                DataContext = dataContext,
                IsEnabled = false,
                Visibility = System.Windows.Visibility.Visible,
                Data = geometry,
                SnapsToDevicePixels = false
            };

            // By default both bindings read the path itself.
            object objectToBindVisibilityTo = path;
            SynevanFeature feature = dataContext as SynevanFeature;
            // For a feature whose shape already has a visual, the path follows that visual: its
            // Visibility is bound one way to the visual's, and the brush binding below reads the
            // visual's IsEnabled instead of the path's.
            if (feature != null && feature.RelatedShape != null && feature.RelatedShape.HasVisual())
            {
                objectToBindVisibilityTo = feature.RelatedShape.GetVisual();
                Binding binding11 = new Binding
                {
                    Mode = BindingMode.OneWay,
                    Source = objectToBindVisibilityTo,
                    Path = new PropertyPath(UIElement.VisibilityProperty)
                };
                path.SetBinding(UIElement.VisibilityProperty, binding11);
            }

            // Filled symbols bind Fill and stroked ones Stroke; BrushConverter receives the data
            // context and the bound property.
            var dp = double.IsNaN(stroke) ? Shape.FillProperty : Shape.StrokeProperty;
            var binding = new Binding
            {
                Mode = BindingMode.OneWay,
                Source = objectToBindVisibilityTo,
                Path = new PropertyPath(UIElement.IsEnabledProperty),
                Converter = BrushConverter,
                ConverterParameter = new object[] { dataContext, dp }
            };
            path.SetBinding(dp, binding);
            return path;
        }


        /// <summary>
        /// Private methods to get the amount of points to plot (i.e. to have line symbols)
        /// </summary>
        /// <param name="edge">The edge where to calculate on</param>
        /// <returns></returns>
        private int CalcIntermediatePointsCount(Edge edge)
        {
            // One symbol per 40 symbol units, at least 1. Example: a length of 130 symbol units
            // gives 3, and anything under 80 gives 1.
            return Math.Max((int)Math.Floor(ScaledZoomFactor * ScaleFactor * edge.Length / 40), 1);
        }

        /// <summary>
        /// Private methods to get the amount of points to plot (i.e. to have line symbols)
        /// </summary>
        /// <param name="meshNodes">The edge's mesh interpretation</param>
        /// <param name="length">Length of the edge</param>
        /// <returns></returns>
        private int CalcIntermediatePointsCount(Point[] meshNodes, out double length)
        {
            // Sums the lengths of the point pairs; the array must hold whole pairs because index i
            // + 1 is read.
            length = 0;
            for (var i = 0; i < meshNodes.Length; i += 2)
            {
                length += meshNodes[i + 1].DistanceToPoint(meshNodes[i]);
            }
            return Math.Max((int)Math.Floor(ScaledZoomFactor * ScaleFactor * length / 40), 1);
        }

        /// <summary>
        /// Get arrays of offsets from deformated interpretation.
        /// intermediates is count of intermediate points to draw.
        /// </summary>
        /// <param name="meshNodes"></param>
        /// <param name="intermediates"></param>
        /// <param name="length"></param>
        /// <param name="addEnds"></param>
        /// <returns></returns>
        private static double[,] GetDeformedOffsets(MeshInfo meshNodes, int intermediates, double length, bool addEnds)
        {
            // The undeformed points are walked with preprocess set, giving for each row the
            // segment's start index and the fraction along it.
            var offsets = GetIntermediatePoints(meshNodes.UndeformedPoints, intermediates, length, addEnds, preprocess: true);
            var count = offsets.GetLength(0);
            var rt = new double[count, 3];
            for (int i = 0; i < count; i++)
            {
                // Each row is mapped onto the same segment of the deformed points at the same
                // fraction, with the deformed segment's direction as angle, so symbols keep their
                // relative place as the mesh deforms.
                var start = (int)offsets[i, 0];
                var v = meshNodes.DeformedPoints[start + 1] - meshNodes.DeformedPoints[start];
                var p = meshNodes.DeformedPoints[start] + v * offsets[i, 1];
                rt[i, 0] = p.X;
                rt[i, 1] = p.Y;
                rt[i, 2] = Math.Atan2(v.Y, v.X);
            }
            return rt;
        }

        /// <summary>
        /// Gets intermediate points locations. Performs calculation only based on coordinates.
        /// </summary>
        /// <param name="meshNodes"></param>
        /// <param name="intermediates"></param>
        /// <param name="length"></param>
        /// <param name="addEnds"></param>
        /// <param name="preprocess">only return information with increasing step</param>
        /// <returns></returns>
        private static double[,] GetIntermediatePoints(Point[] meshNodes, int intermediates, double length, bool addEnds = false, bool preprocess = false)
        {
            // Points are spaced length/(intermediates + 1) apart, so none fall on the ends unless
            // addEnds adds them as extra rows.
            var step = (length) / (intermediates + 1);
            var indexIsRow = addEnds ? intermediates + 2 : intermediates;
            // Rows under preprocess hold (segment start index, fraction); the others hold (x, y,
            // angle).
            var rt = new double[indexIsRow, preprocess ? 2 : 3];
            var currentLength = 0.0;
            var first = true;

            Vector v = default(Vector);

            int i, j;
            // i walks the start index of each point pair; j is the next row to write.
            for (i = 0, j = 0; i < meshNodes.Length; i += 2)
            {
                v = (meshNodes[i + 1] - meshNodes[i]);
                var vl = v.Length;
                // With addEnds, the first row is the start of the first segment.
                if (first && addEnds)
                {
                    if (preprocess)
                    {
                        rt[j, 0] = i;
                        rt[j++, 1] = 0;
                    }
                    else
                    {
                        rt[j, 0] = meshNodes[i].X;
                        rt[j, 1] = meshNodes[i].Y;
                        rt[j++, 2] = Math.Atan2(v.Y, v.X);
                    }
                    first = false;
                }

                // currentLength is the distance walked since the last emitted point; a segment too
                // short to reach the next step only adds to it.
                if (currentLength + vl < step)
                {
                    currentLength += vl;
                }
                else
                {
                    // shift is where the next point falls on this segment.
                    var shift = step - currentLength;
                    if (v.Length > 0)
                    {
                        v.Normalize();
                    }

                    // Points are emitted every step until the segment is used up; rows past the
                    // end of the array are not written.
                    do
                    {
                        var dummy = meshNodes[i] + v * shift;
                        if (j < indexIsRow)
                        {
                            if (preprocess)
                            {
                                rt[j, 0] = i;
                                rt[j++, 1] = shift / vl;
                            }
                            else
                            {
                                rt[j, 0] = dummy.X;
                                rt[j, 1] = dummy.Y;
                                rt[j++, 2] = Math.Atan2(v.Y, v.X);
                            }
                        }
                        first = false;
                        shift += step;
                    }
                    while (shift < vl);
                    // The part of the last step already covered carries into the next segment.
                    // Example: one segment of length 10 and 4 intermediates give step 2 and points
                    // at 2, 4, 6 and 8, plus rows at 0 and 10 with addEnds (fractions 0.2 to 0.8
                    // under preprocess).
                    currentLength = step - (shift - vl);
                }
            }

            if (addEnds)
            {
                // The last row is overwritten with the end of the last segment; preprocess stores
                // the last pair's start index with fraction 1.
                j = rt.GetLength(0) - 1;
                i = meshNodes.Length - 1;
                if (preprocess)
                {
                    rt[j, 0] = i - 1;
                    rt[j, 1] = 1;
                }
                else
                {
                    rt[j, 0] = meshNodes[i].X;
                    rt[j, 1] = meshNodes[i].Y;
                    rt[j, 2] = Math.Atan2(v.Y, v.X);
                }
            }

            return rt;
        }

        /// <summary>
        /// Get text geometry.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="size"></param>
        /// <param name="pos"></param>
        /// <param name="arrowDirection"></param>
        /// <returns></returns>
        private Geometry GetTextGeometry(string text, double size, Point? pos = null, double arrowDirection = 0)
        {
            // The font size is capped at 35000.
            size = Math.Min(35000, size);
            Typeface typeface = new Typeface(new FontFamily("Arial"),
                FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            // Text is laid out in bold Arial with the invariant culture, at the requested size in
            // canvas units.
            var ngtext = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, size, Brushes.White);
            Geometry geo = ngtext.BuildGeometry(new Point(0, 0));
            if (pos.HasValue)
            {
                // Get an offset to put the text origin above the thing if drawn in below the thing
                double textOffset = 3 / ScaledZoomFactor;
                Vector v;
                // The anchor offset depends on the direction in degrees: (45, 135], (135, 225] and
                // (225, 315) take their own branches, and any other value, negatives included,
                // falls to the last one.
                if (arrowDirection > 45 && arrowDirection <= 135) // below
                {
                    v = new Vector(-geo.Bounds.Width / 2, textOffset + geo.Bounds.Height);
                }
                else if (arrowDirection > 135 && arrowDirection <= 225) // left
                {
                    v = new Vector(-textOffset - geo.Bounds.Width, geo.Bounds.Height / 2);
                }
                else if (arrowDirection > 225 && arrowDirection < 315) // top
                {
                    v = new Vector(-geo.Bounds.Width / 2, textOffset);
                }
                else // right
                {
                    v = new Vector(textOffset, geo.Bounds.Height / 2);
                }

                // The offset is in canvas units and is divided by ScaleFactor to add it to the
                // world-unit anchor, which is multiplied back below.
                pos = pos + v / ScaleFactor;
                var tg = new TransformGroup();
                // The text is mirrored vertically before translation; the same flip is applied
                // when no position is given.
                tg.Children.Add(new ScaleTransform { ScaleX = 1, ScaleY = -1 });
                tg.Children.Add(new TranslateTransform(pos.Value.X * ScaleFactor, pos.Value.Y * ScaleFactor));
                geo.Transform = tg;
            }
            else
            {
                geo.Transform = new ScaleTransform { ScaleX = 1, ScaleY = -1 };
            }

            // Flattening turns the glyph curves into line segments.
            return geo.GetFlattenedPathGeometry();
        }

        /// <summary>
        /// Generate a transform group to apply to a specific shape
        /// Other transforms are often added afterwards (retrieve with Children)
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        private Transform GenerateTransformGroup(double angle)
        {
            // Scale first and rotation second, both about the origin; callers append a translation
            // to the returned group and rely on it being a TransformGroup.
            return new TransformGroup
            {
                Children =
                    {
                        new ScaleTransform {ScaleX = 1d / ScaledZoomFactor, ScaleY = 1d / ScaledZoomFactor},
                        new RotateTransform { Angle = angle.ToDegrees() }
                    }
            };
        }

        /// <summary>
        /// Storage class for undeformed and deformed points (for cross section approaches)
        /// </summary>
        public class MeshInfo
        {
            /// <summary>
            /// Point pairs, one pair per segment, as the segment walkers read them; point features
            /// use only index 0.
            /// </summary>
            public Point[] UndeformedPoints { get; set; }

            /// <summary>
            /// Same layout as UndeformedPoints; drawing positions come from here, while symbol
            /// spacing is measured on the undeformed points.
            /// </summary>
            public Point[] DeformedPoints { get; set; }
        }
    }
}
