/*
 * Builds the conic-program rows, transform entries and cone registrations for one node's stress
 * cone, and does nothing unless the problem is 3D. Column offsets for the Q and F cones are read
 * from the ends of the cone lists in K. Constraint rows go into A and RA starting at AnumRow, and
 * stress-to-cone mappings go into T and RT. The first call, when posRef is empty, records its
 * columns in posRef and its negated coefficients in DRef, RRef and IRef. Later replace calls use
 * these to add one equality row per stress dof that ties their cone to that reference. Each 3D
 * call ends by registering a new Q cone of size three in K and in the node's NodCon and NodPos
 * lists.
 */
using System;
using System.Collections.Generic;
using Telmeza.Conic;
using Telmeza.Fem;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Localize;
using System.Linq;

namespace Telmeza.Transform
{
    public static partial class Transforms
    {

	    /// <summary>
	    /// AnumRow is advanced by the number of rows written, so the caller's next constraint
	    /// starts after them.
	    /// </summary>
	    public static void TransformConeMCM(Dictionary<ECone,Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, 
                double CcosPhi, double sinPhi, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA, Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, 
                Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, 
                Dictionary<ECone, Dictionary<EFEDof, double>> IRef, ref int AnumRow, int stsPos, 
                Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts, Dictionary<EFEDof, double> dofOfs = null)
	   {
            // An empty posRef means no reference cone exists yet, so this call becomes the
            // reference.
            bool fresh = posRef.Count == 0;
            var dwi = new Dictionary<EFEDof, Dictionary<int, double>>();
            var dwj = new Dictionary<EFEDof, Dictionary<int, double>>();
            var dri = new Dictionary<EFEDof, double>();
            var drj = new Dictionary<EFEDof, double>();
            if (prbSts == EDimensionality._3D)
            {
                int nqc = 3;
                // The next free Q column follows the last cone: with last Pos 6 and last Con 3,
                // lp1 is 9; with no cones it is 0.
                int lp1 = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                // With replace, one extra F column is reserved only when sinPhi is near zero.
                // Without replace, a fresh call reserves one column per stress dof, and later
                // calls reserve none.
                int nparp1 = replace ? (Math.Abs(sinPhi) < 0.01 ? 1 : 0) : (fresh ? dofSts.Count : 0);
                // When the call is neither replace nor fresh, lp2 points at the start of the last
                // F block, so that existing block is reused.
                int lp2 = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + ((replace || fresh) ? K[ECone.F].Con.Last() : 0) : 0;
                if (replace)
                {
                    // The coefficient lines below index s2U, s1V and s3W directly, so dofSts must
                    // contain those keys.
                    foreach (var dof in dofSts.Keys)
                    {
                        dwj[dof] = new Dictionary<int,double>();
                        dwi[dof] = new Dictionary<int,double>();
                    }

	                if (Math.Abs(sinPhi) > 0.01)
	                {
		                // Key 0, 1 or 2 selects the column within the three Q columns starting at
		                // lp1.
		                dwi[EFEDof.s2U][0] = -0.5 / sinPhi;
		                dwi[EFEDof.s1V][0] = -0.5 / sinPhi;
                        dwi[EFEDof.s2U][1] = 0.5;
                        dwi[EFEDof.s1V][1] = -0.5;
		                dwi[EFEDof.s3W][2] = 0.5;
                        drj[EFEDof.s2U] = -CcosPhi / sinPhi;
                        drj[EFEDof.s1V] = -CcosPhi / sinPhi;
                        if (dofOfs != null)
                        {
                            foreach (var dof in dofOfs.Keys)
                            {
                                // Offsets are divided by sinPhi in this branch, to match the
                                // scaling of the CcosPhi term.
                                drj[dof] = drj.ContainsKey(dof) ? drj[dof] - dofOfs[dof] / sinPhi : -dofOfs[dof] / sinPhi;
                            }
                        }
	                }
	                else
	                {
		                // Near sinPhi zero the s2U and s1V terms are moved onto the extra F column
		                // at lp2.
		                dwj[EFEDof.s2U][0] = .5; dwj[EFEDof.s1V][0] = .5;
                        dwi[EFEDof.s2U][1] = .5; dwi[EFEDof.s1V][1] = -.5;
                        dwi[EFEDof.s3W].Add(2, .5);
                        if (dofOfs != null)
                        {
                            foreach (var dof in dofOfs.Keys)
                            {
                                drj[dof] = drj.ContainsKey(dof) ? drj[dof] - dofOfs[dof] : -dofOfs[dof];
                            }
                        }
		                // This row links Q column lp1 and F column lp2: 1·Q + sinPhi·F =
		                // 2·CcosPhi.
		                A[ECone.Q].Add(1.0, AnumRow + 0, lp1, update: false);
		                A[ECone.F].Add(sinPhi, AnumRow + 0, lp2, update: false);
		                Vec.Add(RA, 2 * CcosPhi, AnumRow + 0, replace: true);
		                AnumRow++;
	                }

	                if (fresh)
	                {
		                // o3Phi is excluded from the F mapping.
		                foreach (EFEDof dof in dwj.Keys.Where(dof => (dof != EFEDof.o3Phi)))
		                {
			                T[ECone.F].Add(dwj[dof], stsPos + dofSts[dof], lp2, update: true);
			                if (DRef.ContainsKey(ECone.F))
			                {
				                DRef[ECone.F][dof] = new Dictionary<int, double>();
				                foreach (var key in dwj[dof].Keys)
					                DRef[ECone.F][dof][key] = -dwj[dof][key];
			                }
		                }

		                // The negated coefficients saved in DRef are what later calls subtract to
		                // equate their stresses with this reference cone.
		                foreach (EFEDof dof in dwi.Keys)
		                {
			                T[ECone.Q].Add(dwi[dof], stsPos + dofSts[dof], lp1, update: true);
			                if (DRef.ContainsKey(ECone.Q))
			                {
				                DRef[ECone.Q][dof] = new Dictionary<int, double>();
				                foreach (var key in dwi[dof].Keys)
					                DRef[ECone.Q][dof][key] = -dwi[dof][key];
			                }
		                }

		                // RT is written here, and drj is kept in RRef so later rows can subtract
		                // it.
		                foreach (EFEDof dof in drj.Keys)
			                Vec.Add(RT, drj[dof], stsPos + dofSts[dof], replace: true);
		                RRef[ECone.Q] = drj;
	                }
	                else
	                {
		                // One row is written per stress dof: this cone's expression minus the
		                // reference cone's expression at posRef columns, including the constant
		                // part.
		                foreach (EFEDof dof in dofSts.Keys)
		                {
			                if (dwj.ContainsKey(dof))
				                A[ECone.F].Add(dwj[dof], AnumRow, lp2, update: false);
			                if (dwi.ContainsKey(dof))
				                A[ECone.Q].Add(dwi[dof], AnumRow, lp1, update: false);
			                if (drj.ContainsKey(dof))
				                Vec.Add(RA, drj[dof], AnumRow, replace: true);
			                foreach (ECone key in DRef.Keys)
				                if (DRef[key].ContainsKey(dof))
					                A[key].Add(DRef[key][dof], AnumRow, posRef[key], update: false);
			                foreach (var key in RRef.Keys)
				                if (RRef[key].ContainsKey(dof))
					                Vec.Add(RA, -RRef[key][dof], AnumRow, replace: false);
			                AnumRow++;
		                }
	                }
                }
                else
                {
                    // Without replace, the Q cone takes coefficient 1.0 for its three components.
                    double[] dwk = Vec.Init(new double[nqc], 1.0);
                    foreach (var dof in dofSts.Keys)
                    {
                        dri[dof] = 1.0;
                    }
                    foreach (var dof in dofSts.Keys)
	                {
                        dwj[dof] = new Dictionary<int, double>();
                    }
		            dwj[EFEDof.s2U][0] = sinPhi; dwj[EFEDof.s1V][0] = sinPhi;
		            dwj[EFEDof.s2U][1] = -1.0;
		            dwj[EFEDof.s1V][1] = 1.0;
		            dwj[EFEDof.s3W][2] = -2.0;
		            Vec.Add(RA, 2 * CcosPhi, AnumRow + 0, replace: true);
                    if (dofOfs != null)
                    {
                        // This needs sxx and syy in dofOfs. Row 0 shifts by −(sxx+syy)·sinPhi and
                        // row 1 by −(sxx−syy).
                        Vec.Add(RA, -(dofOfs[EFEDof.sxx] + dofOfs[EFEDof.syy]) * sinPhi, AnumRow + 0, replace: false);
                        Vec.Add(RA, -(dofOfs[EFEDof.sxx] - dofOfs[EFEDof.syy]), AnumRow + 1, replace: true);
                    }

		            // Each stress dof uses its own F column at lp2 plus its dofSts offset.
		            foreach (EFEDof dof in dwj.Keys)
			            A[ECone.F].Add(dwj[dof], AnumRow, lp2 + dofSts[dof], 1e-16, -1, 1.0, update: false);
		            A[ECone.Q].Add(dwk, AnumRow, lp1, 0.0, 0, update: false);

                    if (fresh)
                    {
                        // On the fresh call each stress dof maps one-to-one to its F column, and
                        // IRef keeps −1 for later reference.
                        foreach (EFEDof dof in dri.Keys)
			                T[ECone.F].Add(dri[dof], stsPos + dofSts[dof], lp2 + dofSts[dof], update: true);
		                foreach (EFEDof dof in dri.Keys)
		                {
			                if (IRef.ContainsKey(ECone.F))
				                IRef[ECone.F][dof] = -dri[dof];
		                }
                    }
	                AnumRow += nqc;
                }

	            //map to conic work arrays
	            if (fresh)
	            {
		            // These are the columns later calls use for the DRef terms.
		            posRef[ECone.F] = lp2;
		            posRef[ECone.Q] = lp1;
	            }

	            // An F block is registered only when columns were reserved and the block is new,
	            // not a reused one.
	            if (nparp1 > 0 && (replace || fresh))
	            {
		            K[ECone.F].Con.Add(nparp1);
		            K[ECone.F].Pos.Add(lp2);
	            }

	            // A Q cone of size three is appended on every 3D call.
	            K[ECone.Q].Pos.Add(lp1); K[ECone.Q].Con.Add(nqc);

	            // NumCol only grows, so the matrices always span the columns just assigned.
	            A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, lp2 + nparp1);
	            A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, lp1 + nqc);

                // Lists are created on first use, and each call appends this node's cone size and
                // start column.
                if (!NodCon[nod].ContainsKey(ECone.Q)) NodCon[nod][ECone.Q] = new List<int>();
                if (!NodPos[nod].ContainsKey(ECone.Q)) NodPos[nod][ECone.Q] = new List<int>();
                NodCon[nod][ECone.Q].Add(nqc);
                NodPos[nod][ECone.Q].Add(lp1);
	        }

        }

    }
}
