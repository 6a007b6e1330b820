/*
 * Extends DSimplex with what a front-based 2D mesher needs on one element: a size taken from its
 * edges, orientation fixing against a reference matrix or point, refinement into numDiv-fold
 * sub-simplices, sphere fitting, distance queries, lookup of an adjacent higher simplex, and
 * quality tests. Split is the main path. It builds child nodes and simplices and shares coincident
 * nodes and faces by matching coordinates within 1e-12. When a Back is given, it also orients the
 * children against the parent's normal and fills the back mesh's node tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;
using Synevan.Mesh;

namespace Telmeza.Mesh.D2
{
    public class D2Simplex : DSimplex
    {
        /// <summary>
        /// Fronts sitting on this simplex; FrontKeeper.Remove drops a front from here, and
        /// FindNeighbors reads it on super simplices to link fronts across faces.
        /// </summary>
        public List<Front> Frt { get; set; }

        //------------------------------ constructors ----------------------------------------//

        public D2Simplex( D2Node[] nodLst, int[][] edgSet = null, int ID = 0 )
            : base( nodLst, edgSet, ID )
        {
            Frt = new List<Front>();

            // Without an edge set, Sze is not assigned here.
            if ( edgSet != null && edgSet.Length > 0 )
            {
                // vec is passed to Minus as the output buffer and reassigned from its result for
                // each edge.
                double[] vec = new double[Cnt.Length];
                double len = 0.0;
                foreach ( int[] edg in edgSet )
                {
                    vec = nodLst[ edg[0] ].Crd.Minus( nodLst[ edg[1] ].Crd, vec );
                    len += vec.DotProduct( vec );
                }

                // Sze is the root mean square edge length: edges of length 3 and 4 give sqrt((9 +
                // 16) / 2) ≈ 3.54.
                Sze = Math.Sqrt( len / edgSet.Length );
            }
        }

        //---------------------------- public methods ----------------------------------------//
        public void CheckOrientation( double[,] ma, double[] chkPnt )
        {
            // dim is the node count, not the topological dimension, so it decides how many rows of
            // mc come from ma and how many from node coordinates.
            var dim = Nod.Length;
            var mc = new double[2, 2];
            const int lo = 2;
            // Without a check point, edges from node 0 are used. For two nodes, row 0 comes from
            // ma, row 1 is Nod[1] - Nod[0], and a positive determinant swaps the nodes; for one
            // node, mc is just the top two rows of ma.
            if (chkPnt == null)
            {

                for (var i = 0; i < lo - dim + 1; i++)
                    for (var j = 0; j < lo; j++)
                        mc[i, j] = ma[i, j];

                for (var i = 1; i < dim; i++)
                    for (var j = 0; j < lo; j++)
                        mc[lo - dim + i, j] = Nod[i].Crd[j] - Nod[0].Crd[j];

                if (Dense.Det(mc) > 0.0)
                    base.SwapNodes();
                return;
            }

            // With a check point, every node gives a row measured from chkPnt and the rule flips:
            // a negative determinant swaps. Nodes (0,0), (1,0) and chkPnt (0,1) give rows (0,-1),
            // (1,-1), determinant 1, so no swap.
            for (var i = 0; i < lo - dim; i++)
                for (var j = 0; j < lo; j++)
                    mc[i, j] = ma[i, j];

            for (var i = 0; i < dim; i++)
                for (var j = 0; j < 2; j++)
                    mc[lo - dim + i, j] = Nod[i].Crd[j] - chkPnt[j];

            if (Dense.Det(mc) < 0.0) base.SwapNodes();
        }

        //------ calculate the normal from neighbors ----------//
        public void SetMtxNbr( int numPrn, double[,] nbrPrj, double[] nbrNor, double[] curNor, double[,] ma, double[,] mt, double[,] nbrMtx, double[][] frtRdc , ref double nbrRhs )
        {
            double[] tmp = null;

            // The neighbor normal is turned into the same half-space as curNor; a negative dot
            // product means they oppose.
            nbrNor = Lagrange.SmpNormal( ma, ref nbrNor, nbrPrj );
            if ( nbrNor.DotProduct( curNor ) < 0.0 ) nbrNor.Negate();
            // nbrRhs sums the product of nbrPrj with the oriented normal, so it depends on the
            // flip above.
            nbrRhs = nbrPrj.MatMul( nbrNor, ref tmp, 0, 1, false ).Sum();
            // The oriented normal goes into ma at numPrn; ma is copied into mt and normalized over
            // numPrn + 1, and part of mt becomes nbrMtx, which multiplies nbrPrj to give frtRdc.
            Vec.CopyTo( nbrNor, ma, numPrn );
            ma.CopyTo( ref mt, 0, numPrn + 1, 0 );
            mt.Normalize( numPrn + 1 );
            mt.CopyTo( ref nbrMtx, numPrn + 1, 2, 0 );
            frtRdc = nbrPrj.MatMul( nbrMtx, ref frtRdc, 0, -1, 0, -1, true );
        }

        //------------------------------------ share methods ------------------------//
        public List<DSimplex> Split( int numDiv, D2Domain dom, SimplexMesh mesh, Back back = null, bool faces = false )
        {
            // One division or no domain returns the simplex itself and touches no mesh structure.
            if ( numDiv == 1 || dom == null ) return new List<DSimplex>() { this };
            double[,] nodMat = null;
            nodMat = Nod.ToMatrix( ref nodMat );
            // dim is the topological dimension and lo the coordinate count, taken from the columns
            // of nodMat.
            var dim = Nod.Length - 1;
            var lo = nodMat.GetLength( 1 );

            //--- build the division matrix
            var mReg = new double[lo, lo];
            var nor1 = new double[lo];
            var nor2 = new double[lo];
            List<DSimplex> ifcSmp = null;
            // ifcSmp starts as a copy of the existing faces and grows with each new face, so later
            // children reuse faces made by earlier ones.
            ifcSmp = new List<DSimplex>(Fce);

            // nor1 is the parent's normal, the reference each child's normal is compared with when
            // a Back is given.
            nor1 = Normal(ref nor1, mReg);
            // Each entry of lstPnt is one child, given as weight arrays whose d-th weight applies
            // to parent node d, as the interpolation of positions and sizes below shows.
            var lstPnt = Lagrange.GetAreaSubSmp( Lagrange.GetAreaCrdInt( dim, numDiv ), numDiv, true );

            // newNodes maps each corner or created node to the point simplex standing for it, used
            // to reuse nodes by coordinate and to link point simplices to children.
            var newNodes = new Dictionary<D2Node, D2Simplex>();
            // At the domain's own level, each parent corner is paired with a point simplex from a
            // child domain or an existing face whose Cnt matches within 1e-12; a later match
            // overwrites an earlier one.
            if(dim == dom.Lvl)
            {
                var children = dom.GetChildren( 0, new HashSet<DDomain>() );
                foreach(D2Node vtx in Nod)
                {
                    foreach(var chd in children)
                    {
                        foreach (D2Simplex smp in ((D2Domain)chd).Smp)
                        {
                            if (Vec.Equal(smp.Cnt, vtx.Crd, 1.0e-12))
                                newNodes[vtx] = smp;
                        }
                    }
                    foreach(D2Simplex ifc in ifcSmp)
                    {
                        if (Vec.Equal(ifc.Cnt, vtx.Crd, 1.0e-12))
                            newNodes[vtx] = ifc;
                    }

                }
            }
            var newSmp = new List<DSimplex>();

            // With a Back, counters start at the back mesh's node, element and point-simplex
            // counts so new IDs continue them; otherwise every new ID is 0.
            var faceMode = back != null;
            //--- build the new nodes
            int numNod = faceMode ? back.NodCrd.Count : 0;
            int numSmp = faceMode ? back.Smp[dim].Count : 0;
            int numIfc = faceMode ? back.Smp[0].Count : 0;
            for ( var i = 0; i < lstPnt.Count; i++ )
            {
                D2Node[] vtxLst = new D2Node[dim + 1];
                for ( var j = 0; j < lstPnt[i].Count; j++ )
                {
                    var pntCrd = Lagrange.GetGlobalCrd( nodMat, lstPnt[i][j] );
                    var sze = 0.0;
                    // The new node's size is interpolated from the corners: weights (0.5, 0.5, 0)
                    // with corner sizes 1 and 3 give 2.
                    for ( var d = 0; d < lstPnt[i][j].Length; d++ )
                        sze += ( Nod[d] as D2Node ).Sze * lstPnt[i][j][d];
                    // A point reuses a node from newNodes, then a parent corner, matched within
                    // 1e-12; only otherwise is a node created.
                    vtxLst[j] = newNodes.Keys.FirstOrDefault( vtx => pntCrd.Equal( vtx.Crd, 1.0e-12 ) );
                    if ( vtxLst[j] == null )
                        vtxLst[j] = Nod.FirstOrDefault( vtx => pntCrd.Equal( vtx.Crd, 1.0e-12 ) ) as D2Node;
                    if ( vtxLst[j] == null ){
                        //--- collect corners and add new others
                        vtxLst[j] = new D2Node( pntCrd );
                        vtxLst[j].ID = faceMode ? numNod++ : 0;
                        vtxLst[j].Sze = sze;
                        // Each created node joins the domain and gets its own point simplex so
                        // later children and faces can match it.
                        dom.Nod.Add( vtxLst[j] );
                        newNodes[vtxLst[j]] = new D2Simplex( new D2Node[] { vtxLst[j] }, null, 0 ) { ID = (faceMode ? numIfc++ : 0) };
                    }
                }
                // Passing the edge set makes the constructor set Sze to the root mean square edge
                // length; with a Back it is later overwritten by the absolute volume.
                var ks = new D2Simplex( vtxLst, mesh.Brp[dim].NodSet, 0 );
                ks.ID = faceMode ? numSmp++ : 0;
                if ( dom != null ) ks.Dom = dom;
                //--- collect combinations of simplices and faces
                ks.Sup = Sup; //--- super elements are already known
                if ( !newSmp.Contains( ks ) ) newSmp.Add( ks );
                if ( mesh != null && faces ) {
                    // For each face index set, the face built from ks's nodes is matched by Cnt
                    // within 1e-12 against known faces, then against point simplices in newNodes,
                    // so a shared face stays one object.
                    int[][] faceSet = mesh.Brp[dim].SmpSet;
                    for ( var k = 0; k < faceSet.Length; k++ ) {
                        //--- create initial ifc
                        var dim_face_list = new D2Node[dim];
                        for ( var n = 0; n < faceSet[k].Length; n++ ) dim_face_list[n] = ks.Nod[faceSet[k][n]] as D2Node;
                        var newIfc = new D2Simplex( dim_face_list, mesh.Brp[dim - 1].NodSet, 0 );

                        //--- check if any of these faces are already in use
                        var existIfc = ifcSmp.FirstOrDefault( ifc => ifc.Cnt.Equal( newIfc.Cnt, 1.0e-12 ) );
                        if ( existIfc == null ) existIfc = newNodes.Values.FirstOrDefault( ifc => ifc.Cnt.Equal( newIfc.Cnt, 1.0e-12 ) ); // new
                        // Only a face that is really new takes an interface ID, keeping numbering
                        // free of gaps; either way ks and the face are then linked both ways
                        // without duplicates.
                        var bndIfc = existIfc ?? newIfc;
                        //--- set id for ifc only once --------------//
                        if ( bndIfc == newIfc ) newIfc.ID = faceMode ? numIfc++ : 0;

                        //--- make mutual neighbors
                        if ( !ks.Fce.Contains( bndIfc ) ) ks.Fce.Add( bndIfc );
                        if ( !bndIfc.Sup.Contains( ks ) ) bndIfc.Sup.Add( ks );
                        //--- add ifc only if new
                        if(bndIfc == newIfc)
                        {
                            // A new face enters the domain and ifcSmp so the following children
                            // find it.
                            if ( !dom.Ifc.Contains( newIfc ) )
                                dom.Ifc.Add( newIfc );
                            if ( !ifcSmp.Contains( newIfc ) ) ifcSmp.Add( newIfc );
                        }
                    }//--------------- loop over faces ----------------//
                }//--- if mesh and faces 
            }//--------- loop over list of new simplices -------------------//

            // IDs were given in creation order; each child is stored at back.Smp[dim][e.ID] and
            // put in dom.Smp or dom.Ifc by its dimension relative to the domain level.
            if ( back != null ) //-do this work around to preserve id order
                foreach ( var e in newSmp ) {
                    if(dim == dom.Lvl)
                        dom.Smp.Add(e);
                    if(dim == dom.Lvl - 1)
                        dom.Ifc.Add(e);
                    back.Smp[dim][e.ID] = e;
                    //--- sweep through nodes
                    var jac = e.Volume(-1);
                    // A child whose normal opposes nor1 has its nodes swapped; its Sze becomes the
                    // absolute value of Volume(-1).
                    nor2 = e.Normal(ref nor2, mReg);
                    if ( nor1.DotProduct( nor2 ) < 0.0 ) e.SwapNodes();
                    e.Sze = Math.Abs( jac );
                    foreach ( D2Node vtx in e.Nod ) {
                        // numNod is reused here as the current node's ID.
                        numNod = vtx.ID;
                        // The first time a node ID appears it gets its coordinates plus empty
                        // element lists for dimensions 0 to 2 and an empty neighbor list.
                        if ( !back.NodCrd.ContainsKey( numNod ) ) {
                            back.NodCrd[numNod] = vtx.Crd;
                            for ( var j = 0; j < 3; j++ ) back.NodSmp[j][numNod] = new List<int>();
                            back.NodNbr[numNod] = new List<int>();
                        }
                        // A node with a point simplex is linked both ways with the child.
                        if ( newNodes.ContainsKey( vtx ))
                        {
                            if ( !newNodes[vtx].Sup.Contains( e ) ) newNodes[vtx].Sup.Add( e );
                            if ( !e.Fce.Contains( newNodes[vtx] ) ) e.Fce.Add( newNodes[vtx] );
                            
                        }
                        // The child's ID is recorded once per node, and each other node of the
                        // child once as a neighbor.
                        if ( !back.NodSmp[dim][numNod].Contains( e.ID ) ) back.NodSmp[dim][numNod].Add( e.ID );
                        foreach ( var nbr in e.Nod )
                        if ( nbr != vtx && !back.NodNbr[ numNod ].Contains( nbr.ID ) )
                        back.NodNbr[ numNod ].Add( nbr.ID );
                    }
                }

            return newSmp;
        }

        public Sphere FitSphere( List<DNode> nodLst )
        {
            var dimPnt = Cnt.Length;
            var mat = new double[dimPnt, dimPnt];
            var cnt = new double[dimPnt];
            var vec = new double[dimPnt];
            double rad;

            // tmp takes this simplex's nodes plus nodLst entries from index 0 through dimPnt -
            // Nod.Length: with 2 coordinates, 2 nodes and 5 candidates, one is added, giving 3
            // points.
            List<DNode> tmp = new List<DNode>( Nod );
            if ( nodLst != null )
                for ( var i = 0; i <= Math.Min( dimPnt - Nod.Length, nodLst.Count - 1 ); i++ ) tmp.Add( nodLst[i] );
            switch ( tmp.Count ) {
            case 0: //--- no nodes
                return null;
            case 1: //--- one node is sphere
                return new Sphere( Cnt, 0.0 );
            case 2: //--- two nodes this is the rest
                // Two points: center at the midpoint, radius half their distance; rows of the
                // normalized matrix from index 2 add points at that radius, none when there are 2
                // coordinates.
                rad = .5 * Vec.DistanceTo( tmp[0].Crd, tmp[1].Crd );
                vec = tmp[1].Crd.Minus( tmp[0].Crd, vec );
                cnt = tmp[0].Crd.Plus( vec.Multiply( .5 ), cnt );
                vec.CopyTo( mat );
                mat = mat.Normalize( tmp.Count - 1 );
                for ( var i = tmp.Count; i < dimPnt; i++ ) {
                    for ( var j = 0; j < dimPnt; j++ )
                        vec[j] = cnt[j] + mat[i, j] * rad;
                    double[] arr = null;
                    tmp.Add( new D2Node( vec.CopyTo( ref arr ) ) );
                }
                break;
            }
            // Three or more points, and the padded two-point set, go to
            // SimplexExtensions.FitSphere.
            return SimplexExtensions.FitSphere( tmp );
        }

        //--- public methods ---------//
        public double DistanceToSphere( Sphere sphere )
        {
            var dim = Cnt.Length;
            // More nodes than coordinates, such as a triangle in 2D, gives positive infinity;
            // otherwise the result is negative when the sphere center is closer than Rad.
            if ( Nod.Length > dim ) return Double.PositiveInfinity;
            return DistanceToPoint( sphere.Cnt ) - sphere.Rad;
        }

        public double DistanceToPoint( double[] pnt )
        {
            var dimPnt = Cnt.Length;
            var vec1 = new double[dimPnt];
            var vec2 = new double[dimPnt];
            var mat = new double[dimPnt, dimPnt];
            vec1 = Normal( ref vec1, mat );
            vec2 = pnt.Minus( Nod[0].Crd, vec2 );
            // Absolute component of pnt - Nod[0] along the vector Normal returns, so it measures
            // offset from the infinite line through the simplex, not from its end points.
            return Math.Abs( vec2.DotProduct( vec1 ) );
        }

        //-------- search for surface, neighbor, and back simplices ---------------//
        public D2Simplex FindSup( Back back, D2Domain dom, int supLvl, double[] nor, double orn = 0.0 )
        {
            var dim = Nod.Length - 1;
            var supDim = back.Smp.Length - 1;
            D2Simplex sup = null;
            switch ( dim ) {
            // For a point, dom.Smp is scanned from the end and the last-added simplex with a node
            // at the same position is returned; with no match dom.Smp[0] comes back, or null if
            // the list is empty.
            case 0:
                var pnt = Nod[0].Crd;
                for ( var i = dom.Smp.Count - 1; i >= 0; i-- ) {
                    sup = dom.Smp[i] as D2Simplex;
                    if ( sup.Nod.Any( n => pnt.Equal( n.Crd, 1.0e-12 ) ) ) return sup;
                }
                break;
            // For a segment, the first super simplex whose Cnt offset has a sign along nor
            // opposite to the sign of orn is chosen; with orn 0 only a zero projection matches,
            // and without a match the last one is returned.
            case 1:
                var vec = new double[supDim];
                foreach ( D2Simplex local_sup in Sup ) {
                    sup = local_sup;
                    vec = local_sup.Cnt.Minus(Cnt, vec);
                    if ( Math.Sign( vec.DotProduct( nor ) ) == -Math.Sign( orn ) ) break;
                }
                break;
            }
            return sup;
        }

        public double GetStretchRatio( int[][] edgSet )
        {
            // One edge gives 1; otherwise longest over shortest, e.g. lengths 1, 2 and 4 give 4,
            // with the shortest floored at 1e-16 against division by zero.
            if ( edgSet.Length == 1 ) return 1.0;
            double[] vec = new double[Cnt.Length];
            double maxSze = Double.MinValue;
            double minSze = Double.MaxValue;
            for ( var i = 0; i < edgSet.Length; i++ ) {
                var edg = edgSet[i];
                vec = Nod[edg[0]].Crd.Minus(Nod[edg[1]].Crd, vec );
                var sze = Math.Sqrt( vec.DotProduct( vec ) );
                maxSze = Math.Max( maxSze, sze );
                minSze = Math.Min( minSze, sze );
            }

            return maxSze / Math.Max(minSze, 1.0e-16);
        }

        public bool IsInternal( int totBndNod, int totOrgNod )
        {
            var x = int.MaxValue;
            // x is the smallest ID below totOrgNod, staying int.MaxValue (result true) if none;
            // IDs 5, 12, 30 with totOrgNod 20 and totBndNod 4 give x = 5, so true.
            for ( var i = 0; i < Nod.Length; i++ ) if ( Nod[i].ID < totOrgNod ) x = Math.Min( x, Nod[i].ID );
            return x > totBndNod;
        }
    }
}
