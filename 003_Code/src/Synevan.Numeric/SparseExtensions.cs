/*
 * Multiplies a row vector by a sparse matrix stored as row-compressed arrays, over a chosen row
 * range, returning a vector of length NumCol. Each Parallel.For worker sums into its own zeroed
 * partial vector, and the final delegate adds those partials into res.
 */
using System;
using System.Threading.Tasks;

namespace Synevan.Numeric
////////////////////////////////////////////////////////////////////////////////////
{
	public static class SparseExtensions
////////////////////////////////////////////////////////////////////////////////////
	{
		public static double[] MultM( this double [] v, Sparse A,  double[] res = null, int str = 0, int stp = -1 )
		{
			if ( v == null || A == null || A.IsEmpty )
			{
				return null;
			}

			object locker = new object();

			int str_ = ( str != 0 ) ? str : 0;
			// v holds one entry per row in [str_, stp_), so v[0] pairs with row str_; str=2, stp=5
			// needs length 3.
			int stp_ = ( stp != -1 ) ? stp : A.NumRow;

			if (v.Length != (stp_ - str_))
			{
				throw new ArrayTypeMismatchException( "Matrix and Vector are not complient in MultM (v x M)" );
			}

			if ( res == null )
			{
				res = new double[ A.NumCol ];
			}

			// A supplied res is zeroed first, so its earlier contents are discarded.
			Vec.Init( res, 0.0 );

			Parallel.For<double[]>( str_, stp_, () => { return Vec.Init( new double[ A.NumCol ], 0.0 ); },

				( i, state, ra ) =>
				{
					// Idr[i] to Idr[i+1] bounds row i's stored entries.
					for ( int k = A.Idr[i]; k < A.Idr[i+1]; k++ )
					{
						int l = A.Col[k];
						ra[l] += A.Cmp[k] * v[i - str_];
					}

					return ra;
				},

				( ra ) =>
				{
					// Workers can finish at the same time, so adds into the shared res are
					// serialized.
					lock ( locker )
					{
						for ( int i = 0; i < A.NumCol; i++ )
						{
							res[i] += ra[i];
						}
					}
				} );

			return res;
		}


	} // end of static public class SparseExtensions
////////////////////////////////////////////////////////////////////////////////////
} // end of namespace Synevan.Numeric
////////////////////////////////////////////////////////////////////////////////////
