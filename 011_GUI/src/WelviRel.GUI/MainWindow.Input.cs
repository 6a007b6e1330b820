using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Synevan.Data;
using Synevan.Shapes;
using WelviRel.Data;

namespace WelviRel.GUI
{
    /// <summary>
    /// The mouse, keyboard and context menu of the stage canvases: the current tool selects, draws (with the
    /// building points and the rubber band), edits the selection (move, scale, rotate, copy and paste), forms the
    /// water table, zooms and pans; points snap to shapes and the grid, and are also typed in the cursor entry.
    /// </summary>
    public sealed partial class MainWindow
    {
        /// <summary>Where the mouse went down to pan the canvas (in the canvas' container), while panning.</summary>
        private Point? panStart;

        /// <summary>The drawing tools that finish with their second point (the others go on from the last point).</summary>
        private static readonly HashSet<ETool> TwoPointTools = new HashSet<ETool> { ETool.Connector, ETool.Plate, ETool.Pile, ETool.Nail, ETool.GeoGrid, ETool.ShearJoint, ETool.ResultSection, ETool.Rectangle, ETool.Circle };

        /// <summary>
        /// Canvas units are model units times ScreenCoordinates.Scale. With a Scale of 10, the
        /// canvas point (250, 40) is the model point (25, 4).
        /// </summary>
        private static Point ToModel(Point canvasPoint)
        {
            return new Point(canvasPoint.X / ScreenCoordinates.Scale, canvasPoint.Y / ScreenCoordinates.Scale);
        }

        #region Mouse

        private void CursorMouseMove(object sender, MouseEventArgs e)
        {
            var canvas = GetCanvas(sender);
            if (canvas == null)
                return;
            if (panStart.HasValue)
            {
                var container = (ContentControl)canvas.Parent;
                var now = e.GetPosition(container);
                // The pan uses positions in the container, not in the canvas. The canvas moves
                // with its margin, so its own positions would cancel the movement.
                canvas.Margin = new Thickness(canvas.Margin.Left + now.X - panStart.Value.X, canvas.Margin.Top + now.Y - panStart.Value.Y, 0, 0);
                // Each move adds only its own delta, because the start moves on with the mouse.
                panStart = now;
                return;
            }
            ProcessMouseMove(canvas, ToModel(e.GetPosition(canvas)));
        }

        /// <summary>Follows the mouse at a point (model units): snapping cues, the coordinates, the water line, the clipboard's shapes.</summary>
        private void ProcessMouseMove(WelviRelCanvas canvas, Point point)
        {
            if (ShowResults)
            {
                SynevanShape resultShape = null;
                UpdatePositionInStatus(PerformResultSnap(canvas, point, ref resultShape));
                return;
            }
            SynevanShape shape;
            canvas.HideAllCues();
            var snapped = SnapPoint(canvas, point, false, out shape);
            // The grid cue shows only when the grid's point is the point that SnapPoint actually
            // returned.
            var cue = shape is Node ? canvas.SnapToNodeCue : shape is Edge ? canvas.SnapToEdgeCue : canvas.CalculateSnapToGrid(point, SnapThreshold) == snapped ? canvas.SnapToGridCue : null;
            // With the Select tool the snapping cues stay hidden.
            if (cue != null && CurrentTool != ETool.Select)
            {
                cue.Margin = new Thickness(snapped.X * ScreenCoordinates.Scale, snapped.Y * ScreenCoordinates.Scale, 0, 0);
                cue.Visibility = Visibility.Visible;
            }
            if (CurrentTool == ETool.WaterTable)
                canvas.UpdateWaterLine(snapped);
            if (CurrentTool == ETool.Paste)
                canvas.ClipboardCanvas.RenderTransform = new TranslateTransform((snapped.X - ClipboardShapesBasepoint.X) * ScreenCoordinates.Scale, (snapped.Y - ClipboardShapesBasepoint.Y) * ScreenCoordinates.Scale);
            CursorEntry.AbsolutePosition = snapped;
            UpdatePositionInStatus(snapped);
        }

