/*
 * Edits a Graph of nodes, edges and faces so that its water table follows a new level, and also
 * offers small queries on shapes and nodes. CollectWaterTable fills two GraphUpdate objects with
 * the current water-table and support shapes and returns the current hole faces.
 * FormWaterTableInside, FormWaterTableOutside and FormWaterTableOnside read updateWater's old sets
 * as the current table, empty and refill them, edit the graph, and return a GraphUpdate that
 * records those edits. Each of the three ends by calling RestoreHoles, which deletes faces that
 * match or lie inside a given set of holes. Each may also add a new deleteWater update to
 * updateFlow, keyed by that object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Synevan.Shapes;
using Synevan.Data;
using System.Windows.Shapes;
using Synevan.Numeric;

namespace WelviRel.Data
{
    /// <summary>
    /// Static extension helpers with no fields; all state lives in the Graph and in the GraphUpdate
    /// arguments the callers pass in.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// True when the shape's Features dictionary has an entry keyed by typeof(Shape), the same
        /// key GetVisual reads.
        /// </summary>
        public static bool HasVisual(this SynevanShape shape)
        {
            return shape.Features.ContainsKey(typeof(Shape));
        }

        public static Shape GetVisual(this SynevanShape shape)
        {
            object item;

            // Returns null both when no entry exists and when the stored object is not a Shape,
            // because of the as cast.
            if (shape.Features.TryGetValue(typeof(Shape), out item))
            {
                return item as Shape;
            }

            return null;
        }

        public static bool IsConnector(this SynevanShape shape)
        {
            // Only Node and Edge carry an IsConnector flag here; any other SynevanShape, such as a
            // Face, gives false.
            return (shape is Node && (shape as Node).IsConnector)
                || (shape is Edge && (shape as Edge).IsConnector);
        }

        public static bool IsAssociatedTo(this SynevanFeature feature, Type shapeType)
        {
            // Reads AssociatedShapeAttribute instances declared on the feature's runtime type;
            // inherit is false, so attributes placed on base classes are ignored.
            List<AssociatedShapeAttribute> attributes =
                feature.GetType()
                .GetCustomAttributes(typeof(AssociatedShapeAttribute), false)
                .OfType<AssociatedShapeAttribute>()
                .ToList();

            // The shape type must match exactly, because the comparison uses ==; a type derived
            // from shapeType is not a match.
            return attributes.Find(a => a.ShapeType == shapeType) != null;
        }

        /// <summary>
        /// Returns the smallest positive integer that no ResultPoint node uses as its
        /// ControlNumber. ToLookup, unlike ToDictionary, accepts duplicate numbers. Example:
        /// numbers 1, 2 and 4 give 3, and a graph with no result points gives 1. Zero and negative
        /// numbers are never returned because counting starts at 1.
        /// </summary>
        public static Int32 GetNextAvailableResultNumber(this Graph thisGraph)
        {
            var numbers = thisGraph
                .Nodes.Where(node => node.ContainsFeature(typeof(ResultPoint)))
                .Select(node => node.FeatureOfType<ResultPoint>().ControlNumber)
                .ToLookup(n => n, n => n);

            // The loop ends after at most n+1 probes for n result nodes, since n numbers cannot
            // fill every value from 1 to n+1.
            var count = 1;

            while (true)
            {
                if (!numbers.Contains(count))
                {
                    return count;
                }
                count++;
            }
        }

        /// <summary>
        /// Reports whether the node carries nothing beyond a ResultPoint. This holds for a mid node
        /// with no connectors. For any other node it holds when the node has no other
        /// SynevanFeature and either has no edges or joins exactly two edges that match in type,
        /// connector flag and features and whose keys differ by π.
        /// </summary>
        public static Boolean IsPureResultNode(this Node node)
        {
            if (node.IsMidNode())
            {
                if (!node.HasConnectors())
                {
                    return true;
                }
            }
            else 
            {
                var containsAdditionalFeatures =
                    node.Features.Any(f => f.Value is SynevanFeature && !(f.Value is ResultPoint));

                if (node.Edges.Count == 0 && !containsAdditionalFeatures)
                {
                    return true;
                }

                // The edge entries are copied to an array so they can be indexed. The test below
                // needs edges[1].Key minus edges[0].Key to equal π within 1e-8, in that order.
                // Example: keys 0.5 and 0.5+π pass.
                var edges = node.Edges.ToArray();

                if (node.Edges.Count == 2 
                    && edges[0].Edge.Type == edges[1].Edge.Type
                    && Math.Abs(edges[1].Key - edges[0].Key - Math.PI) < 1e-8
                    && edges[0].Edge.IsConnector == edges[1].Edge.IsConnector)
                {
                    // SameFeatures is called with false on the two edges. Both this test and the
                    // absence of other node features must hold.
                    if (edges[0].Edge.SameFeatures(edges[1].Edge, false) && !containsAdditionalFeatures)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Snapshots the current water table. updateWater gets the nodes and edges that have a
        /// WaterTable feature, plus the standard faces whose Solid material is in the Water
        /// category. updateSupport gets the nodes and edges that have a Support feature. Both
        /// updates are cleared first, so repeated calls never pile up. The returned hole faces
        /// reflect the graph before any edit.
        /// </summary>
        public static HashSet<Face> CollectWaterTable(this Graph graph, GraphUpdate updateWater, GraphUpdate updateSupport)
        {
            updateWater.Clear();
            updateSupport.Clear();

            foreach (var node in graph.Nodes)
            {
                if (node.ContainsFeature(typeof(WaterTable)))
                {
                    updateWater.oldNodes.Add(node);
                }
            }

            foreach (var edge in graph.Edges)
            {
                if (edge.ContainsFeature(typeof(WaterTable)))
                {
                    updateWater.oldEdges.Add(edge);
                }
            }

            // Faces of any type other than Standard are skipped, even when they carry a water
            // Solid.
            foreach (var face in graph.Faces.Where(face => face.Type == FaceType.Standard))
            {
                if (face.ContainsFeature(typeof(Solid)) 
                    && face.FeatureOfType<Solid>().Material.Category == EMaterialCategory.Water)
                {
                    updateWater.oldFaces.Add(face);
                }
            }

            foreach (var node in graph.Nodes)
            {
                if (node.ContainsFeature(typeof(Support)))
                {
                    updateSupport.oldNodes.Add(node);
                }
            }

            foreach (var edge in graph.Edges)
            {
                if (edge.ContainsFeature(typeof(Support)))
                {
                    updateSupport.oldEdges.Add(edge);
                }
            }

            return graph.GetHoleFaces();
        }

        /// <summary>
        /// Redraws the water table at point.Y. It works on a pruned copy of the graph to find where
        /// the level line crosses the water region, inserts the matching segments into the real
        /// graph, and then decides which prior water edges and nodes to list as old again. Edits to
        /// graph go into the returned update, and the inserted edges go into updateWater.newEdges.
        /// </summary>
        public static GraphUpdate FormWaterTableInside(this Graph    graph, 
                                                       GraphUpdate   updateWater,
                                                       Dictionary<GraphUpdate, Double> updateFlow,
                                                       IEnumerable<Face> holeFaces, 
                                                       Point point)
        {
            var result = new GraphUpdate();
            var remove = new HashSet<SynevanShape>();
            var remEdge = new HashSet<SynevanShape>();
            var newEdge = new HashSet<Edge>();
            var dictEdge = new Dictionary<Edge, Edge>();

            // Bounds are refreshed first because ptBgn, ptEnd and the left and right bound tests
            // below all read them.
            graph.Bounds = graph.FindBounds();

            var oldNodes = updateWater.oldNodes.ToArray();
            var oldEdges = updateWater.oldEdges.ToArray();
            var oldFaces = updateWater.oldFaces.ToArray();

            // The arrays keep the prior table, and the live sets are emptied so that only the
            // shapes chosen below are listed as old again.
            updateWater.oldNodes.Clear();
            updateWater.oldEdges.Clear();
            updateWater.oldFaces.Clear();

            var deleteWater = new GraphUpdate();

            // The level line runs across the full graph width at point.Y.
            var ptBgn = new Point(graph.Bounds.BottomLeft.X, point.Y);
            var ptEnd = new Point(graph.Bounds.BottomRight.X, point.Y);

            // box holds the standard faces that have features and are not water faces. Segments
            // are inserted into the real graph only where a copy edge's midpoint falls inside one
            // of these faces.
            var box = graph.Faces.Where(face => face.Type == FaceType.Standard && face.Features.Count > 0 && !oldFaces.Contains(face)).ToArray();

            var newRemove = new HashSet<SynevanShape>();

            // newRemove holds prior water edges that lie between two faces of the same type. If
            // such an edge is chosen later and its two faces carry the same features, it is
            // deleted outright instead of being listed as old.
            foreach (var edge in oldEdges.OfType<Edge>().Where(edge => edge.FceLft != null && edge.FceRgt != null && edge.FceLft.Type == edge.FceRgt.Type))
            {
                newRemove.Add(edge);
            }

            // After the copy, each original shape's Clone is used as its counterpart in copy. This
            // lets the geometry be pruned and split without touching graph.
            var copy = graph.Copy(false);

            foreach (var edge in oldEdges.OfType<Edge>())
            {
                // dictEdge maps each prior water edge's counterpart in copy back to the original
                // edge in graph. This is how copy edges met later are translated into graph edges.
                dictEdge[edge.Clone as Edge] = edge;
            }

            // Edges with faces on both sides that touch no water face and are not water edges are
            // dropped from copy. What remains is the outer edges and the outline of the water
            // region.
            foreach (var edge in graph.Edges)
            {
                var faceLft = edge.GetLeftFace();
                var faceRgt = edge.GetRightFace();

                if (faceLft != null && faceRgt != null)
                {
                    if (!oldFaces.Contains(faceLft) && !oldFaces.Contains(faceRgt) && !oldEdges.Contains(edge))
                    {
                        remove.Add(edge.Clone);
                    }
                }
            }

            // The deletions from copy add up in updateCopy, which FitEdge also takes by ref.
            var updateCopy = copy.Delete(remove.ToList(), false, true);

            // remEdge collects the copies of the water faces, so the deletion below removes those
            // faces from copy.
            foreach (var oldFace in oldFaces.OfType<Face>())
            {
                remEdge.Add(oldFace.Clone);
            }

            updateCopy.Add(copy.Delete(remEdge.ToList(), null, true));

            // Nodes left with no edges after the pruning are removed as well.
            updateCopy.Add(copy.Delete(copy.Nodes.Where(node => node.Edges.Count == 0).Cast<SynevanShape>().ToArray(), null, true));

            // FitEdge receives both ends of the level line and point. Its returned shapes,
            // filtered to Edge, are the copy edges examined in the loop below.
            var splitEdges = copy.FitEdge(ptBgn, ptEnd, point, ref updateCopy).OfType<Edge>();

            // The Clone links on graph are cleared once used, so no graph shape keeps pointing
            // into copy.
            foreach (var face in graph.Faces)
            {
                face.Clone = null;
            }

            foreach (var edge in graph.Edges)
            {
                edge.Clone = null;
            }

            foreach (var node in graph.Nodes)
            {
                node.Clone = null;
            }

            // figure out upside
            var mapEdges = new Dictionary<Edge, Int32>();

            // For each copy edge whose midpoint lies inside a box face, the real segment is
            // inserted into graph. The copy faces on both sides of the edge are then scanned to
            // pick prior water edges for re-listing.
            foreach (var edge in splitEdges)
            {
                var edgeReference = edge;

                // A side counts as new when its face is missing or is a standard face with no
                // features. The same test is applied to the neighbouring edges below.
                var isReferenceNew = edgeReference.FceLft == null
                                  || edgeReference.FceLft.Type == FaceType.Standard
                                  && edgeReference.FceLft.Features.Count == 0 
                                  || edgeReference.FceRgt == null
                                  || edgeReference.FceRgt.Type == FaceType.Standard
                                  && edgeReference.FceRgt.Features.Count == 0;

                if (box.Any(face => face.ContainsPoint(edge.MidPoint, true, -1e-8)))
                {
                    // Consecutive pairs of the cross-section points become inserted edges,
                    // recorded in result. Example: points p0, p1 and p2 give the segments p0-p1
                    // and p1-p2, and fewer than two points give no segment.
                    var pnts = graph.CrossSectionPoints(edge.NodBgn.Position, edge.NodEnd.Position, false).Values.ToArray();

                    for (int i = 0; i < pnts.Length - 1; i++)
                    {
                        updateWater.newEdges.UnionWith(graph.InsertLineEdge(pnts[i], pnts[i + 1], ref result));
                    }

                    foreach (var face in new Face[] { edge.FceLft, edge.FceRgt })
                    {
                        // mapEdges counts how often each edge appears on the face boundary; a
                        // count of 2 means the face lies on both sides of that edge.
                        mapEdges.Clear();

                        if (face != null)
                        {
                            foreach (var item in face.Edges)
                            {
                                mapEdges[item.Edge] = mapEdges.ContainsKey(item.Edge) ? mapEdges[item.Edge] + 1 : 1;
                            }

                            foreach (var item in face.Edges)
                            {
                                var edgeIngraph = item.Edge;

                                var isEdgeIngraphNew = edgeIngraph.FceLft == null
                                                       || edgeIngraph.FceLft.Type == FaceType.Standard
                                                       && edgeIngraph.FceLft.Features.Count == 0
                                                       || edgeIngraph.FceRgt == null
                                                       || edgeIngraph.FceRgt.Type == FaceType.Standard
                                                       && edgeIngraph.FceRgt.Features.Count == 0;

                                // Only neighbours that are copies of prior water edges matter
                                // here, since dictEdge translates them back to graph edges.
                                if (!ReferenceEquals(edge, edgeIngraph) && dictEdge.ContainsKey(edgeIngraph))
                                {
                                    // When face is edge's left face, fce is the neighbour's right
                                    // face and opp its left face, and the reverse otherwise. If
                                    // both edges run the same way in X, the product of their X
                                    // deltas is positive and fce is taken; otherwise opp is taken.
                                    // Example: edge X 0 to 5 and neighbour X 2 to 8 give 5*6>0, so
                                    // fce is compared with face.
                                    if (mapEdges[edge] == 1 && mapEdges[edgeIngraph] == 1 && edgeIngraph.Type == EdgeType.Standard)
                                    {
                                        var fce = ReferenceEquals(face, edge.FceLft) ? edgeIngraph.FceRgt : edgeIngraph.FceLft;
                                        var opp = ReferenceEquals(face, edge.FceLft) ? edgeIngraph.FceLft : edgeIngraph.FceRgt;

                                        var isEqual = (edge.NodEnd.Position.X - edge.NodBgn.Position.X) * (edgeIngraph.NodEnd.Position.X - edgeIngraph.NodBgn.Position.X) > 0.0 ? fce : opp;

                                        if (ReferenceEquals(isEqual, face))
                                        {
                                            newEdge.Add(dictEdge[edgeIngraph]);
                                        }
                                    }
                                    else if (mapEdges[edge] == 1 && !isReferenceNew)
                                    {
                                        // automatic find a new face but we need of the whole edge
                                        // we cannot find right now, so we memorize and find after this loop
                                        newEdge.Add(dictEdge[edgeIngraph]);
                                    }
                                    else if (mapEdges[edge] != mapEdges[edgeIngraph] && !isReferenceNew && !isEdgeIngraphNew)
                                    {
                                        // automatic find a new face but we need of the whole edge
                                        // we cannot find right now, so we memorize and find after this loop
                                        newEdge.Add(dictEdge[edgeIngraph]);
                                    }
                                }
                            }

                            // When edge bounds the face once, the face's holes are searched too;
                            // its parent face is always searched. Any prior water edge on those
                            // boundaries is chosen as well.
                            var lostHoles = new List<Face>();

                            if (mapEdges[edge] == 1)
                            {
                                lostHoles.AddRange(face.Holes);
                            }

                            if (face.PrnFace != null)
                            {
                                lostHoles.Add(face.PrnFace);
                            }

                            foreach (var holeFace in lostHoles)
                            {
                                foreach (var item in holeFace.Edges)
                                {
                                    var edgeIngraph = item.Edge;

                                    if (dictEdge.ContainsKey(edgeIngraph))
                                    {                              
                                        newEdge.Add(dictEdge[edgeIngraph]);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Chosen edges from newRemove whose two faces now carry the same features are deleted
            // from graph. All other chosen edges are listed as old unless they were inserted in
            // this call.
            foreach (var edge in newEdge)
            {
                if (newRemove.Contains(edge) && edge.GetLeftFace().SameFeatures(edge.GetRightFace(), false))
                {
                    result.Add(graph.Delete(edge, true));
                }
                else if (!updateWater.newEdges.Contains(edge))
                {
                    updateWater.oldEdges.Add(edge);
                }
            }
            
            // Hole faces are recomputed because the insertions and deletions above change them.
            var holes = graph.GetHoleFaces();

            // A prior water edge is listed again when it bounds a hole that also has a new water
            // edge on its boundary.
            foreach (var edge in oldEdges.OfType<Edge>())
            {
                foreach (var face in holes)
                {
                    if (face.Edges.Any(item => updateWater.newEdges.Contains(item.Edge)))
                    {
                        foreach (var item in face.Edges)
                        {
                            if (ReferenceEquals(item.Edge, edge))
                            {
                                if (!updateWater.newEdges.Contains(edge))
                                {
                                    updateWater.oldEdges.Add(edge);
                                }
                            }
                        }
                    }
                }
            }

            // A prior water edge is also listed when a water face beside it has any new water edge
            // on its boundary.
            foreach (var edge in oldEdges.OfType<Edge>())
            {
                var faceLft = edge.GetLeftFace();

                if (oldFaces.Contains(faceLft))
                {
                    foreach (var item in faceLft.GetEdges().Keys)
                    {
                        if (updateWater.newEdges.Contains(item))
                        {
                            updateWater.oldEdges.Add(edge);
                        }
                    }
                }

                var faceRgt = edge.GetRightFace();

                if (oldFaces.Contains(faceRgt))
                {
                    foreach (var item in faceRgt.GetEdges().Keys)
                    {
                        if (updateWater.newEdges.Contains(item))
                        {
                            updateWater.oldEdges.Add(edge);
                        }
                    }
                }
            }

            // Checks each prior water node that shares an X coordinate, within 1e-8, with an end
            // of a new water edge. A node on the left or right bound adds its external edges on
            // that side to deleteWater.oldEdges. Dummy nodes are deleted and the others are listed
            // as old. deleteWater is stored in updateFlow with Double.MinValue; repeated matches
            // overwrite the same key.
            foreach (var edge in updateWater.newEdges.OfType<Edge>())
            {
                foreach (var node in oldNodes.OfType<Node>())
                {
                    if (   Math.Abs(edge.NodBgn.Position.X - node.Position.X) < 1e-8
                        || Math.Abs(edge.NodEnd.Position.X - node.Position.X) < 1e-8)
                    {
                        if (Math.Abs(node.Position.X - graph.Bounds.Left) < 1e-8)
                        {
                            deleteWater.oldEdges.UnionWith(graph.GetExternalEdges(node, false));
                        }

                        if (Math.Abs(node.Position.X - graph.Bounds.Right) < 1e-8)
                        {
                            deleteWater.oldEdges.UnionWith(graph.GetExternalEdges(node, true));
                        }

                        if (node.IsDummy(false))
                        {
                            result.Add(graph.Delete(node, true));
                        }
                        else
                        {
                            updateWater.oldNodes.Add(node);
                        }

                        updateFlow[deleteWater] = Double.MinValue;
                    }
                }
            }

            // RestoreHoles runs last, after every insert and delete, and records its deletions
            // into result.
            RestoreHoles(graph, result, updateWater, holeFaces);

            return result;
        }

        /// <summary>
        /// Rebuilds the water table at point.Y by deleting water faces chosen by a hole and point
        /// test. It then inserts level-line segments whose midpoints fall outside box faces and
        /// outside the faces and holes left in dictHoles. It also inserts segments along the top of
        /// the bounds and down both sides to point.Y, and lists them in updateSupport.newEdges. All
        /// edits to graph go into the returned deleteA.
        /// </summary>
        public static GraphUpdate FormWaterTableOutside(this Graph  graph, 
                                                        GraphUpdate updateWater,
                                                        GraphUpdate updateSupport,
                                                        Dictionary<GraphUpdate, Double> updateFlow,
                                                        IEnumerable<Face> holeFaces, 
                                                        Point point)
        {
            var remove = new HashSet<SynevanShape>();
            var rempts = new HashSet<SynevanShape>();
            var remhol = new HashSet<Face>();
            var remEdge = new HashSet<SynevanShape>();

            graph.Bounds = graph.FindBounds();

            var oldNodes = updateWater.oldNodes.OfType<Node>().ToArray();
            var oldEdges = updateWater.oldEdges.OfType<Edge>().ToArray();
            var oldFaces = updateWater.oldFaces.OfType<Face>().ToArray();

            // oldFaces is not cleared here. Kept faces are removed from it one by one below, and
            // later checks read what remains.
            updateWater.oldNodes.Clear();
            updateWater.oldEdges.Clear();

            var deleteWater = new GraphUpdate();

            var ptBgn = new Point(graph.Bounds.BottomLeft.X, point.Y);
            var ptEnd = new Point(graph.Bounds.BottomRight.X, point.Y);

            // section is taken before any deletion, so the level-line points come from the
            // unedited graph; box and hol are taken at the same stage.
            var section = graph.CrossSectionPoints(ptBgn, ptEnd, true);

            var box = graph.Faces.Where(face => face.Type == FaceType.Standard && face.Features.Count > 0 && !oldFaces.Contains(face)).ToArray();
            var hol = graph.GetHoleFaces();

            // filter holes to be removed if the eq is on the water table
            var dictHoles = new Dictionary<Face, HashSet<Face>>();

            // A water face passes when every boundary edge has a face on its far side. Otherwise
            // it can still pass when each of its prior water edges lies on some hole, and those
            // holes are remembered; if it fails, those holes are removed from hol. Passing faces
            // go into dictHoles with their holes, which may be an empty set.
            foreach (var face in oldFaces)
            {
                var faceClearance = true;
                var holes = new HashSet<Face>();

                foreach (var edg in face.Edges)
                {
                    if ((ReferenceEquals(edg.Edge.FceLft, face)
                        ? edg.Edge.GetRightFace()
                        : edg.Edge.GetLeftFace()) == null)
                    {
                        faceClearance = false;
                    }
                }

                if (!faceClearance)
                {
                    faceClearance = true;

                    foreach (var edg in face.Edges.Where(item => oldEdges.Contains(item.Edge)))
                    {
                        var hasHole = false;

                        foreach (var hole in hol)
                        {
                            if (hole.GetEdges().ContainsKey(edg.Edge))
                            {
                                holes.Add(hole);
                                hasHole = true;
                                break;
                            }
                        }

                        if (!hasHole)
                        {
                            faceClearance = false;
                        }
                    }

                    if (!faceClearance)
                    {
                        foreach (var hole in holes)
                        {
                            hol.Remove(hole);
                        }
                        holes.Clear();
                    }
                }

                if (faceClearance)
                {
                    dictHoles[face] = holes;
                }
            }

            // Holes left in hol that no passing standard face lists, and that do not contain
            // point, are added to dictHoles with a null set. The midpoint test below therefore
            // checks them too.
            foreach (var hole in hol)
            {
                var holeClearance = false;

                foreach (var item in dictHoles.Keys.Where(holeFace => holeFace.Type == FaceType.Standard))
                {
                    holeClearance = holeClearance || (dictHoles[item] != null && dictHoles[item].Contains(hole));
                }

                if (!holeClearance && !hole.ContainsPoint(point, true, -1e-8))
                {
                    dictHoles[hole] = null;
                }
            }

            // A water face in dictHoles that holds neither point nor a hole holding point is kept:
            // it stays in dictHoles and leaves updateWater.oldFaces. Every other water face,
            // including those absent from dictHoles, is scheduled for deletion and leaves
            // dictHoles.
            foreach (var face in oldFaces)
            {
                var faceClearance = true;

                if (dictHoles.ContainsKey(face))
                {
                    var holeClearance = false;

                    if (dictHoles[face] != null)
                    {
                        holeClearance = dictHoles[face].Aggregate(false, (current, hole) => current || hole.ContainsPoint(point, true, -1e-8));
                    }

                    if (!face.ContainsPoint(point, true, -1e-8) && !holeClearance)
                    {
                        faceClearance = false;
                    }
                    else
                    {
                        dictHoles.Remove(face);
                    }
                }

                if (faceClearance)
                {
                    remove.Add(face);

                    foreach (var item in face.Edges)
                    {
                        var edge = item.Edge;

                        var faceLft = edge.GetLeftFace();
                        var faceRgt = edge.GetRightFace();

                        // An edge counts as on the table when a face beside it exists and is not
                        // in updateWater.oldFaces. Faces removed from that set earlier in this
                        // loop already count here, so the result depends on the order in which
                        // faces are visited.
                        var isEdgeOnTable = (faceLft != null && !updateWater.oldFaces.Contains(faceLft)) || (faceRgt != null && !updateWater.oldFaces.Contains(faceRgt));

                        if (edge.Type == EdgeType.Standard && !isEdgeOnTable)
                        {
                            // Standard edges not on the table are deleted when they were water
                            // edges. They are put in rempts when both ends have Y at least
                            // point.Y, or when a Par test within 1e-6 holds while the start node
                            // lies on the top, left or right bound.
                            if (oldEdges.Contains(edge))
                            {
                                remove.Add(edge);
                            }

                            if (edge.NodBgn.Position.Y >= point.Y && edge.NodEnd.Position.Y >= point.Y)
                            {
                                rempts.Add(edge);
                            }

                            if (Math.Abs(edge.Par[1]) < 1e-6 && Math.Abs(edge.NodBgn.Position.Y - graph.Bounds.Top) < 1e-12)
                            {
                                rempts.Add(edge);
                            }

                            if (Math.Abs(edge.Par[0]) < 1e-6 && Math.Abs(edge.NodBgn.Position.X - graph.Bounds.Left) < 1e-12)
                            {
                                rempts.Add(edge);
                            }

                            if (Math.Abs(edge.Par[0]) < 1e-6 && Math.Abs(edge.NodBgn.Position.X - graph.Bounds.Right) < 1e-12)
                            {
                                rempts.Add(edge);
                            }
                        }
                    }
                }
                else
                {
                    updateWater.oldFaces.Remove(face);
                }
            }

            // Faces and water edges are deleted first, then the rempts edges, then any featureless
            // standard faces those deletions produced.
            var deleteA = graph.Delete(remove.ToList());
            deleteA.Add(graph.Delete(rempts.ToList()));

            remove.Clear();

            foreach (var face in deleteA.newFaces.OfType<Face>().Where(face => face.Type == FaceType.Standard && face.Features.Count == 0))
            {
                remove.Add(face);
            }

            deleteA.Add(graph.Delete(remove.ToList(), null, true));

            var pnts = section.Values.ToArray();

            // Each consecutive pair of level-line points is inserted as an edge unless its
            // midpoint lies in a box face, a dictHoles face, or one of that face's listed holes.
            // Example: points at X 0, 4 and 10 test midpoints at X 2 and 7.
            for (int i = 0; i < pnts.Length - 1; i++)
            {
                var midPnt = new Point(0.5 * (pnts[i].X + pnts[i + 1].X), 0.5 * (pnts[i].Y + pnts[i + 1].Y));
                var delete = box.Aggregate(false, (current, face) => current || face.ContainsPoint(midPnt, true, -1e-8));

                foreach (var holeFace in dictHoles.Keys)
                {
                    delete = delete || holeFace.ContainsPoint(midPnt, true, -1e-8);
                    if (dictHoles[holeFace] != null)
                    {
                        delete = dictHoles[holeFace].Aggregate(delete, (current, hole) => current || hole.ContainsPoint(midPnt, true, -1e-8));
                    }
                }

                if (!delete)
                {
                    remEdge.UnionWith(graph.InsertLineEdge(pnts[i], pnts[i + 1], ref deleteA));
                }
            }

            // Three more cross-sections are taken: the top of the bounds, and the left and right
            // bounds from the top down to point.Y. Pieces whose midpoint lies outside every box
            // face are inserted and also recorded as new support edges.
            var spts = new[] 
            { 
                graph.CrossSectionPoints(graph.Bounds.TopLeft, graph.Bounds.TopRight, true),
                graph.CrossSectionPoints(graph.Bounds.TopLeft, new Point(graph.Bounds.TopLeft.X, point.Y), true),
                graph.CrossSectionPoints(graph.Bounds.TopRight, new Point(graph.Bounds.TopRight.X, point.Y), true)
            };

            foreach (var sp in spts)
            {
                pnts = sp.Values.ToArray();

                for (int i = 0; i < sp.Count - 1; i++)
                {
                    var midPnt = new Point(0.5 * (pnts[i].X + pnts[i + 1].X), 0.5 * (pnts[i].Y + pnts[i + 1].Y));
                    var delete = box.Aggregate(false, (current, face) => current || face.ContainsPoint(midPnt, true, -1e-8));

                    if (!delete)
                    {
                        var lst = graph.InsertLineEdge(pnts[i], pnts[i + 1], ref deleteA);
                        remEdge.UnionWith(lst);
                        updateSupport.newEdges.UnionWith(lst);
                    }
                }
            }

            // dictEdge marks an inserted edge true when a standard face beside it contains point
            // and has a Bounds.Top below point.Y by more than 1e-12.
            var dictEdge = new Dictionary<Edge, Boolean>();

            foreach (var edge in remEdge.OfType<Edge>())
            {
                dictEdge[edge] = false;

                if (edge.FceLft != null && edge.FceLft.Type == FaceType.Standard)
                {
                    dictEdge[edge] = dictEdge[edge] || (edge.FceLft.Bounds.Top < point.Y - 1e-12 && edge.FceLft.ContainsPoint(point, true, -1e-8));
                }

                if (edge.FceRgt != null && edge.FceRgt.Type == FaceType.Standard)
                {
                    dictEdge[edge] = dictEdge[edge] || (edge.FceRgt.Bounds.Top < point.Y - 1e-12 && edge.FceRgt.ContainsPoint(point, true, -1e-8));
                }
            }
            
            remove.Clear();

            // In new standard faces that do not contain point, inserted edges not marked in
            // dictEdge are scheduled for removal. remEdge.Contains is checked first, so dictEdge
            // is only indexed with keys it holds. Faces that do contain point and meet the bound
            // test go into remhol.
            foreach (var face in deleteA.newFaces.OfType<Face>().Where(face => face.Type == FaceType.Standard).ToArray())
            {
                if (!face.ContainsPoint(point, true, -1e-8))
                {
                    foreach (var edge in face.Edges)
                    {
                        // remove any new edge within the standard face with no connection to the table

                        if (remEdge.Contains(edge.Edge) && !dictEdge[edge.Edge] && !remove.Contains(edge.Edge))
                        {
                            remove.Add(edge.Edge);
                        }
                    }
                }
                else
                {
                    // Get the eq faces to erase
                    if (face.Bounds.Top < point.Y - 1e-12 && face.Bounds.Bottom < point.Y + 1e-12)
                    {
                        remhol.Add(face);
                    }
                }
            }

            deleteA.Add(graph.Delete(remove.ToList(), null, true));

            // Removed edges are also dropped from updateSupport.newEdges, so that list never names
            // a deleted edge.
            foreach (var edge in remove.OfType<Edge>())
            {
                updateSupport.newEdges.Remove(edge);
            }

            // Hole faces are recomputed. A hole whose bottom lies at point.Y within 1e-8 and that
            // contains point is added to graph as a face, listed as a new water face and joined to
            // remhol.
            hol = graph.GetHoleFaces();
            
            foreach (var face in hol)
            {
                if (Math.Abs(face.Bounds.Bottom - point.Y) < 1e-8 && face.ContainsPoint(point, true, -1e-8))
                {
                    graph.Add(face, deleteA);
                    updateWater.newFaces.Add(face);
                    remhol.Add(face);
                }
            }
            
            // A still-listed water face that does not contain point and lies in no remhol face is
            // passed to graph.Insert. Its dummy nodes are then deleted, after being taken out of
            // deleteA.Trace. The break stops at the first remhol face that contains the face; with
            // remhol empty, every such face qualifies.
            foreach (var face in updateWater.oldFaces.OfType<Face>())
            {
                var delete = !face.ContainsPoint(point, true, -1e-8);

                if (delete)
                {
                    foreach (var h in remhol)
                    {
                        delete = !h.ContainsFace(face, true, -1e-8);
                        if (!delete)
                        {
                            break;
                        }
                    }
                }

                if (delete)
                {
                    deleteA.Add(graph.Insert(face, true, true, false, true));

                    foreach (var node in face.GetNodes().Keys)
                    {
                        if (node.IsDummy(false))
                        {
                            if (deleteA.Trace.Contains(node))
                            {
                                deleteA.Trace.Remove(node);
                            }
                            deleteA.Add(graph.Delete(node, true));
                        }
                    }
                }
            }

            // A new standard edge with Par[1] below 1e-6 whose start lies at point.Y becomes a new
            // water edge. Standard faces beside it that pass the bound test become new water
            // faces, and their prior water edges whose start is more than 1e-6 off point.Y are
            // listed as old; other standard faces beside it are deleted. For a prior water edge
            // off the level, adjacent faces whose bottom exceeds its start Y are deleted.
            foreach (var edge in deleteA.newEdges.OfType<Edge>().Where(edge => edge.Type == EdgeType.Standard))
            {
                var faces = new[] { edge.GetLeftFace(), edge.GetRightFace() };

                if (Math.Abs(edge.Par[1]) < 1e-6 && Math.Abs(edge.NodBgn.Position.Y - point.Y) < 1e-12)
                {
                    updateWater.newEdges.Add(edge);

                    foreach (var face in faces)
                    {
                        if (face != null && face.Type == FaceType.Standard)
                        {
                            if (face.Bounds.Top < point.Y - 1e-12 && face.Bounds.Bottom < point.Y + 1e-12)
                            {
                                updateWater.newFaces.Add(face);

                                foreach (var item in face.Edges)
                                {
                                    if (oldEdges.Contains(item.Edge))
                                    {
                                        if (Math.Abs(item.Edge.NodBgn.Position.Y - point.Y) > 1e-6)
                                        {
                                            updateWater.oldEdges.Add(item.Edge);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                deleteA.Add(graph.Delete(face, false));
                            }
                        }
                    }
                }
                else
                {
                    if (oldEdges.Contains(edge))
                    {
                        foreach (var face in faces)
                        {
                            if (face != null && face.Bounds.Bottom > edge.NodBgn.Position.Y + 1e-12)
                            {
                                deleteA.Add(graph.Delete(face, false));
                            }

                        }
                    }
                }
            }

            // The same hole and node passes as in FormWaterTableInside follow here, recording into
            // deleteA.
            hol = graph.GetHoleFaces();

            foreach (var edge in oldEdges)
            {
                foreach (var face in hol)
                {
                    if (face.Edges.Any(item => updateWater.newEdges.Contains(item.Edge)))
                    {
                        foreach (var item in face.Edges)
                        {
                            if (ReferenceEquals(item.Edge, edge))
                            {
                                if (!updateWater.newEdges.Contains(edge))
                                {
                                    updateWater.oldEdges.Add(edge);
                                }
                            }
                        }
                    }
                }
            }

            foreach (var edge in updateWater.newEdges.OfType<Edge>())
            {
                foreach (var node in oldNodes)
                {
                    if (Math.Abs(edge.NodBgn.Position.X - node.Position.X) < 1e-8
                        || Math.Abs(edge.NodEnd.Position.X - node.Position.X) < 1e-8)
                    {
                        if (Math.Abs(node.Position.X - graph.Bounds.Left) < 1e-8)
                        {
                            deleteWater.oldEdges.UnionWith(graph.GetExternalEdges(node, false));
                        }

                        if (Math.Abs(node.Position.X - graph.Bounds.Right) < 1e-8)
                        {
                            deleteWater.oldEdges.UnionWith(graph.GetExternalEdges(node, true));
                        }

                        if (node.IsDummy(false))
                        {
                            deleteA.Add(graph.Delete(node, true));
                        }
                        else
                        {
                            updateWater.oldNodes.Add(node);
                        }

                        updateFlow[deleteWater] = Double.MinValue;
                    }
                }
            }

            RestoreHoles(graph, deleteA, updateWater, holeFaces);

            return deleteA;
        }

        /// <summary>
        /// Handles a level given by a single point. Prior water nodes at point.X are dropped or
        /// re-listed. Chains of prior water edges that start at point.X are walked, and each edge
        /// is deleted where its two faces carry the same features. A node at point is then inserted
        /// as a new water node. deleteWater is always stored in updateFlow.
        /// </summary>
        public static GraphUpdate FormWaterTableOnside(this Graph graph,
                                                       GraphUpdate updateWater,
                                                       Dictionary<GraphUpdate, Double> updateFlow,
                                                       IEnumerable<Face> holeFaces,
                                                       Point point)
        {
            var result = new GraphUpdate();
            var oldNodes = updateWater.oldNodes.OfType<Node>().ToArray();
            var oldEdges = updateWater.oldEdges.OfType<Edge>().ToArray();
            var oldFaces = updateWater.oldFaces.OfType<Face>().ToArray();

            updateWater.oldNodes.Clear();
            updateWater.oldEdges.Clear();
            updateWater.oldFaces.Clear();

            var deleteWater = new GraphUpdate();

            graph.Bounds = graph.FindBounds();

            foreach (var node in oldNodes)
            {
                // Matching uses X only, within 1e-8; Y is not compared.
                if (Math.Abs(node.Position.X - point.X) < 1e-8)
                {
                    if (Math.Abs(node.Position.X - graph.Bounds.Left) < 1e-8)
                    {
                        deleteWater.oldEdges.UnionWith(graph.GetExternalEdges(node, false));
                    }

                    if (Math.Abs(node.Position.X - graph.Bounds.Right) < 1e-8)
                    {
                        deleteWater.oldEdges.UnionWith(graph.GetExternalEdges(node, true));
                    }

                    if (node.IsDummy(false))
                    {
                        result.Add(graph.Delete(node, true));
                    }
                    else
                    {
                        updateWater.oldNodes.Add(node);
                    }
                }
            }

            // dicEdge maps a prior water edge to its end away from point.X; only edges on no water
            // face's boundary qualify. If both ends lie at point.X, the second test wins and
            // NodBgn is stored.
            var dicEdge = new Dictionary<Edge, Node>();

            foreach (var edge in oldEdges)
            {
                var edge1 = edge;

                if (oldFaces.All(face => face.GetEdges().ContainsKey(edge1) == false))
                {
                    if (Math.Abs(edge.NodBgn.Position.X - point.X) < 1e-8)
                    {
                        dicEdge[edge] = edge.NodEnd;
                    }

                    if (Math.Abs(edge.NodEnd.Position.X - point.X) < 1e-8)
                    {
                        dicEdge[edge] = edge.NodBgn;
                    }

                    if (dicEdge.ContainsKey(edge))
                    {
                        var left = edge.GetLeftFace();
                        var right = edge.GetRightFace();

                        // When the left face is null the edge is kept as old and not deleted;
                        // SameFeatures is only called on a non-null left face.
                        if (left != null && left.SameFeatures(right, false))
                        {
                            result.Add(graph.Delete(edge, true));
                        }
                        else
                        {
                            updateWater.oldEdges.Add(edge);
                        }
                    }
                }
            }

            // clear is never set back to true. Once the walk meets an edge with a missing face or
            // a water face beside it, no later edge in the walk is deleted or re-listed.
            var clear = true;

            // Each pass scans oldEdges for an edge still in dicEdge and looks for another prior
            // water edge that shares its stored far node. If one is found, that neighbour takes
            // the edge's place, keyed to its own other end, and the scan restarts. If none is
            // found, the edge is dropped. Example: in chain a-b-c, a is replaced by b, b by c, and
            // then c is dropped.
            while (dicEdge.Count > 0)
            {
                var outer = true;

                foreach (var edge in oldEdges)
                {
                    var temp = edge;

                    if (dicEdge.ContainsKey(edge))
                    {
                        foreach (var item in oldEdges)
                        {
                            if (!ReferenceEquals(item, edge))
                            {
                                if (ReferenceEquals(item.NodBgn, dicEdge[edge]) || ReferenceEquals(item.NodEnd, dicEdge[edge]))
                                {
                                    temp = item;

                                    var left = item.GetLeftFace();
                                    var right = item.GetRightFace();

                                    clear = clear && left != null && right != null && !oldFaces.Contains(left) && !oldFaces.Contains(right);

                                    if (clear)
                                    {
                                        if (left.SameFeatures(right, false))
                                        {
                                            result.Add(graph.Delete(item, true));
                                        }
                                        else
                                        {
                                            updateWater.oldEdges.Add(item);
                                        }
                                    }

                                    // The far node is read from dicEdge[edge] before edge is
                                    // removed on the next line; swapping these two lines would
                                    // throw KeyNotFoundException.
                                    dicEdge[item] = ReferenceEquals(item.NodBgn, dicEdge[edge]) ? item.NodEnd : item.NodBgn;

                                    dicEdge.Remove(edge);

                                    outer = false;
                                    break;
                                }
                            }
                        }
                    }

                    if (!outer)
                    {
                        break;
                    }

                    dicEdge.Remove(temp);
                }
            }

            // Retrieve is given a fresh node at point, and whatever it returns is inserted and
            // listed as a new water node.
            var newNode = graph.Nodes.Retrieve(new Node(point, false));

            updateWater.newNodes.Add(newNode);
            result.Add(graph.Insert(newNode, false, false, false, true));

            // At the left or right bound, the node's external edges on that side go into
            // deleteWater.newEdges, where the other branches use oldEdges.
            if (Math.Abs(newNode.Position.X - graph.Bounds.Left) < 1e-8)
            {
                deleteWater.newEdges.UnionWith(graph.GetExternalEdges(newNode, false));
            }

            if (Math.Abs(newNode.Position.X - graph.Bounds.Right) < 1e-8)
            {
                deleteWater.newEdges.UnionWith(graph.GetExternalEdges(newNode, true));
            }

            // updateFlow gets the level's Y here, rather than Double.MinValue.
            updateFlow[deleteWater] = newNode.Position.Y;

            RestoreHoles(graph, result, updateWater, holeFaces);

            return result;
        }

        /// <summary>
        /// For each given hole, deletes the first graph face that is either a featureless standard
        /// face or a non-water Solid, is not a new water face, and either has the same edges as the
        /// hole or lies inside it. A null holeFaces does nothing.
        /// </summary>
        private static void RestoreHoles(this Graph graph, GraphUpdate update, GraphUpdate updateWater, IEnumerable<Face> holeFaces)
        {
            if (holeFaces != null)
            {
                foreach (var hole in holeFaces)
                {
                    foreach (var face in graph.Faces.Where(face => (face.Type == FaceType.Standard && face.Features.Count == 0) || 
                                                                   (face.ContainsFeature(typeof(Solid)) && !(face.FeatureOfType<Solid>().Material.Category == EMaterialCategory.Water))))
                    {
                        if (!updateWater.newFaces.Contains(face))
                        {
                            if (hole.SameEdges(face) || hole.ContainsFace(face, false, -1e-8))
                            {
                                update.Add(graph.Delete(face));
                                // The break limits each hole to one deletion and stops enumerating
                                // graph.Faces right after the graph changes.
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
