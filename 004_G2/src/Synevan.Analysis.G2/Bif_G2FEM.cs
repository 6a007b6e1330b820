/*
 * Part of the G2FEM class that sets up its finite element bookkeeping. GetDiscFlag and SetDof
 * decide, for each element type and dof type, whether nodes take part and which local index each
 * variable gets. SetBoundaryDictionary creates the per-domain boundary lists in Bnd.
 * SetNodeParameters fills NodPar from the node lists in Nod, and SetElasticZones fills NodEls from
 * the elements in Elt. SetReversedCouplings extends CplDic, so Nod, Elt and CplDic must already be
 * filled before these methods are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Synevan.Data;
using Synevan.Shapes;
using Synevan.Analysis;
using Telmeza.Fem;
using Telmeza.Mesh;
using Telmeza.Mesh.D2;
using Synevan.Numeric;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// A class that handles G2-specific operations
    /// </summary>
    public partial class G2FEM
    {
        /// <summary>
        /// Determines whether a node should be included based on element type, dof type, and the analysis type
        /// </summary>
        /// <param name="femTyp"> element type </param>
        /// <param name="dof"> nodal degree of freedom </param>
        /// <param name="inside"> inside Domain flag </param>
        /// <returns> Flag of node true == include </returns>
        internal bool GetDiscFlag(EFEType femTyp, EFEDofType dof, bool inside = true){

            // Every case either returns directly or breaks out to the final return true, so any
            // combination not excluded below counts as included.
            switch (femTyp)
            {
                // Displacement nodes are always kept. Head nodes are kept only inside the domain,
                // and Membrane nodes are always dropped. Any other dof type is decided by the
                // element code.
                case EFEType.Structural:
                    if (dof == EFEDofType.Displacement)
                        return true;
                    else if (dof == EFEDofType.Head)
                    {
                        // The inside flag only matters for the dof types that test it. Elsewhere
                        // outside nodes are treated like inside ones.
                        if (!inside)
                            return false;
                        return true;
                    }
                    else if (dof == EFEDofType.Membrane)
                        return false;
                    else
                    {
                        // Element codes not listed here fall through to the final return true for
                        // the remaining dof types.
                        switch (Info.ElementCode)
                        {
                            // Plane strain drops both the Plate and Structural dofs of Structural
                            // elements. Any other dof type breaks out and is kept.
                            case EFECode.PlaneStrain:
                                if (dof == EFEDofType.Plate || dof == EFEDofType.Structural)
                                    return false;
                                break;
                            // Axisymmetry and plane stress keep Plate nodes only inside the domain
                            // and always drop Structural nodes.
                            case EFECode.AxiSymmetry:
                            case EFECode.PlaneStress:
                                if (dof == EFEDofType.Plate)
                                {
                                    if (!inside)
                                        return false;
                                    return true;
                                }
                                else if (dof == EFEDofType.Structural)
                                    return false;
                                break;
                            // Same as the case above, except that an inside Plate node is kept
                            // only while Joint has no Structural2 entry set to true.
                            case EFECode.AxiSymmetryPlaneStress:
                                if (dof == EFEDofType.Plate)
                                {
                                    if (!inside)
                                        return false;
                                    return !Joint[EFEType.Structural2];
                                }
                                else if (dof == EFEDofType.Structural)
                                    return false;
                                break;
                        }
                    }

                    break;

                // The rule turns on the element code. For example, PlaneStress with Structural
                // returns false, PlaneStress with Plate returns true, and PlaneStrain with Plate
                // returns false.
                case EFEType.Structural2:
                    if ((Info.ElementCode == EFECode.PlaneStrain) && (dof == EFEDofType.Plate))
                        return false;
                    if ((Info.ElementCode != EFECode.PlaneStrain) && (dof == EFEDofType.Structural))
                        return false;
                    return true;

                case EFEType.Interface:
                    return true;

                // These continuum and shell-like types drop only the Structural dof and keep every
                // other dof, inside or not.
                case EFEType.Solid:
                case EFEType.Plate:
                case EFEType.Shell:
                case EFEType.Brick8:
                case EFEType.Brick20:
                    if (dof == EFEDofType.Structural)
                        return false;
                    else
                        return true;

                // Nodes of these three types are never included, whatever the dof or inside flag.
                case EFEType.Pipe:
                case EFEType.Drainage:
                case EFEType.Actuator:
                    return false;

                // Element types not named above are always included.
                default:
                    return true;
            }
            // Reached only through a break in the Structural case.
            return true;
        }

        /// <summary>
        /// Dictionary for mapping each dof to a unique index based on element type and dof type
        /// </summary>
        /// <param name="femTyp">Element Type</param>
        /// <param name="dofTyp"> Degree of freedom type</param>
        /// <returns> Dictionary of the format (variable, index) </returns>
        public Dictionary<EFEDof, int> SetDof(EFEType femTyp, EFEDofType dofTyp)
        {

            // The dimensionality decides how many displacement components the Structural dof of
            // Structural elements gets.
            EDimensionality dimty = Info.Dimensionality;
            // A new map is built on every call. Element or dof types with no matching case get an
            // empty dictionary, not an exception.
            Dictionary<EFEDof, int> res = new Dictionary<EFEDof, int>();

            switch (femTyp)
            {
                case EFEType.Structural:
                case EFEType.Structural2:
                    switch (dofTyp)
                    {
                        case EFEDofType.Structural:

                            // Axial2D and TriDimensional give four entries indexed 0 to 3, and
                            // PlaneStrain gives three indexed 0 to 2. Any other dimensionality
                            // adds nothing here.
                            switch (dimty)
                            {
                                case EDimensionality.Axial2D:
                                case EDimensionality.TriDimensional:
                                    res[EFEDof.Ux] = 0;
                                    res[EFEDof.Uy] = 1;
                                    res[EFEDof.Uz] = 2;
                                    res[EFEDof.Ut] = 3;
                                    break;

                                case EDimensionality.PlaneStrain:
                                    res[EFEDof.Ux] = 0;
                                    res[EFEDof.Uy] = 1;
                                    res[EFEDof.Ut] = 2;
                                    break;
                            }

                            // Time is appended after the existing entries, so its index equals the
                            // count so far. That is 3 for PlaneStrain, 4 for Axial2D, and 0 if the
                            // dimensionality matched nothing. Load stepping, arc length and SRF
                            // runs get no Time entry even when dynamic.
                            if ((Analysis.TimeScope == ETimeScope.Dynamic) && (Analysis.Type != EAnalysisType.LoadStepping) && (Analysis.Type != EAnalysisType.ArcLength) && (Analysis.Type != EAnalysisType.SRF))
                                res[EFEDof.Time] = res.Count;
                            break;

                        // Indices restart at 0 for each dof type, because each dictionary
                        // describes a single dof group.
                        case EFEDofType.Plate:
                            res[EFEDof.Rx] = 0;
                            res[EFEDof.Ry] = 1;
                            break;

                        case EFEDofType.Displacement:
                            res[EFEDof.DefUx] = 0;
                            res[EFEDof.DefUy] = 1;
                            break;

                        case EFEDofType.Head:
                            res[EFEDof.DefAxisUx] = 0;
                            break;

                        case EFEDofType.Membrane:
                            res[EFEDof.DefMembraneUx] = 0;
                            res[EFEDof.DefMembraneUy] = 1;
                            break;
                    }
                    break;

                // Interface elements have no entries for the Structural or Plate dof types, so
                // those requests return an empty map.
                case EFEType.Interface:
                    switch (dofTyp)
                    {
                        case EFEDofType.Displacement:
                            res[EFEDof.DefUx] = 0;
                            res[EFEDof.DefUy] = 1;
                            break;

                        case EFEDofType.Head:
                            res[EFEDof.DefAxisUx] = 0;
                            break;

                        case EFEDofType.Membrane:
                            res[EFEDof.DefMembraneUx] = 0;
                            res[EFEDof.DefMembraneUy] = 1;
                            break;
                    }
                    break;

                // For these types the Plate group has three rotations, while Structural and Beam
                // types get only two.
                case EFEType.Solid:
                case EFEType.Plate:
                case EFEType.Shell:
                    switch (dofTyp)
                    {
                        case EFEDofType.Structural:
                            res[EFEDof.DefRx] = 0;
                            res[EFEDof.DefRy] = 1;
                            break;


                        case EFEDofType.Plate:
                            res[EFEDof.Rx] = 0;
                            res[EFEDof.Ry] = 1;
                            res[EFEDof.Rz] = 2;
                            break;

                        case EFEDofType.Displacement:
                            res[EFEDof.DefUx] = 0;
                            res[EFEDof.DefUy] = 1;
                            break;
                    }
                    break;

                // Beam types map their Structural group to DefRotX and DefRotY, unlike the DefRx
                // and DefRy used by solids and shells.
                case EFEType.Beam:
                case EFEType.NSBeam:
                    switch (dofTyp)
                    {
                        case EFEDofType.Structural:
                            res[EFEDof.DefRotX] = 0;
                            res[EFEDof.DefRotY] = 1;
                            break;

                        case EFEDofType.Plate:
                            res[EFEDof.Rx] = 0;
                            res[EFEDof.Ry] = 1;
                            break;

                        case EFEDofType.Displacement:
                            res[EFEDof.DefUx] = 0;
                            res[EFEDof.DefUy] = 1;
                            break;
                    }
                    break;

                // Brick elements give their Structural group a single entry, DefRy at index 0.
                case EFEType.Brick8:
                case EFEType.Brick20:
                    switch (dofTyp)
                    {
                        case EFEDofType.Structural:
                            res[EFEDof.DefRy] = 0;
                            break;

                        case EFEDofType.Plate:
                            res[EFEDof.Rx] = 0;
                            res[EFEDof.Ry] = 1;
                            res[EFEDof.Rz] = 2;
                            break;

                        case EFEDofType.Displacement:
                            res[EFEDof.DefUx] = 0;
                            res[EFEDof.DefUy] = 1;
                            break;
                    }
                    break;

                // The Pipe Plate group holds only H, and its Structural group only DefRx.
                case EFEType.Pipe:
                    switch (dofTyp)
                    {
                        case EFEDofType.Structural:
                            res[EFEDof.DefRx] = 0;
                            break;

                        case EFEDofType.Plate:
                            res[EFEDof.H] = 0;
                            break;

                        case EFEDofType.Displacement:
                            res[EFEDof.DefUx] = 0;
                            res[EFEDof.DefUy] = 1;
                            break;
                    }
                    break;

                // Drainage and Actuator answer only to the Lambda dof type. Any other type returns
                // an empty dictionary.
                case EFEType.Drainage:
                    switch (dofTyp)
                    {
                        case EFEDofType.Lambda:
                            res[EFEDof.DefRotX] = 0;
                            res[EFEDof.DefRotY] = 1;
                            res[EFEDof.DefRotZ] = 2;
                            break;
                    }
                    break;

                case EFEType.Actuator:
                    switch (dofTyp)
                    {
                        case EFEDofType.Lambda:
                            res[EFEDof.Lam] = 0;
                            break;
                    }
                    break;
            }

            // The caller receives a fresh map that it may change without affecting other calls.
            return res;
        }

        /// <summary>
        /// Dictionary for allocation of internal boundary features by domain
        /// </summary>
        /// <param name="dom"> specific model domain </param>
        /// <param name="bndTyp"> general analysis feature </param>
        /// <returns> true upon successfull mapping </returns>
        public bool SetBoundaryDictionary(D2Domain dom, SynevanFeature bndTyp)
        {
            // Containers are created lazily and existing ones are left in place. Repeated calls
            // for the same domain and feature keep the boundaries already stored, and the method
            // always returns true.
            if (!Bnd.ContainsKey(dom))
                Bnd[dom] = new Dictionary<SynevanFeature, List<G2FEBoundary>>();

            if (!Bnd[dom].ContainsKey(bndTyp))
                Bnd[dom][bndTyp] = new List<G2FEBoundary>();

            return true;
        }

        /// <summary>
        /// Sets nodal parameters based on element type, parameters, and analysis type
        /// </summary>
        internal void SetNodeParameters()
        {
            // The analysis parameters are handed unchanged to the material routines below.
            Dictionary<object, double> analysisPars = Analysis.Par;

            // NodPar is replaced on every call. For analysis types outside the listed cases it
            // stays empty, because the default branch returns at once.
            NodPar = new Dictionary<FENode, Dictionary<string, object>>();

            switch (Analysis.Type)
            {
                // Case order has no effect in C#, so placing default first does not change which
                // types reach the code below.
                default:
                    return;
                case EAnalysisType.ConstMesh:
                case EAnalysisType.SubMesh:
                case EAnalysisType.LoadStepping:
                case EAnalysisType.ArcLength:
                case EAnalysisType.InitialStress:
                case EAnalysisType.Consolidation:
                case EAnalysisType.SRF:
                    // GetWeightedPar receives a one-entry map from "X" to the mesh dimension.
                    Dictionary<string, int> XOnly = new Dictionary<string, int>() { { "X", Mesh.Dim } };
                    // Only element types whose node lists include a Structural dof group are
                    // visited.
                    foreach (EFEType femTyp in Nod.Keys.Where(femTyp => Nod[femTyp].ContainsKey(EFEDofType.Structural)))
                    {
                        // Parameters are weighted using the assembly type from TypAsm, not the
                        // element type itself.
                        EFEType typAsm = FElement.TypAsm[femTyp];

                        foreach (G2FENode nod in Nod[femTyp][EFEDofType.Structural])
                        {
                            // The per-node dictionary is passed through each call in turn: first
                            // the weighted parameters, then the yield parameters added by the
                            // node's element material. A node listed under several element types
                            // is reset here each time, so the last visit wins.
                            NodPar[nod] = new Dictionary<string, object>();
                            NodPar[nod] = G2FENodeStatic.GetWeightedPar(nod, nod.Elt as G2FElement, this, typAsm, Info.ElementCode, XOnly, null, NodPar[nod]);
                            NodPar[nod] = (nod.Elt as G2FElement).Mat.SetYieldPara(this, nod, NodPar[nod], Analysis.Type, Analysis.Info, analysisPars, true);
                        }
                    }
                    // Only SRF goes on to set head parameters. Every other listed type stops after
                    // the Structural pass.
                    if (Analysis.Type != EAnalysisType.SRF)
                        return;
                    // For SRF, Head nodes get a fresh dictionary at the next step. A node that is
                    // also in a Structural list loses its yield parameters and keeps only the head
                    // parameters.
                    foreach (EFEType femTyp in Nod.Keys.Where(femTyp => Nod[femTyp].ContainsKey(EFEDofType.Head)))
                    {
                        EFEType typAsm = FElement.TypAsm[femTyp];

                        foreach (G2FENode nod in Nod[femTyp][EFEDofType.Head])
                        {
                            NodPar[nod] = new Dictionary<string, object>();
                            NodPar[nod] = G2FENodeStatic.GetWeightedPar(nod, nod.Elt as G2FElement, this, typAsm, Info.ElementCode, XOnly, null, NodPar[nod]);
                            // SetHeadPara takes no G2FEM argument, unlike SetYieldPara above.
                            NodPar[nod] = (nod.Elt as G2FElement).Mat.SetHeadPara(nod, NodPar[nod], Analysis.Type, Analysis.Info, analysisPars, true);
                        }
                    }
                    return;
            }
        }

        /// <summary>
        /// Initialise NodEls to contain all the nodes within elastic zones around pile, so that these nodes can get the correct material parameters within the elastic zone of the pile.
        /// </summary>
        internal void SetElasticZones()
        {	
            // Without any Pile feature, NodEls is left exactly as it was before the call.
            if (!FeatureTypes.Contains(typeof(Pile)))
                return;

            // Reset so that only nodes found in this call are marked.
            NodEls = new HashSet<FENode>();
            List<Type> elasticZoneFeatures = new List<Type>() { typeof(Pile) };
            Point gblPnt, curPnt, gblPntOnEdge;
            Material curMat;
            double reqvX, reqvY, distance;
            EElasticZone curEZtyp;

            // Brp is indexed one level below the mesh dimension, which is where the pile edge's
            // domain is looked up.
            int dim = Mesh.Dim - 1;

            // Only features whose runtime type is exactly Pile pass this filter. The name check
            // below must also match.
            foreach (SynevanFeature feature in Analysis.Features.Keys.Where(feature => elasticZoneFeatures.Contains(feature.GetType())))
            {
                string curTyp = Analysis.Features[feature].Name;
                //pile
                if (curTyp == "Pile")
                {
                    Pile pile= feature as Pile;
                    Edge pleEdg = pile.RelatedShape as Edge;
                    curMat = pile.Material;
                    curEZtyp = pile.ElasticZone;
                    // A pile with no material, or with its elastic zone set to No, adds no nodes.
                    if (curMat == null || curEZtyp == EElasticZone.No)
                        continue;
                    //only 2D at the moment
                    D2Domain domD = Mesh.Brp[dim].Dom.FirstOrDefault(d2d => d2d.Shp.ID == pleEdg.ID);
                    HashSet<D2Domain> domLst = new HashSet<D2Domain>();
                    if (domD == null)
                        continue;
                    //add nodes in elastic zone around the edge (embedded)
                    if (pile.IsEmbedded == EYesNo.Yes)
                    {
                          // Only domains at the full mesh level are scanned, and within them only
                          // Structural and Structural2 elements and their Structural dof nodes.
                          foreach (D2Domain dom in Elt.Keys.Where(d2d => d2d.Lvl == Mesh.Dim))
                            {
                                domLst.Add(dom);
                                foreach (EFEType typ in Elt[dom].Keys.Where(femTyp => femTyp == EFEType.Structural || femTyp == EFEType.Structural2))
                                {
                                    foreach (G2FElement elt in Elt[dom][typ])
                                    {
                                        foreach (FENode node in elt.Nod[EFEDofType.Structural])
                                        {
                                            // Node coordinates are divided by Mesh.SclFct to bring
                                            // them into the pile edge's frame. For example, with
                                            // SclFct 1000 a node at (5000, 2000) becomes (5, 2).
                                            double sclFct = 1d / Mesh.SclFct;
                                            gblPnt = node.Crd.ToPoint();
                                            curPnt = gblPnt.Mult(sclFct);
                                            // Gives the distance to the edge and the nearest point
                                            // on it, which is where the zone radius is then
                                            // evaluated.
                                            distance = pleEdg.DistanceToPoint(curPnt, out gblPntOnEdge);
                                            double zoneRad;
                                            // The Radius option uses the pile's fixed radius.
                                            // Otherwise GetReqv is evaluated at the nearest point
                                            // scaled back to mesh coordinates, and its result is
                                            // scaled down again, so that 500 with SclFct 1000
                                            // becomes 0.5.
                                            if (curEZtyp == EElasticZone.Radius)
                                                zoneRad = pile.ElasticRadius;
                                            else
                                                zoneRad = curMat.GetReqv(gblPntOnEdge.Mult(1 / sclFct).ToArray(), out reqvX, out reqvY) * sclFct;
                                            // The boundary is inclusive. The set also absorbs
                                            // nodes shared by neighbouring elements, so each node
                                            // is stored once.
                                            if (distance <= zoneRad)
                                                NodEls.Add(node as G2FENode);
                                        }
                                    }
                                }
                            }
                  
                    }

                    //add nodes in elastic zone around the base
                    if (pile.BaseLocation != EPileBaseLocation.No)
                    {
                        // Runs whenever the pile has a base, whether or not it is embedded. Nodes
                        // already added for the shaft stay in the set once.
                        foreach (D2Domain dom in Elt.Keys.Where(d2d => d2d.Lvl == Mesh.Dim))
                        {
                            foreach (EFEType typ in Elt[dom].Keys.Where(femTyp => femTyp == EFEType.Structural || femTyp == EFEType.Structural2))
                            {
                                foreach (G2FElement elt in Elt[dom][typ])
                                {
                                    foreach (FENode node in elt.Nod[EFEDofType.Structural])
                                    {
                                        double sclFct = 1d / Mesh.SclFct;
                                        gblPnt = node.Crd.ToPoint();
                                        curPnt = gblPnt.Mult(sclFct);
                                        // The base zone is measured from the single base point
                                        // rather than from the edge.
                                        gblPntOnEdge = pile.BaseCrd().ToPoint();
                                        distance = curPnt.DistanceToPoint(gblPntOnEdge);
                                        double zoneRad;
                                        if (curEZtyp == EElasticZone.Radius)
                                            zoneRad = pile.ElasticRadius;
                                        else
                                            zoneRad = curMat.GetReqv(gblPntOnEdge.Mult(1 / sclFct).ToArray(), out reqvX, out reqvY) * sclFct;
                                        // Same inclusive test as for the shaft, so a node at
                                        // exactly the zone radius is included.
                                        if (distance <= zoneRad)
                                            NodEls.Add(node as G2FENode);
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Adds reversed couplings from nodes coupled to beams back to the beam nodes
        /// </summary>
        internal void SetReversedCouplings(){
            // The keys are copied first because the loop adds new keys to CplDic, and changing a
            // dictionary while enumerating it throws.
            foreach (FENode cpl in CplDic.Keys.ToList())
            {
                EFEType cplTyp = cpl.Elt.Typ;
                List<FECoupling> couplings = CplDic[cpl];
                // Only nodes of Beam or NSBeam elements produce reverse links.
                if (cplTyp == EFEType.Beam || cplTyp == EFEType.NSBeam)
                {
                    // Only couplings from the beam into shell or plate elements are mirrored.
                    foreach (FECoupling fEC in couplings.Where(c => c.CplElt.Typ == EFEType.Shell || c.CplElt.Typ == EFEType.Plate))
                    {
                        G2FENode nod = fEC.CplNod as G2FENode;
                        // The reverse coupling swaps the element roles, points back at the beam
                        // node and keeps the same orientation.
                        FECoupling newFEC = new FECoupling() { CplNod = cpl, CplElt = fEC.CurElt, CurElt = fEC.CplElt, Orn = fEC.Orn };

                        // If the shell or plate node has no list, or any of its couplings targets
                        // an element that assembles as Structural, the node starts a new list.
                        // Those earlier couplings are discarded, and only the reverse links added
                        // from here on remain.
                        if (!CplDic.ContainsKey(nod) || CplDic[nod].Any(c => FElement.TypAsm[c.CplElt.Typ] == EFEType.Structural))
                            CplDic[nod] = new List<FECoupling>();
                        CplDic[nod].Add(newFEC);
                    }
                }
            }
        }
    }
}
