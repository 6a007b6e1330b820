/*
 * Duplicates finite-element nodes at structural features in a 2D mesh, so that elements on either
 * side of a plate, pile, nail, geogrid, shear joint, load, support or flow boundary can carry
 * separate Sig or Joint degrees of freedom. CheckJoints picks a Share, Copy or Split mode per dof
 * type for each domain, then runs up to three passes over that domain: an element pass over its
 * simplices, a mesh pass over line interfaces, and a group pass over line child domains. In the
 * mesh and group passes, GetEltSectors first sorts the elements around a vertex into angular
 * sectors. DuplicateNodes then gives those sectors their own nodes and may split interface
 * simplices into joint elements through FormJoint. GetEltSectors marks Mesh.Bck.NodSmp entries
 * while it runs and restores them before it returns. FormElement builds and registers one
 * G2FElement.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Data;

using Telmeza.Mesh.D2;
using Telmeza.Fem;

#endregion

namespace Synevan.Analysis.G2 {
  public partial class G2FEM {

    public void CheckJoints() {
      //Figure out which Ifc simplices need replication
      var til = Mesh.Dim;                                                                             //til should be 0 or 1
      // Mesh level one below the dimension; used both to pick the domains to scan and as the level
      // for the sector lookups in Mesh.Bck.
      int bli = Mesh.Dim - 1;
      EFEType igd = EFEType.Dom;
      var chk_nbr = new Dictionary<EFEDofType, bool>();
      // Maps each dof type to the FE type whose joint settings and split cache DuplicateNodes
      // uses: Joint goes to Geo, Sig goes to Grid.
      var typ_dic = new Dictionary<EFEDofType, EFEType>() { { EFEDofType.Joint, EFEType.Geo }, { EFEDofType.Sig, EFEType.Grid } };

      // Scratch collections reused for every vertex; GetEltSectors clears them on each call, so
      // their contents only hold for the current vertex.
      var svt = new SortedDictionary<double, DSimplex>();                                             //To sort domains at a particular (multinode) vertex
      var grpFlag = new Dictionary<D2Domain, List<EFEDofType>>();
      foreach (D2Domain bli0_dom in Mesh.Brp[0].Dom) grpFlag[bli0_dom] = new List<EFEDofType>();     //Quick and dirty vertex grouping criterion

      List<HashSet<DSimplex>> ifcLst_List = new List<HashSet<DSimplex>>();
      List<HashSet<FElement>> eltLst_List = new List<HashSet<FElement>>();
      // Shared across all sectors of one vertex, so each element is placed in at most one sector.
      var eltLst_All = new HashSet<FElement>();                                                       //Avoid revisiting same elt twice

      var lst = new List<EFEDofType>();
      // A dof type is handled only when its Joint flag is false: Sig follows the Grid flag and
      // Joint follows the Geo flag.
      if (!Joint[EFEType.Grid]) lst.Add(EFEDofType.Sig);
      if (!Joint[EFEType.Geo]) lst.Add(EFEDofType.Joint);

      if (lst.Count == 0) return;

      var doms = Mesh.Brp[bli].Dom.Where(dom => !dom.Sup.Any(sup => (sup as D2Domain).Shp is CombinedShape));

      foreach (var dom in doms) {
        var any_sup_Chs = dom.Sup.Any(sup => (sup as D2Domain).Shp is CombinedShape);
        if (any_sup_Chs) continue;                                                                    //Domains not nested in BCs

        // True when the domain has exactly one parent and its edge has a face on both sides, i.e.
        // an interior edge.
        var anyBCs = dom.Sup.Count == 1 && ((dom.Shp as Edge).GetLeftFace() != null) && (dom.Shp as Edge).GetRightFace() != null;

        var eltSplitDic = new Dictionary<EFEDofType, ESplit>();
        var mshSplitDic = new Dictionary<EFEDofType, ESplit>();
        var grpSplitDic = new Dictionary<EFEDofType, ESplit>();

        //Main driver

        foreach (var task in lst) {
          // Share is the default, so a domain without any of the listed features leaves that dof
          // type untouched in all three passes.
          eltSplitDic[task] = mshSplitDic[task] = grpSplitDic[task] = ESplit.Share;

          switch (task) {
            case EFEDofType.Sig:
              if (dom.Shp.ContainsFeature(typeof(Plate)) ||
                  dom.Shp.ContainsFeature(typeof(Pile)) ||
                  dom.Shp.ContainsFeature(typeof(Nail)) ||
                  dom.Shp.ContainsFeature(typeof(GeoGrid)) ||
                  dom.Shp.ContainsFeature(typeof(ShearJoint)) ||
                  dom.Shp.ContainsFeature(typeof(FixedDistributedLoad)) ||
                  dom.Shp.ContainsFeature(typeof(MultiplierDistributedLoad))) {
                eltSplitDic[task] = (anyBCs) ? ESplit.Copy : ESplit.Share;                                  //Copy joint elts only in ShearBands etc, or groups formed by colinear splits
                // Arcs are never Split: they are copied on interior edges and shared otherwise.
                // Straight edges carrying these features are always Split.
                mshSplitDic[task] = ((dom.Shp as Edge).Type == EdgeType.Arc) ? (anyBCs ? ESplit.Copy : ESplit.Share) : ESplit.Split;
                // Structural members (Plate, Pile, Nail, GeoGrid) split their group nodes; loads
                // and shear joints only copy them.
                grpSplitDic[task] = (dom.Shp.ContainsFeature(typeof(Plate)) || dom.Shp.ContainsFeature(typeof(Pile)) || dom.Shp.ContainsFeature(typeof(Nail)) || dom.Shp.ContainsFeature(typeof(GeoGrid))) ? ESplit.Split : ESplit.Copy;
              }
              break;

            case EFEDofType.Joint:
              if (dom.Shp.ContainsFeature(typeof(Plate)) || dom.Shp.ContainsFeature(typeof(Pile)) || dom.Shp.ContainsFeature(typeof(Nail)) || dom.Shp.ContainsFeature(typeof(GeoGrid)) ||
                  dom.Shp.ContainsFeature(typeof(ShearJoint)) || dom.Shp.ContainsFeature(typeof(Support)) || dom.Shp.ContainsFeature(typeof(FlowBC))) {
                // For Joint the element mode stays Share, so only the mesh and group passes can
                // act on it.
                mshSplitDic[task] = anyBCs ? ESplit.Copy : ESplit.Share;                             //Copy membrane elts when requested
                grpSplitDic[task] = ESplit.Copy;
              }
              break;
          }
        }

        if (eltSplitDic.ContainsValue(ESplit.Split) || eltSplitDic.ContainsValue(ESplit.Copy)) {
          foreach (var ifc_smp in dom.Smp) {
            // Sup[0] and Sup[1] are the two simplices on either side of the edge simplex; a
            // simplex with no elements in SmpDic gives an empty list, and the loops then do
            // nothing.
            var nod0 = ifc_smp.Sup[0];
            var eltLst_Left = SmpDic.ContainsKey(nod0) ? SmpDic[nod0] : new List<FElement>();
            var nod1 = ifc_smp.Sup[1];
            var eltLst_Right = SmpDic.ContainsKey(nod1) ? SmpDic[nod1] : new List<FElement>();
            foreach (var eltLeft in eltLst_Left) {
              foreach (var task in lst.Where(task => eltSplitDic.ContainsKey(task))) {
                if (eltLeft.Nod.ContainsKey(task)) {
                  // Local nodes 0 through til are skipped, and only the later nodes of each
                  // element are compared.
                  for (int iLeft = til + 1; iLeft < eltLeft.Nod[task].Length; iLeft++) {  //Left element is in DomSup[1]
                    var nodLeft = eltLeft.Nod[task][iLeft];
                    foreach (var eltRight in eltLst_Right) {
                      if (eltRight.Nod.ContainsKey(task)) {
                        for (int iRight = til + 1; iRight < eltRight.Nod[task].Length; iRight++) {
                          var nodRight = eltRight.Nod[task][iRight];
                          // Reference equality: when both sides share a node, the right element
                          // gets a fresh node registered under Dom, and the left element keeps the
                          // original with its Elt and Lcl pointed back at itself; the break leaves
                          // only the iRight loop.
                          if (nodLeft == nodRight) {
                            var fenRight = new G2FENode(task) { Lcl = iRight, Elt = eltRight };
                            eltRight.Nod[task][iRight] = fenRight;
                            Nod[igd][task].Add(fenRight);
                            nodLeft.Elt = eltLeft;
                            nodLeft.Lcl = iLeft;
                            break;
                          }
                        }
                      }
                    }// DomSup[1] loop
                  }
                }
              }
            }
          }
        }


        if (mshSplitDic.ContainsValue(ESplit.Split) || mshSplitDic.ContainsValue(ESplit.Copy)) {
          // Only interfaces to another domain are taken, and only when that domain is a straight
          // line edge with a single parent.
          foreach (var ifc in dom.Ifc.Where(ifc => ifc.Dom is D2Domain && (ifc.Dom as D2Domain).Sup.Count == 1 &&      //If on edge of mesh ->25
            !ReferenceEquals(dom, ifc.Dom) && (ifc.Dom as D2Domain).Shp is Edge && ((ifc.Dom as D2Domain).Shp as Edge).Type == EdgeType.Line)) {

            // The interface's first node is used as the vertex around which the elements are
            // sectored.
            var nod = ifc.Nod[0];

            GetEltSectors(bli, nod, ifc, svt, ifcLst_List, eltLst_List, eltLst_All);
            var grp_dof = new Dictionary<EFEDofType, HashSet<D2Domain>>();
            // chk_nbr is reset per vertex; DuplicateNodes overwrites it per element while it
            // decides whether to form a new node.
            foreach (var dof in lst) chk_nbr[dof] = false;
            foreach (var dof in lst.Where(dof => mshSplitDic.ContainsKey(dof))) DuplicateNodes(bli, dof, igd, nod, eltLst_List, ifcLst_List, mshSplitDic, grp_dof,
                chk_nbr, typ_dic);
          }
        }// foreach SplitDef
        //Then groups
        if (grpSplitDic.ContainsValue(ESplit.Split) || grpSplitDic.ContainsValue(ESplit.Copy)) {
          // Leaf child domains that are straight line edges; their first node and first simplex
          // drive the sectoring.
          foreach (D2Domain domChl in dom.Chl.OfType<D2Domain>().Where(chl => chl.Chl.Count == 0 && chl.Shp is Edge && (chl.Shp as Edge).Type == EdgeType.Line)) {    //and exterior segment
            var nod = domChl.Nod[0];                                           //but vertex themselves
            var smp = domChl.Smp[0];
            GetEltSectors(bli, nod, smp, svt, ifcLst_List, eltLst_List, eltLst_All);
            var grp_dof = new Dictionary<EFEDofType, HashSet<D2Domain>>();
            foreach (var dof in lst) chk_nbr[dof] = false;
            foreach (var dof in lst.Where(dof => grpSplitDic.ContainsKey(dof))) {                  //Form new nod if requested in grpSplit
              grpFlag[domChl].Add(dof);
              // grpSplitDic holds every task, so each dof type is both flagged in grpFlag and
              // duplicated, even when its mode is still Share.
              DuplicateNodes(bli, dof, igd, nod, eltLst_List, ifcLst_List, grpSplitDic, grp_dof, chk_nbr, typ_dic);
            }
          }
        }
      }
      //Return flags to zero
      foreach (D2Domain bli0_dom in Mesh.Brp[0].Dom) {
        // Lvl is cleared on every level-0 domain once all domains are processed.
        bli0_dom.Lvl = 0;
      }
    }

    /// <summary>
    /// Sorts the elements around vtx into angular sectors bounded by rays toward the other nodes of
    /// smp's parent simplices, and fills secIfc and secElt as parallel lists with one entry per
    /// sector. ifcDic must end up with at least one ray, or First() throws.
    /// </summary>
    internal void GetEltSectors(int lvl, DNode vtx, DSimplex smp, SortedDictionary<double, DSimplex> ifcDic, List<HashSet<DSimplex>> secIfc, List<HashSet<FElement>> secElt, HashSet<FElement> allElt) {
      var p0 = vtx.Crd.ToPoint();                                                                  //Focal point for ray
      ifcDic.Clear();
      secIfc.Clear();
      secElt.Clear();
      allElt.Clear();

      // Only parent simplices whose ID is below the level-1 simplex total are used as rays.
      foreach (var ifc in smp.Sup.Where(ifc => ifc.ID < Mesh.Brp[1].TotSmp)) {
        foreach (var node in ifc.Nod) {
          if (!ReferenceEquals(node, vtx)) {
            double dir = ((node.Crd.ToPoint() - p0).DirAngle());
            // Rays with identical angles overwrite each other, so each distinct direction bounds
            // one sector.
            ifcDic[dir] = ifc;
          }
        }
      }
      //Extend angles to values <0, > 2pi, for convenience
      ifcDic[ifcDic.First().Key + 2 * Math.PI] = ifcDic.First().Value;
      var ifcKeys = ifcDic.Keys.ToArray();                                                      //Ray directions, possibly including dirs = 0, and dirs = 2pi
      for (int i = 0; i < ifcKeys.Length - 1; i++) {
        var iLeft = ifcKeys[i];
        var iRight = ifcKeys[i + 1];
        var ifcLeft = ifcDic[iLeft];
        var ifcRight = ifcDic[iRight];


        var ifcLst = new HashSet<DSimplex>();
        var eltLst = new HashSet<FElement>();

        // Scans every simplex that NodSmp lists for vtx at this level; an entry that is already
        // negative was claimed by an earlier sector and is skipped.
        for (int i_smp = 0; i_smp < Mesh.Bck.NodSmp[lvl][vtx.ID].Count; i_smp++) {
          var smp_id = Mesh.Bck.NodSmp[lvl][vtx.ID][i_smp];
          if (smp_id >= 0) {                                                                                //Negative if visited before... 

            foreach (var nod in Mesh.Bck.Smp[lvl][smp_id].Nod) {
              if (nod.ID != vtx.ID) {
                double dir = ((nod.Crd.ToPoint() - p0).DirAngle());
                // Angles below the first ray are shifted by 2π: with a first ray at 0.5, a node at
                // 0.2 becomes about 6.48 and falls in the wrap-around sector.
                dir = dir < ifcKeys[0] ? dir + 2 * Math.PI : dir;

                // The 1e-8 margins keep nodes lying on a bounding ray out of both neighbouring
                // sectors.
                if (dir > iLeft + 1.0e-8 && dir < iRight - 1.0e-8) {
                  ifcLst.Add(Mesh.Bck.Smp[lvl][smp_id]);
                  // Marks the entry as claimed while keeping the ID recoverable: ID 5 becomes -6
                  // and ID 0 becomes -1, so no marked value is ever 0.
                  Mesh.Bck.NodSmp[lvl][vtx.ID][i_smp] = -(smp_id + 1);                                          //Only 0 not allowed
                  break;
                }
              }
            }
          }
        };
        // A sector with interior simplices takes the elements of all their parents, minus any
        // already assigned.
        if (ifcLst.Count > 0) {                                                                            //Explicit ray detected
          foreach (var ifc in ifcLst)                                                                      //then use all these neighbors to figure out cuts
            foreach (var sup in ifc.Sup) {
              if (SmpDic.ContainsKey(sup))
                foreach (var elt in SmpDic[sup]) {
                  if (!allElt.Contains(elt)) {
                    eltLst.Add(elt);
                    allElt.Add(elt);
                  }
                }
            }
        }
        else {                                                                                             //Use surface element, provided they connect the same smp
          // Without interior simplices, only elements of simplices that both bounding rays share
          // are taken.
          foreach (var ifc in ifcLeft.Sup) {
            if (ifcRight.Sup.Contains(ifc) && SmpDic.ContainsKey(ifc))
              foreach (var elt in SmpDic[ifc]) {
                if (!allElt.Contains(elt)) {
                  eltLst.Add(elt);
                  allElt.Add(elt);
                }
              }
          }
        }
        // Added even when empty, so index i of secElt and secIfc always refers to the same sector.
        secElt.Add(eltLst);
        secIfc.Add(ifcLst);
      }

      //Return marked smp to normal status
      for (int i_smp = 0; i_smp < Mesh.Bck.NodSmp[lvl][vtx.ID].Count; i_smp++) {
        int smp_id = Mesh.Bck.NodSmp[lvl][vtx.ID][i_smp];
        // Undoes the marking: -6 becomes 5 and -1 becomes 0.
        if (smp_id < 0) Mesh.Bck.NodSmp[lvl][vtx.ID][i_smp] = -(smp_id + 1);
      }
    }

    /// <summary>
    /// For each sector, finds the node of each element that lies on vtx and either keeps it, shares
    /// one node across the sector, or gives elements new nodes. For a sector's first element, a new
    /// node is formed only when its domain already appeared in an earlier sector. Domains A, B, A
    /// across three sectors keep the old node in sectors 0 and 1 and get a new one in sector 2.
    /// </summary>
    internal void DuplicateNodes(int lvl, EFEDofType dofTyp, EFEType femTyp, DNode vtx, List<HashSet<FElement>> secElt, List<HashSet<DSimplex>> secIfc, Dictionary<EFEDofType, ESplit> splitType, Dictionary<EFEDofType, HashSet<D2Domain>> domLst, Dictionary<EFEDofType, bool> formNewNod, Dictionary<EFEDofType, EFEType> DofEFE) {
      domLst[dofTyp] = new HashSet<D2Domain>();                                                           //Initial dom added prior to first split
      for (int i = 0; i < secElt.Count; i++) {
        var subEltLst = secElt[i];
        var subIfcLst = secIfc[i];
        G2FENode newNod = null;
        D2Domain domSav = null;
        foreach (var elt in subEltLst) {
          if (elt.Nod.ContainsKey(dofTyp)) {                                                             //Continue if things have been assigned 
            // The first element is HashSet enumeration order; later elements get their own node
            // only under Split and otherwise reuse the sector's node.
            if (ReferenceEquals(elt, subEltLst.First())) {                                                //First element in sub--> no need to split nod, provided it has not yet been allocated, because grp_flag=true
              domSav = (elt.Dom as D2Domain);
              formNewNod[dofTyp] = domLst[dofTyp].Contains(domSav);
              domLst[dofTyp].Add(domSav);
            }
            else { formNewNod[dofTyp] = (splitType[dofTyp] == ESplit.Split); }                            //Otherwise form new node if nec. 

            for (int i_nod = 0; i_nod < elt.Nod[dofTyp].Length; i_nod++) {                                //Nod[0,1,2] <-> tip and cavity sections of pile/plates/GeoGrids, U=0 below/left of BCG
              var elt_nod = (elt.Nod[dofTyp][i_nod] as G2FENode);
              // The vertex node is found by coordinates within 1e-12, not by reference.
              if (Vec.Equal(elt_nod.Crd, vtx.Crd, 1.0e-12)) {
                if (formNewNod[dofTyp]) {                                                                 //no match yet, so find the bad guy
                  var nod = new G2FENode(dofTyp) { Lcl = i_nod, Elt = elt };                        //Move glb assignment downstream
                  newNod = nod;
                  Nod[femTyp][dofTyp].Add(nod);                                   //Keep track of all vertex nodes
                  elt.Nod[dofTyp][i_nod] = nod;
                }
                else {                                                                                    //When elt===subEltLst.First() do nothing, use old nod
                  // The first element keeps the existing node and updates its owner, so later
                  // elements in the sector link to it.
                  if (ReferenceEquals(elt, subEltLst.First())) {
                    elt_nod.Elt = elt;
                    elt_nod.Lcl = i_nod;
                    newNod = elt_nod;
                  }
                  else elt.Nod[dofTyp][i_nod] = newNod;
                }
                // Leaves the node loop after the first match.
                break;                                                                                    //Same elt can have several dofTypes

              }
            }
          }
        }
        //'Copy' indicates the need to replicate interior surface/boundary elements, if requested  (and remember to ALSO split the Nod above!!
        if (splitType[dofTyp] == ESplit.Split && Telmeza.Fem.FElement.DofTyp[DofEFE[dofTyp]] != null) {
          // Under Split, interface simplices whose domain contains Solid are split once and cached
          // in SmpSmp, so later vertices reuse the same pieces; a joint is formed from each piece
          // on every visit.
          foreach (D2Simplex ifc in subIfcLst.Where(ifc => (ifc.Dom as D2Domain).Shp.ContainsFeature(typeof(Solid)))) {
            if (!SmpSmp[DofEFE[dofTyp]].ContainsKey(ifc))
              SmpSmp[DofEFE[dofTyp]][ifc] = ifc.Split(JntNum[DofEFE[dofTyp]], domSav, Mesh, Mesh.Bck, false);            //Linear or quadratic ifc elements
            foreach (D2Simplex ifcNew in SmpSmp[DofEFE[dofTyp]][ifc]) FormJoint(lvl, ifcNew, DofEFE[dofTyp].ToString());
          }
        }
      }
    }

    /// <summary>
    /// Builds one element of the domain's FE type on smp, or on chl's geometry when chl is given,
    /// and registers it under the domain.
    /// </summary>
    internal G2FElement FormElement(int lvl, D2Domain dom, D2Simplex smp, Material mat, D2Simplex chl = null, List<EFEType> nbrTyp = null) {
      var jnod = new double[smp.Nod.Length][];
      // jnod is sized from smp's node count even when chl supplies the coordinates.
      jnod = chl == null ? smp.ToJagged(jnod, false) : chl.ToJagged(jnod, false);                      //Use true for bernstein elements

      var elt = new G2FElement(
        dom.FEType,
        Mesh.Dim,
        lvl,
        Nod[dom.FEType],
        Mesh.Bck.NodSmp[lvl],
        Mesh.Bck.Smp[lvl],
        SmpDic,
        dom,
        chl == null ? smp : chl,
        Telmeza.Fem.FElement.Are[dom.FEType],
        NbrDom[dom.FEType],
        NbrCrs[dom.FEType],
        null,
        nbrTyp,
        jnod,
        null,
        null
      );
      // An element without a Dom is returned as null and not registered.
      if (elt == null || elt.Dom == null) return null;
      elt.Mat = mat;
      // Registered per domain and FE type after its material is set.
      Elt[dom][dom.FEType].Add(elt);
      return elt;
    }
  }
}
