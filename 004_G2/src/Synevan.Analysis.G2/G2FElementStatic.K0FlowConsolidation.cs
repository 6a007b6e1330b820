/*
 * Assembles per-domain finite-element contributions into sparse coordinate lists. FormK0_new does
 * this for solid elements by integrating a point matrix from FormK0, and for joint elements by
 * evaluating it at joint nodes. Unless the analysis is explicit it factors each block, then places
 * it in K0 alongside unit entries in KN and STK0. FormFlowSolid and FormConsolidationSolid write
 * permeability-scaled shape-function derivatives linking coordinate and pore unknowns into BT, and
 * the consolidation one also writes to CE and K. FormFlowJoint and FormConsolidationJoint add
 * +1/−1 rows to BE tying coincident pore nodes of joint elements. Every method walks
 * fem.Elt[dom][femTyp] and places entries at node start indices Str, so those must be set before
 * any call.
 */
#region USING_DIRECTIVES

using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;

using Synevan;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Parameters;
using Telmeza.Fem;
using Telmeza.Mesh;
using Telmeza.Mesh.D2;
using Telmeza.Mesh.D3;

#endregion // USING_DIRECTIVES

namespace Synevan.Analysis.G2
{
  public static partial class G2FElementStatic
  {
    #region PUBLIC_ATTRIBUTES

    /// <summary>
    /// Static tables keyed by element type and then element code, holding lists of integer index
    /// tables and matching coefficient tables; being static, whatever is stored is shared by every
    /// caller in the process.
    /// </summary>
    public static Dictionary<EFEType, Dictionary<EFECode, List<int[,]>>> Bidx = new Dictionary<EFEType, Dictionary<EFECode, List<int[,]>>>();
    public static Dictionary<EFEType, Dictionary<EFECode, List<double[,]>>> Bcof = new Dictionary<EFEType, Dictionary<EFECode, List<double[,]>>>();

    /// <summary>
    /// Static tables keyed by element type and element code, each holding a single coefficient
    /// table.
    /// </summary>
    public static Dictionary<EFEType, Dictionary<EFECode, double[,]>> Acof = new Dictionary<EFEType, Dictionary<EFECode, double[,]>>();
    public static Dictionary<EFEType, Dictionary<EFECode, double[,]>> Dcof = new Dictionary<EFEType, Dictionary<EFECode, double[,]>>();
    public static Dictionary<EFEType, Dictionary<EFECode, double[,]>> Rcof = new Dictionary<EFEType, Dictionary<EFECode, double[,]>>();
    public static Dictionary<EFEType, Dictionary<EFECode, double[,]>> Fcof = new Dictionary<EFEType, Dictionary<EFECode, double[,]>>();

    #endregion // PUBLIC_ATTRIBUTES

