/*
 * Turns the analysis mesh into finite element structures: domain elements, split interface joints,
 * springs, hinges and boundary conditions, indexed by domain, element type and degree-of-freedom
 * type. The constructor takes the mesh and the FEM output stream from the analysis and creates
 * empty dictionaries. Build calls Init, then walks the mesh levels from the highest dimension
 * down. At each level it dispatches each domain on the feature types its shape carries, and it
 * ends with PostBuild and Finalise. The Form and Set helpers fill the shared dictionaries, and
 * SmpSmp caches split simplices so a simplex met by several domains is split only once per cache
 * key. Write dumps nodes, boundaries and elements to a text stream.
 */
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Synevan.Analysis;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;
using MeshSpace = Synevan.Mesh;
using D2MeshSpace = Telmeza.Mesh.D2;
using D3MeshSpace = Telmeza.Mesh.D3;
using ShapesSpace = Synevan.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;

namespace Synevan.Analysis.G2
{
    public partial class G2FEM
    {
        #region Data Member
        internal G2Analysis Analysis;
        internal FEInfo Info = null;
        /// <summary>
        /// Taken from the analysis; Build reads its Dim, its per-level Brp entries (domains and
        /// TotSmp) and its Bck, which is passed to every Split call.
        /// </summary>
        internal Telmeza.Mesh.D2.SimplexMesh Mesh;
        //A general dictionary to distinguish if the finite element has any neighbor dome/coupled nodes
        internal Dictionary<EFEType, Dictionary<EFEDofType, bool>> NbrDom = null;
        /// <summary>
        /// Same key shape as NbrDom, element type then dof type; the constructor creates it empty
        /// and Build does not read it.
        /// </summary>
        internal Dictionary<EFEType, Dictionary<EFEDofType, bool>> NbrCrs = null;

        /// <summary>
        /// Nodes grouped by element type, then by dof type; Write prints them in this nesting and
        /// hands CplDic to each node.
        /// </summary>
        internal Dictionary<EFEType, Dictionary<EFEDofType, List<G2FENode>>> Nod =
            null; //finite element nodes

        /// <summary>
        /// Per domain, a SortedDictionary, so a domain's element types are always enumerated in
        /// EFEType order, for example in Write.
        /// </summary>
        internal Dictionary<D2Domain, SortedDictionary<EFEType, List<G2FElement>>> Elt =
            null; //finite element dictionary

        /// <summary>
        /// Per domain, then per feature that produced the boundary; Write prints it in that
        /// nesting.
        /// </summary>
        internal Dictionary<D2Domain, Dictionary<SynevanFeature, List<G2FEBoundary>>> Bnd =
            null; //finite element boundaries, two-element system
        internal Dictionary<Synevan.Mesh.DSimplex, List<FElement>> SmpDic =
            null; //one dimension simplex to finite element dictionary
        /// <summary>
        /// Cache of split pieces: the outer key is Contact or Joint, the inner key is the simplex
        /// that was split. The lookup uses only the simplex, so the first caller's count and flags
        /// decide the pieces for every later domain sharing it.
        /// </summary>
        internal Dictionary<EFEType, Dictionary<Synevan.Mesh.DSimplex, List<Synevan.Mesh.DSimplex>>> SmpSmp =
            null;

        internal Dictionary<Type, List<EFEType>> BndDic =
            null; //boundary dictionary to bc element type

        internal Dictionary<FENode, List<FECoupling>> CplDic =
            null; //finite element node to coupling constraint
        internal Dictionary<Synevan.Data.EFEType, int[,]> Dfm = null;
        internal Dictionary<Synevan.Data.EFEDofType, int> TotDof = null;
        /// <summary>
        /// Build reads Joint[Contact] and Joint[Joint] to decide whether interfaces inside a Solid
        /// domain get joints. Like JntNum and FeatureTypes, it is not assigned by the constructor.
        /// </summary>
        internal Dictionary<Synevan.Data.EFEType, bool> Joint = null;
        /// <summary>
        /// Count handed to Split for interface simplices of each joint type; domains with no Sup
        /// entries pass 1 instead.
        /// </summary>
        internal Dictionary<Synevan.Data.EFEType, int> JntNum = null;
        /// <summary>
        /// Outer loop of Build. A domain's FEType set while handling one type is seen by the types
        /// after it, so the order of this array changes which branches fire.
        /// </summary>
        internal Type[] FeatureTypes;
        /// <summary>
        /// Comes from analysis.streamFem and may be null; Build writes its timing only when it is
        /// set, and Write takes its own stream instead.
        /// </summary>
        internal StreamWriter stream;

