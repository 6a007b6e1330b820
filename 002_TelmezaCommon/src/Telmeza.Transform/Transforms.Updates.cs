/*
 * Each method adds coefficients to the row-keyed dictionary RA and advances the shared counter
 * AnumRow, which the caller passes by ref so consecutive calls fill consecutive row blocks. When
 * posRef is empty, no cone has been set up yet: UpdateConeGT, UpdateHHM and UpdateShiftedCone then
 * write offsets into RT at stsPos plus each dof's dofSts index, store those offsets in RRef, and
 * mark posRef. Later calls with the same dictionaries subtract the stored RRef values in their
 * rows. The replace flag switches between a compact layout and a "status" layout that reserves
 * more rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeza.Mesh;
using Synevan.Numeric;
using Telmeza.Conic;
using Synevan.Data;
using Telmeza.Fem;
using Synevan.Shapes;


namespace Telmeza.Transform
{
    public static partial class Transforms
    {
        #region "GT"

        public static void UpdateConeGT(Dictionary<ECone, Cone> K, int prbDim, bool replace,
            EDimensionality prbSts, FENode nod, double k, double alpha,
            Dictionary<int, double> RA, Dictionary<int, double> RT,
            Dictionary<ECone, Dictionary<EFEDof, double>> RRef,
            ref int AnumRow, int stsPos,
            Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts, List<EFEDof> dofLst,
            Dictionary<EFEDof, double> dofOfs = null)
        {
            // posRef is filled at the end of this method, so a second call with the same posRef
            // takes the cone branches.
            bool noCone = posRef.Count == 0;
            // dofOfsN starts empty and each dofOfs key is visited once, so every entry becomes
            // -dofOfs[dof]; for example {Tex: 0.5} becomes {Tex: -0.5}.
            Dictionary<EFEDof, double> dofOfsN = new Dictionary<EFEDof, double>();

            int numSts = dofSts.Count;
            switch (prbSts)
            {
                case EDimensionality.Dim1:
                case EDimensionality.Dim2:
                case EDimensionality.Dim2_5:
                    // With k = 1 and alpha = 0.5: khat = 2, so the Rq row gets 2/2.5 = 0.8, the Rf
                    // row gets 2/2 = 1.0 and the Rr row gets 2.
                    double khat = 2 * k;
                    double alphaq = 2 + alpha;
                    double alphaf = 1 + 2 * alpha;
                    if (replace)
                    {
                        if (dofOfs != null) foreach (EFEDof dof in dofOfs.Keys) dofOfsN[dof] = 
                            dofOfsN.ContainsKey(dof)?dofOfsN[dof] - dofOfs[dof]: -dofOfs[dof];
                        //Rq
                        if (!dofLst.Contains(EFEDof.Sed)) Vec.Add(RA, khat / alphaq, AnumRow, 0);
                        // The row advances even when Sed suppresses the value, so the row layout
                        // is the same with or without Sed.
                        AnumRow += 1;
                        if (noCone)
                        {
                            // Every key of dofOfs must exist in dofSts, or the index lookup
                            // throws. The negated offsets are kept as the Q reference for later
                            // calls.
                            foreach (EFEDof dof in dofOfsN.Keys) Vec.Add(RT, dofOfsN[dof], stsPos + dofSts[dof], 0);
                            RRef[ECone.Q] = dofOfsN;
                        }
                        else
                        {
                            // One row per non-Sed dof, each subtracting every stored reference
                            // offset for that dof, taken over all cones in RRef.
                            foreach (EFEDof dof in dofLst.Where(d => d != EFEDof.Sed))
                            {
                                foreach (ECone cone in RRef.Keys)
                                    if (RRef[cone].ContainsKey(dof)) Vec.Add(RA, -RRef[cone][dof], AnumRow, 0, false);
                                AnumRow += 1;
                            }
                        }
                        //Rf - Rt
                        if (!dofLst.Contains(EFEDof.Sed)) Vec.Add(RA, khat / alphaf, AnumRow, 0);
                        AnumRow += 1;
                        //Rd
                        foreach (EFEDof dof in dofLst.Where(d => d != EFEDof.Tez && d != EFEDof.Sed)) AnumRow += 1;
                        //Rr
                        if (!dofLst.Contains(EFEDof.Sed)) Vec.Add(RA, khat, AnumRow, 0);
                        AnumRow += 1;
                        // Rows are reserved but nothing is written. With dofLst {Tex, Tey, Tez},
                        // replace uses 1+3+1+2+1+2 = 10 rows when a cone exists and 7 when none
                        // does.
                        foreach (EFEDof dof in dofLst.Where(d => d != EFEDof.Tez && d != EFEDof.Sed)) AnumRow += 1;
                    }
                    else
                    { //Status only
                        // The status layout uses three blocks of three rows, nine rows in all, and
                        // writes only at the first row of each block.
                        int rcnt = 3;
                        Dictionary<EFEDof, double> dofOfsS = new Dictionary<EFEDof, double>();
                        if(dofOfs!=null)foreach (EFEDof dof in dofOfs.Keys) dofOfsS[dof] = 
                             dofOfsS.ContainsKey(dof)? dofOfsS[dof] - dofOfs[dof] : -dofOfs[dof];
                        if (!dofLst.Contains(EFEDof.Sed)) Vec.Add(RA, khat / alphaq, AnumRow, 0);
                        if (noCone)
                        {
                            foreach (EFEDof dof in dofOfsS.Keys) Vec.Add(RT, dofOfsS[dof], stsPos + dofSts[dof], 0);
                            // Unlike the replace branch, the status offsets are stored under
                            // ECone.F.
                            RRef[ECone.F] = dofOfsS;
                        }
                        AnumRow += rcnt;
                        if (!dofLst.Contains(EFEDof.Sed)) Vec.Add(RA, khat / alphaf, AnumRow, 0);
                        AnumRow += rcnt;
                        if (!dofLst.Contains(EFEDof.Sed)) Vec.Add(RA, khat, AnumRow, 0);
                        AnumRow += rcnt;
                    }
                    break;

                case EDimensionality.Dim3:
                    Dictionary<EFEDof, double> dofCos = new Dictionary<EFEDof, double>();
                    // Row blocks here are as long as the number of status dofs.
                    int cntRow = numSts;
                    double alphaq3 = 1 + 2 * alpha;
                    if (replace)
                    {
                        // With k = 3 and alpha = 1, each of Tex, Tey and Tez gets 3/3 = 1.0. Any
                        // other non-Sed dof in dofLst gets an empty row.
                        dofCos[EFEDof.Tex] = k / alphaq3; dofCos[EFEDof.Tey] = k / alphaq3; dofCos[EFEDof.Tez] = k / alphaq3;
                        foreach (EFEDof dof in dofLst.Where(d => d != EFEDof.Sed))
                        {
                            if (dofCos.ContainsKey(dof)) Vec.Add(RA, dofCos[dof], AnumRow, 0);
                            AnumRow += 1;
                        }
                        // Only when a cone already exists is a further block of numSts rows
                        // reserved.
                        if (!noCone) AnumRow += cntRow;        //transformed
                    }
                    else
                    {
                        dofCos[EFEDof.Tex] = k / alphaq3; dofCos[EFEDof.Tey] = k / alphaq3; dofCos[EFEDof.Tez] = k / alphaq3;
                        AnumRow += cntRow;
                        // The three coefficients go into the second block at each dof's dofSts
                        // offset, so dofSts must contain Tex, Tey and Tez.
                        foreach (EFEDof dof in dofCos.Keys) Vec.Add(RA, dofCos[dof], AnumRow + dofSts[dof], 0);
                        AnumRow += cntRow;
                    }
                    break;
            }
            // posRef is marked for any prbSts, including values that match no case.
            if (noCone) posRef[ECone.F] = 1;
            if (noCone) posRef[ECone.Q] = 1;
        }


        #endregion

        #region "MC"
        /// <summary>
        /// Adds a plane with cohesion c and angle phi in radians, plus an optional tension plane.
        /// It returns at once when no cone exists yet, so it adds nothing until a cone-building
        /// method has run.
        /// </summary>
        public static void UpdatePlaneMC(Dictionary<ECone, Cone> K, int prbDim, bool replace,
            FENode nod, double alpha, double c, double phi, double kt, Dictionary<int, double> RA,
            Dictionary<int, double> RT,
            Dictionary<ECone, Dictionary<EFEDof, double>> RRef, int[,] dfm,
            ref int AnumRow, int stsPos,
            Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts, List<EFEDof> dofLst)
        {
            bool noCone = posRef.Count == 0;
            if (noCone) return;

            double sinPhi = Math.Sin(phi); double cosPhi = Math.Cos(phi);
            // RM's rows come from the transform matrix built from the direction given by alpha.
            double[][] RM = Stress.FormTransformMatrix(Synevan.Numeric.Extensions.DirMatrix(alpha), ECoordinateSystem.Cartesian, prbDim,
                EFEDofType.Displacement, dofSts, dfm);
            //Project MC plane onto diretion of sig.1
            double[] projVec = Vec.Init(new double[2], 1.0);
            // projVec is [-sinPhi, 1]. It is indexed by i, so RM may have at most two rows, and
            // prbDim must be at least RM.Length.
            projVec[0] = -sinPhi;
            // The constant c·cosPhi goes into the first of the stress rows.
            Vec.Add(RA, c * cosPhi, AnumRow, 0);
            //Stress
            for (int i = 0; i < RM.Length; i++)
            {
                // Rows are taken in reverse. With prbDim = 2, i = 0 uses RM[1] weighted by -sinPhi
                // and i = 1 uses RM[0] weighted by 1.
                int jOfs = prbDim - i - 1;
                foreach (ECone cone in K.Keys)
                    foreach (EFEDof dof in dofLst)
                        if (replace && RRef.ContainsKey(cone) && RRef[cone].ContainsKey(dof))
                            Vec.Add(RA, -RRef[cone][dof] * projVec[i] * RM[jOfs][dofSts[dof]], AnumRow, 0, false);
                AnumRow += 1;
            }
            //Hydrostatic tension
            if (!double.IsNaN(kt) && kt * cosPhi < c * sinPhi)
            {
                // A NaN kt disables the tension plane. Otherwise it is added only when kt·cosPhi <
                // c·sinPhi. With c = 1, phi = 45° and kt = 0.5, that is 0.354 < 0.707, so it is
                // added.
                Dictionary<EFEDof, double> RN = new Dictionary<EFEDof, double>();
                // The direction cosines are the last row used, RM[prbDim-1], restricted to dofs
                // whose column exists in it.
                foreach (EFEDof dof in dofSts.Keys) if (dofSts[dof] < RM[prbDim - 1].Length) RN[dof] = RM[prbDim - 1][dofSts[dof]];
                Transforms.UpdatePlane(K, replace, kt, RN, RA, RT, RRef, ref AnumRow, stsPos, posRef, dofSts);
            }
        }

        /// <summary>
        /// Adds a plane at distance Rb along the direction dirCos. It reads posRef but never
        /// changes posRef or RRef.
        /// </summary>
        public static void UpdatePlane(Dictionary<ECone, Cone> K, bool replace, double Rb, Dictionary<EFEDof, double> dirCos,
            Dictionary<int, double> RA, Dictionary<int, double> RT, Dictionary<ECone, Dictionary<EFEDof, double>> RRef,
            ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts)
        {
            if (posRef == null || posRef.Count == 0)
            {
                // With no cone, only RT receives Rb times each cosine, and AnumRow is left
                // unchanged.
                foreach (EFEDof dof in dirCos.Keys) Vec.Add(RT, Rb * dirCos[dof], stsPos + dofSts[dof], 0);
            }
            else
            {
                // With Rb = 2, dirCos {Tex: 0.6} and RRef[Q][Tex] = 0.5, the row gets -2 and, in
                // replace mode, -0.3.
                Vec.Add(RA, -Rb, AnumRow, 0);
                if (replace)
                    foreach (EFEDof dof in dirCos.Keys)
                        foreach (ECone cone in RRef.Keys)
                            if (RRef[cone].ContainsKey(dof) && RRef[cone].ContainsKey(dof))
                                Vec.Add(RA, -RRef[cone][dof] * dirCos[dof], AnumRow, 0, false);
                AnumRow += 1;
            }
        }
        #endregion
        #region "Plates"

        public static void UpdatePlate(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, int numSts, Dictionary<string, double> yldPar, Dictionary<int,double> RA, Dictionary<int,double> RT, ref int AnumRow)
        {
            // A missing "type" falls back to K1. The stored double is truncated to int before the
            // cast. "m0" and "n0" are required keys.
            EYieldPlate type =  (EYieldPlate) (yldPar.ContainsKey("type") ? (int)yldPar["type"]: (int) EYieldPlate.K1);
            double m0 = yldPar["m0"]; double n0 = yldPar["n0"];
            // Only Dim1 and Dim2 add rows; for other settings AnumRow is unchanged.
            switch (prbSts)
            {
                case EDimensionality.Dim1:
                case EDimensionality.Dim2:
                    int moduleCount = 0;
                    // Each limit above 1e-12 counts for two rows, so moduleCount is 0, 2 or 4.
                    if (m0 > 1e-12) moduleCount += 2;
                    if (n0 > 1e-12) moduleCount += 2;
                    switch (type)
                    {
                        case EYieldPlate.K1:

                            switch (moduleCount)
                            {
                                // Exactly one limit is positive. With m0 = 1 and n0 = 0 in replace
                                // mode, m0 writes 2.0 in one row and n0 reserves one empty row.
                                case 2:
                                    UpdateModule(replace, m0, RA, ref AnumRow);
                                    UpdateModule(replace, n0, RA, ref AnumRow);
                                    break;
                                case 4:
                                    
                                    if (replace)
                                    {
                                        // The value 2.0 is written regardless of m0 and n0.
                                        Vec.Add(RA, 2.0, AnumRow, 0);
                                        AnumRow += 1;
                                        Vec.Add(RA, 2.0, AnumRow, 0);
                                        AnumRow += 1;
                                    }
                                    else
                                    {
                                        // Status mode writes four ones starting at AnumRow and
                                        // then moves past them. When moduleCount is 0, K1 adds
                                        // nothing and advances no row.
                                        double[] RAv = Vec.Init(new double[moduleCount], 1.0);
                                        Vec.Add(RA, RAv, AnumRow, 0, true, 1.0);
                                        AnumRow += moduleCount;
                                    }
                                    break;
                            }
                            break;
                        case EYieldPlate.K2:
                            // K2 calls UpdateModule for both limits whatever their size, so a zero
                            // limit still reserves one row.
                            UpdateModule(replace, m0, RA, ref AnumRow);
                            UpdateModule(replace, n0, RA, ref AnumRow);
                            break;
                    }
                    break;
            }
        }
        #endregion

        #region "HM"
        /// <summary>
        /// Writes m0 as the leading row of a block. The per-dof part is built only from RRef,
        /// because dirCos starts empty and nothing here fills it.
        /// </summary>
        public static void UpdateHHM(Dictionary<ECone, Cone> K, int prbDim, bool replace,
            EDimensionality prbSts, FENode nod, int numSts, double m0,
            Dictionary<int, double> RA, Dictionary<int, double> RT, Dictionary<ECone, Dictionary<EFEDof, double>> RRef,
            ref int AnumRow, int stsPos,
            Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts)
        {
            bool noCone = posRef.Count == 0;
            int rcnt = 5;

            Dictionary<EFEDof, double> dirCos = new Dictionary<EFEDof, double>();
            if (replace)
            {
                // In replace mode with an existing cone, the m0 row is followed by one row per
                // dofSts key, each subtracting all stored references for that dof.
                Vec.Add(RA, m0, AnumRow, 0);
                AnumRow += 1;
                
                if (noCone)
                {
                    foreach (EFEDof dof in dirCos.Keys) Vec.Add(RT, dirCos[dof], stsPos + dofSts[dof], 0);
                    // In this case the Q reference stored is an empty dictionary.
                    RRef[ECone.Q] = dirCos;
                }
                else
                {
                    foreach (EFEDof dof in dofSts.Keys)
                    {
                        if (dirCos.ContainsKey(dof)) Vec.Add(RA, dirCos[dof], AnumRow, 0);
                        foreach (ECone cone in RRef.Keys)
                            if (RRef[cone].ContainsKey(dof))
                                Vec.Add(RA, -RRef[cone][dof], AnumRow, 0, false);
                        AnumRow += 1;
                    }
                } 
            }
            else
            {
                Dictionary<EFEDof, double> dirCosStatus = new Dictionary<EFEDof, double>();
                Vec.Add(RA, m0, AnumRow, 0);
                if (noCone)
                {
                    foreach (EFEDof dof in dirCosStatus.Keys) Vec.Add(RT, dirCosStatus[dof], stsPos + dofSts[dof], 0);
                    RRef[ECone.F] = dirCosStatus;
                }
                // Status mode writes m0 at the first row and reserves five rows.
                AnumRow += rcnt;
            }
            if (noCone) posRef[ECone.F] = 1;
            if (noCone) posRef[ECone.Q] = 1;
        }

        #endregion

        #region "Helpers"
        /// <summary>
        /// K must hold entries for both Cone and ECone.F, since their Pos lists are read. A
        /// non-empty Pos with an empty Con makes Last() throw.
        /// </summary>
        public static void UpdateShiftedCone(Dictionary<ECone, Cone> K, int prbDim, bool replace,
            EDimensionality prbSts, FENode nod, int numSts, ECone Cone, double[] gradShiftF, double[] gradF,
            Dictionary<int, double> RA, Dictionary<int, double> RT,
            Dictionary<ECone, Dictionary<EFEDof, double>> RRef, ref int AnumRow, int stsPos,
            Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts)
        {
            bool noCone = posRef.Count == 0;
            Dictionary<EFEDof, double> dofOfsN = new Dictionary<EFEDof, double>();
            Dictionary<EFEDof, double> dofOfsF = new Dictionary<EFEDof, double>();
            Dictionary<EFEDof, double> dfIvdv = new Dictionary<EFEDof, double>();
            Dictionary<EFEDof, double> rfIvdv = new Dictionary<EFEDof, double>();
            if (K[Cone].Pos.Count > 0)
            {
                int ngQpos = K[Cone].Pos.Last();
                int ngQcon = K[Cone].Con.Last();
            }
            if (K[ECone.F].Pos.Count > 0)
            {
                int ngFpos = K[ECone.F].Pos.Last();
                if (replace || noCone) { int ngFcon = K[ECone.F].Con.Last(); }
            }

            if (replace)
            {
                // gradF is indexed by each dof's dofSts position and negated, so it must be at
                // least as long as the largest such index plus one.
                foreach (EFEDof dof in dofSts.Keys) dofOfsF[dof] = -gradF[dofSts[dof]];
                if (noCone)
                {
                    foreach (EFEDof dof in dofOfsF.Keys) Vec.Add(RT, dofOfsF[dof], stsPos + dofSts[dof], 0);
                    // The negated gradient becomes the reference for this cone. The cone branch
                    // instead writes it row by row, less all stored references.
                    RRef[Cone] = dofOfsF;
                }
                else
                {
                    foreach (EFEDof dof in dofSts.Keys)
                    {
                        if (dofOfsF.ContainsKey(dof)) Vec.Add(RA, dofOfsF[dof], AnumRow, 0);
                        foreach (ECone cone in RRef.Keys)
                            if (RRef[cone].ContainsKey(dof))
                                Vec.Add(RA, -RRef[cone][dof], AnumRow, 0, false);
                        AnumRow += 1;
                    }
                }
            }
            else
            {
                Dictionary<EFEDof, double> gFdiv = new Dictionary<EFEDof, double>();
                foreach (EFEDof dof in dofSts.Keys)
                {
                    dfIvdv[dof] = 1;
                    // With gradF = 4 and gradShiftF = 2 at a dof's index, the entry is -2. A zero
                    // in gradShiftF gives an infinite or NaN entry, because double division does
                    // not throw.
                    gFdiv[dof] = -(gradF[dofSts[dof]] / gradShiftF[dofSts[dof]]);
                }
                foreach (EFEDof dof in gFdiv.Keys)
                {
                    // Status mode writes one row per status dof and subtracts no references.
                    Vec.Add(RA, gFdiv[dof], AnumRow, 0);
                    AnumRow += 1;
                }
            }
            if (noCone) posRef[ECone.F] = 1;
            // Both ECone.F and the given cone are marked, so later calls see an existing cone.
            if (noCone) posRef[Cone] = 1;

        }

        
        /// <summary>
        /// A limit above 1e-12 takes one row holding 2.0 in replace mode, or two rows of ones in
        /// status mode. Any other limit reserves a single empty row.
        /// </summary>
        public static void UpdateModule(bool replace, double varLmt,
            Dictionary<int, double> RA, ref int AnumRow)
        {

            if (varLmt > 1e-12)
            {
                int rcnt = 2;
                if (replace)
                {
                    Vec.Add(RA, 2.0, AnumRow, 0);
                    AnumRow += 1;
                }
                else
                {
                    double[] RAv = Vec.Init(new double[rcnt], 1.0);
                    Vec.Add(RA, RAv, AnumRow, 0, true, 1.0);
                    AnumRow += rcnt;
                }
            }
            else AnumRow += 1;
        }

        /// <summary>
        /// With lowLmt = -1 and uppLmt = 3, replace writes the width 4 in one row, and status
        /// writes [1, 3] across two rows. No check requires lowLmt ≤ uppLmt.
        /// </summary>
        public static void UpdateBounds(bool replace, double lowLmt, double uppLmt,
            Dictionary<int, double> RA, ref int AnumRow)
        {
            int rcnt = 2;
            if (replace)
            {
                Vec.Add(RA, uppLmt - lowLmt, AnumRow, 0);
                AnumRow += 1;
            }
            else
            {
                double[] RAv = new double[rcnt];
                RAv[0] = -lowLmt;
                RAv[1] = uppLmt;
                Vec.Add(RA, RAv, AnumRow, 0, true, 1.0);
                AnumRow += rcnt;
            }
        }


        #endregion
    }
}
