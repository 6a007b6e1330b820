/*
 * Transfers solution variables from an older finite-element model onto this model's mesh.
 * FormVarIniMapList and FormVarMapList build, per DOF type, the variable names to carry over, each
 * with a count. A count of 0 means a node's values start at its Str offset; a positive count means
 * that many values per node ID. MapFromFem then sizes the target arrays and builds a spatial tree
 * over the old model's simplices for each domain shape. It locates each new node in that tree,
 * interpolates the old values there, and scales them into this model, calling GetElementToMatch on
 * the old model to turn a found simplex into an element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Shapes;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Telmeza.Extensions;
using Synevan.Mesh;


namespace Synevan.Analysis.G2
{
  public partial class G2FEM
  {
    /// <summary>
    /// Walks levels from the old mesh's dimension down to 0. For each domain that has simplices and
    /// elements, it first builds a tree from the old model's domain at the same list index, then
    /// visits this model's elements. varDone outlives the level loop, so a node shared by a higher
    /// and a lower level keeps the value from the higher level. Throws IndexOutOfRangeException
    /// when a found simplex has no matching old element, and returns this.
    /// </summary>
    internal G2FEM MapFromFem( Dictionary<String, Double[]> Var, G2FEM other, Dictionary<String, Double[]> oldVar, Dictionary<EFEDofType, Dictionary<String, Int32>> VarLst)
    {
      // fit new Var arrays to Master model dimension
      Double sclFct = Mesh.SclFct;
      Int32 dimOth = other.Mesh.Dim;
      // Scratch buffer sized to the old mesh's dimension, reused by CopyTo for every back-mesh
      // node coordinate before scaling and projection.
      Double[] crd = new Double[dimOth]; 
      var feTyp = this.Info.ElementCode;
      foreach (EFEDofType dofTyp in VarLst.Keys) {
        foreach (var varNam in VarLst[dofTyp].Keys) {
          // A name with a positive count gets count × (FENode.IDs[Pressure] + 1) entries, one
          // block per node ID. Count 0 gets TotDof entries addressed through node Str offsets. An
          // existing array of the expected length is zeroed rather than reallocated.
          if (!Var.ContainsKey(varNam) || Var[varNam].Length != this.TotDof[dofTyp])
            Var[varNam] = new Double[VarLst[dofTyp][varNam] > 0 ? VarLst[dofTyp][varNam] * (FENode.IDs[EFEDofType.Pressure] + 1) : this.TotDof[dofTyp]];
          else
            Var[varNam].Init(0);
        }
      }

      // Nodes already filled, per DOF type; kept across every domain and level so each node is
      // written once per DOF type.
      var varDone = new Dictionary<EFEDofType, HashSet<G2FENode>>();
      // Cache of mapped values keyed by assembly element type, DOF type and node-coordinate hash;
      // cleared for each domain, so reuse never crosses domains.
      var varMapped = new Dictionary<EFEType, Dictionary<EFEDofType, Dictionary<long, Dictionary<string, double[]>>>>();
      var treeListForShp = new Dictionary<SynevanShape, IList<TreeSimplex>>();
      var crdsForShp = new Dictionary<SynevanShape, Dictionary<int, double[]>>();
      var boxForShp = new Dictionary<SynevanShape, Box>();
      var treeForShp = new Dictionary<SynevanShape, Tree>();
      // Links each tree simplex back to the old model's simplex, so a search hit can be turned
      // into an old element.
      var mapTrees = new Dictionary<TreeSimplex, DSimplex>();
      for (var lvl = dimOth; lvl >= 0; lvl--) {
        for (int v = 0; v < this.Mesh.Brp[lvl].Dom.Count; v++) {
          var dom = this.Mesh.Brp[lvl].Dom[v];
          SynevanShape shp = dom.Shp; 
          // dom0 is taken by index, so both meshes must list their domains in the same order at
          // each level.
          if (dom.Smp.Count > 0 && Elt.ContainsKey(dom)) {
            var dom0 = other.Mesh.Brp[lvl].Dom[v]; // original mesh is on the same position in List.
            varMapped.Clear(); 
          
            treeListForShp[shp] = new List<TreeSimplex>();
            crdsForShp[shp] = new Dictionary<int, double[]>();
            boxForShp[shp] = new Box(lvl);
            // Only old elements whose type equals the old domain's FE type feed the tree.
            foreach (var eltTyp in other.Elt[dom0].Keys.Where(femTyp => dom0.FEType == femTyp)) {
              foreach (var elt0 in other.Elt[dom0][eltTyp]) {
                DSimplex smp0 = elt0.Smp;


                // Boxing backward mesh
                var treeBox = new Box(lvl);
                // A simplex at level lvl has lvl + 1 nodes, e.g. 3 nodes for a triangle at level
                // 2.
                for (int i = 0; i < lvl + 1; i++) {
                  int nodId = smp0.Nod[i].ID;

                  double[] backCrd;
                  // Projected coordinates are cached by old node ID per shape, so a node shared by
                  // several simplices is projected once; FindSimplex later reads this same table.
                  if (!crdsForShp[shp].ContainsKey(nodId)) {
                    // Old coordinates are divided by this mesh's scale factor, then projected onto
                    // the domain shape.
                    backCrd = shp.ProjectPoint(Vec.CopyTo(other.Mesh.Bck.NodCrd[nodId], crd).Divide(sclFct).ToPoint(), true);
                    crdsForShp[shp][nodId] = backCrd;
                  } else {
                    backCrd = crdsForShp[shp][nodId];
                  }
                  


                  treeBox.Union(backCrd);
                }

                TreeSimplex treeSmp = new TreeSimplex( lvl + 1, smp0.Nod.Select(n => n.ID).ToArray());
                treeSmp.Box = treeBox;
                TreeSimplex loadedSmp = treeSmp;

                mapTrees[loadedSmp] = smp0;

                treeListForShp[shp].Add(loadedSmp);
                boxForShp[shp].Union(loadedSmp.Box);
              }
            }

            // Tree parameters grow with dimension: level 2 gives 36 and 4, level 1 gives 6 and 2.
            int slowMapCount = (int)Math.Pow(6, lvl);
            // Widens the box by 20% of its diagonal, so projected new nodes lying slightly outside
            // the old elements still fall within the tree bounds.
            boxForShp[shp].Enlarge(0.2 * boxForShp[shp].DiagLength);
            treeForShp[shp] = Tree.MakeTree(
              treeListForShp[shp],
              lvl,
              slowMapCount,
              (int)Math.Pow(2, lvl),
              boxForShp[shp]);

            //------------- Saved interpolations
            foreach (var eltTyp in this.Elt[dom].Keys) {
              var assemblyElt = FElement.TypMap[eltTyp];
              double[] smpShp = null;

              if (!varMapped.ContainsKey(assemblyElt))
                varMapped[assemblyElt] = new Dictionary<EFEDofType, Dictionary<long, Dictionary<String, Double[]>>>();
              // Only DOF types requested in VarLst get cache and done-set entries, matching the
              // filter used on element nodes below.
              foreach (var dofTyp in FElement.DofTyp[eltTyp].Where(dof => VarLst.ContainsKey(dof))) {
                if (!varMapped[assemblyElt].ContainsKey(dofTyp))
                  varMapped[assemblyElt][dofTyp] = new Dictionary<long, Dictionary<string, double[]>>();
                if (!varDone.ContainsKey(dofTyp))
                  varDone[dofTyp] = new HashSet<G2FENode>();
              }

              foreach (G2FElement elt in this.Elt[dom][eltTyp]) {
                var refElt = elt.GetRefElementToMap();
                // Cached values are reused only for these nodes: any node in a level-0 domain, or
                // a node whose reference simplex passes IsInternal for the given node counts.
                // Every other node is searched afresh even if its hash is cached.
                var extrnal = dom.Lvl == 0 
                            || dom.Lvl == lvl && (refElt.Smp as D2Simplex).IsInternal(Mesh.Brp[dom.Lvl - 1].TotNod, Mesh.Brp[dimOth].TotNod);
                var nearPnt = new Double[refElt.Dom.Lvl]; 
                double distMin = Double.MaxValue;
                var shpRef = ((refElt.Dom as D2Domain)).Shp;
                // Centroid of the reference element, scaled and projected onto its domain shape;
                // it steers the node searches below.
                var projVec = shpRef.ProjectPoint(refElt.Smp.Cnt.Divide(sclFct).ToPoint(), true);
                foreach (EFEDofType dofTyp in elt.Nod.Keys.Where(dof => VarLst.ContainsKey(dof))) {
                  var assemblyElt0 = assemblyElt == EFEType.BeamEdge2P1 && dofTyp == EFEDofType.Pressure ? Info.ElementFamily : EElementFamily.Quad;
                  // Reads only as many DOFs as both materials define; for example, counts of 4 and
                  // 3 give 3.
                  int totGetDof = Math.Min(FENode.MatDof[elt.Mat][dofTyp].Count, FENode.MatDof[refElt.Mat][dofTyp].Count);                    
                  for (int i=0; i!=elt.Nod[dofTyp].Length;++i){
                    G2FENode nod = elt.Nod[dofTyp][i] as G2FENode;
                    if (varDone[dofTyp].Contains(nod)) continue;
                    // The coordinate hash is the cache key, so coincident nodes of different
                    // elements in this domain share one interpolation.
                    long HashCode = nod.Crd.GetArrayHashCode();
                    if (extrnal && varMapped[assemblyElt][dofTyp].ContainsKey(HashCode)) {
                      nod.FillVars(Var, varMapped[assemblyElt][dofTyp][HashCode], VarLst[dofTyp]);
                      G2FENodeStatic.ScaleVars(nod, Var, VarLst[dofTyp].Keys, assemblyElt, feTyp, dofTyp, Tables.SclFct, EScalingAction.ToAnalysisModel, EMappingScheme.ByParentElt, refElt.Smp.Sze, other.Mesh.SclFct); 
                      varDone[dofTyp].Add(nod);
                    } else {
                      var newProj = shpRef.ProjectPoint(nod.Crd.Divide(sclFct).ToPoint(), true);
                      // Forms the search hint in the reused nearPnt buffer from the projected node
                      // and the projected centroid, weighted by 1e-4.
                      nearPnt = projVec.Minus(newProj, nearPnt).Multiply(1e-4).Plus(newProj, nearPnt);
                      // The lookup uses the tree of the reference element's shape, which must
                      // already be built. smpShp and distMin are passed by reference, and smpShp
                      // returns the interpolation weights used below.
                      var treeSmp = treeForShp[shpRef].FindSimplex(newProj, ref smpShp, crdsForShp[shpRef], ref distMin, null, nearPnt);   
                      var seltSmp1 = other.GetElementToMatch(mapTrees[treeSmp], elt, refElt);
                      if (seltSmp1 != null) {
                        // When the matched element has a different node count than the weights,
                        // AdjustAre reshapes the weights to fit it.
                        if (seltSmp1.Crd.GetLength(0) != smpShp.Length) 
                          smpShp = seltSmp1.AdjustAre(smpShp);
                        // An element of the same assembly type is interpolated directly; otherwise
                        // the coupled routine also takes the old model and this node's index i.
                        varMapped[assemblyElt][dofTyp][HashCode] = FElement.TypMap[seltSmp1.Typ] == assemblyElt
                          ? G2FElementStatic.GetVarValue(seltSmp1, oldVar, VarLst[dofTyp], totGetDof, seltSmp1.Crd.GetLength(0) - 1, 
                                                 seltSmp1.Typ, dofTyp, -1, null, smpShp, null, null, assemblyElt0)
                          : G2FElementStatic.GetVarValueCoupled(seltSmp1, oldVar, VarLst[dofTyp], totGetDof, other, elt.Typ, dofTyp, i, smpShp, null, null);
                        nod.FillVars(Var, varMapped[assemblyElt][dofTyp][HashCode], VarLst[dofTyp]);
                        G2FENodeStatic.ScaleVars(nod, Var, VarLst[dofTyp].Keys, assemblyElt, feTyp, dofTyp, Tables.SclFct, EScalingAction.ToAnalysisModel, EMappingScheme.ByParentElt, seltSmp1.Smp.Sze, other.Mesh.SclFct);
                        varDone[dofTyp].Add(nod);
                        // Reset so the next FindSimplex call does not start from the previous
                        // node's weights.
                        smpShp = null;
                      } else throw new IndexOutOfRangeException("Error in FEM Match: simplex is not found in Back simplex tree");
                    } 
                  }

                }
              }
            }
          }
        }
      }

      // After all levels are mapped, the three pore analysis types with hardening sync whichever
      // effective-stress arrays are present.
      switch (Analysis.Type) {
        case EAnalysisType.ElastoplasticPoreBlocked:
        case EAnalysisType.ElastoplasticPore:
        case EAnalysisType.FullFlowPore:
          if (Analysis.Hardening) {
            if (Var.ContainsKey("σ′")) G2Extensions.SyncVars("sync hardening", Analysis.Fem, null, true, Var["σ′"]);
            if (Var.ContainsKey("σ′ᵢ")) G2Extensions.SyncVars("sync hardening", Analysis.Fem, null, true, Var["σ′ᵢ"]);
            if (Var.ContainsKey("σ′ₒ")) G2Extensions.SyncVars("sync hardening", Analysis.Fem, null, true, Var["σ′ₒ"]);
          }
          break;
      }

      return this;
    }

    /// <summary>
    /// Lists the initial-state variables present in oldVar for each DOF type in TotDof. All get
    /// count 0 except pᵥ, which gets one value per node ID. Only the outer dictionary is copied:
    /// inner dictionaries from oldLst are shared and extended in place, and Add throws
    /// ArgumentException when a name is already listed.
    /// </summary>
    internal Dictionary<EFEDofType, Dictionary<String, Int32>> FormVarIniMapList(Dictionary<String, Double[]> oldVar, Dictionary<EFEDofType, Dictionary<String, Int32>> oldLst = null)
    {
      var varLst = oldLst != null ? new Dictionary<EFEDofType, Dictionary<String, Int32>>(oldLst) : new Dictionary<EFEDofType, Dictionary<String, Int32>>();
      foreach (var dofTyp in this.TotDof.Keys) {
        switch (dofTyp) {
          case EFEDofType.Pressure:
            varLst[dofTyp] = varLst.ContainsKey(dofTyp) ? varLst[dofTyp] : new Dictionary<String, Int32>();
            if (oldVar.ContainsKey("σ′ᵢ")) varLst[dofTyp].Add("σ′ᵢ", 0);
            if (oldVar.ContainsKey("σᵢ")) varLst[dofTyp].Add("σᵢ", 0);
            if (oldVar.ContainsKey("εᵢ")) varLst[dofTyp].Add("εᵢ", 0);
            if (oldVar.ContainsKey("εᵖᵢ")) varLst[dofTyp].Add("εᵖᵢ", 0);
            if (oldVar.ContainsKey("εᵉᵢ")) varLst[dofTyp].Add("εᵉᵢ", 0);
            if (oldVar.ContainsKey("Cᵢ·σ′ᵢ")) varLst[dofTyp].Add("Cᵢ·σ′ᵢ", 0);
            if (oldVar.ContainsKey("σ′ᵢ ST")) varLst[dofTyp].Add("σ′ᵢ ST", 0);
            if (oldVar.ContainsKey("pᵥ")) varLst[dofTyp].Add("pᵥ", 1);
            break;
          case EFEDofType.Displacement:
            varLst[dofTyp] = varLst.ContainsKey(dofTyp) ? varLst[dofTyp] : new Dictionary<String, Int32>();
            if (oldVar.ContainsKey("uᵢ")) varLst[dofTyp].Add("uᵢ", 0);
            if (oldVar.ContainsKey("Rᵢ")) varLst[dofTyp].Add("Rᵢ", 0);

            break;
          case EFEDofType.SeepagePress:
            varLst[dofTyp] = varLst.ContainsKey(dofTyp) ? varLst[dofTyp] : new Dictionary<String, Int32>();
            if (oldVar.ContainsKey("pˢᵢ")) varLst[dofTyp].Add("pˢᵢ", 0);
            if (oldVar.ContainsKey("pₑᵢ")) varLst[dofTyp].Add("pₑᵢ", 0);
            break;            
        }
      }
      return varLst;
    }

    /// <summary>
    /// Works like FormVarIniMapList but chooses names by analysis type. Staging and Water carry
    /// only σ′, displacement names apply only to the pore types, and seepage names apply only to
    /// FullFlowPore. A Pressure or Displacement entry is created even when nothing is added to it.
    /// </summary>
    internal Dictionary<EFEDofType, Dictionary<String, Int32>> FormVarMapList(Dictionary<String, Double[]> oldVar, 
      EAnalysisType anlTyp, Dictionary<EFEDofType, Dictionary<String, Int32>> oldLst = null)
    {
      var varLst = oldLst != null ? new Dictionary<EFEDofType, Dictionary<String, Int32>>(oldLst) : new Dictionary<EFEDofType, Dictionary<String, Int32>>();
      foreach (var dofTyp in this.TotDof.Keys) {
        switch (dofTyp) {
          case EFEDofType.Pressure:
            varLst[dofTyp] = varLst.ContainsKey(dofTyp) ? varLst[dofTyp] : new Dictionary<String, Int32>();
            switch (anlTyp) {
              case EAnalysisType.ElastoplasticPoreBlocked:
              case EAnalysisType.ElastoplasticPore: 
              case EAnalysisType.FullFlowPore:
                if (oldVar.ContainsKey("σ′ₒ")) varLst[dofTyp].Add("σ′ₒ", 0);
                if (oldVar.ContainsKey("εₒ")) varLst[dofTyp].Add("εₒ", 0);
                if (oldVar.ContainsKey("εᵖₒ")) varLst[dofTyp].Add("εᵖₒ", 0);
                if (oldVar.ContainsKey("εᵉₒ")) varLst[dofTyp].Add("εᵉₒ", 0);
                if (oldVar.ContainsKey("σ′")) varLst[dofTyp].Add("σ′", 0); 
                if (oldVar.ContainsKey("ε")) varLst[dofTyp].Add("ε", 0);
                if (oldVar.ContainsKey("εᵖ")) varLst[dofTyp].Add("εᵖ", 0);
                if (oldVar.ContainsKey("εᵉ")) varLst[dofTyp].Add("εᵉ", 0);
                // σ′ᵢ is carried only for the blocked and full-flow pore types, not for
                // ElastoplasticPore.
                if (anlTyp == EAnalysisType.ElastoplasticPoreBlocked || anlTyp == EAnalysisType.FullFlowPore) { 
                  if (oldVar.ContainsKey("σ′ᵢ")) varLst[dofTyp].Add("σ′ᵢ", 0);
                }
                if (oldVar.ContainsKey("εᶜ")) varLst[dofTyp].Add("εᶜ", 0);
                if (oldVar.ContainsKey("Φᶜ")) varLst[dofTyp].Add("Φᶜ", 1);
                break;
              case EAnalysisType.Staging:
              case EAnalysisType.Water:
                if (oldVar.ContainsKey("σ′")) varLst[dofTyp].Add("σ′", 0);
                break;              
            }
            break;
          case EFEDofType.Displacement:
            varLst[dofTyp] = varLst.ContainsKey(dofTyp) ? varLst[dofTyp] : new Dictionary<String, Int32>();
            switch (anlTyp) {
              case EAnalysisType.ElastoplasticPoreBlocked:
              case EAnalysisType.ElastoplasticPore:
              case EAnalysisType.FullFlowPore:
                if (oldVar.ContainsKey("uₒ")) varLst[dofTyp].Add("uₒ", 0);
                if (oldVar.ContainsKey("∑∆u")) varLst[dofTyp].Add("∑∆u", 0);
                break;
            }
            break;
          case EFEDofType.SeepagePress:
            varLst[dofTyp] = varLst.ContainsKey(dofTyp) ? varLst[dofTyp] : new Dictionary<String, Int32>();
            if (anlTyp == EAnalysisType.FullFlowPore) {
              if (oldVar.ContainsKey("pₑₒ")) varLst[dofTyp].Add("pₑₒ", 0);
              if (oldVar.ContainsKey("pₑ")) varLst[dofTyp].Add("pₑ", 0);
              if (oldVar.ContainsKey("pₑᵢ")) varLst[dofTyp].Add("pₑᵢ", 0);
            }
            break;
        }
      }
      return varLst;
    }

    /// <summary>
    /// Adds into nod's slot of each Var array a weighted sum over the source nodes, skipping NaN
    /// inputs. For example, with count 0, numVar 4, nodes {3,5} and weights {0.25,0.75}, it adds
    /// 0.25·VarAvr[12..15] + 0.75·VarAvr[20..23] to Var[Str..Str+3]. Because it uses +=, the target
    /// must start at zero to get a pure interpolation.
    /// </summary>
    public void GetVarValue(EFEDofType dofTyp, int numVar, G2FENode nod, Double[] smpShp, int[] nodes,
      Dictionary<String, Double[]> Var, Dictionary<String, Double[]> VarAvr, Dictionary<String, Int32> varLst)
    {
      foreach (var varNam in varLst.Keys) {
        var valOut = Var[varNam];
        var varIn = VarAvr[varNam];
        // The source stride is always numVar, even when a positive count sets how many values are
        // written.
        int startVarIn = varLst[varNam] > 0 ? varLst[varNam] * nod.ID : nod.Str;
        for (Int32 i = 0; i < nodes.Length; ++i) {
          var varStr = nodes[i] * numVar;
          for (var j = 0; j < (varLst[varNam] > 0 ? varLst[varNam] : numVar); ++j)
            if (!Double.IsNaN(varIn[varStr+j]))
              valOut[startVarIn + j] += varIn[varStr + j] * smpShp[i];
        }
      }
    }

    /// <summary>
    /// Copies values within each array from nodFrom's slot to nodTo's slot, using the same offset
    /// rule as GetVarValue.
    /// </summary>
    private void CopyVar(G2FENode nodTo, G2FENode nodFrom, Dictionary<String, Int32> varLst,
      Dictionary<String, Double[]> Var, int numVar)
    {
      foreach (var varNam in varLst.Keys) {        
        var valOut = Var[(varNam)];
        int startVarIn = varLst[varNam] > 0 ? varLst[varNam] * nodTo.ID : nodTo.Str;
        int startVarOut = varLst[varNam] > 0 ? varLst[varNam] * nodFrom.ID : nodFrom.Str;
        for (int j = 0; j < (varLst[varNam] > 0 ? varLst[varNam] : numVar); ++j)
          valOut[startVarIn + j] = valOut[startVarOut + j];              
      }
    }

    /// <summary>
    /// Called on the old model, so SmpDic holds that model's elements. For SkinForce2P1 it matches
    /// through the face whose centroid equals elt's within 1e-12, then picks the joint whose
    /// reference has refElt's type and sits on smp. It returns null if no such face exists.
    /// </summary>
    public G2FElement GetElementToMatch(DSimplex smp, G2FElement elt, G2FElement refElt)
    {
      var typ = elt.Typ;
      if (typ == EFEType.SkinForce2P1) {
        var takeFce = smp.Fce.FirstOrDefault(f => f.Cnt.Equal(elt.Smp.Cnt, 1e-12));
        if (takeFce == null || !this.SmpDic.ContainsKey(takeFce))
          return null;
        return this.SmpDic[takeFce].FirstOrDefault(e => (e as G2FEJoint).Ref.Typ == refElt.Typ && (e as G2FEJoint).Ref.Smp.Cnt.Equal(smp.Cnt, 1e-12)) as G2FElement;
      }

      // First throws InvalidOperationException when smp has no element of refElt's type, and the
      // indexer throws KeyNotFoundException when smp is absent.
      return this.SmpDic[smp].First(e => (e as G2FElement).Typ == refElt.Typ) as G2FElement;
    }



    /// <summary>
    /// Treats a simplex as level-0 when its ID is below the level-0 simplex count, which relies on
    /// level-0 simplices being numbered first.
    /// </summary>
    private Boolean IsLevelZeroSimplex(DSimplex ifc)
    {
      return ifc.ID < Mesh.Brp[0].TotSmp;
    }
  }
}