    #region PUBLIC_METHODS
    /// <summary>
    /// Fills K0 with one block per solid element or per qualifying joint node, KN with element size
    /// and STK0 with ones on each node's diagonal; solid elements also get FormSig0K0 called per
    /// node. Element types other than Solid and JointSolid leave all lists unchanged.
    /// </summary>
    public static void FormK0_new(G2Assemble asm, CoordList K0, CoordList KN, CoordList STK0, D2Domain dom, EFEType femTyp, Dictionary<EFEDof, int> dofSts, SynevanParameters info, EAnalysisPhase anlPhs)
    {
      G2FEM fem = asm.Fem;
      EAnalysisType anlType = asm.anlTyp;
      Dictionary<string, double[]> anlVar = asm.Analysis.Var;

      int msh_dim = fem.Mesh.Dim;
      EFECode femCod = fem.Info.ElementCode;
      EDimensionality dimn = fem.Info.Dimensionality;

      List<double[]> Arei = Telmeza.Fem.FElement.Are[femTyp][EFEDofType.Node];

      // Reciprocal of the Stress scale factor, handed to FormK0 at every evaluation.
      double sclSig = 1.0 / Telmeza.Extensions.Tables.SclFct["Stress"];
      // Initial stress variable passed to FormSig0K0; a missing key makes the dictionary indexer
      // throw.
      double[] isa = anlVar["σ′ₒ"];

      // Block size is the Stress entry of dofSts when present, otherwise the number of entries;
      // for example three entries and no Stress key give 3x3 Kmat and Lmat.
      int msz = ( dofSts.ContainsKey(EFEDof.Stress) ) ? dofSts[EFEDof.Stress] : dofSts.Count;
      double[,] Kmat = new double[msz, msz];
      double[,] Lmat = new double[msz, msz];

      // one holds msz ones; ONE is the buffer that Vec.Multiply receives when scaling those ones
      // by element size for KN.
      double[] one = Vec.Init(new double[msz], 1.0);
      double[] ONE = new double[msz];

      switch ( femTyp )
      {
        case EFEType.Solid:
          
          // Initialize Element
          G2FElement sld = fem.Elt[dom][femTyp][0];
          var tcnMat = sld.Mat.MaterialTypeName.Name;
          // Sizes come from the first element only; Kmat3 is allocated once and reused, so every
          // element of the domain must share this node count and node DOF size.
          int ndSze = Telmeza.Fem.FENode.MatDof[sld.Mat][EFEDofType.Node].Count;
          // For example 2 DOFs per node and 3 nodes give a 6x6 Kmat3.
          int ndTot = ndSze * ( fem.Elt[dom][femTyp][0].Nod[EFEDofType.Node].Length);

          double[,] Kmat2 = new double[msz, msz];
          double[,] Kmat3 = new double[ndTot, ndTot];

          // Initialize Members
          double[] nod = new double[msh_dim];
          double[] wht = null;
          List<double[]> crd = null;

          // Initialize Integration Points
          double lclShp;
          // Element polynomial degree, looked up from the node count in the Lagrange table for the
          // Lagrange family and in the Gauss table otherwise.
          int elt_xpo = ( fem.Info.ElementFamily == EElementFamily.Lagrange || femTyp != EFEType.Solid ) ? (int)Lagrange.AreDeg[msh_dim][Arei.Count] : Gauss.AreDeg[msh_dim][(double)Arei.Count];
          // Lagrange elements integrate at twice the element degree, e.g. degree 2 gives order 4;
          // other families ask Gauss for the order that integrates that degree.
          int ipt_xpo = ( fem.Info.ElementFamily == EElementFamily.Lagrange ) ? 2 * elt_xpo : Gauss.IntegrationOrderFromPolynomial(msh_dim, elt_xpo);
          // Planar mode multiplies the integrand by |x| below, so one order is added for that
          // extra linear factor.
          if ( dimn == EDimensionality.Planar )
          {
            ++ipt_xpo;
          }
          crd = Gauss.GetAreaCrd(msh_dim, ipt_xpo);
          wht = Integration.GetGaussWeights(msh_dim, ipt_xpo);
          // Shape values are keyed by the point arrays themselves, and Dictionary<double[],...>
          // compares arrays by reference, so lookups must use the same crd[wi] instances returned
          // by GetAreaCrd, never copies.
          Dictionary<double[], Dictionary<int, double>> lclShpDic = null;
          if ( fem.Info.ElementFamily == EElementFamily.Lagrange || femTyp != EFEType.Solid )
          {
            Lagrange.AddLclShp(msh_dim, elt_xpo, crd, null);
            lclShpDic = Lagrange.LclShp[msh_dim][elt_xpo];
          }
          else
          {
            Gauss.AddLclShp(msh_dim, elt_xpo, crd);
            lclShpDic = Gauss.LclShp[msh_dim][(double)elt_xpo];
          }
          
          foreach ( G2FElement elt in fem.Elt[dom][femTyp] )
          {
            double elt_sze = elt.Smp.Sze;
            // Starts at int.MaxValue and becomes the smallest Str among the element's nodes, used
            // as the block's row and column offset in K0.
            int str = int.MaxValue;

            // Zero Matrix to receive integration
            Dense.Init(Kmat3, 0.0);
            for ( int wi = 0; wi < wht.Length; ++wi )
            {
              // Physical coordinates of integration point wi, from the element coordinates and the
              // area coordinates crd[wi], written into the reused nod buffer.
              nod = Dense.MatMul(elt.Crd, crd[wi], ref nod, 0, -1, true);

              // Point matrix from FormK0 at this location, weighted by the Gauss weight times
              // element size.
              Kmat = Dense.Multiply(FormK0(elt, msz, fem.Info.Dimensionality, nod, dofSts, sclSig, Kmat), wht[wi] * elt_sze);
              if ( dimn == EDimensionality.Planar )
              {
                // Planar weighting uses the absolute radius so points with negative x do not flip
                // the sign.
                Dense.Multiply(Kmat, Math.Abs(nod[0]));
              }
              
              // Spreads the point matrix over node pairs: Kmat·N_a·N_b is added at block offset
              // (na·ndSze, nb·ndSze); with ndSze 2, na=1 and nb=2 the offset is (2,4).
              for ( int na = 0; na < elt.Nod[EFEDofType.Node].Length; na++ )
              {
                G2FENode nda = elt.Nod[EFEDofType.Node][na] as G2FENode;
                str = Math.Min(str, nda.Str);

                lclShp = lclShpDic[crd[wi]][na];
                // Shape values under 1e-12 skip the whole row or pair, so no zero blocks are
                // added.
                if ( Math.Abs(lclShp) > 1e-12 )
                {
                  Kmat2 = Dense.Multiply(Dense.CopyTo(Kmat, ref Kmat2, 0, -1, 0, -1, false), lclShp);
                  for ( int nb = 0; nb < elt.Nod[EFEDofType.Node].Length; nb++ )
                  {
                    lclShp = lclShpDic[crd[wi]][nb];
                    if ( Math.Abs(lclShp) > 1e-12 )
                    {
                      Lmat = Dense.Multiply(Dense.CopyTo(Kmat2, ref Lmat, 0, -1, 0, -1, false), lclShp);
                      Dense.Add(Kmat3, Lmat, na * ndSze, nb * ndSze, 1e-64, false);
                    }
                  }
                }
              }
            }
            // Explicit analysis keeps the assembled block; otherwise it is replaced by its
            // Cholesky factor, which needs a symmetric positive definite block, so K0 then holds
            // factors rather than matrices.
            Kmat3 = ( anlType == EAnalysisType.Explicit ) ? Kmat3 : Dense.Cholesky(Kmat3);
            K0.Add(Kmat3, str, str, 1e-16, 1.0);

            // Per node: KN gets element size on msz diagonal entries at the node's Str, and STK0
            // gets ones. FormSig0K0 receives nod, which still holds the coordinates of this
            // element's last integration point.
            for ( int eno = 0; eno < elt.Nod[EFEDofType.Node].Length; eno++ )
            {
              str = ( elt.Nod[EFEDofType.Node][eno] as G2FENode ).Str;
              KN.Add(Vec.Multiply(one, elt.Smp.Sze, ONE), str, str, 1e-16, 0);
              STK0.Add(one, str, str, 1e-16, 0);
              G2FElementStatic.FormSig0K0(elt, fem.Info.Dimensionality, str, nod, dofSts, isa);
            }
          }
          return;

        // Joint elements are not integrated; each qualifying node is evaluated directly and
        // weighted by szeThk.
        case EFEType.JointSolid:

          object thkObj = asm.Info.GetValue("JointThickness");
          // Thickness defaults to 1e-6 when unset; a stored value that is not a boxed double makes
          // the unboxing cast throw.
          double thk = ( thkObj != null ) ? (double)thkObj : 1e-6;

          foreach ( G2FElement elt in fem.Elt[dom][femTyp] )
          {
            // For example thk 1e-6 and Sze 2 give 1e-6·0.5·4 = 2e-6.
            double szeThk = thk * 0.5 * elt.Smp.Sze * elt.Smp.Sze;
            G2FElement bot = ( elt as G2FEJoint ).Ref;
            // Uses the joint itself when the domain has a ShearJoint feature or its level equals
            // the mesh dimension; otherwise uses the referenced element Ref, falling back to the
            // joint when Ref is null. Its centroid supplies the planar radius.
            G2FElement cal = ( dom.Shp.ContainsFeature(typeof(ShearJoint)) || dom.Lvl == msh_dim ) ? elt : ( bot != null ) ? bot : elt;
            double[] crdCal = cal.Smp.Cnt;

            for ( int eno = 0; eno < elt.Nod[EFEDofType.Node].Length; ++eno )
            {
              G2FENode its = elt.Nod[EFEDofType.Node][eno] as G2FENode;
              // Only nodes whose owning element's simplex has at most msh_dim nodes contribute;
              // other nodes get no K0, KN or STK0 entries.
              if ( ( its.Elt as G2FElement ).Smp.Nod.Length <= msh_dim || femTyp != EFEType.JointSolid )
              {
                int str = its.Str;
                // Evaluates FormK0 with the chosen element's data at the node's own coordinates.
                Kmat = Dense.Multiply(FormK0(cal, msz, fem.Info.Dimensionality, its.Crd, dofSts, sclSig, Kmat), szeThk);
                if ( dimn == EDimensionality.Planar )
                {
                  Dense.Multiply(Kmat, Math.Abs(crdCal[0]));
                }

                // Both branches end at szeThk² overall. Kmat already carries one factor; the
                // explicit branch multiplies by szeThk again, and the implicit factor L scaled by
                // sqrt(szeThk) gives L·Lᵀ = Kmat·szeThk.
                Lmat = ( anlType == EAnalysisType.Explicit ) ? Dense.Multiply(Kmat, szeThk) : Dense.Multiply(Dense.Cholesky(Kmat), Math.Sqrt(szeThk));
                K0.Add(Lmat, str, str, 1e-16, 1.0);

                KN.Add(Vec.Multiply(one, szeThk, ONE), str, str, 1e-16, 0);
                STK0.Add(one, str, str, 1e-16, 0);
              }
            }
          }
          return;
      }
    }

