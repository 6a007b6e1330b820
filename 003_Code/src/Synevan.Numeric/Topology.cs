using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Synevan.Numeric
////////////////////////////////////////////////////////////////////////////////////
{
	public static class Topology
////////////////////////////////////////////////////////////////////////////////////
	{
 		/// <summary>
		/// Generate kod vector fir the simplicial dimensions
		/// </summary>
		public static void GetLayerFixedByKodSmp( int n, int kod,  ref int lvl, ref int[] indFxd ) 
		{
			lvl = GetLevel( kod, n );

			// A caller's array is reused only when its length already matches the level.
			if ( indFxd == null || indFxd.Length != lvl )
			{
				indFxd = new int[lvl];
			}

			// idx maps positions in the reduced index set back to the original indices 0..n, and
			// it is rewritten after each level.
			var idx = new int[n+1];
            for ( int i = 0; i < n+1; i++ )
            {
                idx[i] = i;
            }

			int[] sdx = null;

			for ( int lev = 0; lev < lvl; lev++ )
			{
				var dirs = Comb.GetSmpSets( n - lev, 1 );
				// Digits are read from the most significant one. For kod 21 at lvl 2, level 0 uses
				// digit 2 (ind 1) and level 1 uses digit 1 (ind 0). Each digit must lie in
				// 1..dirs.Length.
				int ind = ( kod / (int)Math.Pow( 10, lvl - 1 - lev ) ) % 10 - 1;
				sdx = Calc.ExcludeIndex( dirs[ind], n + 1 - lev, ref sdx );

				// The first excluded entry, mapped through idx, is the original index fixed at
				// this level.
				indFxd[lev] = idx[ sdx[0] ];

                for ( int i = 0; i < n - lev; i++ )
                {
                    idx[ i ] = idx[ dirs[ ind ][ i ] ];
                }
			}
		}
		/// <summary>
		/// Generate kod vector fir the simplicial dimensions
		/// </summary>
		public static void GetLayerKodByFixedSmp( int n, ref int kod,  ref int lvl, int[] indFxd ) 
		{
			kod = 0;
			lvl = indFxd.Length;

			// An empty indFxd gives kod 0, which GetLevel maps back to level 0.
			if ( lvl == 0 )
			{
				return;
			}

			var idx = new int[n+1];
            for ( int i = 0; i < n+1; i++ )
            {
                idx[i] = i;
            }

			int[] sdx = null;

			for ( int lev = 0; lev < lvl; lev++ )
			{
				var dirs = Comb.GetSmpSets( n - lev, 1 );

				for ( int ind = 0; ind < dirs.Length; ind++ )
				{
					sdx = Calc.ExcludeIndex( dirs[ind], n + 1 - lev, ref sdx );
	
					if ( idx[ sdx[0] ] == indFxd[ lev ] )
					{
						// Digits are appended most significant first, the inverse of
						// GetLayerFixedByKodSmp, so ind 1 then ind 0 gives kod 21. A level with no
						// match adds no digit and leaves idx unchanged.
						kod = ( 10 ) * kod + ind + 1;

						for ( int i = 0; i < n - lev; i++ )
						{
							idx[ i ] = idx[ dirs[ ind ][ i ] ];

						}
						break;
					}
				}
			}
		}
		/// <summary>
		/// Calculate Level from kod
		/// lvl == 0 ==> kod = 0;
		/// lvl == 1 ==> kod = {1,2,..,n+1 }, 1 , where n - dimensionality of problem;
		/// lvl == 2 ==> kod = { 21, 22, ..., 2n }, 2;
		/// lvl == k ==> kod = { k1, k2, ..., kn }, k = 1 ... n-1;
		/// for the second {}: 21 = EncodeKod( {1,2}, 2, 0 );
		/// OR by groups:
		/// { k1, k2, ..., kn }, where n = sum( gr[i] ), i = 0..nc ( number of combination level )
		/// OR:
		/// kod = n-1*(... +k2)*10 + k1 and kod % 10 = k1; (k2 = (int)( kod % ( 10^(1-1) ) ) / 10^0 ), kod % 100 = k2; (k3 = (int)( kod % ( 10^(2-1) ) ) / 10^1 ); k4 = 1, 100, 1000, 1e5, 1e6; kod % 1000 = (n-1)*100 + k2*10 + k1
		/// assume : n = 10; k0 = 1,2,3,4,5: kod = 412(4125); kod / 10 = 4125 % 100 = k1 = 2; kod / 100 = 412 = 412 % 10 = k2 = 4; 412 / 10 = 41 = 41 % 10 = k3 = 1;
		/// Get Level
		/// </summary>
		public static int GetLevel( this int kod, int n )
		{
			// Counts the decimal digits of |kod|, capped at n - 1. kod 0 gives 0, kod 412 with n =
			// 10 gives 3, and kod 412 with n = 3 gives 2.
			int lev = 0;

			for ( int k = 0; k < n-1; k++ )
			{
				int k_ = (int)Math.Pow( 10, k );

				if ( Math.Abs( kod ) < k_ )
				{
					break;
				}

				lev++;
			}

			return lev;
		}
		/// <summary>
		/// Laplace smoothing of 1) double 2) double[] 3) double[,] node values
		/// </summary>
		public static void SmoothLaplace( this Dictionary<int,List<int>> nodes, int nodStr, int smhItr, double smhFct,
			Dictionary<int, double> scl = null, Dictionary<int, double[]> vec = null, Dictionary<int, double[,]> mtx = null,
			Dictionary<int,bool> smhDic = null )
        {

			// Node keys must run 0..Count-1. Buffer widths come from entry 0 of vec and mtx, so
			// every entry must have those sizes. Nodes below nodStr keep their values but still
			// act as neighbours. smhDic, when given, needs an entry for every node from nodStr on.
			int nodNum = nodes.Count;

			var s = ( scl != null ) ? new double [ nodNum ] : null;
			var v = ( vec != null ) ? new double [ nodNum, vec[0].Length ] : null;
			var m = ( mtx != null ) ? new double [ nodNum, mtx[0].GetLength(0), mtx[0].GetLength(1)  ] : null;

			// All averages are built from the previous iteration's values before any node is
			// overwritten, so the result does not depend on node order.
			for ( int itr = 0; itr < smhItr; itr++ )
            {
				for ( int nod = nodStr; nod < nodNum; nod++ )
                {
					if ( smhDic == null || smhDic[nod] )
					{
						if ( scl != null ) { s[nod] = 0.0; }
						if ( vec != null ) { for ( int ind = 0; ind < v.GetLength(1); ind++) { v[nod, ind] = 0.0; } } 
						if ( mtx != null ) { for ( int ind1 = 0; ind1 < m.GetLength(1); ind1++ ) { for ( int ind2 = 0; ind2 < m.GetLength(2); ind2++ ) { m[nod, ind1, ind2] = 0.0; } } } 
					}
				}
				for ( int nod = nodStr; nod < nodNum; nod++ )
				{
					if ( smhDic == null || smhDic[nod] )
					{
						// A node with an empty neighbour list keeps a zero average, so its value
						// is blended toward zero.
						int num = nodes[nod].Count; var ffs = 1.0/num;
						for ( int nI = 0; nI < num; nI++ )
						{
							var dI = nodes[nod][nI];
							if ( scl != null ) { s[nod] = s[nod] + ffs*scl[dI]; }
							if ( vec != null ) { for ( int ind = 0; ind < v.GetLength(1); ind++) { v[nod, ind] = v[nod, ind] + ffs*vec[dI][ind]; } } 
							if ( mtx != null ) { for ( int ind1 = 0; ind1 < m.GetLength(1); ind1++ ) { for ( int ind2 = 0; ind2 < m.GetLength(2); ind2++ ) { m[nod, ind1, ind2] = m[nod, ind1, ind2] + ffs*mtx[dI][ind1, ind2]; } } } 
						}
					}
				}
				for ( int nod = nodStr; nod < nodNum; nod++ )
				{
					if ( smhDic == null || smhDic[nod] )
					{
						// smhFct 0 leaves values unchanged and 1 replaces them with the average. A
						// value of 4 with neighbours 0 and 2 and smhFct 0.5 becomes 0.5*4 + 0.5*1
						// = 2.5.
						if ( scl != null ) { scl[nod] = (1.0 - smhFct)*scl[nod] + smhFct*s[nod]; }
						if ( vec != null ) { for ( int ind = 0; ind < v.GetLength(1); ind++) { vec[nod][ind] = (1.0 - smhFct)*vec[nod][ind] + smhFct*v[nod, ind]; } } 
						if ( mtx != null ) { for ( int ind1 = 0; ind1 < m.GetLength(1); ind1++ ) { for ( int ind2 = 0; ind2 < m.GetLength(2); ind2++ ) { mtx[nod][ind1, ind2] = (1.0 - smhFct)*mtx[nod][ind1, ind2] + smhFct*m[nod, ind1, ind2]; } } } 
					}
				}
			}
		}
		/// <summary>
		/// Generate index pair table: diagonal pairs first, then pairs by increasing offset
		/// </summary>
        public static int[,] SetDfm( int n)
        {
            // There are n(n-1)/2 + n = n(n+1)/2 rows, all of them filled. For n = 3 the rows are
            // (0,0), (1,1), (2,2), (0,1), (1,2), (0,2).
            var dfm = Dense.Init( new int[n * (n - 1)/ 2 + n, 2], -1);

            for ( int i = 0; i < n; i++ )
            {
                dfm[i, 0] = dfm[i, 1] = i;
            }

            int s = n;

            for ( int d = 1; d < n; d++ )
            {
                for ( int f = 0; f < n - d; f++ )
                {
                    dfm[s, 0] = f;
                    dfm[s++, 1] = f + d;
                }
            }

            return dfm;
        }
		/// <summary>
		/// Get convex hull of point set Candidate
		/// </summary>
		public static Dictionary<int,double[]> ConvexHull( this List<double[]> Candidates, HashSet<int> HulIdx, Box treBox, string parName )
		{
			if ( Candidates == null || Candidates.Count == 0 )
			{
				return null;
			}

			var N = Candidates[0].Length;
			var shp = new Dictionary<int,int>();
            var lis = new Dictionary<int,double[]>();

            var drc = new Dictionary<int,double[]>();
			drc[0] = Vec.Init( new double[N], double.MinValue );
			drc[1] = Vec.Init( new double[N], double.MinValue );
			drc[2] = Vec.Init( new double[N], double.MaxValue );
			drc[3] = Vec.Init( new double[N], double.MaxValue );

			for ( int idx = 0; idx < Candidates.Count; idx++ )
			{
				var dta = Candidates[idx];
				// treBox is widened, not reset, so it keeps any extent it had before the call, and
				// the zero-area test applies to that union.
				treBox.Union( dta );

				// Strict comparisons keep the first index among ties. Only coordinates 0 and 1 are
				// used, so the hull is planar even for longer arrays.
				if ( dta[0] > drc[0][0] ) { drc[0] = dta; shp[0] = idx; }
				if ( dta[1] > drc[1][1] ) { drc[1] = dta; shp[1] = idx; }
				if ( dta[0] < drc[2][0] ) { drc[2] = dta; shp[2] = idx; }
				if ( dta[1] < drc[3][1] ) { drc[3] = dta; shp[3] = idx; }
			}

			if ( treBox.Height < 1e-16 || treBox.Width < 1e-16 )
			{
				throw new ArgumentException( " Point set for " + (( parName != null ) ? parName : "") + " covers ZERO area - all points are positioned on line" );
			}

			// Extreme points enter HulIdx before the walks, so no quarter picks them as
			// intermediate points. Each quarter stops when no candidate remains, and the next
			// quarter appends its own starting extreme.
			foreach ( var s in shp.Values )
			{
				HulIdx.Add( s );
			}

			// The four quarters run counter-clockwise: max x to max y, max y to min x, min x to
			// min y, then min y back to max x. The keys 0, 1, 2 ... of lis follow that order.
			int n = 0;
            var k1 = new double[N];
			int p = -1;

			{
				var thi = drc[0];
                var bot = drc[1];
				var now = thi;

                // ContainsValue and != compare array references, so equal coordinates held in
                // separate arrays count as separate points.
                if ( !lis.ContainsValue( thi ) ) { lis[n++] = thi; }

				while ( now != bot )
				{
					double maxSin = double.MaxValue;
					double maxLen = double.MaxValue;
					p = -1;

					for ( int i = 0; i < Candidates.Count; i++ )
                    {
                        var dta = Candidates[i];

						// Candidates must lie in this quarter's band, with 1e-8 tolerance: at or
						// right of bot, at or above thi, not right of the current point, and not
						// below it.
						if ( !HulIdx.Contains(i) && dta != now && dta[0] - bot[0] > -1e-8 && dta[1] - thi[1] > -1e-8 && dta[0] - now[0] < 1e-8 && dta[1] - now[1] > -1e-8 )
						{
							k1 = Vec.Minus( dta, now, k1 );

							var asin = ( (Vector)k1.ToPoint() ).DirAngle();
							var alen = Calc.DotProduct( k1, k1 );

							// maxSin holds the smallest angle so far. Angles equal within 1e-8 go
							// to the shorter step, so collinear points are taken nearest first.
							if ( asin - maxSin < 1e-8 && ( Math.Abs(asin-maxSin) < 1e-8 ? alen < maxLen : true ) )
							{
								maxSin = asin;
								maxLen = alen;
								// The slot lis[n] is provisional here. It is committed only when n
								// advances after the scan has picked a point.
								lis[n] = dta;
								p = i;
							}
						}
					}

					if ( p != -1 && now != bot )
					{
						now = lis[n++];
						HulIdx.Add( p );
					}
					else
					{
						break;
					}
				}
			}

			{
				var thi = drc[1];
                var bot = drc[2];
				var now = thi;

                if ( !lis.ContainsValue( thi ) ) { lis[n++] = thi; }

				while ( now != bot )
				{
					double maxSin = double.MaxValue;
					double maxLen = double.MaxValue;
					p = -1;

					for ( int i = 0; i < Candidates.Count; i++ )
					{
						var dta = Candidates[i];

						if ( !HulIdx.Contains(i) && dta != now && dta[1] - bot[1] > -1e-8 && dta[0] - thi[0] < 1e-8 && dta[0] - now[0] < 1e-8 && dta[1] - now[1] < 1e-8 )
						{
							k1 = Vec.Minus( dta, now, k1 );

							var asin = ( (Vector)k1.ToPoint() ).DirAngle();
							var alen = Calc.DotProduct( k1, k1 );

							if ( asin - maxSin < 1e-8 && ( Math.Abs(asin-maxSin) < 1e-8 ? alen < maxLen : true ) )
							{
								maxSin = asin;
								maxLen = alen;
								lis[n] = dta;
								p = i;
							}
						}
					}

					if ( p != -1 && now != bot )
					{
						now = lis[n++];
						HulIdx.Add( p );
					}
					else
					{
						break;
					}
				}
			}

			{
				var thi = drc[2];
                var bot = drc[3];
				var now = thi;

                if ( !lis.ContainsValue( thi ) ) { lis[n++] = thi; }

				while ( now != bot )
				{
					double maxSin = double.MaxValue;
					double maxLen = double.MaxValue;
					p = -1;

					for ( int i = 0; i < Candidates.Count; i++ )
					{
						var dta = Candidates[i];

						if ( !HulIdx.Contains(i) && dta != now && dta[0] - bot[0] < 1e-8 && dta[1] - thi[1] < 1e-8 && dta[0] - now[0] > -1e-8 && dta[1] - now[1] < 1e-8 )
						{
							k1 = Vec.Minus( dta, now, k1 );

							var asin = ( (Vector)k1.ToPoint() ).DirAngle();
							// On the lower quarters a step with k1[1] >= 0 gets a full turn added.
							// This puts it behind downward steps in the smallest-angle choice.
							if ( k1[1] >= 0 ) { asin += 2.0 * Math.PI; }
							var alen = Calc.DotProduct( k1, k1 );

							if ( asin - maxSin < 1e-8 && ( Math.Abs(asin-maxSin) < 1e-8 ? alen < maxLen : true ) )
							{
								maxSin = asin;
								maxLen = alen;
								lis[n] = dta;
								p = i;
							}
						}
					}

					if ( p != -1 && now != bot )
					{
						now = lis[n++];
						HulIdx.Add( p );
					}
					else
					{
						break;
					}
				}
			}

			{
				var thi = drc[3];
                var bot = drc[0];
				var now = thi;

                if ( !lis.ContainsValue( thi ) ) { lis[n++] = thi; }

				while ( now != bot )
				{
					double maxSin = double.MaxValue;
					double maxLen = double.MaxValue;
					p = -1;

					for ( int i = 0; i < Candidates.Count; i++ )
					{
						var dta = Candidates[i];

						if ( !HulIdx.Contains(i) && dta != now && dta[1] - bot[1] < 1e-8 && dta[0] - thi[0] > -1e-8 && dta[0] - now[0] > -1e-8 && dta[1] - now[1] > -1e-8 )
						{
							k1 = Vec.Minus( dta, now, k1 );

							var asin = ( (Vector)k1.ToPoint() ).DirAngle();
							if ( k1[1] >= 0 ) { asin += 2.0 * Math.PI; }
							var alen = Calc.DotProduct( k1, k1 );

							if ( asin - maxSin < 1e-8 && ( Math.Abs(asin-maxSin) < 1e-8 ? alen < maxLen : true ) )
							{
								maxSin = asin;
								maxLen = alen;
								lis[n] = dta;
								p = i;
							}
						}
					}

					if ( p != -1 && now != bot )
					{
						now = lis[n++];
						HulIdx.Add( p );
					}
					else
					{
						break;
					}
				}
			}
			return lis;
        }
	} // end of static public class topology
 
	/// <summary>
	/// Spatial tree over TreeObject instances; every object carries its bounding box - obj.Box.
	/// A tree node has a Box and an object collection Obj. Every tree node is either an end node or has sub-nodes Chl.
	/// </summary>
	// obj - object; box - bounding box of obj; chl - children; tre - tree; cel - cell size; obj - contained objects' indices; idx - tree sorted index; numChl - number of children created with spliting a parent
	[CLSCompliant(true)]
	public class Tree
////////////////////////////////////////////////////////////////////////////////////
	{
		public Box Box;
		public int NumDim; // number of dim
		public int Nmb { get; set; } // number of the current tree node
		public int Idx { get; set; } // tree sorted index
		public int NumCel, NumChl;
		public HashSet<TreeObject> Obj { get; set; } 
		private List<Tree> Chl;
		private Tree Prn;
		public Tree( int numDim, Box box = null )
		{
			Obj = new HashSet<TreeObject>();
			Box = box ?? new Box( numDim );
		}

		// make Tree out of TreeObject - simplices ( container for TreeObject objects )
		public static Tree MakeTree( IEnumerable<TreeObject> list, int numDim, int numCel, int numChl, Box box )
		{
			var tre = new Tree( numDim, box ) { Box = box };

			foreach ( var obj in list )
			{
				tre.AddObject( obj, numDim, ref numCel, numChl );
			}

			// NumCel records the capacity as grown by splits during insertion.
			tre.NumDim = numDim;
			tre.NumCel = numCel;
			tre.NumChl = numChl;

			return tre;
		}

		// recursively increases the size of the tree by adding children trees, re-distributing the simplices on a leveled manner
		public void AddObject( TreeObject obj, int numDim, ref int numCel, int numChl )
		{
			var idx = Idx;
			// Idx doubles as state. -1 marks a split node whose objects live in Chl, and zero or
			// more is the object count of a leaf. An object overlapping several children is stored
			// in each of them.
			if ( idx < 0 ) // tree is split so add an object to all children who overlap with it
			{
				foreach ( var chl in Chl )
				{
					if ( chl.Box.Overlaps( obj.Box ) )
					{
						chl.AddObject( obj, numDim, ref numCel, numChl );
					}
				}
			}

			// root of the tree - go deeper or assign objects in a pile obj
			if ( idx >= 0 )
			{
				if ( idx < numCel )
				{
					Obj.Add( obj );
					Idx++;
					
					obj.Tre.Add( this );
				}
				else
				{
					Split( numDim, ref numCel, numChl ); // degrade this node to the tree node
					// Split has set Idx to -1, so this call routes the object to the overlapping
					// children.
					AddObject( obj, numDim, ref numCel, numChl ); // make a recursive call to this event - by now the node is bearing the characteristics of the tree node, so it will be added to one of the sub-nodes
				}
			}
		}
		// split trees and sort out attached objects over newly formed tree children
		private void Split( int numDim, ref int numCel, int numChl )
		{
			var vec = Vec.Multiply( Box.DiagVec, 0.5 );

			Chl = new List<Tree>();

			// create heap of empty trees and assign links to these tree children in the parent tree
			for ( int k = 0; k < numChl; k++ )
			{
				var chl = new Tree( numDim, null );
				Chl.Add( chl );
				chl.Prn = this;

				// The bits of k pick a half along each axis, and bit i set means the upper half on
				// axis i. For numDim = 2, k = 3 gives the upper-right quarter. With numChl =
				// 2^numDim the children tile the parent box.
				int b = k;
				for ( int i = numDim - 1; i >= 0; i-- )
				{
					int axs = (int) Math.Pow( 2.0, i );

					int bxs = b / axs; b -= bxs * axs;
					chl.Box.Bot[i] = Box.Bot[i] + vec[i] * bxs;
					chl.Box.Top[i] = chl.Box.Bot[i] + vec[i];
				}
			}

			// transfer objects from the node to its children
			int maxIdx = 0;
			foreach ( var obj in Obj )
			{
				// The object drops this node from its Tre here and gains each child leaf that
				// takes it.
				obj.Tre.Remove( this );
				foreach ( var chl in Chl )
				{
					if ( chl.Box.Overlaps( obj.Box ) )
					{
						chl.AddObject( obj, numDim, ref numCel, numChl );

						maxIdx = Math.Max( maxIdx, chl.Idx );
					}
				}
			}

			Obj.Clear();

			// When a child ends up exactly full after redistribution, the capacity shared by the
			// whole tree grows by numDim. The next object sent there then does not split it again
			// at once. Callers see the new value through the ref parameter.
			if ( maxIdx == numCel )
			{
				numCel += numDim;
			}

			Idx = -1;
		}
		// find all objects whose bounding boxes overlap with the parameter box region
		public void BoxSearch( HashSet<TreeObject> objSet, Box box )
		{
            var idx = Idx;
			if ( idx < 0 ) // tree is split
			{
				foreach ( var chl in Chl ) // loop over children of split tree
				{
					if ( chl.Box.Overlaps( box ) ) // test to see which child overlaps
					{
						chl.BoxSearch( objSet, box ); // now recursively search only in the overlapping ones
					}
				}
			}
			else if ( idx > 0 )
			{
				foreach ( var obj in Obj )
				{
					// An object stored in several leaves is added only once.
					if ( !objSet.Contains( obj ) && obj.Box.Overlaps( box ) )
					{
						objSet.Add( obj );
					}
				}
			}
		}
		// whose box boundaries contain the 3d point
		public void PointSearch( HashSet<TreeObject> objSet, HashSet<TreeObject> resSet, double[] pnt )
		{
			int idx = Idx;
			if ( idx < 0 ) // tree is split
			{
				foreach ( var chl in Chl ) // loop over children of split tree
				{
					if ( chl.Box.Contains( pnt ) )
					{
						chl.PointSearch( objSet, resSet, pnt );
					}

					// objSet is shared across the recursion, so the first child that yields a
					// containing object ends the search.
					if ( objSet.Count > 0 )
					{
						return;
					}
				}

				// When nothing was found, every child is searched regardless of its box, so resSet
				// collects fallback candidates.
				if ( resSet.Count == 0 )
				{
					foreach ( var chl in Chl ) // loop over children of split tree
					{
						chl.PointSearch( objSet, resSet, pnt );
					}
				}
			}
			else if ( idx > 0 )
			{
				foreach ( var obj in Obj )
				{
					( obj.Box.Contains( pnt ) ? objSet : resSet ).Add( obj );
				}
			}
		}

        public TreeSimplex FindSimplex( double[] pntCrd, ref double[] smpShp, List<double[]> allCrd, ref double dst, TreeSimplex refSmp = null, double[] refCrd = null  )
        {
			var dim = pntCrd.Length;
			var objSet = new HashSet<TreeObject>();
			var resSet = new HashSet<TreeObject>();

			// refCrd, when given, locates the candidates, while pntCrd is still passed on to
			// Search. Containing objects are preferred, with resSet as fallback. The result is
			// null when nothing is found or the first object is not a TreeSimplex.
			PointSearch( objSet, resSet, refCrd ?? pntCrd );

            TreeSimplex smp = ( ( objSet.Count > 0 ) ? objSet.First() : ( (resSet.Count > 0) ? resSet.First() : null ) ) as TreeSimplex;

			if ( smp != null )
			{
				// smpShp is sized to the node count of the first candidate.
				smpShp = new double[smp.Nod.Length];

				if ( objSet.Count > 0 )
				{
					return objSet.Search( smpShp, refCrd, pntCrd, allCrd, ref dst, resSet );
				}
				else
				{
					return resSet.Search( smpShp, refCrd, pntCrd, allCrd, ref dst ); 
				}
            }
            else
            {
                return null;
            }
        }
        public TreeSimplex FindSimplex( double[] pntCrd, ref double[] smpShp, Dictionary<int,double[]> allCrd, ref double dst, TreeSimplex refSmp = null, double[] refCrd = null )
        {
			var dim = pntCrd.Length;
			var objSet = new HashSet<TreeObject>();
			var resSet = new HashSet<TreeObject>();

			PointSearch( objSet, resSet, refCrd ?? pntCrd );

            TreeSimplex smp = ( ( objSet.Count > 0 ) ? objSet.First() : ( (resSet.Count > 0) ? resSet.First() : null ) ) as TreeSimplex;

			if ( smp != null )
			{
				smpShp = new double[smp.Nod.Length];

				if ( objSet.Count > 0 )
				{
					return objSet.Search( smpShp, refCrd, pntCrd, allCrd, ref dst, resSet );
				}
				else
				{
					return resSet.Search( smpShp, refCrd, pntCrd, allCrd, ref dst );
				}
            }
            else
            {
                return null;
            }
        }
        public TreeSimplex FindSimplex( double[] pntCrd, ref double[] smpShp, Point[] allPnt, ref double dst, TreeSimplex refSmp = null, double[] refCrd = null )
        {
			var dim = pntCrd.Length;
			if ( smpShp == null ) 
            {
                smpShp = new double [ dim + 1 ];
            }

			var objSet = new HashSet<TreeObject>();
			var resSet = new HashSet<TreeObject>();

			PointSearch( objSet, resSet, refCrd ?? pntCrd );

            TreeSimplex smp = ( ( objSet.Count > 0 ) ? objSet.First() : ( (resSet.Count > 0) ? resSet.First() : null ) ) as TreeSimplex;

			if ( smp != null )
			{
				smpShp = new double[smp.Nod.Length];

				if ( objSet.Count > 0 )
				{
					return objSet.Search( smpShp, refCrd, pntCrd, allPnt, ref dst, resSet );
				}
				else
				{
					return resSet.Search( smpShp, refCrd, pntCrd, allPnt, ref dst ); 
				}
            }
            else
            {
                return null;
            }
        }
		public Tree Scale( double sclFct )
        {
            // Only node boxes are scaled, and the boxes of stored objects stay as they are.
            Box.Scale( sclFct );

            if ( Chl != null )
            {
                foreach ( var tre in Chl )
                {
                    tre.Scale( sclFct );
                }
            }

            return this;
        }


	}
////////////////////////////////////////////////////////////////////////////////////
	public abstract class TreeObject
////////////////////////////////////////////////////////////////////////////////////
	{
		/// <summary>
		/// Leaves currently holding this object, kept in step by AddObject and Split.
		/// </summary>
		public HashSet<Tree> Tre { get; set; }
		public Box Box { get; set; }
        protected TreeObject()
        {
             Tre = new HashSet<Tree>();
        }
	}
////////////////////////////////////////////////////////////////////////////////////
}