        internal Dictionary<string, Dictionary<Synevan.Data.EFEDofType, Dictionary<FENode, int>>> NodDof =
            null; //finite element dof by name

        internal Dictionary<FENode, Dictionary<string, object>> NodPar =
            null;
        internal HashSet<FENode> NodEls = null;

        /// <summary>
        /// Copies the mesh and stream from the analysis and builds an FEInfo over it. Joint,
        /// JntNum, FeatureTypes, NodPar and NodEls stay unassigned here.
        /// </summary>
        public G2FEM(G2Analysis analysis)
        {
            this.Analysis = analysis;
            this.Mesh = analysis.Mesh;
            this.Info = new FEInfo(analysis);
            this.NbrDom = new Dictionary<Synevan.Data.EFEType, Dictionary<Synevan.Data.EFEDofType, bool>>();
            this.NbrCrs = new Dictionary<Synevan.Data.EFEType, Dictionary<Synevan.Data.EFEDofType, bool>>();
            this.Nod =
                new Dictionary<Synevan.Data.EFEType, Dictionary<Synevan.Data.EFEDofType, List<G2FENode>>>();
            this.Elt =
                new Dictionary<D2Domain, SortedDictionary<Synevan.Data.EFEType, List<G2FElement>>>();
            this.Bnd =
                new Dictionary<D2Domain, Dictionary<SynevanFeature, List<G2FEBoundary>>>
                ();
            this.SmpDic =
                new Dictionary<DSimplex, List<FElement>>();
            this.SmpSmp =
                new Dictionary<EFEType, Dictionary<DSimplex, List<DSimplex>>>();
            this.BndDic =
                new Dictionary<Type, List<EFEType>>
                ();
            this.CplDic =
                new Dictionary<FENode, List<FECoupling>>
                ();
            this.Dfm =
                new Dictionary<EFEType, int[,]>
                ();
            this.TotDof =
                new Dictionary<Synevan.Data.EFEDofType, int>();
            this.NodDof =
                new Dictionary<string, Dictionary<Synevan.Data.EFEDofType, Dictionary<FENode, int>>>();
            this.stream = analysis.streamFem;
        }