        private void CursorMouseDown(object sender, MouseButtonEventArgs e)
        {
            var canvas = GetCanvas(sender);
            if (canvas == null || e.Handled)
                return;
            // && binds before ||, so the middle button always pans, and the left button pans only
            // with the Pan tool.
            if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Left && CurrentTool == ETool.Pan)
            {
                panStart = e.GetPosition((IInputElement)canvas.Parent);
                e.Handled = true;
            }
            else if (e.ChangedButton == MouseButton.Left)
            {
                ProcessClick(canvas, ToModel(e.GetPosition(canvas)), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                e.Handled = true;
            }
        }

        private void CursorMouseUp(object sender, MouseButtonEventArgs e)
        {
            var canvas = GetCanvas(sender);
            // panStart is cleared before any return, so releasing any button ends a pan.
            panStart = null;
            if (canvas == null || e.ChangedButton != MouseButton.Left || !BeginDragPoint.HasValue || (CurrentTool != ETool.Select && CurrentTool != ETool.Zoom))
                return;
            var point = ToModel(e.GetPosition(canvas));
            // The rectangle and its direction are taken from BeginDragPoint before FinishDragging
            // runs.
            var rect = new Rect(BeginDragPoint.Value, point);
            bool backwards = point.X < BeginDragPoint.Value.X;
            FinishDragging(canvas, false);
            // A drag smaller than SnapThreshold both ways, measured at the current zoom, counts as
            // a click.
            bool click = rect.Width * canvas.ScaledZoomFactor < SnapThreshold && rect.Height * canvas.ScaledZoomFactor < SnapThreshold;
            if (CurrentTool == ETool.Zoom)
            {
                if (click)
                    canvas.ZoomInOut(1.5);
                else
                    canvas.ZoomToRectangle(rect, 0);
            }
            else if (click)
                CancelSelection(canvas);
            else
                SelectShapesInRectangle(rect, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), Keyboard.Modifiers.HasFlag(ModifierKeys.Control), backwards, canvas);
            e.Handled = true;
        }

