/*
 * Builds joint elements along two-node interface simplices, builds plate hinge elements at edge
 * end nodes, and maps averaged field values from an older mesh onto the current nodes. FormJoint
 * picks a joint type from the domain type string and the interface materials, orders the
 * supporting simplices by the edge normal, and calls FormJointElement to orient, construct and
 * register each joint triangle. GetJointNodes and GetInterfaceMaterial supply matching nodes and
 * side-dependent interface materials to FormJoint. All of these read and fill the shared SmpDic,
 * Elt, CplDic and Nod dictionaries. MapFromFemAveraged walks mesh levels from Mesh.Dim down to 0
 * and fills Var from an averaged Store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeza.Extensions;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;
using Vec = Synevan.Numeric.Vec;

namespace Synevan.Analysis.G2
{
  public partial class G2FEM
  {
    // ====================================================================================================================
    // ==================================== Form joint============================================================
    // ====================================================================================================================
    internal void FormJoint(Int32 lvl, D2Simplex ifc, string domTyp)
    {
      // An interface with no supporting simplices produces no joint, and the method returns before
      // allocating anything.
      if (ifc.Sup.Count == 0)
        return;

      // siden starts at -1 and changes sign whenever the normal is turned toward a support. mltFct
      // stays 1 except for a two-support Strengthless joint in Triangular3 ShearJoint domains.
      Int32 dim = Mesh.Dim, nodCnt = ifc.Nod.Length, mltFct = 1, siden = -1;
      List<DSimplex> sup = new List<DSimplex>();
      EFEJointType jntTyp = EFEJointType.Undefined;
      D2Domain dom = ifc.Dom as D2Domain;
      SynevanShape shp = dom.Shp;
      Material IfMat = null;
      Material[] iMats = null;
      DSimplex super = null;
      Boolean rep = false;
      List<FENode> nab = null;
      List<FENode> nbb = null;

      // common[i] marks the interface nodes whose rows receive offset displacements. Every entry
      // is true unless the two-support Strengthless case finds the same node object on both sides.
      Boolean[] common = new Boolean[ifc.Nod.Length];
      for (Int32 i = 0; i < ifc.Nod.Length; i++)
        common[i] = true;
      // ------------------------------------- Joint -----------------------------------------
      if (nodCnt == 2)
      {
        // A domTyp string not listed here leaves the type Undefined, so no super simplex is chosen
        // and nothing is built.
        switch (domTyp)
        {
          case "Plate": case "Pile": case "Nail": case "GeoGrid":
            jntTyp = EFEJointType.FEJoint;
            break;
            
          case "ShearJoint":
            // An interface material makes a Strengthless joint. Without one, a ShearJoint is
            // formed only when there are two supports; one support leaves the type Undefined.
            if ((IfMat = GetInterfaceMaterial(lvl, dom)) != null)
              jntTyp = EFEJointType.Strengthless;
            else if (ifc.Sup.Count == 2)
              jntTyp = EFEJointType.ShearJoint;
            break;
          case "JointSolid":
            if (ifc.Sup.Count == 2)
              jntTyp = EFEJointType.ShearJoint;
            break;
          case "JointFlow":
            // A ShearJoint feature gives a Strengthless joint even when GetInterfaceMaterial
            // returns null.
            if ((ifc.Dom as D2Domain).Shp.ContainsFeature(typeof(ShearJoint)))
            {
              IfMat = GetInterfaceMaterial(lvl, dom);
              jntTyp = EFEJointType.Strengthless;
            }
            else
              jntTyp = EFEJointType.ShearJoint;
            break;
        }
        // t is scratch space for Normal, and normal receives the interface normal.
        Double[,] t = new Double[dim, dim];
        Double[] n = new Double[dim],
          normal = new Double[dim],
          ddxs = new Double[dim];
        normal = ifc.Normal(ref normal, t);
        Boolean side = true;
        // Adjusting interface sign for one dimensional simplex
        if (shp is Edge)
        {
          // Compares the shape normal at the unscaled centre with the vector from Sup[0] to the
          // interface centre. With n=(0,1), an interface at (0,0) and Sup[0] at (0,-1), the dot
          // product is 1, so side is true and Sup[0] becomes super.
          n = shp.Normal(Vec.Divide(ifc.Cnt, Mesh.SclFct).ToPoint()).ToArray();
          ddxs = Vec.Minus(ifc.Cnt, ifc.Sup[0].Cnt, ddxs);
          side = Calc.DotProduct(n, ddxs) > 0.0;
        }
        else
          n = normal.CopyTo(n);

        // Selects closest simplex in an edge to be the primary simplex and creates a list of match elements
        switch (jntTyp)
        {
          case EFEJointType.ShearJoint:
            // super lies on one side and the other support is the single match simplex.
            super = side ? ifc.Sup[0] : ifc.Sup[1];
            sup.Add(side ? ifc.Sup[1] : ifc.Sup[0]);
            iMats = new Material[2];
            iMats[0] = (super.Dom as D2Domain).Shp.FeatureOfType<Solid>().Material;
            iMats[1] = (sup[0].Dom as D2Domain).Shp.FeatureOfType<Solid>().Material;
            Material unMat = null;
            // Picks the last material that is neither Rigid nor Linear Elastic nor impermeable. If
            // one is found, every Rigid, Linear Elastic or impermeable entry is replaced by it, so
            // a Rigid/soil pair uses the soil material on both halves.
            foreach (var mat in iMats)
              if (mat.MaterialTypeName.Name != "Rigid" && mat.MaterialTypeName.Name != "Linear Elastic" && !mat.IsImpermeable && !mat.IsImpermeable)
                unMat = mat;
            if (unMat != null)
              for (var iS = 0; iS < 2; iS++)
                if (iMats[iS].MaterialTypeName.Name == "Rigid" || iMats[iS].MaterialTypeName.Name == "Linear Elastic" || iMats[iS].IsImpermeable)
                  iMats[iS] = unMat;

            // rep makes each joint triangle take iMats[0] or iMats[1] by its position.
            rep = true;
            break;
          case EFEJointType.Strengthless:
            if (ifc.Sup.Count == 1)
            {
              // With a single support, the interface simplex itself acts as super.
              super = ifc;
              sup.Add(ifc.Sup[0]);
            }
            else if (ifc.Sup.Count == 2)
            {
              // For shearjoint element in solid, mult is 2
              mltFct = Info.ElementCode == EFECode.Triangular3 && domTyp == "ShearJoint" ? 2 : 1;
              super = side ? ifc.Sup[0] : ifc.Sup[1];
              sup.Add(side ? ifc.Sup[1] : ifc.Sup[0]);

              // nab and nbb hold, in vertex order, the super and sup nodes at each interface
              // vertex. Any count other than one per vertex is rejected.
              nab = GetJointNodes(ifc.Nod, SmpDic[super]);
              nbb = GetJointNodes(ifc.Nod, SmpDic[sup[0]]);
              if (nab.Count != ifc.Nod.Length || nbb.Count != ifc.Nod.Length) throw new Exception("Wrong number of nodes in Joint lists");
              for (Int32 i = 0; i < ifc.Nod.Length; i++)
                common[i] = !ReferenceEquals(nab[i], nbb[i]);
            }
            break;
          case EFEJointType.FEJoint:
            // Every support of the interface becomes a match simplex.
            super = ifc;
            sup = ifc.Sup;
            break;
        }

        if (super != null)
        {
          // Form Match element and add to super.
          G2FElement elem = SmpDic.ContainsKey(super) ? SmpDic[super].Last() as G2FElement : null;
          HashSet<FENode> joint_nodes = new HashSet<FENode>();

          // ---- nodal displacements
          Double[,] eDsp = new Double[ifc.Nod.Length + 1, dim];
          Double[] zDsp = new Double[dim];
          Double[][] Vtx = new Double[ifc.Nod.Length][];

          foreach (D2Simplex sp in sup)
          {
            // A support without elements ends the whole method, so later supports are not
            // processed.
            if (!SmpDic.ContainsKey(sp)) return;
            G2FElement sprrElem = SmpDic[sp].Last() as G2FElement;
            List<FElement> ng = new List<FElement> { elem, sprrElem };
            ddxs = Vec.Minus(sp.Cnt, super.Cnt, ddxs);
            // Makes n point from super toward sp. With super at (0,0), sp at (0,-1) and n=(0,1),
            // the dot product is -1, so Vec.Negate is applied and siden goes from -1 to 1.
            if (Calc.DotProduct(n, ddxs) < 0) { Vec.Negate(n); siden = -siden; }
            
            Vtx = ifc.ToJagged(Vtx);
            // The vertex order is swapped when n opposes the interface normal, so the order
            // follows n.
            if (Calc.DotProduct(n, normal) < 0)
              Dense.SwapRows(Vtx, 0, 1);
            
            // Without an interface material, super and support are coupled directly through CplDic
            // and no joint is built for this support. Otherwise dom becomes the support's domain
            // and ng[0] is cleared.
            if (jntTyp == EFEJointType.FEJoint)
            {
              // find interface material
              IfMat = GetInterfaceMaterial(lvl, super.Dom as D2Domain, super, n);
              if (IfMat == null)
              {
                elem.CoupleNodes(nodCnt, dim, CplDic, ng[1], Info.ElementCode == EFECode.Triangular3 ? EFEDofType.DisplacementX : EFEDofType.RotationZ, siden);
                continue;
              }
              dom = sp.Dom as D2Domain;
              ng[0] = null;
            }
            // eDsps[0] holds zero rows and eDsps[1] holds n scaled by mltFct in every row.
            Vec.Init(zDsp, 0);
            List<Double[,]> eDsps = new List<Double[,]> { new Double[ifc.Nod.Length + 1, dim], new Double[ifc.Nod.Length + 1, dim] };
            for (Int32 j = 0; j < ifc.Nod.Length + 1; j++)
            {
              zDsp.CopyTo(eDsps[0], j);
              n.Multiply(mltFct, ddxs).CopyTo(eDsps[1], j);
            }
            // Each layer k is split into dim triangles. For vertices A,B in dim 2: j=0 gives
            // A,B,B' and j=1 gives A,A',B', where begin rows are offset by n*k and primed end rows
            // by n*(k+1).
            for (Int32 k = 0; k < mltFct; k++)
              for (Int32 j = 0; j < dim; j++)
              {
                joint_nodes.Clear();
                //constructing element between shared nodes of super and sup element.
                Boolean sharedNodes = true;
                Double[][] Vrx = new Double[ifc.Nod.Length + 1][];
                //add beginning nodes
                for (Int32 i = 0; i < dim - j; i++)
                {
                  // HashSet.Add returns false on a repeat, so a triangle whose super and sup nodes
                  // are the same object is skipped as degenerate.
                  if (jntTyp == EFEJointType.Strengthless && mltFct == 2)
                  {
                    sharedNodes &= joint_nodes.Add(nab[i]);
                  }
                  Vrx[i] = Vtx[i];
                  if (common[i])
                    n.Multiply(k, zDsp).CopyTo(eDsp, i);
                }
                //add end nodes
                for (Int32 i = dim; i > dim - j - 1; i--)
                {
                  if (jntTyp == EFEJointType.Strengthless && mltFct == 2)
                  {
                    sharedNodes &= joint_nodes.Add(nbb[i - 1]);
                  }
                  Vrx[i] = Vtx[i - 1];
                  if (common[i - 1])
                    n.Multiply(k + 1, zDsp).CopyTo(eDsp, i);
                }
                if (sharedNodes)
                {
                  // JointFlow domains build Strengthless elements; all others build ShearJoint
                  // elements.
                  EFEType eTyp = domTyp == "JointFlow" ? EFEType.Strengthless : EFEType.ShearJoint;
                  if (rep)
                    IfMat = dim - j - 1 > j ? iMats[0] : iMats[1];
                  G2FEJoint FEJoint = FormJointElement(eTyp, lvl, dom, ifc, IfMat, ng, Vrx, eDsp, eDsps);
                  if (FEJoint != null)
                  {
                    // Each new joint becomes the first neighbour of the next triangle in the loop.
                    ng[0] = FEJoint;
                    Double[,] iDsp = eDsps[0];
                    Dense.CopyTo(eDsp, ref iDsp);
                    if (jntTyp == EFEJointType.FEJoint || jntTyp == EFEJointType.Strengthless)
                    {
                      // Coupling with the joint is done once per layer, on its first triangle.
                      if (j == 0)
                        elem.CoupleNodes(nodCnt, dim, CplDic, FEJoint, Info.ElementCode == EFECode.Triangular3 ? EFEDofType.DisplacementX : EFEDofType.RotationZ, siden, eDsp);
                      FEJoint.ID *= Math.Sign(siden); // indicate finest couple element
                      FEJoint.Ref = ng[1] as G2FElement;
                    }
                    else
                    {
                      //check if mat is rigid
                      bool superIsRigid = elem != null && elem.Mat.MaterialTypeName.Name != "Rigid";
                      bool supIsRigid = ng[1] != null && (ng[1] as G2FElement).Mat.MaterialTypeName.Name != "Rigid";
                      FElement first = superIsRigid ? elem : supIsRigid ? ng[1] : elem != null ? elem : ng[1];
                      FElement second = supIsRigid ? ng[1] : superIsRigid ? elem : ng[1] != null ? ng[1]: elem;
                      // With mltFct 1 and dim 2, j=0 gives 0<1 and refers to first, while j=1
                      // refers to second. With mltFct 2, layer 0 refers to first and layer 1 to
                      // second.
                      FEJoint.Ref = (k * dim + j < mltFct * dim / 2 ? first : second) as G2FElement;
                    }
                  }
                }
              }
          }
        }
      }
    }


    /// <summary>
    /// For each vertex in order, adds every node of the chosen DOF type that lies within 1e-12 of
    /// it. A vertex matched in two elements, or in none, breaks the one-per-vertex count that
    /// FormJoint checks.
    /// </summary>
    public List<FENode> GetJointNodes(DNode[] vtxLst, List<FElement> eltLst)
    {
      List<FENode> nabLst = new List<FENode> { };
      EFEDofType dofTyp;
      // Flow analyses match fluid pressure nodes; other analyses match DisplacementX nodes for
      // Triangular3 and RotationZ nodes otherwise.
      switch (Info.AnalysisType)
      {
        case EAnalysisType.Flow: dofTyp = EFEDofType.FluidPressure; break;
        default: dofTyp = Info.ElementCode == EFECode.Triangular3 ? EFEDofType.DisplacementX : EFEDofType.RotationZ; break;
      }
      foreach (DNode vtx in vtxLst)
      {
        foreach (FElement elem in eltLst)
        {
          foreach (FENode nab in elem.Nod[dofTyp])
          {
            if (vtx.Crd.Equal(nab.Crd, 1e-12))
              nabLst.Add(nab);
          }
        }
      }
      return nabLst;
    }


    internal G2FEJoint FormJointElement(EFEType jntTyp, Int32 lvl, D2Domain dom, DSimplex smp, Material mat = null,
      List<FElement> nbrElt = null, Double[][] vtxCrd = null, Double[,] vtxDsp = null, List<Double[,]> eltDsp = null)
    {
      // Check orientation
      Double[,] lSup = null;
      // The displaced vertex positions are coordinates plus displacements, so vtxCrd and vtxDsp
      // are required despite their null defaults.
      lSup = Dense.Plus(vtxCrd.ToMatrix(), vtxDsp, ref lSup);
      Double smpVol = Lagrange.SmpVolume(lSup, lSup.GetLength(1), 0);
      // A negative signed volume swaps the first two rows of both arrays, giving positive
      // orientation; callers see the swapped arrays.
      if (smpVol < 0d)
      {
        Dense.SwapRows(vtxCrd, 0, 1);
        Dense.SwapRows(vtxDsp, 0, 1);
      }

      G2FEJoint FEJoint = new G2FEJoint(jntTyp, Mesh.Dim, lvl, Nod[jntTyp], SmpDic, dom, smp, Telmeza.Fem.FElement.Are[jntTyp], NbrDom[jntTyp],
        NbrCrs[jntTyp], nbrElt, null, vtxCrd, vtxDsp, eltDsp);

      // ShearJoint and Strengthless joints fall back to the domain's Solid material when no
      // material is given.
      if (jntTyp == EFEType.ShearJoint || jntTyp == EFEType.Strengthless)
        FEJoint.Mat = mat ?? dom.Shp.FeatureOfType<Solid>().Material;
      // A joint whose construction left Dom null is neither registered nor returned.
      if (FEJoint.Dom == null)
        return null;
      Elt[dom][jntTyp].Add(FEJoint);

      return FEJoint;
    }


    /// <summary>
    /// Check to see if it is better to build sup on interface material or build a joint that is separate from the sup and sub domains
    /// </summary>
    internal Material GetInterfaceMaterial(Int32 lvl, D2Domain dom, DSimplex ifc = null, Double[] ifcNor = null)
    {
      // The side stays Plus unless a simplex and a normal are given at level 1.
      Material mat = null;
      EEdgeSide side = EEdgeSide.Plus;
      if (ifc != null && ifcNor != null && lvl == 1)
      {
        var edge = ((ifc.Dom as D2Domain).Shp as Edge);
        // A normal opposing the edge normal at the simplex centre selects the Minus side.
        side = (System.Windows.Vector.Multiply(ifcNor.ToVector(), edge.Normal(ifc.Cnt.ToPoint())) < 0d) ? EEdgeSide.Minus : EEdgeSide.Plus;
      }
      switch (dom.FEType)
      {
        case EFEType.PlateJoint:
          Plate plate = dom.Shp.FeatureOfType<Plate>();
          if(plate != null)
            mat = side == EEdgeSide.Plus ? plate.InterfaceMinus : plate.InterfacePlus;
          break;
        case EFEType.GeoGridJoint:
          GeoGrid gg = dom.Shp.FeatureOfType<GeoGrid>();
          if (gg != null)
            mat = side == EEdgeSide.Plus ? gg.InterfaceMinus : gg.InterfacePlus;
          break;
        // Pile and nail joints have no interface material and return null.
        case EFEType.PileJoint:
          break;
        case EFEType.NailJoint:
          break;
        default:
          // Other domain types use the ShearJoint feature's material when present.
          if (dom.Shp.ContainsFeature(typeof(ShearJoint)))
            mat = dom.Shp.FeatureOfType<ShearJoint>().Material;
          break;
      }
      return mat;
    }


    //  ============================================================================================
    //  =========================== Form Plate Hinge Elements ======================================
    internal G2FElement FormHinge(Int32 lvl, D2Domain dom, Plate plate, G2FElement elt, SortedList<EAnalysisType, List<EAnalysisPhase>> analyses)
    {
      Edge edge = dom.Shp as Edge;
      G2FElement hinge = null;

      // A begin hinge is built only if the element's simplex contains the scaled begin node and a
      // child domain's shape is that same node object.
      if ((plate.HingeBegin != null) && elt.Smp.FindNode(edge.NodBgn.Position.ToArray().Scale(this.Mesh.SclFct)) >= 0)
        foreach (D2Domain chld in dom.Chl)
          if (ReferenceEquals(chld.Shp, edge.NodBgn))
            {
              SetElementDictionary(dom, EFEType.PlateHinge, analyses);
              Double[][] Vrx = new Double[chld.Smp[0].Nod.Length][];
              Vrx = chld.Smp[0].ToJagged(Vrx);
              hinge = new G2FEJoint(EFEType.PlateHinge, this.Mesh.Dim, lvl, Nod[EFEType.PlateHinge], SmpDic, dom, chld.Smp[0], Telmeza.Fem.FElement.Are[EFEType.PlateHinge],
                                   NbrDom[EFEType.PlateHinge], NbrCrs[EFEType.PlateHinge], new List<FElement>(), null, Vrx, null, null, elt);
              hinge.Mat = plate.HingeBegin;
              
            }

    if ((plate.HingeEnd != null) && elt.Smp.FindNode(edge.NodEnd.Position.ToArray().Scale(this.Mesh.SclFct)) >= 0)
        foreach (D2Domain chld in dom.Chl)
          if (ReferenceEquals(chld.Shp, edge.NodEnd))
            {
              // When both ends match, the begin hinge is registered here before the end hinge
              // replaces it.
              if (hinge != null && hinge.Dom != null)
                Elt[hinge.Dom as D2Domain][EFEType.PlateHinge].Add(hinge);
              SetElementDictionary(dom, EFEType.PlateHinge, analyses);
              Double[][] Vrx = new Double[chld.Smp[0].Nod.Length][];
              Vrx = chld.Smp[0].ToJagged(Vrx);
              hinge = new G2FEJoint(EFEType.PlateHinge, this.Mesh.Dim, lvl, Nod[EFEType.PlateHinge], SmpDic, dom, chld.Smp[0], Telmeza.Fem.FElement.Are[EFEType.PlateHinge],
                                   NbrDom[EFEType.PlateHinge], NbrCrs[EFEType.PlateHinge], new List<FElement>(), null, Vrx, null, null, elt);
              hinge.Mat = plate.HingeEnd;              
            }
    
    // Only the last hinge built is returned, and nothing is returned when none was built or its
    // Dom is null.
    if (hinge == null || hinge.Dom == null) return null;
    Elt[hinge.Dom as D2Domain][EFEType.PlateHinge].Add(hinge);
    return hinge;
  }

    internal G2FEM MapFromFemAveraged(Dictionary<String, Double[]> Var, Store averaged = null, G2FEM oldFem = null, Dictionary<String, Double[]> oldVar = null,
      Dictionary<EFEDofType, Dictionary<String, Int32>> varLst = null)
    {
      Double sclFct = Mesh.SclFct;
      Int32 dim = Mesh.Dim;
      EFECode eleCod = Info.ElementCode;
      // A Store passed by the caller is used as is; otherwise averaged values are built from the
      // old FEM and its variables.
      Store avgVar = averaged ?? new Store().StoreVarAveraged(oldFem, oldVar, varLst);

      Dictionary<EFEDofType, Dictionary<String, Int32>> VarLst = avgVar.VarLst;
      // Arrays already TotDof long are zeroed. Others are reallocated with
      // count*(IDs[DisplacementX]+1) entries when the count is positive, for example 3*(99+1)=300,
      // and TotDof entries otherwise.
      foreach (EFEDofType dofTyp in VarLst.Keys)
        foreach (String varSym in VarLst[dofTyp].Keys)
          if (!Var.ContainsKey(varSym) || Var[varSym].Length != TotDof[dofTyp])
            Var[varSym] = new Double[VarLst[dofTyp][varSym] > 0 ? VarLst[dofTyp][varSym] * (FENode.IDs[EFEDofType.DisplacementX] + 1) : TotDof[dofTyp]];
          else
            Var[varSym].Init(0);
      // Copy values from facets (those on the finest level) to desired nodal position
      Dictionary<EFEDofType, HashSet<G2FENode>> haveVar = new Dictionary<EFEDofType, HashSet<G2FENode>> { };

      // Store domain simplices on elements of a specific type to help search for point source element
      Dictionary<EFEType, Dictionary<EFEDofType, Dictionary<Int64, G2FENode>>> nbrNodLst = new Dictionary<EFEType, Dictionary<EFEDofType, Dictionary<Int64, G2FENode>>> { };
      // Levels run from Mesh.Dim down to 0, and only domains with simplices and elements are
      // visited.
      for (Int32 lv = dim; lv >= 0; lv--)
        foreach (D2Domain dom in Mesh.Brp[lv].Dom.Where(dom => dom.Smp.Count > 0 && Elt.ContainsKey(dom)))
          foreach (EFEType smpTyp in Elt[dom].Keys)
          {
            EFEType elmTyp = Telmeza.Fem.FElement.TypMap[smpTyp];
            Double[] prconv = null;
            if (!nbrNodLst.ContainsKey(elmTyp))
              nbrNodLst[elmTyp] = new Dictionary<EFEDofType, Dictionary<Int64, G2FENode>> { };
            foreach (EFEDofType dofTyp in Telmeza.Fem.FElement.DofTyp[smpTyp].Where(dof => VarLst.ContainsKey(dof)))
            {
              if (!nbrNodLst[elmTyp].ContainsKey(dofTyp))
                nbrNodLst[elmTyp][dofTyp] = new Dictionary<Int64, G2FENode>();
              if (!haveVar.ContainsKey(dofTyp))
                haveVar[dofTyp] = new HashSet<G2FENode>();
            }

            foreach (G2FElement elemOld in Elt[dom][smpTyp])
            {
              G2FElement elemNew = elemOld.GetRefElementToMap();
              // Short-circuiting keeps Brp[dom.Lvl - 1] from being read at level 0. Only nodes
              // with subFac true are cached for reuse.
              Boolean subFac = dom.Lvl == 0 || (dom.Lvl == lv && (elemNew.Smp as D2Simplex).IsInternal(Mesh.Brp[dom.Lvl - 1].TotNod, Mesh.Brp[dim].TotNod));
              Double[] pr0opNew = new Double[elemNew.Dom.Lvl];
              Double minPrjDst = Double.MaxValue;
              SynevanShape shpNew = (elemNew.Dom as D2Domain).Shp;
              // Projects the reference element's centre onto its shape in unscaled coordinates.
              Double[] prvNew = shpNew.ProjectPoint((elemNew.Smp.Cnt.Divide(sclFct)).ToPoint(), true);
              foreach (EFEDofType dofTyp in elemOld.Nod.Keys.Where(dof => VarLst.ContainsKey(dof)))
              {
                // Only the smaller of the old and new materials' DOF counts is transferred.
                Int32 minDof = Math.Min(FENode.MatDof[elemOld.Mat][dofTyp].Count, FENode.MatDof[elemNew.Mat][dofTyp].Count);
                for (Int32 j = 0; j < elemOld.Nod[dofTyp].Length; j++)
                {
                  G2FENode nodOld = elemOld.Nod[dofTyp][j] as G2FENode;
                  if (!haveVar[dofTyp].Contains(nodOld))
                  {
                    Int64 nodHsh = nodOld.Crd.GetArrayHashCode();
                    if (nbrNodLst[elmTyp][dofTyp].ContainsKey(nodHsh))
                    {
                      CopyVar(nodOld, nbrNodLst[elmTyp][dofTyp][nodHsh], VarLst[dofTyp], Var, minDof);
                      haveVar[dofTyp].Add(nodOld);
                    }
                    else
                    {
                      Double[] prvOld = shpNew.ProjectPoint((nodOld.Crd.Divide(sclFct)).ToPoint(), true);
                      // The search hint sits 0.0001 of the way from the projected node toward the
                      // projected centre; prvOld (0,0) and prvNew (1,0) give (0.0001,0).
                      pr0opNew = (prvNew.Minus(prvOld, pr0opNew)).Multiply(0.0001);
                      pr0opNew = prvOld.Plus(pr0opNew, pr0opNew);

                      // FindSimplex also fills prconv, which GetVarValue receives with the tree
                      // simplex nodes.
                      TreeSimplex smpTre = avgVar.ShpVar[shpNew].Trees.FindSimplex(prvOld, ref prconv, avgVar.ShpVar[shpNew].TreePoints, ref minPrjDst, null, pr0opNew);
                      if (smpTre != null)
                      {
                        // Now get values from avgFac
                        GetVarValue(dofTyp, minDof, nodOld, prconv, smpTre.Nod, Var, avgVar.VarSet[shpNew][elmTyp][dofTyp], VarLst[dofTyp]);
                        G2FENodeStatic.ScaleVars(nodOld, Var, VarLst[dofTyp].Keys, elmTyp, eleCod, dofTyp, Telmeza.Extensions.Tables.SclFct, EScalingAction.StoreUnscaled, EMappingScheme.xOnly,
                          smpTre.Volume(avgVar.ShpVar[shpNew].TreePoints), avgVar.SclFct);
                        if (subFac)            //if it is on a finer mesh, then add it to list.
                          nbrNodLst[elmTyp][dofTyp][nodHsh] = nodOld;
                        haveVar[dofTyp].Add(nodOld);
                      }
                      else
                        throw new IndexOutOfRangeException("Error in FEM Match Averaged: simplex is not found in Back simplex tree");
                    }
                  }
                }
              }
            }
          }

      // The initial hardening sync runs only when the caller supplied the averaged Store.
      if (averaged != null && Var.ContainsKey("σ′ᵢ") && this.Analysis.Hardening)
        G2Extensions.SyncVars("init hardening", this.Analysis.Fem, null, true, Var["σ′ᵢ"]);

      switch (this.Analysis.Type)
      {
        case EAnalysisType.Seepage:
        case EAnalysisType.BiotSimplified:
          // σ′ₒ is set from σ′ᵢ through Analysis.Var's array only when both entries exist.
          if (Var.ContainsKey("σ′ₒ") && Var.ContainsKey("σ′ᵢ"))
            Var["σ′ₒ"] = Var["σ′ᵢ"].CopyTo(Analysis.Var["σ′ₒ"]);
          break;
        case EAnalysisType.Biot:
        case EAnalysisType.Uncoupled:
        case EAnalysisType.SRSM:
          // update hardening variables
          if (Analysis.Hardening)
          {
            if (Var.ContainsKey("σ′"))
              G2Extensions.SyncVars("sync hardening", Analysis.Fem, null, true, Var["σ′"]);
            if (Var.ContainsKey("σ′ᵢ"))
            G2Extensions.SyncVars("sync hardening", Analysis.Fem, null, true, Var["σ′ᵢ"]);
            if (Var.ContainsKey("σ′ₒ"))
              G2Extensions.SyncVars("sync hardening", Analysis.Fem, null, true, Var["σ′ₒ"]);
          }
          break;

      }
      // Returns this instance; Var is filled in place.
      return this;
    }


  }
}
