/*
 * Keeps the ribbon's tool toggle buttons in step with the current tool, and runs the drag life
 * cycle for moving, scaling and rotating the selected shapes on a canvas. It also snaps pointer
 * positions to nodes, edges, grid points and faces, or to the points and segments of a static
 * result mesh. BeginSelectionTransform records BeginDragPoint, builds DragParticipants, hides or
 * removes their visuals and creates the rubberband. PerformSelectionTransform then applies the
 * transform to the stage data as one undo memento and redraws. FinishShapeDrag instead ends the
 * drag and, when cancelling, restores the visuals. FinishDragging is the shared step that clears
 * BuildingPoints, the rubberband, BeginDragPoint and the ortho flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls.Ribbon;
using Synevan.Data;
using ZalmeRel;
using Synevan.Numeric;
using Synevan.Shapes;
using WelviRel.Data;

namespace WelviRel.GUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : RibbonWindow, IDisposable
    {
        /// <summary>
        /// Update the ribbon buttons to reflect the current tool.
        /// </summary>
        private void UpdateToolRibbonButtons()
        {
            // First pass: each toggle button that sits directly in a ribbon group and carries an
            // ETool parameter is checked exactly when that tool is CurrentTool. Buttons nested
            // deeper, such as inside menus, are not visited.
            MainRibbon.Items.OfType<RibbonTab>().ToList().ForEach(item =>
                item.Items.OfType<RibbonGroup>().ToList().ForEach(g =>
                    g.Items.OfType<RibbonToggleButton>().Where(button =>
                        button.CommandParameter is ETool
                    ).ToList().ForEach(button =>
                        button.IsChecked = CurrentTool.Equals(button.CommandParameter)
                    )
                )
            );

            // Second pass: buttons bound to a FeatureReference are checked when the tool
            // associated with that feature is the current tool, so a feature button stays lit
            // while its tool is active.
            MainRibbon.Items.OfType<RibbonTab>().ToList().ForEach(item =>
                item.Items.OfType<RibbonGroup>().ToList().ForEach(g =>
                    g.Items.OfType<RibbonToggleButton>().Where(button =>
                        button.CommandParameter is FeatureReference
                    ).ToList().ForEach(button =>
                        button.IsChecked = CurrentTool.Equals((button.CommandParameter as FeatureReference).AssociatedTool)
                    )
                )
            );
        }

        /// <summary>
        /// Ends the dragging operation.
        /// </summary>
        private void FinishDragging(WelviRelCanvas canvas, bool rollback)
        {
            // If we haven't finished yet, rollback if requested
            if (this.BuildingPoints.Count > 0)
            {
                // Undoes the session started for this drag only when rollback is requested and
                // points were already collected.
                if (rollback && this.BuildingPoints.Count > 0)
                {
                    // Only GraphUpdate mementos returned by the rollback change shape visuals, so
                    // only they are reverted on the canvas.
                    foreach (var graphUpdate in canvas.Stage.UndoEngine.Rollback().OfType<GraphUpdate>())
                    {
                        canvas.RevertShapeVisuals(graphUpdate);
                    }
                }
            }

            // Cleared whether or not a rollback happened, so the next drag starts with no
            // collected points.
            this.BuildingPoints.Clear();

            // The reference is cleared only once the adorner has been removed from a layer that
            // was found.
            if (this.RubberAdorner != null)
            {
                var adornerLayer = AdornerLayer.GetAdornerLayer(canvas);
                if (adornerLayer != null)
                {
                    adornerLayer.Remove(this.RubberAdorner);
                    this.RubberAdorner = null;
                }
            }

            // Resets every ortho guide flag together, so no guide line lingers after the drag.
            canvas.ShowOrthoLine = canvas.ShowOrthoLine1 = canvas.OrthoIsContinuous = false;
            this.BeginDragPoint = null;
            // After a drag the cursor entry goes back to absolute coordinates, is shown and gets
            // keyboard focus on X.
            this.CursorEntry.EnforceAbsolute = true;
            this.CursorEntry.Visibility = Visibility.Visible;
            this.CursorEntry.FocusX();
        }

        /// <summary>
        /// Ends the selection tranform, by hiding the rubberband and restoring the originals.
        /// </summary>
        /// <param name="cancel">If set to <c>true</c> cancel.</param>
        private void FinishShapeDrag(WelviRelCanvas canvas, bool cancel)
        {
            // With no canvas there is nothing to restore, and the drag state is left untouched.
            if (canvas == null)
            {
                return;
            }

            // With no recorded start point no transform is running, so the only thing to drop is
            // the participant map.
            if (!this.BeginDragPoint.HasValue)
            {
                this.DragParticipants = null;
                return;
            }

            // Passes false because a cancel here restores visuals itself instead of rolling back
            // the undo engine. This call also clears BeginDragPoint.
            FinishDragging(canvas, false);
            this.ExtendingSelection = false;
            // Overrides the Visible state that FinishDragging just set.
            this.CursorEntry.Visibility = Visibility.Hidden;

            // If the operation was cancelled, restore participants
            if (cancel)
            {
                if (this.DragParticipants != null)
                {
                    // Shapes with an anchor node were only hidden when the drag began, so showing
                    // them is enough. Shapes mapped to null had their visuals removed and must be
                    // generated again.
                    HashSet<SynevanShape> toCompleteRefresh = new HashSet<SynevanShape>();

                    foreach (KeyValuePair<SynevanShape, Node> kvp in this.DragParticipants)
                    {
                        if (kvp.Key.HasVisual())
                        {
                            var s = kvp.Key.GetVisual();
                            if (kvp.Value != null)
                            {
                                s.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                toCompleteRefresh.Add(kvp.Key);
                            }
                        }
                    }

                    // Regenerates all the removed visuals in one call after the loop.
                    canvas.GenerateAllVisualsForShapes(toCompleteRefresh);
                }

                // Cancel selection, to prevent it from adding a big selection bounding box.
                CancelSelection(canvas);
                canvas.HideAllCues();
            }

            // Cleared on both the cancel and the commit path, so a later drag recomputes its
            // participants.
            this.DragParticipants = null;
        }

        /// <summary>
        /// Determines the shapes that will move, based on the currently selected shapes.
        /// </summary>
        private Dictionary<SynevanShape, Node> DetermineDragParticipants()
        {
            // AddMoveShapes lets each selected shape fill both sets. The sets are then merged into
            // the selection and the keep set.
            var toMove = new HashSet<SynevanShape>();
            var toStay = new HashSet<SynevanShape>();

            foreach (SynevanShape os in this.SelectedObjects)
            {
                os.AddMoveShapes(toMove, toStay, this.SelectedObjects);
            }

            // Mutates the selection: shapes that move along with the selected ones become selected
            // themselves.
            foreach (var n in toMove)
            {
                if (n != null)
                {
                    this.SelectedObjects.Add(n);
                }
            }

            // After this loop toStay holds every selected shape as well as those AddMoveShapes put
            // there. It is the full candidate list classified below.
            foreach (var n in this.SelectedObjects)
            {
                if (n != null)
                {
                    toStay.Add(n);
                }
            }

            // Each key maps to the node of that shape that lies outside the selection, or to null
            // for nodes and for shapes with no such node.
            Dictionary<SynevanShape, Node> participants = new Dictionary<SynevanShape, Node>();

            foreach (var s in toStay)
            {
                // Only cluster faces take part. Other face types are skipped entirely.
                if (s is Face)
                {
                    Face f = s as Face;
                    if (f.Type != FaceType.Cluster)
                    {
                        continue;
                    }

                    Node whichToStay = null;

                    // A face whose first edge is a circle has no end nodes to test, so it keeps a
                    // null anchor.
                    if (!f.Edges.First.Value.Edge.IsCircle) // Extrusion face of circle
                    {
                        foreach (var k in f.Edges)
                        {
                            // The anchor is the first end node, begin end checked before end, that
                            // is not selected. If every edge has both ends selected the anchor
                            // stays null.
                            if (!this.SelectedObjects.Contains(k.Edge.NodBgn))
                            {
                                whichToStay = k.Edge.NodBgn;
                                break;
                            }
                            else if (!this.SelectedObjects.Contains(k.Edge.NodEnd))
                            {
                                whichToStay = k.Edge.NodEnd;
                                break;
                            }
                        }
                    }

                    participants[f] = whichToStay;
                }
                else if (s is Edge)
                {
                    Edge ed = s as Edge;
                    // Example: begin selected and end not gives an anchor of NodEnd. Both ends
                    // selected gives null, unless the edge is a connector, which then also anchors
                    // on NodEnd. Neither end selected gives null.
                    bool nb = this.SelectedObjects.Contains(ed.NodBgn);
                    bool ne = this.SelectedObjects.Contains(ed.NodEnd);

                    Node stayNode = null;

                    if ((nb != ne) || (ed.IsConnector && nb))
                    {
                        stayNode = nb ? ed.NodEnd : ed.NodBgn;
                    }

                    participants[ed] = stayNode;
                }
                else if (s is Node)
                {
                    // Nodes are always mapped to null.
                    Node n = s as Node;
                    participants[n] = null;
                }
            }

            // Hands back a fresh dictionary rather than the working one.
            return participants.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Determines which shapes to copy based on the selection.
        /// </summary>
        /// <returns></returns>
        private List<SynevanShape> DetermineCopyParticipants()
        {
            var toMove = new HashSet<SynevanShape>();

            foreach (SynevanShape os in this.SelectedObjects)
            {
                // Unlike dragging, no keep set is collected, and -1 is passed as AddMoveShapes'
                // extra argument.
                os.AddMoveShapes(toMove, null, this.SelectedObjects, -1);
            }

            // The union keeps the order of toMove first and adds selected shapes not already in
            // it, with no duplicates.
            return toMove.Union(this.SelectedObjects).ToList();
        }

        /// <summary>
        /// Begin transforming the current selection
        /// </summary>
        /// <param name="beginPoint">The point where transforms begin.</param>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        private bool BeginSelectionTransform(WelviRelCanvas canvas, Point beginPoint)
        {
            // The start point is set before participants are computed, so FinishShapeDrag and
            // PerformSelectionTransform can tell a drag is active.
            this.BeginDragPoint = beginPoint;
            this.DragParticipants = this.DetermineDragParticipants();

            // On failure both drag markers are reset, so the caller sees no active drag.
            if (this.DragParticipants == null)
            {
                this.BeginDragPoint = null;
                this.ExtendingSelection = false;
                return false;
            }

            // Opens the undo session that FinishDragging rolls back when asked to.
            canvas.Stage.UndoEngine.StartSession();

            // Let all participants disappear and then generate a rubberband
            List<SynevanShape> toCompleteRefresh = new List<SynevanShape>();
            // Anchored shapes and connector nodes are only hidden, so a cancel can show them
            // again. The remaining shapes have their visuals removed in one batch below.
            foreach (var kvp in this.DragParticipants)
            {
                var s = kvp.Key.GetVisual();
                if (s != null)
                {
                    if (kvp.Value != null)
                    {
                        s.Visibility = Visibility.Hidden;
                    }
                    else if (kvp.Key is Node && kvp.Key.IsConnector())
                    {
                        s.Visibility = Visibility.Hidden; // Hide connectors.
                    }
                    else
                    {
                        toCompleteRefresh.Add(kvp.Key);
                    }
                }
            }

            // Refresh those without ends in response to our group operation
            WelviRelCanvas.RemoveAllVisualsFromShapes(toCompleteRefresh, true);

            // Create the rubberband
            this.RubberAdorner = new RubberbandAdorner(canvas, beginPoint, this.DragParticipants, this.CurrentTool)
            {
                Visibility = Visibility.Visible
            };

            // The cursor entry now measures relative to the drag start, and the status bar shows
            // the start position.
            this.CursorEntry.Reference = this.BeginDragPoint;
            this.UpdatePositionInStatus(beginPoint);
            return true;
        }

        /// <summary>
        /// Performs the transformation on the stage.
        /// </summary>
        /// <param name="offset">The offset.</param>
        private GraphUpdate PerformSelectionTransform(WelviRelCanvas canvas, Vector offset, ETool tool)
        {
            // Read before FinishDragging, which resets BeginDragPoint. If no start was recorded
            // the origin falls back to (0, 0).
            Point originPoint = this.BeginDragPoint ?? new Point();
            this.FinishDragging(canvas, false); // Finish our main drag operation first

            Stage stage = canvas.Stage;
            stage.UndoEngine.StartSession();

            // Shapes mapped to null form the first list passed to the stage operations, and shapes
            // with an anchor node form the second.
            var toStay = this.DragParticipants.Where(kvp => kvp.Value == null).Select(kvp => kvp.Key);
            var toMove = this.DragParticipants.Where(kvp => kvp.Value != null).Select(kvp => kvp.Key);

            GraphUpdate graphUpdate = null;

            if (tool == ETool.Move)
            {
                graphUpdate = stage.Data.MoveShapes(toStay.ToList(), toMove.ToList(), offset);
            }
            else if (tool == ETool.Scale)
            {
                // Calculate the scaling factor

                double scale = offset.Length * canvas.ScaledZoomFactor * 1024 / MainWindow.ScaleDistance;

                // The factor grows linearly with the on-screen drag length. A drag whose length
                // times ScaledZoomFactor times 1024 equals ScaleDistance gives 1, and twice that
                // gives 2.
                graphUpdate = stage.Data.ScaleShapes(toStay.ToList(), toMove.ToList(), originPoint, scale);
            }
            else if (tool == ETool.Rotate)
            {
                // The angle is the direction of the drag vector in degrees: an offset of (1, 0)
                // gives 0, (0, 1) gives 90 and (-1, 0) gives 180.
                double angle = Math.Atan2(offset.Y, offset.X).ToDegrees();
                graphUpdate = stage.Data.RotateShapes(toStay.ToList(), toMove.ToList(), originPoint, angle);
            }
            else
            {
                // Any other tool yields null without changing the graph.
                return null;
            }

            canvas.UpdateShapeVisuals(graphUpdate);
            // The whole transform becomes one memento in the session opened above.
            stage.UndoEngine.PushMemento(stage.Data, graphUpdate);

            // Features that the graph update replaced are swapped on the canvas before the shapes
            // are reevaluated.
            if (graphUpdate.ReplaceFeatures.Count > 0)
            {
                canvas.ReplaceFeatures(graphUpdate.ReplaceFeatures);
            }

            // Reevaluate shapes
            canvas.ReevaluateShapes(graphUpdate);

            // Cancel selection, to prevent it from adding transformed edges to the selection
            CancelSelection(canvas);
            canvas.HideAllCues();

            // Update any objects related to transformed edges (including node strokes)
            foreach (var newEdge in graphUpdate.newEdges.Cast<Edge>().Where(e => !e.IsCircle))
            {
                // Plate features on either end of a rebuilt edge are redrawn, because their
                // position follows the nodes.
                if (newEdge.NodBgn.ContainsFeature(typeof(PlateBC)))
                {
                    canvas.UpdateFeatureVisual(newEdge.NodBgn.FeatureOfType<PlateBC>());
                }
                if (newEdge.NodEnd.ContainsFeature(typeof(PlateBC)))
                {
                    canvas.UpdateFeatureVisual(newEdge.NodEnd.FeatureOfType<PlateBC>());
                }

                // Refresh other nodes that aren't moving
                foreach (var nooi in newEdge.GetNodes().Keys.Where(n => !graphUpdate.newNodes.Contains(n)))
                {
                    // End nodes that were not rebuilt still need their stroke and fill refreshed
                    // to match the new edge.
                    canvas.UpdateShapeStrokeFill(nooi);
                }
            }

            return graphUpdate;
        }

        private void UpdatePositionInStatus(Point absolute)
        {
            // Shows the point as "X, Y", each coordinate rounded by ToRoundedString.
            string statusText = absolute.X.ToRoundedString() + ", " + absolute.Y.ToRoundedString();
            this.StatusAbsolute.Text = statusText;
        }

        private void MoveNode(Node node, Vector offset, WelviRelCanvas canvas)
        {
            // Participants come from the current selection, so the node is expected to be selected
            // already. The drag origin is the node's own position.
            this.DragParticipants = this.DetermineDragParticipants();
            this.BeginDragPoint = node.Position;

            GraphUpdate graphUpdate = this.PerformSelectionTransform(canvas, offset, ETool.Move);

            // The move rebuilds nodes, so the new instance is found by matching ID. FirstOrDefault
            // yields null if none matches.
            SynevanShape newNode = graphUpdate.newNodes.FirstOrDefault(n => n.ID == node.ID);

            // Reselects the rebuilt node after PerformSelectionTransform cancelled the selection,
            // then refreshes the property grid.
            this.MarkShapeAsSelected(newNode, true);
            this.ThePropertyTab.UpdatePGSelectedObject();
        }

        /// <summary>
        /// Try to find a node in the neighbourhood of the specified point to snap to; and return the
        /// the nearest (absolute) point on the curve that is to be used rather than the actual point
        /// </summary>
        /// <param name="point">The point to find a node in the neighbourhood of</param>
        /// <param name="nearestObject">Receives the shape that was snapped to, or null.</param>
        /// <param name="canvas">The canvas with the shapes and rubberband.</param>
        /// <param name="ignoreFilter">Ignore selection filter when selecting shapes.</param>
        /// <param name="scanFaces">Whether to consider faces for snapping</param>
        /// <returns>The nearest point, including the snapped point</returns>
        private Point FindSnapPoint(Point point, out SynevanShape nearestObject, WelviRelCanvas canvas, bool ignoreFilter, bool scanFaces, bool round = false)
        {
            // The out value stays null unless a node, edge or face is matched below.
            nearestObject = null;

            // The early exit only applies when the filter is ignored: snapping is turned off in
            // the geometry tab, or Control alone is held. The point is then returned raw or
            // rounded.
            if (ignoreFilter && (!this.GeometryTab.CanSnapToShapes || Keyboard.Modifiers == ModifierKeys.Control))
            {
                return round ? new Point(point.X.Round(), point.Y.Round()) : point;
            }

            SynevanShape nearest = null;
            Point nearestPoint = point;

            double nearestDistance = double.MaxValue;
            Graph graph = canvas.Stage.Data;

            // While the move tool drags, the shapes being dragged are skipped so the pointer never
            // snaps onto itself.
            bool participatingDragging = this.DragParticipants != null &&
                this.CurrentTool == ETool.Move;

            if (ignoreFilter || this.GeometryTab.CanSelectNodes)
            {
                foreach (Node n in graph.Nodes)
                {
                    double distance = n.Position.DistanceToPoint(point);
                    if (distance < nearestDistance)
                    {
                        if (!participatingDragging || !this.DragParticipants.ContainsKey(n))
                        {
                            nearest = n;
                            nearestPoint = n.Position;
                            nearestDistance = distance;
                        }
                    }
                }
            }

            // Distances are model units turned into screen units by the zoom. Nodes get twice the
            // edge radius, so a node 1.5 thresholds away on screen still wins.
            if (nearest != null && nearestDistance * canvas.ScaledZoomFactor < MainWindow.SnapThreshold * 2)
            {
                // Snap to the nearest node
                nearestObject = nearest;
                return nearestPoint;
            }

            // nearestDistance is not reset, so an edge is only taken if it is closer than the
            // nearest node found, even when that node was out of range.
            nearest = null;
            if (ignoreFilter || this.GeometryTab.CanSelectEdges)
            {
                foreach (Edge e in canvas.Stage.Data.Edges)
                {
                    Point closestPoint;
                    double distance = e.DistanceToPoint(point, out closestPoint);

                    // On an exact tie a connector edge replaces the earlier candidate.
                    if (distance < nearestDistance || (distance.Equals(nearestDistance) && e.IsConnector))
                    {
                        if (!participatingDragging || !this.DragParticipants.ContainsKey(e))
                        {
                            nearest = e;
                            nearestDistance = distance;
                            nearestPoint = closestPoint;

                            // For straight lines with rounding on, the rounded pointer position is
                            // used when it lies on the line, within 1e-12.
                            if (e.Type == EdgeType.Line & round)
                            {
                                Point rounded = new Point(point.X.Round(), point.Y.Round());
                                distance = e.DistanceToPoint(rounded, out closestPoint);
                                if (distance < 1e-12)
                                {
                                    nearestPoint = rounded;
                                    nearestDistance = distance;
                                }
                            }
                        }
                    }
                }
            }

            // Edges use the plain threshold, half the node radius.
            if (nearest != null && nearestDistance * canvas.ScaledZoomFactor < MainWindow.SnapThreshold)
            {
                // Snap to nearest edge point or grid
                nearestObject = nearest;

                var gridSnap = canvas.CalculateSnapToGrid(nearestPoint, MainWindow.SnapThreshold);

                Point closestToGrid;
                double nearestDistanceSnapped = gridSnap.HasValue ? nearestObject.DistanceToPoint(gridSnap.Value, out closestToGrid) : double.MaxValue;

                // A nearby grid point is preferred only when it lies on the snapped shape itself,
                // within 1e-8. Otherwise the closest point on the edge is kept.
                if (gridSnap.HasValue && nearestDistanceSnapped < 1e-8)
                {
                    return gridSnap.Value;
                }

                return nearestPoint;
            }

            // Don't search over faces during super quick search
            if (this.GeometryTab.CanSelectFaces && scanFaces)
            {
                foreach (Face face in canvas.Stage.Data.Faces)
                {
                    // The first cluster face containing the point is reported as the hit object,
                    // but the point itself is not moved onto it.
                    if (face.Type == FaceType.Cluster && face.ContainsPoint(point, true))
                    {
                        nearestObject = face;
                        break;
                    }
                }
            }

            // Nothing to snap to: return the pointer, rounded if requested.
            return round ? new Point(point.X.Round(), point.Y.Round()) : point;
        }

        /// <summary>
        /// Snap to results
        /// </summary>
        private Point PerformResultSnap(WelviRelCanvas canvas, Point position, ref SynevanShape shape)
        {
            // On input the shape is the one chosen last time and is used to cycle through shapes
            // sharing a point. On output it is the shape snapped to, or null.
            SynevanShape prevShape = shape;
            shape = null;

            Stage stage = canvas.Stage;
            // These early exits leave the snap cues as they were and report no shape.
            if (stage == null)
            {
                return position;
            }

            if (canvas.ResultView != SynevanCanvasBase.EResultView.Static)
            {
                return position;
            }

            EResType resType = stage.SelectedVariable.GetBlockType();
            if (!stage.Result.ContainsKey(resType))
            {
                return position;
            }

            ResultBlock resBlock = stage.Result[resType];

            List<KeyValuePair<SynevanShape, Point>> closePoints = null;
            Point point = position;

            // Hits are tested against the drawn points, deformed when present, but the returned
            // point is taken from the undeformed Points.
            Point[] pointsToUse = resBlock.DeformedPoints ?? resBlock.Points;

            foreach (var res in resBlock.ShapeResults)
            {
                if (res.Key is Face)
                {
                    continue;
                }

                // Simplexes is a two-dimensional array walked row by row, so simplexCounter modulo
                // its row length gives the column. Only columns 0 and 1 are used.
                int linktype = res.Value.Simplexes.GetLength(1);
                int curP = 0;
                int simplexCounter = -1;

                foreach (var link in res.Value.Simplexes)
                {
                    simplexCounter = simplexCounter + 1;

                    if (simplexCounter % linktype > 1)
                    {
                        continue;
                    }

                    // Once a hit exists the loop only gathers other shapes whose undeformed point
                    // equals it exactly. This runs only when a previous shape was given, since
                    // otherwise the outer loop stops.
                    if (closePoints != null)
                    {
                        var np = resBlock.Points[link];
                        
                        // Already found
                        if (np == point)
                        {
                            closePoints.Add(new KeyValuePair<SynevanShape,Point>(res.Key, np)); 
                            break;
                        }
                        else
                        {
                            curP = link;
                        }

                        continue;
                    }

                    // The snapping threshold is a constant in screen space
                    Point singlePoint = pointsToUse[link];
                    // The distance is scaled by the zoom, so the threshold stays a fixed size on
                    // screen.
                    double distance = singlePoint.DistanceToPoint(position) * canvas.ScaledZoomFactor;

                    // Start points are larger to avoid confusion with start and end point of an edge
                    bool isNode = simplexCounter == 0 || simplexCounter > res.Value.Simplexes.Length - linktype;

                    // isNode marks the very first entry and the entries of the last row beyond its
                    // first column, the chain's ends. Example: 3 rows of 2 give a length of 6, so
                    // counters 0 and 5 are nodes. Nodes get double the radius.
                    if (distance < SnapThreshold * (isNode ? 2 : 1))
                    {
                        // We found a close node.
                        // For nodes we will display this differently.

                        if (isNode)
                        {
                            // Cue margins are result coordinates times 1024, which places the cue
                            // on the canvas.
                            canvas.SnapToResultNodeCue.Margin = new Thickness(singlePoint.X * 1024, singlePoint.Y * 1024, 0, 0);
                            WelviRelCanvas.BringToFront(canvas.SnapToResultNodeCue);
                            canvas.SnapToResultNodeCue.Visibility = Visibility.Visible;
                            canvas.SnapToResultEdgeCue.Visibility = Visibility.Hidden;

                            // A node hit wins over the segment test in the same step, because the
                            // loop breaks here.
                            point = resBlock.Points[link];
                            closePoints = new List<KeyValuePair<SynevanShape, Point>>() { new KeyValuePair<SynevanShape, Point>(res.Key, point) }; 
                            break; // Also break out of outer loop
                        }
                    }

                    // Column 1 closes a segment whose other end, curP, is the column-0 point of
                    // the same row.
                    if (simplexCounter % linktype == 1)
                    {
                        // We're connecting to the nearest point on the line
                        var P1 = pointsToUse[curP];
                        var P2 = pointsToUse[link];
                        var P21 = P2 - P1;

                        // This is the projection parameter along P1 to P2, using the dot product
                        // of the vectors. Example: P1 (0,0), P2 (2,0), pointer (1,1) gives (2+0)/4
                        // = 0.5 and P0 = (1,0).
                        double num = (position - P1) * P21 / P21.LengthSquared;

                        // The parameter is clamped to the segment for the on-screen test, so
                        // points beyond an end measure to that end.
                        Point P0 = num < 0 ? P1 : num > 1 ? P2 : P1 + (num * P21);
                        double distance2 = (P0 - position).Length * canvas.ScaledZoomFactor;

                        if (distance2 < SnapThreshold)
                        {
                            canvas.SnapToResultEdgeCue.Margin = new Thickness(P0.X * 1024, P0.Y * 1024, 0, 0);
                            WelviRelCanvas.BringToFront(canvas.SnapToResultEdgeCue);
                            canvas.SnapToResultNodeCue.Visibility = Visibility.Hidden;
                            canvas.SnapToResultEdgeCue.Visibility = Visibility.Visible;

                            // The same fraction along the undeformed segment gives the returned
                            // point.
                            point = resBlock.Points[curP] + (resBlock.Points[link] - resBlock.Points[curP]) * num;
                            closePoints = new List<KeyValuePair<SynevanShape, Point>>() { new KeyValuePair<SynevanShape, Point>(res.Key, point) };
                            break;
                        }
                    }

                    // Remembers this point as the start of the next segment.
                    curP = link;
                }

                // We're done
                if (closePoints != null && prevShape == null)
                {
                    break;
                }
            }

            if (closePoints != null)
            {
                if (prevShape == null)
                {
                    shape = closePoints.First().Key;
                    point = closePoints.First().Value;
                }
                else
                {
                    // Picks the entry after the previous shape, wrapping around. For [A, B, C]:
                    // after B comes C, after C comes A, and a shape not in the list gives A.
                    int toSelect = closePoints.FindIndex(kvp => kvp.Key == prevShape);
                    if (toSelect == -1)
                    {
                        toSelect = 0;
                    }
                    else
                    {
                        if (++toSelect >= closePoints.Count)
                        {
                            toSelect = 0;
                        }
                    }
                    shape = closePoints[toSelect].Key;
                    point = closePoints[toSelect].Value;
                }

                return point;
            }

            // No hit: both cues are hidden and the position comes back unchanged with a null
            // shape.
            canvas.SnapToResultNodeCue.Visibility = Visibility.Hidden;
            canvas.SnapToResultEdgeCue.Visibility = Visibility.Hidden;

            return position;
        }
    }
}