        /// <summary>Zooms in or out about the point under the mouse.</summary>
        private void CursorMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var canvas = GetCanvas(sender);
            if (canvas == null || e.Handled)
                return;
            var container = (ContentControl)canvas.Parent;
            var point = e.GetPosition(canvas);
            // The point under the mouse stays fixed on screen. Its position in the container is
            // taken before and after the zoom, and the margin is shifted by the difference.
            var before = canvas.TranslatePoint(point, container);
            // One notch in and one out give the same factor again, up to rounding.
            canvas.ZoomFactor *= e.Delta > 0 ? 1.2 : 1 / 1.2;
            // Without this the second TranslatePoint would still use the old layout, and the
            // margin would not move.
            canvas.UpdateLayout();
            var after = canvas.TranslatePoint(point, container);
            canvas.Margin = new Thickness(canvas.Margin.Left + before.X - after.X, canvas.Margin.Top + before.Y - after.Y, 0, 0);
            e.Handled = true;
        }

        private void CursorMouseLeave(object sender, MouseEventArgs e)
        {
            GetCanvas(sender)?.HideAllCues();
            // Panning stops when the mouse leaves, because the button-up may never reach this
            // canvas.
            panStart = null;
        }

        #endregion

        #region The tools

        /// <summary>A click (or typed point) at a point in model units with the current tool.</summary>
        private void ProcessClick(WelviRelCanvas canvas, Point point, bool accumulate, bool typed = false)
        {
            LastClick = point;
            if (ShowResults)
            {
                SynevanShape resultShape = null;
                var resultPoint = PerformResultSnap(canvas, point, ref resultShape);
                ShowPointResultData(canvas, resultPoint, resultShape);
                return;
            }
            SynevanShape shape;
            // A typed point is snapped only to shapes, never to the grid or the ortho line. Mouse
            // moves pass false for scanFaces, clicks pass true.
            var snapped = typed ? FindSnapPoint(point, out shape, canvas, true, true, true) : SnapPoint(canvas, point, true, out shape);
            var stage = canvas.Stage;
            switch (CurrentTool)
            {
                case ETool.Select:
                    if (shape != null)
                        SelectOneShape(shape, accumulate, canvas);
                    else
                        BeginRubberband(canvas, point);
                    break;
                case ETool.Zoom:
                    BeginRubberband(canvas, point);
                    break;
                case ETool.Point:
                    stage.UndoEngine.StartSession();
                    Apply(canvas, stage.Data.Insert(new Node(snapped)));
                    break;
                case ETool.WaterTable:
                    stage.UndoEngine.StartSession();
                    canvas.FormWaterTable(stage.Data, snapped);
                    break;
                case ETool.FixedEndAnchor:
                case ETool.MeshFan:
                case ETool.ResultPoint:
                    stage.UndoEngine.StartSession();
                    var node = shape as Node;
                    if (node == null)
                    {
                        var update = stage.Data.Insert(new Node(snapped));
                        Apply(canvas, update);
                        // The feature goes on the stage's node at the point, found within 1e-9,
                        // and not on the Node object handed to Insert.
                        node = stage.Data.Nodes.First(n => (n.Position - snapped).Length < 1e-9);
                    }
                    canvas.AddFeature(node, FeatureOfTool(CurrentTool), null);
                    break;
                case ETool.Move:
                case ETool.Scale:
                case ETool.Rotate:
                    // The first click sets the base point. The second applies the offset from it
                    // and returns to Select.
                    if (!BeginDragPoint.HasValue)
                        BeginSelectionTransform(canvas, snapped);
                    else
                    {
                        PerformSelectionTransform(canvas, snapped - BeginDragPoint.Value, CurrentTool);
                        CurrentTool = ETool.Select;
                    }
                    break;
                case ETool.Copy:
                    // The clicked point becomes the base point, and Paste stays current, so each
                    // later click pastes another copy.
                    ClipboardShapes = stage.Data.Copy(DetermineCopyParticipants());
                    ClipboardShapesBasepoint = snapped;
                    GeometryTab.CanPaste = true;
                    CurrentTool = ETool.Paste;
                    break;
                case ETool.Paste:
                    stage.UndoEngine.StartSession();
                    Apply(canvas, stage.Data.Paste(ClipboardShapes, snapped - ClipboardShapesBasepoint));
                    break;
                default:
                    if (DrawingTools.Contains(CurrentTool))
                        Draw(canvas, snapped, shape is Node);
                    break;
            }
        }

        /// <summary>A point of the shape being drawn: the first begins it; the next ones insert its edges.</summary>
        private void Draw(WelviRelCanvas canvas, Point point, bool onNode)
        {
            var stage = canvas.Stage;
            if (BuildingPoints.Count == 0)
            {
                BeginBuilding(canvas, point);
                return;
            }
            var begin = BuildingPoints.Last().Position;
            // For an arc the second point is its end and adds no edge yet.
            if (CurrentTool == ETool.Arc && BuildingPoints.Count == 1)
            {
                // the arc's end point; the third point is one the arc passes through
                BuildingPoints.Add(new Node(point));
                return;
            }
            // A point that repeats the last one, within 1e-9, is ignored, so no zero-length edge
            // is made.
            if ((point - begin).Length < 1e-9)
                return;
            var update = new GraphUpdate();
            var lineEdges = new List<SynevanShape>();
            switch (CurrentTool)
            {
                case ETool.Rectangle:
                    // The corners are listed in order around the rectangle, so corner i joins
                    // corner (i + 1) % 4. Begin (0,0) and point (4,2) give (0,0), (4,0), (4,2),
                    // (0,2).
                    var corners = new[] { begin, new Point(point.X, begin.Y), point, new Point(begin.X, point.Y) };
                    for (int i = 0; i < 4; i++)
                        stage.Data.InsertLineEdge(corners[i], corners[(i + 1) % 4], ref update);
                    break;
                case ETool.Circle:
                    update = stage.Data.Insert(new Edge(EdgeType.Arc, null, null, new List<Point> { begin, point }), true);
                    break;
                case ETool.Arc:
                    var arc = ArcThrough(BuildingPoints[0].Position, BuildingPoints[1].Position, point);
                    if (arc == null)
                        return;
                    update = stage.Data.Insert(arc, true);
                    break;
                case ETool.Connector:
                    update = stage.Data.Insert(new Edge(EdgeType.Line, new Node(begin, true), new Node(point, true), (List<Point>)null, true), true);
                    break;
                default:
                    // Only this case fills lineEdges. The other tools pass an empty list to
                    // ApplyFeatureToShapes.
                    lineEdges = stage.Data.InsertLineEdge(begin, point, ref update);
                    break;
            }
            // the connector's feature first: AddFeature refuses it for an edge that has its drawing
            if (CurrentTool == ETool.Connector)
                foreach (var edge in update.newEdges)
                    canvas.AddFeature(edge, typeof(Connector), null);
            Apply(canvas, update);
            var feature = FeatureOfTool(CurrentTool);
            if (feature != null)
                canvas.ApplyFeatureToShapes(new FeatureReference { TypeOfFeature = feature, AssociatedTool = CurrentTool }, lineEdges);

            FinishDragging(canvas, false);
            // After an edge, line tools go on building from its end point, unless that point
            // landed on a node. Two-point tools and the arc stop here.
            if (!TwoPointTools.Contains(CurrentTool) && CurrentTool != ETool.Arc && !onNode)
                BeginBuilding(canvas, point);
        }

        /// <summary>
        /// The point a tool takes at a point: the shape's point it snaps to, else (a free point) the rounded point, or the
        /// grid's point near it, or its point on an ortho line (shown) from where the drawing or edit began, when these are on.
        /// </summary>
        private Point SnapPoint(WelviRelCanvas canvas, Point point, bool scanFaces, out SynevanShape shape)
        {
            var snapped = FindSnapPoint(point, out shape, canvas, true, scanFaces, true);
            // A snap to a node or an edge wins over the grid, and the grid wins over the ortho
            // line.
            if (shape is Node || shape is Edge)
                return snapped;
            var grid = GeometryTab.CanSnapToGrid ? canvas.CalculateSnapToGrid(point, SnapThreshold) : null;
            if (grid.HasValue)
                return grid.Value;
            Point ortho, orthoEnd;
            bool twoLines;
            if (!GeometryTab.CanSnapToOrtho || !(DuringDrawing || DuringEditing) || ToolsWithoutOrthoLine.Contains(CurrentTool) ||
                !canvas.CalculateOrthoLine(out ortho, out orthoEnd, SnapThreshold, BeginDragPoint.Value, snapped, canvas.OrthoIsContinuous, out twoLines, BeginDragPoint.Value))
                return snapped;
            canvas.ShowOrthoLine = true;
            canvas.OrthoCue.Margin = new Thickness(ortho.X * ScreenCoordinates.Scale, ortho.Y * ScreenCoordinates.Scale, 0, 0);
            canvas.OrthoCue.Visibility = Visibility.Visible;
            return ortho;
        }

        private void BeginBuilding(WelviRelCanvas canvas, Point point)
        {
            // Each shape being built opens its own undo session.
            canvas.Stage.UndoEngine.StartSession();
            BuildingPoints.Add(new Node(point));
            BeginRubberband(canvas, point);
            CursorEntry.Reference = point;
        }

        private void BeginRubberband(WelviRelCanvas canvas, Point point)
        {
            BeginDragPoint = point;
            // The old rubber band is removed from its own element's layer before it is replaced.
            if (RubberAdorner != null)
                AdornerLayer.GetAdornerLayer(RubberAdorner.AdornedElement)?.Remove(RubberAdorner);
            RubberAdorner = new RubberbandAdorner(canvas, point, null, CurrentTool) { Visibility = Visibility.Visible };
        }

        /// <summary>Shows a change of the stage's graph and records it for undo.</summary>
        private static void Apply(WelviRelCanvas canvas, GraphUpdate update)
        {
            canvas.UpdateShapeVisuals(update);
            canvas.Stage.UndoEngine.PushMemento(canvas.Stage.Data, update);
            canvas.ReevaluateShapes(update);
        }

        /// <summary>The feature that a tool draws (its AssociatedTool attribute), or null.</summary>
        private static Type FeatureOfTool(ETool tool)
        {
            // Every call scans the assembly. Tools match by the enum name as a string, and
            // abstract types are skipped.
            return typeof(Load).Assembly.GetTypes().FirstOrDefault(t => typeof(SynevanFeature).IsAssignableFrom(t) && !t.IsAbstract
                && ((AssociatedToolAttribute)Attribute.GetCustomAttribute(t, typeof(AssociatedToolAttribute)))?.ToolName == tool.ToString());
        }

        /// <summary>The arc from begin to end through a third point (counter-clockwise from its first node, about its centre), or null when the three points are on one line.</summary>
        private static Edge ArcThrough(Point begin, Point end, Point through)
        {
            double ax = begin.X, ay = begin.Y, bx = through.X, by = through.Y, cx = end.X, cy = end.Y;
            // d is zero exactly when the three points are on one line. Such points have no circle
            // through them.
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 1e-9)
                return null;
            var centre = new Point(((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d,
                                   ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d);
            // The sign of the cross product decides which node comes first: when it is negative,
            // begin comes first; otherwise end does. With begin (1,0), through (0,1) and end
            // (-1,0), d is 4, the centre is (0,0) and the cross product is 2, so the edge runs
            // from (-1,0) to (1,0).
            bool counterClockwise = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax) < 0;
            return counterClockwise
                ? new Edge(EdgeType.Curve, new Node(begin), new Node(end), new List<Point> { centre })
                : new Edge(EdgeType.Curve, new Node(end), new Node(begin), new List<Point> { centre });
        }

        #endregion

        #region Keyboard and context menu

        private void CursorKeyPressed(object sender, KeyEventArgs e)
        {
            var canvas = CurrentCanvas;
            // Keys typed in other text boxes are left to them. Only the cursor entry's keys act on
            // the canvas.
            bool typing = e.OriginalSource is TextBox && !CursorEntry.IsAncestorOf((DependencyObject)e.OriginalSource);
            if (canvas == null || typing)
                return;
            bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            switch (e.Key)
            {
                case Key.Escape:
                    EscapeCurrentTool(canvas);
                    break;
                case Key.Enter:
                    // the point typed in the cursor entry
                    ProcessClick(canvas, CursorEntry.AbsolutePosition, false, true);
                    break;
                case Key.Delete when SelectedObjects.Count > 0:
                    GeometryTab.Delete_Click(this, e);
                    break;
                case Key.A when control:
                    SelectAll(canvas);
                    break;
                case Key.Z when control:
                    PerformUndo();
                    break;
                case Key.Y when control:
                    PerformRedo();
                    break;
                // Other keys, and Delete with nothing selected, stay unhandled so they reach other
                // handlers.
                default:
                    return;
            }
            e.Handled = true;
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            UpdateContextMenu();
            if (DuringDrawing)
                TheContextMenu.Items.Insert(0, ContextCancelDrawing);
            if (DuringEditing)
                TheContextMenu.Items.Insert(0, ContextCancelEditing);
        }

        private void ContextMenu_DeleteShape(object sender, RoutedEventArgs e)
        {
            GeometryTab.Delete_Click(sender, e);
        }

        private void ContextMenu_CancelDrawing(object sender, RoutedEventArgs e)
        {
            FinishDragging(CurrentCanvas, true);
        }

        private void ContextMenu_CancelEditing(object sender, RoutedEventArgs e)
        {
            FinishShapeDrag(CurrentCanvas, true);
            FinishDragging(CurrentCanvas, false);
        }

        #endregion
    }
}