    /// <summary>
    /// Writes permeabilities into K at each coordinate node's two entries and adds scaled shape
    /// derivatives to BT at (coordinate index, pore index). Nothing is written for domains listed
    /// in NoFlowDomains, for undrained materials, or for other element types.
    /// </summary>
    public static void FormFlowSolid(G2Assemble asm, CoordList BT, double[] K, D2Domain dom, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, SynevanParameters info, double kFluid)
    {
      G2FEM fem = asm.Fem;

      int msh_dim = fem.Mesh.Dim;
      EDimensionality dimn = fem.Info.Dimensionality;

      if ( asm.Analysis.NoFlowDomains.Contains(dom.Shp) )
        return;

      double[] crd = null;
      double[] shp = new double[msh_dim];
      double[] siz = new double[msh_dim];
      Material mat;

      switch ( femTyp )
      {
        case EFEType.Solid:
          // Drainage and category come from the domain's Solid material, while kx and ky are read
          // from each element's own material at the node position.
          mat = dom.Shp.FeatureOfType<Solid>().Material;
          if ( mat.Drainage() == EDrainage.Undrained )
            return;
          
          foreach ( G2FElement elt in fem.Elt[dom][femTyp] )
          {
            double llSze = Math.Sqrt(elt.Smp.Sze);
            for ( int ni = 0; ni < elt.Nod[EFEDofType.Coordinates].Length; ++ni )
            {
              int uix = elt.Nod[EFEDofType.Coordinates][ni].Str;
              crd = elt.Nod[EFEDofType.Coordinates][ni].Crd;
              // radFct squared equals Sze·|x| in planar mode; for example Sze 4 and x 9 give 2·3 =
              // 6, and 36 = 4·9.
              double radFct = llSze * ( ( dimn == EDimensionality.Planar ) ? Math.Sqrt(Math.Abs(crd[0])) : 1.0 );
              // Fluid materials use kFluid, solid ones kx and ky at the node, anything else 1.0.
              // Index uix+1 must exist, and a node shared by several elements keeps the last value
              // written.
              K[uix] = ( mat.Category == EMaterialCategory.Fluid ) ? kFluid : ( mat.Category == EMaterialCategory.Solid ) ? (double)elt.Mat.GetParameterValue("kx", crd, true) : 1.0;
              K[uix + 1] = ( mat.Category == EMaterialCategory.Fluid ) ? kFluid : ( mat.Category == EMaterialCategory.Solid ) ? (double)elt.Mat.GetParameterValue("ky", crd, true) : 1.0;

              for ( int mi = 0; mi < elt.Nod[EFEDofType.Pore].Length; ++mi )
              {
                int pix = elt.Nod[EFEDofType.Pore][mi].Str;
                // Derivatives of pore shape function mi over the element simplex; shp serves as
                // the buffer and is then replaced by the scaled result.
                shp = Vec.Multiply(Lagrange.DrvSmpSingleAnl(shp, msh_dim, mi, elt.Crd, elt.Smp.Sze), radFct);

                BT.Add(shp, uix, pix, 1e-32, -1);
              }
            }
          }
          return;
        
        case EFEType.JointFlow:

          object thkObj = asm.Info.GetValue("JointThickness");
          // Unlike FormK0_new, the thickness here is multiplied by the Length scale factor.
          double thkVal = ( ( thkObj != null ) ? (double)thkObj : 1e-6 ) * Telmeza.Extensions.Tables.SclFct["Length"];
          // Only joint elements whose FlowJoint() is true are assembled.
          foreach ( G2FElement elt in fem.Elt[dom][femTyp].Where(e => e.FlowJoint()) )
          {
            G2FElement bot = (elt as G2FEJoint).Ref;
            mat = ( ( dom.Shp.ContainsFeature(typeof(ShearJoint)) || dom.Lvl == msh_dim ) ? elt : ( bot != null ) ? bot : elt ).Mat;

            // For example thkVal 1e-6 and Sze 2 give thk 2e-6, and llSze is its square root.
            double thk = 0.5 * thkVal * elt.Smp.Sze * elt.Smp.Sze;
            if ( mat.Drainage() == EDrainage.Undrained ) continue;

            double llSze = Math.Sqrt(thk);
            for ( int ni = 0; ni < elt.Nod[EFEDofType.Coordinates].Length; ++ni )
            {
              int uix = elt.Nod[EFEDofType.Coordinates][ni].Str;
              crd = elt.Nod[EFEDofType.Coordinates][ni].Crd;
              double radFct = llSze * ( ( dimn == EDimensionality.Planar ) ? Math.Sqrt(Math.Abs(crd[0])) : 1.0 );
              K[uix] = ( mat.Category == EMaterialCategory.Fluid ) ? kFluid : ( mat.Category == EMaterialCategory.Solid ) ? (double)elt.Mat.GetParameterValue("kx", crd, true) : 1.0;
              K[uix + 1] = ( mat.Category == EMaterialCategory.Fluid ) ? kFluid : ( mat.Category == EMaterialCategory.Solid ) ? (double)elt.Mat.GetParameterValue("ky", crd, true) : 1.0;

              for ( int mi = 0; mi < elt.Nod[EFEDofType.Pore].Length; ++mi )
              {
                int pix = elt.Nod[EFEDofType.Pore][mi].Str;
                // Derivatives are taken on the thickened pore coordinates from GetThickCrd with
                // width thkVal·Sze, using thk as the size.
                shp = Vec.Multiply(Lagrange.DrvSmpSingleAnl(shp, msh_dim, mi, ( elt as G2FEJoint ).GetThickCrd(thkVal * elt.Smp.Sze, EFEDofType.Pore), thk), radFct);
                BT.Add(shp, uix, pix, 1e-32, -1);
              }
            }
          }
          return;
      }
    }