        //------
        // Build
        //------
        public void Write(StreamWriter stream)
        {
            // Separator written before each of the three sections, in this order: nodes,
            // boundaries, elements.
            string half = "--------------------------------------------------------------------------------";
            stream.WriteLine(half);
            // Nodes per element type, then per dof type; CplDic is passed so each node can print
            // the couplings listed for it.
            foreach (var k1 in Nod)
            {
                stream.WriteLine("\r\n " + k1.Key.ToString() + " elements nodes:");
                foreach (var k2 in k1.Value)
                {
                    stream.WriteLine(k2.Key.ToString() + " nodes:");
                    foreach (var k3 in k2.Value)
                        k3.Write(stream, CplDic);
                }
            }
            stream.WriteLine(half);
            // Boundaries per domain, then per feature.
            foreach (var k1 in Bnd)
            {
                stream.WriteLine("\r\n " + k1.Key.ToString() + " boundaries:");
                foreach (var k2 in k1.Value)
                {
                    stream.WriteLine(k2.Key.ToString() + " boundaries:");
                    foreach (var k3 in k2.Value)
                        k3.Write(stream);
                }
            }
            stream.WriteLine(half);
            // Elements per domain, then per element type in sorted EFEType order.
            foreach (var k1 in Elt)
            {
                stream.WriteLine("\r\n " + k1.Key.ToString() + " elements:");
                foreach (var k2 in k1.Value)
                {
                    stream.WriteLine(k2.Key.ToString() + " elements:");
                    foreach (var k3 in k2.Value)
                        k3.Write(stream);
                }
            }
        }
        /// <summary>
        /// Fills every dictionary from the mesh and the requested analyses, then returns this model
        /// so the call can be chained.
        /// </summary>
        public G2FEM Build(SortedList<Synevan.Data.EAnalysisType, List<Synevan.Data.EAnalysisPhase>> Analyses)
        {
            // Must come first: the loop indexes Joint, JntNum, FeatureTypes, SmpSmp[Contact] and
            // SmpSmp[Joint], which the constructor does not fill. A missing inner SmpSmp key makes
            // the indexer throw.
            Init();

            // Wall-clock start; only the level loop is timed, because the end stamp is taken
            // before PostBuild and Finalise.
            DateTime startFEM = DateTime.Now;
            //match finite elements to a mesh
            //--------------------
            //Mesh -> Low Order Elements
            //--------------------
            for (int lvl = Mesh.Dim; lvl >= 0; lvl--)
            {

                 // Levels run from Mesh.Dim down to 0, so for Dim = 2 the order is 2, 1, 0.
                 // CheckJoints runs once, between the top level and the next. Lower-level edges
                 // later read the FEType their Sup domains received at the higher level.
                 if (lvl == Mesh.Dim - 1)
                    CheckJoints();
                // Feature type is the outer loop and domain the inner one, so every domain at this
                // level is visited once per type; domains without simplices are skipped.
                foreach (Type type in FeatureTypes)
                       foreach (D2Domain d in Mesh.Brp[lvl].Dom.Where(d => d.Smp.Count > 0))
                        {
                            List<DSimplex> smps = ((DDomain)(d)).Smp.ToList();
                            List<DSimplex> ifcs = ((DDomain)d).Ifc.ToList();
                            // True when the shape is permeable; it gates flow boundaries and flow
                            // joints, and sets the side value used for FlowBC.
                            bool excess = !d.Shp.Impermeable();
                            //get an one-dimension element
                            G2FElement curElt = null;
                            // Only features stored as SynevanFeature enter the switch, and the
                            // type's Name picks the branch; an unlisted name reaches default and
                            // adds nothing.
                            if (d.Shp.ContainsFeature(type) && d.Shp.Features[type] is SynevanFeature)
                            {
                                SynevanFeature f = d.Shp.Features[type] as SynevanFeature;
                                switch (type.Name)
                                {
                                    // A Solid domain registers Solid, Contact and Joint
                                    // dictionaries, then gets one element per simplex with the
                                    // solid's material.
                                    case "Solid":
                                        d.FEType = EFEType.Solid;
                                        SetElementDictionary(d, EFEType.Solid, Analyses);
                                        SetElementDictionary(d, EFEType.Contact, Analyses);
                                        SetElementDictionary(d, EFEType.Joint, Analyses);
                                        // Elements are formed only when the element type has a
                                        // non-null DofTyp entry after SetElementDictionary.
                                        if (FElement.DofTyp[EFEType.Solid] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                                FormElement(lvl, d, smp,
                                                    ((d.Shp.FeatureOfType<Solid>()).Material),
                                                    null, null);
                                        }
                                        // Interface joints need three things: the Joint flag for
                                        // Contact, Contact dof types, and more than one simplex in
                                        // the domain.
                                        if (Joint[EFEType.Contact] && FElement.DofTyp[EFEType.Contact] != null &&
                                            d.Smp.Count > 1)
                                        {
                                            foreach (D2Simplex ifc in ifcs)
                                            {
                                                // The interface is split into JntNum[Contact] pieces
                                                // once; a later domain sharing it reuses the cached
                                                // pieces.
                                                if (!SmpSmp[EFEType.Contact].ContainsKey(ifc))
                                                    SmpSmp[EFEType.Contact][ifc] = ifc.Split(JntNum[EFEType.Contact], d, Mesh, Mesh.Bck, false);
                                                // One JointSolid joint per cached piece.
                                                foreach (D2Simplex smp in SmpSmp[EFEType.Contact][ifc])
                                                    FormJoint(lvl, smp, "JointSolid");
                                            }
                                        }
                                        // The same pass for flow joints, using the separate Joint
                                        // cache and JntNum[Joint], so solid and flow joints can
                                        // split the same interface differently.
                                        if (Joint[EFEType.Joint] && FElement.DofTyp[EFEType.Joint] != null &&
                                            d.Smp.Count > 1)
                                        {
                                            foreach (D2Simplex ifc in ifcs)
                                            {
                                                if (!SmpSmp[EFEType.Joint].ContainsKey(ifc))
                                                    SmpSmp[EFEType.Joint][ifc] = ifc.Split(JntNum[EFEType.Joint], d, Mesh, Mesh.Bck, false);
                                                foreach (D2Simplex smp in SmpSmp[EFEType.Joint][ifc])
                                                    FormJoint(lvl, smp, "JointFlow");
                                            }
                                        }
                                        break;
                                    case "Plate":
                                        // A Plate becomes Beam elements, one per split piece of
                                        // each simplex.
                                        Synevan.Data.Plate plate = f as Synevan.Data.Plate;
                                        d.FEType = EFEType.Beam;
                                        SetElementDictionary(d, EFEType.Beam, Analyses);
                                        if (FElement.DofTyp[EFEType.Beam] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                            {
                                                // The count is JntNum[Contact] when the domain has
                                                // Sup entries, else 1; for example a plate with no
                                                // Sup entries calls Split(1, ...). The cache is the
                                                // one Solid interfaces use, so an already split
                                                // simplex keeps its earlier pieces.
                                                if (!SmpSmp[EFEType.Contact].ContainsKey(smp))
                                                    SmpSmp[EFEType.Contact][smp] = smp.Split(d.Sup.Count > 0 ? JntNum[EFEType.Contact] : 1, d, Mesh, Mesh.Bck, false);
                                                foreach (D2Simplex ifc in SmpSmp[EFEType.Contact][smp])
                                                {
                                                    // FormElement gets the whole simplex and the current
                                                    // piece; the returned element is kept for the hinge
                                                    // step.
                                                    curElt = FormElement(lvl, d, smp,
                                                        ((Synevan.Data.Structural)d.Shp.FeatureOfType<Synevan.Data.Plate>()).Material,
                                                        ifc, null);
                                                    if (FElement.DofTyp.ContainsKey(EFEType.Contact) && FElement.DofTyp[EFEType.Contact] != null)
                                                        FormJoint(lvl, ifc, type.Name);
                                                    // When either end hinge is set, FormHinge runs for
                                                    // every piece, with that piece's element.
                                                    if (plate.HingeBegin != null || plate.HingeEnd != null)
                                                        FormHinge(lvl, d, plate, curElt, Analyses);
                                                }
                                            }
                                        }
                                        break;
                                    case "Pile":
                                        Synevan.Data.Pile pile = f as Synevan.Data.Pile;
                                        d.FEType = EFEType.Pile;
                                        SetElementDictionary(d, EFEType.Pile, Analyses);
                                        // Contact dictionary only when the pile edge borders
                                        // exactly two faces; Spring only for embedded piles.
                                        if (((Edge)d.Shp).GetFaces().Count == 2)
                                        {
                                            SetElementDictionary(d, EFEType.Contact, Analyses);
                                        }
                                        if (pile.IsEmbedded == EYesNo.Yes)
                                        {
                                            SetElementDictionary(d, EFEType.Spring, Analyses);
                                        }
                                        if (FElement.DofTyp[EFEType.Pile] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                            {
                                                // The last Split argument is true here and for Nail,
                                                // false elsewhere; on a cache hit it has no effect.
                                                if (!SmpSmp[EFEType.Contact].ContainsKey(smp))
                                                    SmpSmp[EFEType.Contact][smp] = smp.Split(d.Sup.Count > 0 ? JntNum[EFEType.Contact] : 1, d, Mesh, Mesh.Bck, true);
                                                foreach (D2Simplex ifc in SmpSmp[EFEType.Contact][smp])
                                                {
                                                    // The element is formed with the type list Pile,
                                                    // then Beam.
                                                    curElt = FormElement(lvl, d, smp,
                                                        ((Synevan.Data.Structural)d.Shp.FeatureOfType<Synevan.Data.Pile>()).Material,
                                                        ifc, new List<EFEType> { EFEType.Pile, EFEType.Beam });
                                                    // Joints and springs are added only for pieces with
                                                    // Sup entries and when Contact dof types exist.
                                                    if (ifc.Sup.Count > 0 && FElement.DofTyp.ContainsKey(EFEType.Contact) && FElement.DofTyp[EFEType.Contact] != null)
                                                    {
                                                        // An embedded pile gets a joint named by the feature
                                                        // type; a piece with two Sup entries also gets
                                                        // JointSolid, so one piece can get both.
                                                        if (pile.IsEmbedded == EYesNo.Yes)
                                                            FormJoint(lvl, ifc, type.Name);
                                                        if (ifc.Sup.Count == 2)
                                                            FormJoint(lvl, ifc, "JointSolid");
                                                        if (pile.IsEmbedded == EYesNo.Yes && FElement.DofTyp.ContainsKey(EFEType.Spring) && FElement.DofTyp[EFEType.Spring] != null)
                                                        {
                                                            // One spring per Fce simplex of the piece, each tied
                                                            // to that piece's element.
                                                            foreach (D2Simplex f1 in ifc.Fce)
                                                                FormSpring(lvl, f1, null, curElt);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    case "Nail":
                                        // Mirrors the Pile branch with Nail names; only the order
                                        // of the Spring and Contact dictionary calls differs.
                                        Synevan.Data.Nail nail = f as Synevan.Data.Nail;
                                        d.FEType = EFEType.Nail;
                                        SetElementDictionary(d, EFEType.Nail, Analyses);
                                        if (nail.IsEmbedded == EYesNo.Yes)
                                        {
                                            SetElementDictionary(d, EFEType.Spring, Analyses);
                                        }
                                        if (((Edge)d.Shp).GetFaces().Count == 2)
                                        {
                                            SetElementDictionary(d, EFEType.Contact, Analyses);
                                        }
                                        if (FElement.DofTyp[EFEType.Nail] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                            {
                                                if (!SmpSmp[EFEType.Contact].ContainsKey(smp))
                                                    SmpSmp[EFEType.Contact][smp] = smp.Split(d.Sup.Count > 0 ? JntNum[EFEType.Contact] : 1, d, Mesh, Mesh.Bck, true);
                                                foreach (D2Simplex ifc in SmpSmp[EFEType.Contact][smp])
                                                {
                                                    curElt = FormElement(lvl, d, smp,
                                                        ((Synevan.Data.Structural)d.Shp.FeatureOfType<Synevan.Data.Nail>()).Material,
                                                        ifc, new List<EFEType> { EFEType.Nail, EFEType.Beam });
                                                    if (ifc.Sup.Count > 0 && FElement.DofTyp.ContainsKey(EFEType.Contact) && FElement.DofTyp[EFEType.Contact] != null)
                                                    {
                                                        if (nail.IsEmbedded == EYesNo.Yes)
                                                            FormJoint(lvl, ifc, type.Name);
                                                        if (ifc.Sup.Count == 2)
                                                            FormJoint(lvl, ifc, "JointSolid");
                                                        if (nail.IsEmbedded == EYesNo.Yes && FElement.DofTyp.ContainsKey(EFEType.Spring) && FElement.DofTyp[EFEType.Spring] != null)
                                                        {
                                                            foreach (D2Simplex f1 in ifc.Fce)
                                                            {
                                                                FormSpring(lvl, f1, null, curElt);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    case "GeoGrid":
                                        // One Geogrid element per piece, plus a Contact joint
                                        // named GeoGrid for each piece when Contact dofs exist;
                                        // the piece's Sup count is not checked.
                                        d.FEType = EFEType.Geogrid;
                                        SetElementDictionary(d, EFEType.Geogrid, Analyses);
                                        if (FElement.DofTyp[EFEType.Geogrid] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                            {
                                                if (!SmpSmp[EFEType.Contact].ContainsKey(smp))
                                                    SmpSmp[EFEType.Contact][smp] = smp.Split(d.Sup.Count > 0 ? JntNum[EFEType.Contact] : 1, d, Mesh, Mesh.Bck, false);
                                                foreach (D2Simplex ifc in SmpSmp[EFEType.Contact][smp])
                                                {
                                                    FormElement(lvl, d, smp,
                                                        ((Synevan.Data.Structural)d.Shp.FeatureOfType<Synevan.Data.GeoGrid>()).Material,
                                                        ifc, null);
                                                    if (FElement.DofTyp.ContainsKey(EFEType.Contact) && FElement.DofTyp[EFEType.Contact] != null)
                                                        FormJoint(lvl, ifc, type.Name);
                                                }
                                            }
                                        }
                                        break;
                                    case "Connector":
                                        // One Truss element per simplex, with no split: the
                                        // simplex is passed as both the element and the piece.
                                        d.FEType = EFEType.Truss;
                                        SetElementDictionary(d, EFEType.Truss, Analyses);
                                        if (FElement.DofTyp[EFEType.Truss] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                            {
                                                FormElement(lvl, d, smp,
                                                    ((Synevan.Data.Structural)d.Shp.FeatureOfType<Synevan.Data.Connector>()).Material,
                                                    smp, null);
                                            }
                                        }
                                        break;
                                    case "FixedEndAnchor":
                                        // One CouplingLink element per simplex, unsplit;
                                        // AddReference is then called on each with this model.
                                        d.FEType = EFEType.CouplingLink;
                                        SetElementDictionary(d, EFEType.CouplingLink, Analyses);
                                        if (FElement.DofTyp[EFEType.CouplingLink] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                            {
                                                FormElement(lvl, d, smp,
                                                    ((Synevan.Data.Structural)d.Shp.FeatureOfType<Synevan.Data.FixedEndAnchor>()).Material,
                                                    smp, null).AddReference(this);
                                            }
                                        }
                                        break;
                                    case "ShearJoint":
                                        // Setting FEType to Contact here makes the later
                                        // plain-edge branch skip its JointSolid pass for this
                                        // domain.
                                        d.FEType = EFEType.Contact;
                                        SetElementDictionary(d, EFEType.Contact, Analyses);
                                        if (FElement.DofTyp[EFEType.Contact] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                            {
                                                if (!SmpSmp[EFEType.Contact].ContainsKey(smp))
                                                    SmpSmp[EFEType.Contact][smp] = smp.Split(d.Sup.Count > 0 ? JntNum[EFEType.Contact] : 1, d, Mesh, Mesh.Bck, false);
                                                foreach (D2Simplex ifc in SmpSmp[EFEType.Contact][smp])
                                                    FormJoint(lvl, ifc, type.Name);
                                            }
                                        }
                                        // Computed before the boundary check. Flow boundaries are
                                        // added only when the shape is permeable and NeedFlowJoint
                                        // holds for the analysis's NoFlowDomains.
                                        bool needFlow = excess && (d.Shp as Edge).NeedFlowJoint(Analysis.NoFlowDomains);
                                        // continue moves to the next domain; since nothing follows
                                        // the switch, it acts like break, and the joints formed
                                        // above remain.
                                        if (!SetBoundaryDictionary(d, f)) continue;
                                        if (needFlow) //have flow BC
                                        {
                                            foreach (D2Simplex smp in smps)
                                                FormBoundary(lvl, d, smp, f, 3);
                                        }
                                        break;
                                    case "FixedExcessPressure":
                                        if (!SetBoundaryDictionary(d, f)) continue;
                                        foreach (D2Simplex smp in smps)
                                            FormBoundary(lvl, d, smp, f, 3);
                                        break;
                                    case "FlowBC":
                                        if (!SetBoundaryDictionary(d, f)) continue;
                                        // Permeable shapes pass 3; impermeable ones pass the
                                        // FlowBC's Side converted to int.
                                        foreach (D2Simplex smp in smps)
                                            FormBoundary(lvl, d, smp, f, excess ? 3 : (int)((FlowBC)f).Side);
                                        break;
                                    case "WaterTable":
                                        // SetBoundaryDictionary is evaluated first, so it still
                                        // runs for an impermeable shape even though no boundary is
                                        // then formed.
                                        if (!SetBoundaryDictionary(d, f) || d.Shp.Impermeable()) continue;
                                        foreach (D2Simplex smp in smps)
                                            FormBoundary(lvl, d, smp, f, 3);
                                        break;
                                    case "Support":
                                        if (!SetBoundaryDictionary(d, f)) continue;
                                        foreach (D2Simplex smp in smps)
                                            FormBoundary(lvl, d, smp, f, 0);
                                        break;
                                    case "PlateBC":
                                        // A BeamBC element per simplex, with no material, then a
                                        // boundary per simplex. If SetBoundaryDictionary fails,
                                        // the elements stay and only the boundaries are skipped.
                                        d.FEType = EFEType.BeamBC;
                                        SetElementDictionary(d, EFEType.BeamBC, Analyses);
                                        if (FElement.DofTyp[EFEType.BeamBC] != null)
                                        {
                                            foreach (D2Simplex smp in smps)
                                            {
                                                FormElement(lvl, d, smp, null, smp, null);
                                            }
                                        }
                                        if (!SetBoundaryDictionary(d, f)) continue;
                                        foreach (D2Simplex smp in smps)
                                            FormBoundary(lvl, d, smp, f, 3);
                                        break;
                                    case "FixedConcentratedLoad":
                                    // Both concentrated load kinds share one path with side value
                                    // 0.
                                    case "MultiplierConcentratedLoad":
                                        if (!SetBoundaryDictionary(d, f)) continue;
                                        foreach (D2Simplex smp in smps)
                                            FormBoundary(lvl, d, smp, f, 0);
                                        break;
                                    case "FixedDistributedLoad":
                                    case "MultiplierDistributedLoad":
                                        // By short-circuit, SetBoundaryDictionary runs only when
                                        // the domain carries none of the four structural features;
                                        // domains that carry one get no load boundary here.
                                        if (d.Shp.ContainsFeature(typeof(Synevan.Data.Plate)) || //A structural element
                                            d.Shp.ContainsFeature(typeof(Synevan.Data.GeoGrid)) || //A structural element
                                            d.Shp.ContainsFeature(typeof(Synevan.Data.Pile)) || //A structural element
                                            d.Shp.ContainsFeature(typeof(Synevan.Data.Nail)) || //A structural element
                                            !SetBoundaryDictionary(d, f)) continue;
                                        foreach (D2Simplex smp in smps)
                                            FormBoundary(lvl, d, smp, f, 0);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else if (type == typeof(SynevanShape) && d.Shp is Edge && ((Edge)d.Shp).GetFaces().Count == 2 && smps.Count > 0)
                            {
                                // Skipped while any Sup domain still has FEType 0; higher levels
                                // run first, so their element types are set by then.
                                if (!d.Sup.Any(d1 => (d1 as D2Domain).FEType == 0))
                                {
                                    bool needFlow = excess && (d.Shp as Edge).NeedFlowJoint(Analysis.NoFlowDomains);
                                    #region Flow
                                    // The Joint dictionary is registered even when needFlow is
                                    // false; flow joints are formed only when both it and the
                                    // Joint dof types hold.
                                    SetElementDictionary(d, EFEType.Joint, Analyses);
                                    if (FElement.DofTyp[EFEType.Joint] != null && needFlow)
                                    {
                                        // Only simplices whose ID is below this level's TotSmp are
                                        // split and jointed.
                                        foreach (D2Simplex smp in smps.Where(s => s.ID < Mesh.Brp[lvl].TotSmp))
                                        {
                                            if (!SmpSmp[EFEType.Joint].ContainsKey(smp))
                                                SmpSmp[EFEType.Joint][smp] = smp.Split(d.Sup.Count > 0 ? JntNum[EFEType.Joint] : 1, d, Mesh, Mesh.Bck, false);
                                            foreach (D2Simplex ifc in SmpSmp[EFEType.Joint][smp])
                                                FormJoint(lvl, ifc, "JointFlow");
                                        }
                                    }
                                    #endregion Flow
                                    #region Solid
                                    // True for an unassigned edge, or a Contact edge without a
                                    // ShearJoint feature; a ShearJoint edge stays false and gets
                                    // no second set of solid joints here.
                                    bool Solid = d.FEType == 0 || (d.FEType == EFEType.Contact && !d.Shp.ContainsFeature(typeof(Synevan.Data.ShearJoint)));
                                    if (Solid) d.FEType = EFEType.Contact;
                                    SetElementDictionary(d, EFEType.Contact, Analyses);
                                    // Uses the same Contact cache as the structural branches, so a
                                    // simplex already split by a plate or pile keeps those pieces.
                                    if (FElement.DofTyp[EFEType.Contact] != null && Solid)
                                    {
                                        foreach (D2Simplex smp in smps.Where(s => s.ID < Mesh.Brp[lvl].TotSmp))
                                        {
                                            if (!SmpSmp[EFEType.Contact].ContainsKey(smp))
                                                SmpSmp[EFEType.Contact][smp] = smp.Split(d.Sup.Count > 0 ? JntNum[EFEType.Contact] : 1, d, Mesh, Mesh.Bck, false);
                                            foreach (D2Simplex ifc in SmpSmp[EFEType.Contact][smp])
                                                FormJoint(lvl, ifc, "JointSolid");
                                        }
                                    }
                                    #endregion Solid
                                }
                            }
                        }
            }
            //--------------------
            //Stopwatch
            //--------------------
            DateTime endFEM = DateTime.Now;
            // Seconds spent in the level loop, written only when the FEM stream exists.
            if (stream != null) stream.WriteLine("TIME_FEM: {0}", (endFEM - startFEM).TotalSeconds);
            // Runs after every level is built: PostBuild with the same analyses, then Finalise.
            PostBuild(Analyses);
            Finalise();
            return this;
        }
        #endregion Data Member
    }
}
