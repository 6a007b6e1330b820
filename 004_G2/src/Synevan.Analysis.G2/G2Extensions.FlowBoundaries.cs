/*
 * Decides how groundwater flow reaches the faces, edges and nodes of a 2D shape graph: which
 * shapes are impermeable, which carry a flow boundary condition, and which solid faces are cut off
 * from every flow source. GetNoFlowDomains is the main entry point: it starts from flow-boundary
 * nodes and edges, floods across permeable faces, then searches node by node with FindFlowLink,
 * which uses IsSealed to stop at impermeable edge fans. The remaining helpers cover three things:
 * side tests for simplices, the spacing of spaced connections at a node, and the finite-element
 * assembly steps that turn constrained displacements into reaction unknowns and check boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Data;
using Synevan.Shapes;
using Telmeza.Mesh.D2;
using Synevan.Numeric;

namespace Synevan.Analysis.G2
{
    public static partial class G2Extensions
    {
        /// <summary>
        /// Only options 1 and 2 depend on geometry; 0 and 3 accept any pair. For 1 and 2, smp must
        /// lie on an edge and smpSup on a face. The side comes from the sign of the dot product
        /// between the difference of the two simplex centres and the edge normal at smp's centre
        /// scaled by sclFct. A zero dot product rejects both sides. A node-based smp is accepted,
        /// and every other combination or option returns false.
        /// </summary>
        public static bool ValidSide(this D2Simplex smp, D2Simplex smpSup, double sclFct, int sideOption)
        {
            var domSup = (smp.Dom as D2Domain).Shp;

            var domF = (smpSup.Dom as D2Domain).Shp;

            switch (sideOption)
            {
                case 0:
                case 3:
                    return true;
                case 1:
                case 2:
                    if (domSup is Synevan.Shapes.Edge)
                    {
                        var edgSup = domSup as Synevan.Shapes.Edge;

                        if (!(domF is Synevan.Shapes.Face))
                        {
                            return false;
                        }
                        else
                        {
                            var vec = new double[smp.Cnt.Length]; ;
                            var pt = Vec.Multiply (smp.Cnt, sclFct).ToPoint();
                            vec = Vec.Minus(smpSup.Cnt, smp.Cnt, vec);
                            var dotProduct = Calc.DotProduct(vec, edgSup.Normal(pt).ToArray());
                            var sign = (int)Math.Sign(dotProduct);

                            if (sideOption == 1)
                                return sign < 0;
                            else
                                return sign > 0;
                        }
                    }
                    else if (domSup is Synevan.Shapes.Node)
                        return true;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Each edge is toggled in the set, so an edge listed twice in face.Edges cancels out and
        /// only edges bounding the face once are tested. A face with no such edges counts as
        /// sealed, because All is true on an empty set.
        /// </summary>
        public static bool Sealed(this Face face)
        {
            HashSet<Edge> edges = new HashSet<Edge>();
            foreach(var edge in face.Edges)
            {
                var currEdge = edge.Edge;
                if (edges.Contains (currEdge))
                    edges.Remove(currEdge);
                else
                    edges.Add(currEdge);
            }
            return edges.All (edge => edge.Impermeable());
        }

        public static bool FlowBC(this Face face)
        {
            return face.GetAllEdges().Any (item => item.Key.FlowBC());
        }

        /// <summary>
        /// The nested negations reduce to a disjunction. The edge is a flow boundary if it has a
        /// water table and is not impermeable, or it has a FlowBC of type StaticHead or FluxSource,
        /// or either non-null end node is itself a flow boundary.
        /// </summary>
        public static bool FlowBC(this Edge edge)
        {
            if (!(edge.ContainsFeature(typeof(WaterTable)) && !edge.Impermeable()))
            {
                if (!(edge.ContainsFeature(typeof(FlowBC)) && (edge.FeatureOfType<FlowBC>().Type == EFlowBCType.StaticHead || edge.FeatureOfType<FlowBC>().Type == EFlowBCType.FluxSource)))
                {
                    if (edge.NodBgn == null || !edge.NodBgn.FlowBC())
                    {
                        if (edge.NodEnd == null || !edge.NodEnd.FlowBC())
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        public static bool FlowBC(this Node node)
        {
            return node.ContainsFeature(typeof(WaterTable)) && !node.Impermeable(); ;
        }

        /// <summary>
        /// Depth-first search for a permeable route from this node to a flow boundary or to a face
        /// already in flowFaces. doneEdges is shared across the whole recursion and grows in the
        /// caller's set, which stops cycles and keeps later searches from revisiting edges. Only
        /// edges that are permeable shear joints (Flow) are followed on to their far node, and the
        /// traversed edge becomes the shape used for the next seal test.
        /// </summary>
        public static bool FindFlowLink(this Node node, HashSet<Edge> doneEdges, IEnumerable<SynevanShape> flowEdges, IEnumerable<SynevanShape> flowFaces, SynevanShape shape)
        {
            if (node.FlowBC())
                return true;
            var relatedEdges = node.Edges.Select(e => e.Edge).Where (e => !e.Impermeable ());
            foreach (var edge in relatedEdges)
            {
                if (!doneEdges.Contains(edge))
                {
                    doneEdges.Add(edge);
                    // An edge fenced off by impermeable edges on both sides of this node, relative
                    // to the shape being left, cannot carry flow out.
                    if (!node.IsSealed(edge , shape))
                    {
                        var faceLft = edge.FceLft;
                        var faceRgt = edge.FceRgt;
                        if (faceLft != null && flowFaces.Contains(faceLft) || faceRgt != null && flowFaces.Contains(faceRgt))
                        {
                            return true;
                        }
                        else
                        {
                            if (edge.Flow())
                            {                       
                                var next = node == edge.NodBgn ? edge.NodEnd : edge.NodBgn;
                                if (next.FindFlowLink(doneEdges, flowEdges, flowFaces , edge))
                                    return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Splits the node's keyed edge fan into two ranges on either side of the queried edge,
        /// bounded by the keys of the first and last edges that belong to shape. Example: shape
        /// keys 2 and 5 and edge key 3 give ranges (2,3) and (3,5). Edge key 7 gives (7,2) and
        /// (5,7). Only edges next to a Shape-type face are counted in each range.
        /// </summary>
        public static bool IsSealed(this Node node, Edge edge, SynevanShape shape)
        {
            List<Edge> shapeEdges;
            if (!(shape is Synevan.Shapes.Face))
            {
                shapeEdges = new List<Edge>();
                shapeEdges.Add(shape as Edge);
            }
            else
            {
                shapeEdges = (shape as Synevan.Shapes.Face).GetEdges().Keys.ToList();
            }
            var edges = node.Edges.Where(i => shapeEdges.Contains(i.Edge));
            if (edges == null)
                return true;
            // First throws InvalidOperationException when none of the node's edges belongs to
            // shape, and the next lookup throws when edge is not attached to the node.
            var first = edges.First().Key;
            var last = edges.Last().Key;
            var min = Math.Min(first, last);
            var max = Math.Max(first, last);
            var keyEdge = node.Edges.First(e => e.Edge == edge).Key;
            var edgesMin = node.Edges.Between(keyEdge < max && keyEdge > min ? min : keyEdge, keyEdge < max && keyEdge > min ? keyEdge : min).Where (e => e.FceLft != null && e.FceLft.Type == FaceType.Shape || e.FceRgt != null && e.FceRgt.Type == FaceType.Shape);
            var edgesMax = node.Edges.Between(keyEdge < max && keyEdge > min ? keyEdge : max, keyEdge < max && keyEdge > min ? max : keyEdge).Where(e => e.FceLft != null && e.FceLft.Type == FaceType.Shape || e.FceRgt != null && e.FceRgt.Type == FaceType.Shape);
            // Sealed when both ranges hold an impermeable edge, or when one range holds exactly
            // two counted edges and the other holds an impermeable one.
            if (edgesMin.Any (e => e.Impermeable()) && edgesMax.Any(e => e.Impermeable()))
                return true;
            else if (edgesMin.Count () == 2 && edgesMax.Any (e => e.Impermeable()))
                return true;
            else if (edgesMin.Any(e => e.Impermeable()) && edgesMax.Count () == 2)
                return true;
            else
                return false;
        }

        /// <summary>
        /// The checks run in a fixed order and the first matching rule decides. A face without a
        /// Solid is impermeable. Solid and ShearJoint use their material. Piles and nails are
        /// always permeable. Plates and geogrids are impermeable if the material or either
        /// interface is, and otherwise fall through to the later rules.
        /// </summary>
        public static bool Impermeable(this SynevanShape shape)
        {
            if (shape is Face && !shape.ContainsFeature(typeof(Solid)))
                return true;
            if (shape.ContainsFeature(typeof(Solid)))
                return shape.FeatureOfType<Solid>().Material.IsImpermeable;
            if (shape.ContainsFeature(typeof(ShearJoint)))
                return shape.FeatureOfType<ShearJoint>().Material.IsImpermeable;
            if (shape.ContainsFeature(typeof(Pile)))
                return false;
            if (shape.ContainsFeature(typeof(Nail)))
                return false;
            if (shape.ContainsFeature(typeof(Plate)))
            {
                var feature = shape.FeatureOfType<Plate>();
                if (feature.Material.IsImpermeable)
                    return true;
                if (feature.InterfaceMinus != null && feature.InterfaceMinus.IsImpermeable)
                    return true;
                if (feature.InterfacePlus != null && feature.InterfacePlus.IsImpermeable)
                    return true;
            }
            if (shape.ContainsFeature(typeof(GeoGrid)))
            {
                var feature = shape.FeatureOfType<GeoGrid>();
                if (feature.Material.IsImpermeable)
                    return true;
                if (feature.InterfaceMinus != null && feature.InterfaceMinus.IsImpermeable)
                    return true;
                if (feature.InterfacePlus != null && feature.InterfacePlus.IsImpermeable)
                    return true;
            }
            if (shape.ContainsFeature(typeof(FlowBC)) && shape.FeatureOfType<FlowBC>().Type == EFlowBCType.Impervious)
                return true;
            if (shape.ContainsFeature(typeof(Support)) && shape.FeatureOfType<Support>().Type != ESupportType.NonIntegrated)
                return true;
            // A node without a water table is impermeable when it has no edges or when all its
            // edges are impermeable. A node with a water table is never impermeable here.
            if (shape is Node)
            {
                if (!shape.ContainsFeature(typeof(WaterTable)))
                {
                    if ((shape as Node).Edges.Count != 0)
                    {
                        if (!(shape as Node).Edges.All(e => e.Edge.Impermeable()))
                            return false;
                        return true;
                    }
                    else
                        return true;
                }                
                return false;
            }
            return false;
        }

        /// <summary>
        /// Only shear-joint edges with a permeable material carry flow along the edge. FindFlowLink
        /// follows only these edges between nodes.
        /// </summary>
        public static bool Flow (this Edge edge)
        {
            if (!edge.ContainsFeature(typeof(ShearJoint)))
                return false;
            if (edge.FeatureOfType<ShearJoint>().Material.IsImpermeable)
                return false;
            return true;
        }

        /// <summary>
        /// A shear-joint edge needs a flow joint only when both of its faces are impermeable. Any
        /// other edge needs one when it has exactly two faces and they are on the same side of the
        /// no-flow split, either both in NoFlowDomains or neither.
        /// </summary>
        public static bool NeedFlowJoint (this Edge edge, HashSet<SynevanShape> NoFlowDomains)
        {
            List<Face> faces = edge.GetFaces();
            List<SynevanShape> noFlow = NoFlowDomains.Where(d => d is Face).ToList();
            if (edge.ContainsFeature(typeof(ShearJoint)))
            {
                if (faces.Count () == 2)
                    return faces.All(f => f.Impermeable ());
                else
                    return false;
            }
            if (faces.Count() == 2 && (noFlow == null || (faces.All(f => NoFlowDomains.Contains(f)) || !faces.Any(f => NoFlowDomains.Contains(f)))))
            {
                return true;
            }
            return false;
        }

        public static bool Isolated (this HashSet<Face> holes, HashSet<SynevanShape> noFlowFaces, HashSet<SynevanShape> sealedFaces , HashSet<SynevanShape> noFlowBCFaces , HashSet<SynevanShape> isolatedHoles)
        {
            return false;
        }

        /// <summary>
        /// The result is the set of Shape faces that no flow source reaches. Impermeable faces are
        /// never removed, so they are always part of it.
        /// </summary>
        public static HashSet<SynevanShape> GetNoFlowDomains (this Graph graph)
        {
            var domains = new HashSet<SynevanShape>();
            var solids = new HashSet<SynevanShape>(graph.Faces.Where(face => face.Type == FaceType.Shape).ToList());
            var flowEdges = graph.Edges.Where(edge => edge.GetFaces().Count > 0 && edge.FlowBC()).ToList();
            var flowNodes = graph.Nodes.Where(node => node.FlowBC()).ToList();
            // A copy of the original flow-boundary edges, used to tell them apart from edges
            // reached later by the flood.
            var edges = new List<Edge>(flowEdges);

            // Edges whose frontier has already been processed, so the flood never queues them
            // again and ends once no new permeable edges appear.
            HashSet<Edge> oldLst = new HashSet<Edge>();

            // First pass: a permeable face that contains a flow-boundary node becomes a flow
            // domain even if none of its edges is a flow boundary.
            foreach (Face face in solids.ToList().Where(f => !f.Impermeable()))
            {
                foreach(var node in flowNodes)
                {
                    if(face.ContainsPoint(node.Position))                    
                    {
                        solids.Remove(face);
                        domains.Add(face);
                    }
                }
            }

            // Breadth-first flood: each round takes the permeable faces on both sides of the
            // frontier edges, then queues their permeable edges that are neither processed nor
            // already in the frontier.
            while (flowEdges.Count > 0)
            {
                HashSet<Edge> tempEdges = new HashSet<Edge>();
                foreach (var edge in flowEdges)
                {
                    var lft = edge.GetLeftFace();
                    // Edges reached during the flood always pass. An original boundary edge passes
                    // on the left when it has a water table, or when it is not both FlowBC and
                    // impermeable. An impermeable FlowBC edge passes only on its declared side, so
                    // an impervious boundary drains into one face only.
                    var transCondLft = edges.Contains(edge) ? edge.ContainsFeature(typeof(WaterTable)) || ((edge.ContainsFeature(typeof(FlowBC)) && edge.Impermeable() ? edge.FeatureOfType<FlowBC>().Side == EEdgeSide.Left : true)) : true; 
                    if (lft != null && !lft.Impermeable() && transCondLft)
                    {
                        solids.Remove(lft);
                        domains.Add(lft);
                        foreach (var item in lft.GetAllEdges().Where (item => item.Key != edge && !oldLst.Contains(item.Key) && !flowEdges.Contains (item.Key) && !item.Key.Impermeable()))
                        {
                            tempEdges.Add(item.Key);
                        }
                    }
                    var rgt = edge.GetRightFace();
                    var transCondRgt = edges.Contains(edge) ? edge.ContainsFeature(typeof(WaterTable)) || ((edge.ContainsFeature(typeof(FlowBC)) && edge.Impermeable() ? edge.FeatureOfType<FlowBC>().Side == EEdgeSide.Right : true)) : true; 
                    if (rgt != null && !rgt.Impermeable() && transCondRgt)
                    {
                        solids.Remove(rgt);
                        domains.Add(rgt);
                        foreach (var item in rgt.GetAllEdges().Where(item => item.Key != edge && !oldLst.Contains(item.Key) && !flowEdges.Contains (item.Key) && !item.Key.Impermeable()))
                        {
                            tempEdges.Add(item.Key);
                        }
                    }
                }                
                foreach(var item in flowEdges)
                {
                    oldLst.Add(item);
                }
                flowEdges = tempEdges.ToList();
            }     

            // Last pass for faces the flood missed. visitedEdges is seeded with the face's own
            // edges and shared by all its nodes, so the search can only leave through the
            // surrounding fans. domains grows as faces are linked, so a later face can connect
            // through an earlier one.
            foreach (Face face in solids.ToList().Where(f => !f.Impermeable()))
            {
                var visitedEdges = new HashSet<Edge>(face.GetEdges().Keys);
                foreach (var node in face.GetNodes().Keys)
                {
                    if(node.FindFlowLink(visitedEdges, new HashSet<SynevanShape>(flowEdges), domains, face))                    
                    {
                        solids.Remove(face);
                        domains.Add(face);
                    }
                }
            }
            return solids;
        }

        /// <summary>
        /// True only for a node that has no plate or geogrid edge but has at least one pile, nail
        /// or connector edge. RelatedShape must be a Node, otherwise node is null and the first
        /// access throws.
        /// </summary>
        public static bool Discrete (this PlateBC plateBC)
        {
            var node = plateBC.RelatedShape as Node;
            if (!node.Edges.Any (item => item.Edge.ContainsFeature(typeof(Plate)) || item.Edge.ContainsFeature(typeof(GeoGrid))))
            {
                return node.Edges.Any (item => item.Edge.ContainsFeature(typeof(Pile)) || item.Edge.ContainsFeature(typeof(Nail)) || item.Edge.ContainsFeature(typeof(Connector)));
            }
            return false;
        }

        /// <summary>
        /// A fixed-end anchor counts as a spaced connection by itself; otherwise the node needs a
        /// pile, nail or connector edge.
        /// </summary>
        public static bool HasSpacedConnections (this Node node)
        {
            if (!node.ContainsFeature(typeof(FixedEndAnchor)))
                return node.Edges.Any (item => item.Edge.ContainsFeature(typeof(Pile)) || item.Edge.ContainsFeature(typeof(Nail)) || item.Edge.ContainsFeature(typeof(Connector)));
            return true;
        }

        /// <summary>
        /// Collects the "Spacing" parameter of the anchor and of every pile, nail or connector
        /// feature on the node's edges. A single edge can add several values.
        /// </summary>
        public static double Spacing (this Node node)
        {
            var lst = new List<double>();
            if (node.ContainsFeature(typeof(FixedEndAnchor)))
            {
                var feature = node.FeatureOfType<FixedEndAnchor>();
                lst.Add((double)feature.Material.GetParameterValue("Spacing"));
            }
            foreach(var item in node.Edges)
            {
                var edge = item.Edge;
                if (edge.ContainsFeature(typeof(Pile)))
                {
                    var feature = edge.FeatureOfType<Pile>();
                    lst.Add((double)feature.Material.GetParameterValue("Spacing"));
                }
                if (edge.ContainsFeature(typeof(Nail)))
                {
                    var feature = edge.FeatureOfType<Nail>();
                    lst.Add((double)feature.Material.GetParameterValue("Spacing"));
                }
                if (edge.ContainsFeature(typeof(Connector)))
                {
                    var feature = edge.FeatureOfType<Connector>();
                    lst.Add((double)feature.Material.GetParameterValue("Spacing"));
                }
            }
            // Only the average is compared with the first value. [2, 2] gives 2 and [2, 4]
            // (average 3) gives NaN, while [2, 1, 3] also averages 2 and gives 2. With no spaced
            // features the spacing is 1.
            if (lst.Count > 0)
            {
                if (!(Math.Abs (lst.ToArray().Average() - lst[0]) < 1e-12))
                    return double.NaN;
                return lst[0];
                
            }
            return 1;
        }

        /// <summary>
        /// Builds the reaction matrix "Be,r" as the negated, redundancy-stripped "Bb,u" padded to
        /// as many columns as "Be,σ" has rows. It then sizes the RBB degrees of freedom and a
        /// zeroed "r" vector to match.
        /// </summary>
        public static void DisplacementsToReactions(this G2Assemble asm, bool  relaxation = false , bool value = false)
        {
            bool cond = relaxation || value;
            var dct = new Dictionary<object, Dictionary<int, double>>();

            // The row maps are derived from "Bb,u" before DeleteRedundant runs, so they refer to
            // its original layout. They are also registered in dct so that the deletion takes them
            // into account.
            if (asm.RBB.ContainsKey("rᶜᵒᶫ") && cond)
            {
                dct["rᶜᵒᶫ"] = asm.RBB["rᶜᵒᶫ"];
                asm.RBB["rʳᵒʷ"] = asm.RBB["rᶜᵒᶫ"].SyncWith(asm.MS["Bb,u"]);
            }
            if (asm.RBB.ContainsKey("uᶜᵒᶫ") && cond)
            {
                dct["uᶜᵒᶫ"] = asm.RBB["uᶜᵒᶫ"];
                asm.RBB["uʳᵒʷ"] = asm.RBB["uᶜᵒᶫ"].SyncWith(asm.MS["Bb,u"]);
            }

            // Without relaxation or value, dct is empty and the stripped matrix is used only to
            // build "Be,r"; "Bb,u" itself is left unchanged.
            var b = asm.MS["Bb,u"].DeleteRedundant(dct);
            if (cond)
            {
                asm.MS["Bb,u"] = b;
            }
            CoordList cl;
            int col = asm.MS["Be,σ"].NumRow;
            cl = new CoordList(b.NumRow, col);
            cl.Add(b, 0, 0);

            // Multiply(-1) is called on "uᶜᵒᶫ" only when value is set.
            if (asm.RBB.ContainsKey("uᶜᵒᶫ") && value)
            {
                asm.RBB["uᶜᵒᶫ"].Multiply(-1);
            }

            asm.MS["Be,r"] = cl.ToSparse(0).Multiply(-1);

            // The reaction DOF count is read back from the new matrix, so "r" always has one entry
            // per column of "Be,r".
            asm.Fem.TotDof[EFEDofType.RBB] = asm.MS["Be,r"].NumCol;
            asm.Analysis.Var["r"] = new double[asm.Fem.TotDof[EFEDofType.RBB]];
        }

        /// <summary>
        /// Every boundary entry is checked with the FE type of the domain of its first element.
        /// First throws if a feature's entry list is empty.
        /// </summary>
        public static void CheckBC(this G2Assemble asm)
        {
            foreach (var smp in asm.Fem.Bnd.Keys)
            {
                foreach (var fea in asm.Fem.Bnd[smp].Keys)
                {
                    var d2smp = asm.Fem.Bnd[smp][fea].First().Elt.Dom as D2Domain;
                    var feTyp = d2smp.FEType;
                    G2FEBoundaryStatic.CheckBoundary(asm, smp, fea, feTyp, asm.Info);
                }
            }
        }
    }
}