    /// <summary>
    /// For each pair of pore nodes in a joint element that coincide within 1e-12, adds a row
    /// equating them to BE and syncs their head values. On ShearJoint domains it also ties the node
    /// to pore nodes of other faces meeting at the edge end.
    /// </summary>
    public static void FormFlowJoint(G2Assemble asm, CoordList BE, D2Domain dom, EFEType femTyp)
    {
      G2FEM fem = asm.Fem;
      Dictionary<string, double[]> anlVar = asm.Analysis.Var;
      // hˢ when present; its entries are edited in place so tied nodes share a nonzero head.
      double[] hTot = ( anlVar.ContainsKey("hˢ") ) ? anlVar["hˢ"] : null;

      foreach ( G2FElement elt in fem.Elt[dom][femTyp] )
      {
        Material eltMat = elt.Mat;
        DSimplex smp = elt.Smp;
        
        // Set Joint Equations
        // Loop Through JointNodes
        for ( int ni = 0; ni < elt.Nod[EFEDofType.Pore].Length; ++ni )
        {
          FENode nodOne = elt.Nod[EFEDofType.Pore][ni];
          if ( nodOne == null )
            continue;
          
          int aix = nodOne.Str;
          Material bMat = ( nodOne.Elt as G2FElement ).Mat;

          // Starting at ni+1 visits each unordered pair once.
          for ( int nj = ni + 1; nj < elt.Nod[EFEDofType.Pore].Length; ++nj )
          {
            FENode nodTwo = elt.Nod[EFEDofType.Pore][nj];
            if ( nodTwo == null )
              continue;

            int bix = nodTwo.Str;
            Material cMat = ( nodTwo.Elt as G2FElement ).Mat;

            if ( !Vec.Equal(nodOne.Crd, nodTwo.Crd, 1e-12) )
              continue;

            // Pairs are tied only when both owning materials are not undrained or both are
            // undrained, so mixed pairs are never tied; an undrained joint material then skips the
            // pair.
            if ( ( bMat.Drainage() != EDrainage.Undrained && cMat.Drainage() != EDrainage.Undrained )
              || ( bMat.Drainage() == EDrainage.Undrained && cMat.Drainage() == EDrainage.Undrained ) )
            {
              if ( eltMat.Drainage() == EDrainage.Undrained )
                continue;

              // Writes +1 at aix and −1 at bix in row BE.NumRow, with only the second call passing
              // true.
              BE.Add(1.0, BE.NumRow, aix, 0, false);
              BE.Add(-1.0, BE.NumRow, bix, 0, true);

              // A nonzero head at aix is copied to bix, otherwise a nonzero one at bix to aix; if
              // both are nonzero aix wins. For example 0 and 5 become 5 and 5.
              if ( hTot != null )
              {
                if ( hTot[aix] != 0.0 )
                {
                  hTot[bix] = hTot[aix];
                }
                else if ( hTot[bix] != 0.0 )
                {
                  hTot[aix] = hTot[bix];
                }
              }
              
              if ( dom.Shp.ContainsFeature(typeof(ShearJoint)) )
              {
                Edge edg = dom.Shp as Edge;
                // Edge end node at nodOne's position, checking the begin node first; null for
                // interior positions, which gets no extra ties.
                Node nod = ( edg.NodBgn != null && Vec.Equal(edg.NodBgn.Position.ToArray(), nodOne.Crd, 1e-12) )
                  ? edg.NodBgn
                  : ( edg.NodEnd != null && Vec.Equal(edg.NodEnd.Position.ToArray(), nodOne.Crd, 1e-12) )
                    ? edg.NodEnd : null;

                Face lft = edg.FceLft, rgt = edg.FceRgt;
                // Simplex vertex at the same position; its ID indexes the background mesh's
                // node-to-simplex table.
                DNode eNode = smp.Nod.FirstOrDefault(n => Vec.Equal(n.Crd, nodOne.Crd, 1e-12));
                if ( nod != null && eNode != null )
                {
                  // Relate Continuous Nodes
                  List<SynevanShape> shpVis = new List<SynevanShape>();
                  // Each top-dimension simplex around the vertex; the first finite element built
                  // on it gives the face domain.
                  foreach ( int smpIx in fem.Mesh.Bck.NodSmp[fem.Mesh.Dim][eNode.ID] )
                  {
                    DSimplex gSmp = fem.Mesh.Bck.Smp[fem.Mesh.Dim][smpIx];
                    FElement sNod = fem.SmpDic[gSmp].FirstOrDefault();
                    if ( sNod != null )
                    {
                      Face fNum = ( sNod.Dom as D2Domain ).Shp as Face;
                      // The two faces beside the edge are skipped. shpVis is rebuilt for every
                      // pair, so each other face adds at most one row per pair.
                      if ( fNum != lft && fNum != rgt && !shpVis.Contains(fNum) )
                      {
                        shpVis.Add(fNum);
                        // Unless the end node is sealed between this edge and face, the face's
                        // coincident pore node is tied to aix with the same +1/−1 row and head
                        // sync.
                        if ( !nod.IsSealed(edg, fNum) )
                        {
                          FENode cntNod = sNod.Nod[EFEDofType.Pore].FirstOrDefault(n => Vec.Equal(n.Crd, nodOne.Crd, 1e-12));
                          if ( cntNod != null )
                          {
                            int dix = cntNod.Str;
                            BE.Add(1.0, BE.NumRow, aix, 0, false);
                            BE.Add(-1.0, BE.NumRow, dix, 0, true);

                            if ( hTot != null )
                            {
                              if ( hTot[aix] != 0.0 )
                              {
                                hTot[dix] = hTot[aix];
                              }
                              else if ( hTot[dix] != 0.0 )
                              {
                                hTot[aix] = hTot[dix];
                              }
                            }
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
    }
        

    /// <summary>
    /// Drained materials only: for each coordinate node it reads a row index eix from CE.NumRow and
    /// puts ones on K's diagonal at (eix,eix). It then adds shape derivatives to BT at (uix,pix)
    /// and, scaled by square-root permeability and radFct, to CE at (eix,pix).
    /// </summary>
    public static void FormConsolidationSolid(G2Assemble asm, CoordList CE, CoordList BT, CoordList K, D2Domain dom, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, SynevanParameters info, double kFluid)
    {
      G2FEM fem = asm.Fem;

      int msh_dim = fem.Mesh.Dim;
      EDimensionality dimn = fem.Info.Dimensionality;

      double[] crd = null;
      double[] shp = new double[msh_dim];
      double[] siz = new double[msh_dim];
      double[] nut = new double[msh_dim];
      Material mat;

      // Grid
      double grav = ( (double)info.GetValue("Gravity") ) * Telmeza.Extensions.Tables.SclFct["Gamma"];

      switch ( femTyp )
      {
        case EFEType.Solid:

          mat = dom.Shp.FeatureOfType<Solid>().Material;
          // Requires strictly Drained, whereas FormFlowSolid excludes only Undrained.
          if ( mat.Drainage() != EDrainage.Drained ) return;

          foreach ( G2FElement elt in fem.Elt[dom][femTyp] )
          {
            double llSze = Math.Sqrt(elt.Smp.Sze / grav);
            for ( int ni = 0; ni < elt.Nod[EFEDofType.Coordinates].Length; ++ni )
            {
              int uix = elt.Nod[EFEDofType.Coordinates][ni].Str;
              // Row index read from CE.NumRow before this node's additions and reused for K's
              // diagonal, keeping K and CE rows aligned.
              int eix = CE.NumRow;

              crd = elt.Nod[EFEDofType.Coordinates][ni].Crd;
              double radFct = llSze * ( ( dimn == EDimensionality.Planar ) ? Math.Sqrt(Math.Abs(crd[0])) : 1.0 );
            
              // siz must hold ones when K is filled, before being overwritten with the scaling
              // below.
              Vec.Init(siz, 1.0);
              K.Add(siz, eix, eix, 1e-32, 0, true);

              // For example k 4, Sze 2, grav 8 and planar x 1 give sqrt(4)·sqrt(2/8)·1 = 1. Index
              // 1 requires msh_dim of at least 2.
              siz[0] = Math.Sqrt(mat.Category == EMaterialCategory.Fluid ? kFluid : ( mat.Category == EMaterialCategory.Solid ) ? (double)elt.Mat.GetParameterValue("kx", crd, true) : 1.0) * radFct;
              siz[1] = Math.Sqrt(mat.Category == EMaterialCategory.Fluid ? kFluid : ( mat.Category == EMaterialCategory.Solid ) ? (double)elt.Mat.GetParameterValue("ky", crd, true) : 1.0) * radFct;

              for ( int mi = 0; mi < elt.Nod[EFEDofType.Pore].Length; ++mi )
              {
                int pix = elt.Nod[EFEDofType.Pore][mi].Str;
                // shp is cleared before each evaluation so no earlier values carry over.
                Vec.Init(shp, 0.0);
            
                shp = Lagrange.DrvSmpSingleAnl(shp, msh_dim, mi, elt.Crd, elt.Smp.Sze);

                BT.Add(shp, uix, pix, 1e-32, -1);
                CE.Add(Vec.Multiply(shp, siz), eix, pix, 1e-32, -1, true);
              }
            }
          }
          return;

        case EFEType.JointFlow:

          object thkObj = asm.Info.GetValue("JointThickness");
          double thkVal = ( ( thkObj != null ) ? (double)thkObj : 1e-6 ) * Telmeza.Extensions.Tables.SclFct["Length"];
          // Unlike FormFlowSolid, every joint element of this type is visited, not only those
          // whose FlowJoint() is true.
          foreach ( G2FElement elt in fem.Elt[dom][femTyp] )
          {
            G2FElement bot = ( elt as G2FEJoint ).Ref;
            mat = ( ( dom.Shp.ContainsFeature(typeof(ShearJoint)) || dom.Lvl == msh_dim ) ? elt : ( bot != null ) ? bot : elt ).Mat;

            double thk = 0.5 * thkVal * elt.Smp.Sze * elt.Smp.Sze;
            if ( mat.Drainage() != EDrainage.Drained ) continue;

            // Same form as the solid case, with thk in place of element size.
            double llSze = Math.Sqrt(thk / grav);
            for ( int ni = 0; ni < elt.Nod[EFEDofType.Coordinates].Length; ++ni )
            {
              int uix = elt.Nod[EFEDofType.Coordinates][ni].Str;
              int eix = CE.NumRow;

              crd = elt.Nod[EFEDofType.Coordinates][ni].Crd;
              double radFct = llSze * ( ( dimn == EDimensionality.Planar ) ? Math.Sqrt(Math.Abs(crd[0])) : 1.0 );
            
              Vec.Init(siz, 1.0);
              K.Add(siz, eix, eix, 1e-32, 0, true);

              siz[0] = Math.Sqrt(mat.Category == EMaterialCategory.Fluid ? kFluid : ( mat.Category == EMaterialCategory.Solid ) ? (double)elt.Mat.GetParameterValue("kx", crd, true) : 1.0) * radFct;
              siz[1] = Math.Sqrt(mat.Category == EMaterialCategory.Fluid ? kFluid : ( mat.Category == EMaterialCategory.Solid ) ? (double)elt.Mat.GetParameterValue("ky", crd, true) : 1.0) * radFct;

              for ( int mi = 0; mi < elt.Nod[EFEDofType.Pore].Length; ++mi )
              {
                int pix = elt.Nod[EFEDofType.Pore][mi].Str;
                Vec.Init(shp, 0.0);
            
                shp = Lagrange.DrvSmpSingleAnl(shp, msh_dim, mi, ( elt as G2FEJoint ).GetThickCrd(thkVal * elt.Smp.Sze, EFEDofType.Pore), thk);
                BT.Add(shp, uix, pix, 1e-32, -1);
                CE.Add(Vec.Multiply(shp, siz), eix, pix, 1e-32, -1, true);
              }
            }
          }
          return;
      }
    }

    /// <summary>
    /// Ties coincident pore-node pairs of joint elements with +1/−1 rows in BE as FormFlowJoint
    /// does, but without head syncing or the shear-joint extension.
    /// </summary>
    public static void FormConsolidationJoint(G2Assemble asm, CoordList BE, D2Domain dom, EFEType femTyp)
    {
      G2FEM fem = asm.Fem;
      Dictionary<string, double[]> anlVar = asm.Analysis.Var;

      foreach ( G2FElement elt in fem.Elt[dom][femTyp] )
      {
        Material eltMat = elt.Mat;
        
        // Set Joint Equations
        // Loop Through JointNodes
        for ( int ni = 0; ni < elt.Nod[EFEDofType.Pore].Length; ++ni )
        {
          FENode nodOne = elt.Nod[EFEDofType.Pore][ni];
          if ( nodOne == null )
            continue;

          int aix = nodOne.Str;
          Material bMat = ( nodOne.Elt as G2FElement ).Mat;

          
          for ( int nj = ni + 1; nj < elt.Nod[EFEDofType.Pore].Length; ++nj )
          {
            FENode nodTwo = elt.Nod[EFEDofType.Pore][nj];
            if ( nodTwo == null )
              continue;

            int bix = nodTwo.Str;
            Material cMat = ( nodTwo.Elt as G2FElement ).Mat;

            if ( !Vec.Equal(nodOne.Crd, nodTwo.Crd, 1e-12) )
              continue;

            // Pairs whose owners are both not undrained are tied even when the joint is undrained;
            // pairs that are both undrained are tied only when the joint is not undrained.
            if ( ( bMat.Drainage() != EDrainage.Undrained && cMat.Drainage() != EDrainage.Undrained )
              || ( bMat.Drainage() == EDrainage.Undrained && cMat.Drainage() == EDrainage.Undrained
                && eltMat.Drainage() != EDrainage.Undrained ) )
            {
              BE.Add(1.0, BE.NumRow, aix, 0, false);
              BE.Add(-1.0, BE.NumRow, bix, 0, true);
            }
          }
        }
      }
    }
        
    #endregion // PUBLIC_METHODS

  }
}
