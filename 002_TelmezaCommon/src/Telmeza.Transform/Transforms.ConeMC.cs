/*
 * Writes the Mohr-Coulomb conic constraints for the stress variables of one finite-element node
 * into shared sparse structures. The stress state picks the layout: plane and volume problems use
 * one three-column Q cone, axisymmetric problems use three Q cones, and solid problems use two S
 * cones of size n. Each layout also reserves columns in the free F block. K is the running
 * register of blocks: every new block starts at the last Pos plus the last Con of its cone type.
 * AnumRow is advanced past every row written, so successive calls stack their rows. The first call
 * for a stress series (posRef empty) writes the state-to-cone map into T and RT and stores negated
 * copies in DRef, RRef and IRef. Later calls instead add rows to A that tie their new cone
 * variables to the columns the first call recorded in posRef.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Numeric;
using Telmeza.Conic;
using Telmeza.Fem;
using Synevan.Localize;

namespace Telmeza.Transform
{
    /// <summary>
    /// Provides conic optimization geometric transformations.
    /// </summary>
    public static partial class Transforms
    {
        //================TransformConeMC helper================
        /// <summary>
        /// Transforms arbitrary 3DOF finite element stress series into standard form.
        /// </summary>
        /// <param name="K">Reference for the cone type, number of constraints, and constrained positions.</param>
        /// <param name="prbDim">Problem dimensionality.</param>
        /// <param name="replace">Specifies if variables should be added or replaced.</param>
        /// <param name="prbSts">Stress state of the problem: plane, axisymmetric or three-dimensional.</param>
        /// <param name="nod">Finite element node.</param>
        /// <param name="c">Cohesion yield parameter (one of c or k is required).</param>
        /// <param name="k">Friction yield parameter (not required if cohesion c is specified).</param>
        /// <param name="phi">Mobilized friction angle for the Mohr-Coulomb yield criterion.</param>
        /// <param name="A">Sparse matrix of constraint coefficients.</param>
        /// <param name="RA">Sparse vector of constraint constant sides.</param>
        /// <param name="T">Sparse matrix of basis transformation coefficients.</param>
        /// <param name="RT">Sparse vector of basis transformation constant sides.</param>
        /// <param name="DRef">Sparse matrix of variable from reference coefficients.</param>
        /// <param name="RRef">Sparse vector of variable from reference constant sides.</param>
        /// <param name="IRef">Sparse vector of variable from reference constant sides (equal the differential which will get fixed later).</param>
        /// <param name="AnumRow">Reference for assembly of matrix constraints A.</param>
        /// <param name="stsPos">Position index of the stress in the state array.</param>
        /// <param name="posRef">Positions of variables from reference from previous TransformCone calls.</param>
        /// <param name="dofSts">Index of specified stress dofs in the stress array.</param>
        /// <param name="dofLst">Dofs to be transformed.</param>
        /// <param name="dofOfs">Offsets for existing dofs.</param>
        //======================================================
        public static void TransformConeMC(Dictionary<ECone, Cone> K, int prbDim, bool replace, EDimensionality prbSts, FENode nod, double? c, double? k, double phi, Dictionary<ECone, CoordList> A, Dictionary<int, double> RA, Dictionary<ECone, CoordList> T, Dictionary<int, double> RT, Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>> DRef, Dictionary<ECone, Dictionary<EFEDof, double>> RRef, Dictionary<ECone, Dictionary<EFEDof, double>> IRef, ref int AnumRow, int stsPos, Dictionary<ECone, int> posRef, Dictionary<EFEDof, int> dofSts, List<EFEDof> dofLst, Dictionary<EFEDof, double> dofOfs = null)
        {
            // True only while posRef is empty, which means no earlier call has recorded its column
            // starts. When true, this call writes the map into T and RT and fills the reference
            // dictionaries. When false, it emits linking rows into A that point back at posRef.
            bool Add = posRef.Count == 0;

            // Sparse coefficient rows for each stress dof, keyed by an offset inside a cone block:
            // a_mats holds F-block entries, x1_mats holds Q-cone entries, I_mats holds S-cone
            // entries in the solid case, and P_mats holds the rescaled Q entries of the third
            // axisymmetric cone.
            Dictionary<EFEDof, Dictionary<int, double>> I_mats = new Dictionary<EFEDof, Dictionary<int, double>>();
            Dictionary<EFEDof, Dictionary<int, double>> a_mats = new Dictionary<EFEDof, Dictionary<int, double>>();
            Dictionary<EFEDof, Dictionary<int, double>> P_mats = new Dictionary<EFEDof, Dictionary<int, double>>();
            Dictionary<EFEDof, Dictionary<int, double>> x1_mats = new Dictionary<EFEDof, Dictionary<int, double>>();

            // Scalar per-dof terms. I2 holds the constant shifts sent to RT or RA, I1 holds the
            // unit coefficients that link a state row to its own F column, and a_0 holds the
            // constant right sides of the solid rows.
            Dictionary<EFEDof, double> I2_mats = new Dictionary<EFEDof, double>();
            Dictionary<EFEDof, double> I1_mats = new Dictionary<EFEDof, double>();
            Dictionary<EFEDof, double> a_0_mats = new Dictionary<EFEDof, double>();
            // Number of stress dofs mapped in dofSts. It sets the F columns reserved on a first
            // non-replace call, and in the solid case the size of each S cone.
            int n = dofSts.Count;

            // phi is passed straight to Math.Sin and Math.Cos, so it must be in radians. For
            // example, phi = π/6 gives sin_phi = 0.5 and cos_phi ≈ 0.866; these values are reused
            // in the examples below.
            double sin_phi = Math.Sin(phi);
            double cos_phi = Math.Cos(phi);

            // Only Plane, Volume, Axial and Solid have cases. Any other stress state leaves every
            // structure and AnumRow untouched.
            switch (prbSts)
            {
                case EDimensionality.Plane:
                case EDimensionality.Volume:
                    #region Plane and Volume
                    #region MC plane strain cohesion (2,2)
                    // Size of the Q cone used here: one head column plus two further columns,
                    // which is why the x1 entries use offsets 0, 1 and 2.
                    int ATr = 3;
                    // The new Q cone starts right after the last registered one. For example, Pos
                    // [0, 3] with Con [3, 3] gives ATc = 6. With no Q cone yet it starts at 0.
                    int ATc = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                    // Count of F columns this call reserves. In replace mode it is 1 when |sin φ|
                    // < 0.01, because that branch needs a mean-stress column at offset 0, and 0
                    // otherwise. Otherwise it is n on the first call and 0 later. The dSzz and
                    // dStrr steps below may raise it further.
                    int ATr_ATr = (replace ? Math.Abs(sin_phi) < 0.01 ? 1 : 0 : Add ? n : 0);
                    // Start of the F block. In replace mode, or on the first call, it lies past
                    // the last F block; for example, Pos [4] with Con [2] gives 6. A later
                    // non-replace call gets the last block's own start (4 here), so it writes into
                    // the F columns already laid out.
                    int ATc_ATr = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + (replace || Add ? K[ECone.F].Con.Last() : 0) : 0;
                    if (replace)
                    {
                        // Every listed dof gets an empty row. The unconditional writes to dSxx,
                        // dSyy and dSxy below assume those three are in dofLst; otherwise the
                        // indexing throws KeyNotFoundException.
                        foreach (EFEDof dof in dofLst)
                        {
                            a_mats[dof] = new Dictionary<int, double>();
                            x1_mats[dof] = new Dictionary<int, double>();
                        }
                        int posdS_ = 0;
                        int posdS = 0;
                        // The post-increment hands dSzz the next free F offset. With sin φ = 0.5,
                        // ATr_ATr starts at 0, so dSzz takes offset 0 and dStrr then takes offset
                        // 1. In the near-zero case both shift up by one, because offset 0 is
                        // already the mean column.
                        if (dofLst.Contains(EFEDof.dSzz))
                        {
                            posdS_ = ATr_ATr++;
                            a_mats[EFEDof.dSzz][posdS_] = 1;
                        }
                        if (dofLst.Contains(EFEDof.dStrr))
                        {
                            posdS = ATr_ATr++;
                            a_mats[EFEDof.dStrr][posdS] = 1;
                        }
                        // The 0.01 threshold picks how mean stress is carried. When friction is
                        // large enough, it is folded into the Q head through a 1/sin φ factor.
                        // Near zero friction that factor would blow up, so the else branch keeps
                        // mean stress in its own F column and adds a constraint row instead.
                        if (Math.Abs(sin_phi) > 0.01)
                        {
                            // With sin φ = 0.5, both normal stresses get −1.0 at Q offset 0; with
                            // sin φ = 0.1 they would get −5.0.
                            x1_mats[EFEDof.dSxx][0] = -0.5 / sin_phi;
                            x1_mats[EFEDof.dSyy][0] = -0.5 / sin_phi;

                            // Offsets 1 and 2 carry the normal-stress difference (+0.5/−0.5) and
                            // the shear (0.5). These entries are the same in both branches.
                            x1_mats[EFEDof.dSxx][1] = 0.5;
                            x1_mats[EFEDof.dSyy][1] = -0.5;

                            x1_mats[EFEDof.dSxy][2] = 0.5;

                            // If dStrr has an F column, the normal stresses reference it with −1.
                            // Otherwise a fixed constant shift is used instead.
                            if (dofLst.Contains(EFEDof.dStrr))
                            {
                                a_mats[EFEDof.dSxx][posdS] = -1;
                                a_mats[EFEDof.dSyy][posdS] = -1;
                            }
                            else
                            {
                                // c takes precedence over k. For example, c = 10 at φ = π/6 gives
                                // −10·0.866/0.5 ≈ −17.32. With only k the shift is −k, and with
                                // neither it is 0.
                                I2_mats[EFEDof.dSxx] = c.HasValue ? -c.Value * cos_phi / sin_phi : k.HasValue ? -k.Value : 0;
                                I2_mats[EFEDof.dSyy] = c.HasValue ? -c.Value * cos_phi / sin_phi : k.HasValue ? -k.Value : 0;
                            }

                            if (dofOfs != null)
                            {
                                foreach (EFEDof dof in dofOfs.Keys)
                                {
                                    // Offsets are divided by sin φ and added to any shift already
                                    // present. An offset of 2 with sin φ = 0.5 contributes −4.
                                    I2_mats[dof] = I2_mats.ContainsKey(dof) ? I2_mats[dof] - dofOfs[dof] / sin_phi : -dofOfs[dof] / sin_phi;
                                }
                            }
                        }
                        else
                        {
                            // In the near-zero case the averaged normal stress, weight 0.5 each,
                            // goes into F offset 0. This is the column reserved by ATr_ATr = 1.
                            a_mats[EFEDof.dSxx][0] = 0.5;
                            a_mats[EFEDof.dSyy][0] = 0.5;

                            x1_mats[EFEDof.dSxx][1] = 0.5;
                            x1_mats[EFEDof.dSyy][1] = -0.5;

                            x1_mats[EFEDof.dSxy][2] = 0.5;

                            if (dofOfs != null)
                            {
                                foreach (EFEDof dof in dofOfs.Keys)
                                {
                                    // Offsets are not rescaled here, because this branch never
                                    // divides by sin φ.
                                    I2_mats[dof] = I2_mats.ContainsKey(dof) ? I2_mats[dof] - dofOfs[dof] : -dofOfs[dof];
                                }
                            }

                            // This extra row relates the Q head to sin φ times the F mean column.
                            // Its constant is 2c·cos φ, or 2k·sin φ if only k is given; for c = 10
                            // and φ ≈ 0 that is about 20. If dStrr is present, its column takes 2
                            // sin φ instead of the constant.
                            A[ECone.Q].Add(1, AnumRow, ATc, 0, false);
                            A[ECone.F].Add(sin_phi, AnumRow, ATc_ATr, 0, false);
                            if (dofLst.Contains(EFEDof.dStrr))
                                A[ECone.F].Add(2 * sin_phi, AnumRow, ATc_ATr + posdS, 0, false);
                            else
                                Vec.Add(RA, c.HasValue ? 2 * c.Value * cos_phi : k.HasValue ? 2 * k.Value * sin_phi : 0, AnumRow, 0, true);
                            // The relating row consumes one row of A.
                            AnumRow++;
                        }

                        if (Add)
                        {
                            // transform from state array columns into state space
                            foreach (EFEDof dof in a_mats.Keys.Where(dof => dof != EFEDof.dStrr))
                            {
                                T[ECone.F].Add(a_mats[dof], stsPos + dofSts[dof], ATc_ATr, 1E-16, 1, 1, true);
                                // Negated copies are kept only if the caller created DRef[F]
                                // beforehand. Later calls add these at the posRef columns so that
                                // each linking row subtracts the first call's expression.
                                if (DRef.ContainsKey(ECone.F))
                                {
                                    DRef[ECone.F][dof] = new Dictionary<int, double>();
                                    foreach (int i in a_mats[dof].Keys)
                                    {
                                        DRef[ECone.F][dof][i] = -a_mats[dof][i];
                                    }
                                }
                            }
                            // x1_mats has a key for every listed dof, so dofs without Q entries
                            // (for example dSzz) pass through with empty rows.
                            foreach (EFEDof dof in x1_mats.Keys)
                            {
                                T[ECone.Q].Add(x1_mats[dof], stsPos + dofSts[dof], ATc, 1E-16, 1, 1, true);
                                if (DRef.ContainsKey(ECone.Q))
                                {
                                    DRef[ECone.Q][dof] = new Dictionary<int, double>();
                                    foreach (int i in x1_mats[dof].Keys)
                                    {
                                        DRef[ECone.Q][dof][i] = -x1_mats[dof][i];
                                    }
                                }
                            }
                            foreach (EFEDof dof in I2_mats.Keys)
                            {
                                // The constant shifts go into RT at the state row of each stress
                                // dof.
                                Vec.Add(RT, I2_mats[dof], stsPos + dofSts[dof], 0, true);
                            }
                            // This stores the reference to I2_mats itself. Later calls subtract
                            // these constants from RA in their linking rows.
                            RRef[ECone.Q] = I2_mats;
                        }
                        else
                        {
                            // Each listed stress dof except dStrr gets one row. The row holds this
                            // call's F and Q coefficients and I2 constant, plus the negated
                            // first-call coefficients at posRef. The first call's RRef constants
                            // are subtracted from RA. Together these equate the new and old
                            // representations of that stress.
                            foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.dStrr))
                            {
                                if (a_mats.ContainsKey(dof)) A[ECone.F].Add(a_mats[dof], AnumRow, ATc_ATr, 1E-16, 1, 1, false);
                                if (x1_mats.ContainsKey(dof)) A[ECone.Q].Add(x1_mats[dof], AnumRow, ATc, 1E-16, 1, 1, false);
                                if (I2_mats.ContainsKey(dof)) Vec.Add(RA, I2_mats[dof], AnumRow, 0, true);
                                foreach (ECone cone in DRef.Keys)
                                {
                                    // posRef must hold every cone found in DRef; the first call
                                    // sets those entries.
                                    if (DRef[cone].ContainsKey(dof)) A[cone].Add(DRef[cone][dof], AnumRow, posRef[cone], 1E-16, 1, 1, false);
                                }
                                foreach (ECone cone in RRef.Keys)
                                {
                                    if (RRef[cone].ContainsKey(dof)) Vec.Add(RA, -RRef[cone][dof], AnumRow, 0, false);
                                }
                                AnumRow++;
                            }
                        }

                        // The dStrr map is written here on both first and later calls, because the
                        // loops above skip it.
                        if (dofLst.Contains(EFEDof.dStrr))
                            T[ECone.F].Add(a_mats[EFEDof.dStrr], stsPos + dofSts[EFEDof.dStrr], ATc_ATr, 1E-16, 1, 1, true);
                    }
                    //======================================================
                    else
                    {
                        // Non-replace mode writes three linear rows tied to the three new Q
                        // columns. Row 0 carries sin φ·(σxx+σyy) plus the dStrr or cohesion term,
                        // row 1 carries σyy−σxx, and row 2 carries −2σxy. The stresses are read
                        // from F columns at ATc_ATr + dofSts[dof].
                        double[] val = Vec.Init(new double[ATr], 1.0);
                        foreach (EFEDof dof in dofLst)
                        {
                            // On a first call, the unit coefficients make T link each state row to
                            // its own F column.
                            I1_mats[dof] = 1;
                        }
                        foreach (EFEDof dof in dofLst)
                        {
                            a_mats[dof] = new Dictionary<int, double>();
                        }
                        a_mats[EFEDof.dSxx][0] = sin_phi;
                        a_mats[EFEDof.dSyy][0] = sin_phi;

                        a_mats[EFEDof.dSxx][1] = -1.0;
                        a_mats[EFEDof.dSyy][1] = 1.0;

                        a_mats[EFEDof.dSxy][2] = -2.0;

                        // With dStrr, its F column enters row 0 at 2 sin φ. Otherwise the cohesion
                        // constant goes into RA: c = 10 at φ = π/6 gives 17.32.
                        if (dofLst.Contains(EFEDof.dStrr))
                            a_mats[EFEDof.dStrr][0] = 2 * sin_phi;
                        else
                            Vec.Add(RA, c.HasValue ? 2 * c.Value * cos_phi : k.HasValue ? 2 * k.Value * sin_phi : 0, AnumRow, 0, true);
                        if (dofOfs != null)
                        {
                            // This block reads dofOfs with Sxx and Syy keys, so both must be
                            // present whenever dofOfs is given. Offsets Sxx = 4 and Syy = 2 with
                            // sin φ = 0.5 put −3 into row 0 and −2 into row 1.
                            Vec.Add(RA, -(dofOfs[EFEDof.Sxx] + dofOfs[EFEDof.Syy]) * sin_phi, AnumRow, 0, false);
                            Vec.Add(RA, -(dofOfs[EFEDof.Sxx] - dofOfs[EFEDof.Syy]), AnumRow + 1, 0, true);
                        }

                        foreach (EFEDof dof in a_mats.Keys)
                        {
                            A[ECone.F].Add(a_mats[dof], AnumRow, ATc_ATr + dofSts[dof], 1E-16, -1, 1, false);
                        }

                        // val is three ones, one for each Q column of this cone.
                        A[ECone.Q].Add(val, AnumRow, ATc, 0, 0, false);


                        // Only the first call writes the identity map into T. It records −1 per
                        // dof in IRef when the caller supplied IRef[F].
                        if (Add)
                        {
                            foreach (EFEDof dof in I1_mats.Keys)
                            {
                                T[ECone.F].Add(I1_mats[dof], stsPos + dofSts[dof], ATc_ATr + dofSts[dof], 1E-16, true);
                            }
                            foreach (EFEDof dof in I1_mats.Keys)
                            {
                                if (IRef.ContainsKey(ECone.F))
                                    IRef[ECone.F][dof] = -I1_mats[dof];
                            }
                        }
                        // Later calls still need the T entry for dStrr, because each call gets its
                        // own dStrr coefficient.
                        if (!Add && dofLst.Contains(EFEDof.dStrr))
                            T[ECone.F].Add(I1_mats[EFEDof.dStrr], stsPos + dofSts[EFEDof.dStrr], ATc_ATr + dofSts[EFEDof.dStrr], 1E-16, true);

                        // The three rows written above are consumed here.
                        AnumRow += ATr;
                    }
                    //===============Assembly===============
                    if (Add)
                    {
                        // The first call's column starts become the targets that later calls' DRef
                        // rows point to.
                        posRef[ECone.F] = ATc_ATr; posRef[ECone.Q] = ATc;
                    }
                    // The F block is registered only when this call reserved columns for it. A
                    // later non-replace call reuses existing columns, so nothing is appended in
                    // that case.
                    if (ATr_ATr > 0 && (replace || Add))
                    {
                        K[ECone.F].Con.Add(ATr_ATr);
                        K[ECone.F].Pos.Add(ATc_ATr);
                    }
                    // A Q cone of size 3 is appended on every path, which moves the next call's
                    // ATc forward by 3.
                    K[ECone.Q].Pos.Add(ATc);
                    K[ECone.Q].Con.Add(ATr);
                    // Math.Max only widens NumCol, so a call that writes into existing columns
                    // cannot shrink it.
                    A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, ATc_ATr + ATr_ATr);
                    A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, ATc + ATr);
                    // reframe violation reporting information
                    if (!NodCon[nod].ContainsKey(ECone.Q)) NodCon[nod][ECone.Q] = new List<int>();
                    // The per-node lists are created on first use. They record the size and start
                    // of every Q cone added for nod, in step with K.
                    if (!NodPos[nod].ContainsKey(ECone.Q)) NodPos[nod][ECone.Q] = new List<int>();
                    NodCon[nod][ECone.Q].Add(ATr);
                    NodPos[nod][ECone.Q].Add(ATc);
                    //======================================
                    break;
                #endregion
                #endregion
                // The axisymmetric case builds three Q cones. They share the deviatoric stress
                // terms but have different mean and σzz weightings.
                case EDimensionality.Axial:
                    #region MC axissymmetric cohesion (2,3)
                    // The shared constants are e = 2cos φ, g = 1−sin φ, h = 1+sin φ and f = 2sin
                    // φ; at φ = π/6 these are about 1.732, 0.5, 1.5 and 1. g_ and h_ are floored
                    // at 1E-32 so the divisions stay finite when sin φ = ±1.
                    double e = 2 * cos_phi;
                    double g = 1 - sin_phi;
                    double h = 1 + sin_phi;
                    double g_ = Math.Max(1E-32, g);
                    double h_ = Math.Max(1E-32, h);
                    double f = 2 * sin_phi;
                    if (replace)
                    {
                        ATr = 3;
                        ATc = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                        ATr_ATr = 1;
                        // In replace mode the F block always starts past the last one, with offset
                        // 0 reserved for the mean variable.
                        ATc_ATr = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;
                        // This keeps the first cone's start, because ATc is reassigned before the
                        // second and third cones are written.
                        int pos_e1 = ATc;
                        foreach (EFEDof dof in dofLst)
                        {
                            a_mats[dof] = new Dictionary<int, double>();
                            x1_mats[dof] = new Dictionary<int, double>();
                            P_mats[dof] = new Dictionary<int, double>();
                        }
                        int posdS_ = 0;
                        if (dofLst.Contains(EFEDof.dSzz))
                        {
                            posdS_ = ATr_ATr++;
                            a_mats[EFEDof.dSzz][posdS_] = 1;
                        }
                        int posdS = 0;
                        if (dofLst.Contains(EFEDof.dStrr))
                        {
                            posdS = ATr_ATr++;
                            a_mats[EFEDof.dStrr][posdS] = 1;
                        }
                        a_mats[EFEDof.dSxx][0] = 0.5;
                        a_mats[EFEDof.dSyy][0] = 0.5;

                        x1_mats[EFEDof.dSxx][1] = 0.5;
                        x1_mats[EFEDof.dSyy][1] = -0.5;

                        x1_mats[EFEDof.dSxy][2] = 0.5;

                        // This head row for the first cone takes the Q head, sin φ times the mean
                        // column, and f·dStrr or the constant e·c. For c = 10 at φ = π/6 the
                        // constant is 17.32.
                        A[ECone.Q].Add(1, AnumRow, ATc, 0, false);
                        A[ECone.F].Add(sin_phi, AnumRow, ATc_ATr, 0, false);
                        if (dofLst.Contains(EFEDof.dStrr))
                            A[ECone.F].Add(f, AnumRow, ATc_ATr + posdS, 0, false);
                        else
                            Vec.Add(RA, c.HasValue ? e * c.Value : k.HasValue ? f * k.Value : 0, AnumRow, 0, true);
                        AnumRow++;
                        //======================================
                        if (Add)
                        {
                            // This first-call map and its DRef copies follow the plane replace
                            // path. No RT shift is written in this case.
                            foreach (EFEDof dof in a_mats.Keys.Where(dof => dof != EFEDof.dStrr))
                            {
                                T[ECone.F].Add(a_mats[dof], stsPos + dofSts[dof], ATc_ATr, 1E-16, 1, 1, true);
                                if (DRef.ContainsKey(ECone.F))
                                {
                                    DRef[ECone.F][dof] = new Dictionary<int, double>();
                                    foreach (int i in a_mats[dof].Keys)
                                    {
                                        DRef[ECone.F][dof][i] = -a_mats[dof][i];
                                    }
                                }
                            }
                            foreach (EFEDof dof in x1_mats.Keys)
                            {
                                T[ECone.Q].Add(x1_mats[dof], stsPos + dofSts[dof], ATc, 1E-16, 1, 1, true);
                                if (DRef.ContainsKey(ECone.Q))
                                {
                                    DRef[ECone.Q][dof] = new Dictionary<int, double>();
                                    foreach (int i in x1_mats[dof].Keys)
                                    {
                                        DRef[ECone.Q][dof][i] = -x1_mats[dof][i];
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Each listed dof except dStrr gets one linking row, as in the plane
                            // replace path but without an I2 constant.
                            foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.dStrr))
                            {
                                if (a_mats.ContainsKey(dof)) A[ECone.F].Add(a_mats[dof], AnumRow, ATc_ATr, 1E-16, 1, 1, false);
                                if (x1_mats.ContainsKey(dof)) A[ECone.Q].Add(x1_mats[dof], AnumRow, ATc, 1E-16, 1, 1, false);

                                foreach (ECone cone in DRef.Keys)
                                {
                                    if (DRef[cone].ContainsKey(dof)) A[cone].Add(DRef[cone][dof], AnumRow, posRef[cone], 1E-16, 1, 1, false);
                                }
                                foreach (ECone cone in RRef.Keys)
                                {
                                    if (RRef[cone].ContainsKey(dof)) Vec.Add(RA, -RRef[cone][dof], AnumRow, 0, false);
                                }
                                AnumRow++;
                            }
                        }
                        if (dofLst.Contains(EFEDof.dStrr))
                            T[ECone.F].Add(a_mats[EFEDof.dStrr], stsPos + dofSts[EFEDof.dStrr], ATc_ATr, 1E-16, 1, 1, true);
                        //===============Assembly===============
                        if (Add)
                        {
                            posRef[ECone.F] = ATc_ATr; posRef[ECone.Q] = ATc;
                        }
                        // The first cone is registered before the second is placed, so that
                        // Pos.Last() + Con.Last() yields ATc + 3.
                        K[ECone.Q].Pos.Add(ATc);
                        K[ECone.Q].Con.Add(ATr);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, ATc + ATr);
                        if (!NodCon[nod].ContainsKey(ECone.Q)) NodCon[nod][ECone.Q] = new List<int>();
                        if (!NodPos[nod].ContainsKey(ECone.Q)) NodPos[nod][ECone.Q] = new List<int>();
                        NodCon[nod][ECone.Q].Add(ATr);
                        NodPos[nod][ECone.Q].Add(ATc);
                        //======================================
                        ATc = K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last();

                        // This head row for the second cone takes the Q head, the mean column, and
                        // −2g/h_ at the dSzz column. It also takes 2f/h_ for dStrr, or the
                        // constant 2e·c/h_. At φ = π/6 these are −0.667, 1.333 and, for c = 10,
                        // 23.09.
                        A[ECone.Q].Add(1, AnumRow, ATc, 0, false);
                        A[ECone.F].Add(1, AnumRow, ATc_ATr, 0, false);
                        A[ECone.F].Add(-2 * g / h_, AnumRow, ATc_ATr + posdS_, 0, false);
                        if (dofLst.Contains(EFEDof.dStrr))
                            A[ECone.F].Add(2 * f / h_, AnumRow, ATc_ATr + posdS, 0, false);
                        else
                            Vec.Add(RA, c.HasValue ? 2 * e * c.Value / h_ : k.HasValue ? 2 * f * k.Value / h_ : 0, AnumRow, 0, true);

                        AnumRow++;
                        // Each in-plane dof gets one row that places its x1 entries at the first
                        // cone with factor 1 and at the second cone with factor −1. The two cones
                        // therefore share the difference and shear components. A row is consumed
                        // even if the dof has no x1 entries.
                        foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.dSzz && dof != EFEDof.dStrr))
                        {
                            if (x1_mats.ContainsKey(dof))
                            {
                                A[ECone.Q].Add(x1_mats[dof], AnumRow, pos_e1, 1E-16, 1, 1, false);
                                A[ECone.Q].Add(x1_mats[dof], AnumRow, ATc, 1E-16, 1, -1, false);
                            }
                            AnumRow++;
                        }


                        //======================================
                        //===============Assembly===============
                        K[ECone.Q].Pos.Add(ATc);
                        // The NodCon and NodPos lists already exist from the first cone, so
                        // entries are appended directly.
                        K[ECone.Q].Con.Add(ATr);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, ATc + ATr);
                        NodCon[nod][ECone.Q].Add(ATr);
                        NodPos[nod][ECone.Q].Add(ATc);
                        //======================================
                        ATc = K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last();
                        // The third cone scales the deviatoric entries by 1/g_; at φ = π/6 they
                        // become 1.0, −1.0 and 1.0.
                        P_mats[EFEDof.dSxx][1] = 0.5 / g_;
                        P_mats[EFEDof.dSyy][1] = -0.5 / g_;

                        P_mats[EFEDof.dSxy][2] = 0.5 / g_;

                        // This head row for the third cone takes −g at the mean column and 2h at
                        // dSzz. It also takes 2f for dStrr, or the constant 2e·c. At φ = π/6 these
                        // are −0.5, 3.0 and 2.0, and for c = 10 the constant is 34.64.
                        A[ECone.Q].Add(1, AnumRow, ATc, 0, false);
                        A[ECone.F].Add(-g, AnumRow, ATc_ATr, 0, false);
                        A[ECone.F].Add(2 * h, AnumRow, ATc_ATr + posdS_, 0, false);
                        if (dofLst.Contains(EFEDof.dStrr))
                            A[ECone.F].Add(2 * f, AnumRow, ATc_ATr + posdS, 0, false);
                        else
                            Vec.Add(RA, c.HasValue ? 2 * e * c.Value : k.HasValue ? 2 * f * k.Value : 0, AnumRow, 0, true);

                        AnumRow++;
                        // These rows link the first cone's x1 entries to the third cone's rescaled
                        // P entries.
                        foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.dSzz && dof != EFEDof.dStrr))
                        {
                            if (x1_mats.ContainsKey(dof))
                            {
                                A[ECone.Q].Add(x1_mats[dof], AnumRow, pos_e1, 1E-16, 1, 1, false);
                                A[ECone.Q].Add(P_mats[dof], AnumRow, ATc, 1E-16, 1, -1, false);
                            }
                            AnumRow++;
                        }
                    }
                    //======================================
                    else
                    {
                        // Non-replace axisymmetric mode writes three 3-row linear blocks, one per
                        // Q cone. All three blocks read the same F stress columns.
                        ATr = 3;
                        ATc = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                        ATr_ATr = Add ? n : 0;
                        // As in the plane case, a later call reuses the last F block's start
                        // instead of moving past it.
                        ATc_ATr = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + (Add ? K[ECone.F].Con.Last() : 0) : 0;
                        double[] val = Vec.Init(new double[ATr], 1.0);
                        foreach (EFEDof dof in dofLst)
                        {
                            I1_mats[dof] = 1;
                        }
                        foreach (EFEDof dof in dofLst)
                        {
                            a_mats[dof] = new Dictionary<int, double>();
                        }
                        // The first block matches the plane rows, but its constant is e·c rather
                        // than 2e·c; c = 10 at φ = π/6 gives 17.32.
                        a_mats[EFEDof.dSxx][0] = sin_phi;
                        a_mats[EFEDof.dSyy][0] = sin_phi;
                        a_mats[EFEDof.dSxx][1] = -1.0;
                        a_mats[EFEDof.dSyy][1] = 1.0;
                        a_mats[EFEDof.dSxy][2] = -2.0;
                        if (dofLst.Contains(EFEDof.dStrr))
                            a_mats[EFEDof.dStrr][0] = f;
                        else
                            Vec.Add(RA, c.HasValue ? e * c.Value : k.HasValue ? f * k.Value : 0, AnumRow, 0, true);
                        foreach (EFEDof dof in a_mats.Keys)
                        {
                            A[ECone.F].Add(a_mats[dof], AnumRow, ATc_ATr + dofSts[dof], 1E-16, -1, 1, false);
                        }

                        A[ECone.Q].Add(val, AnumRow, ATc, 0, 0, false);

                        if (Add)
                        {
                            foreach (EFEDof dof in I1_mats.Keys)
                            {
                                T[ECone.F].Add(I1_mats[dof], stsPos + dofSts[dof], ATc_ATr + dofSts[dof], 1E-16, true);
                            }
                            foreach (EFEDof dof in I1_mats.Keys)
                            {
                                if (IRef.ContainsKey(ECone.F))
                                    IRef[ECone.F][dof] = -I1_mats[dof];
                            }
                        }
                        if (!Add && dofLst.Contains(EFEDof.dStrr))
                            T[ECone.F].Add(I1_mats[EFEDof.dStrr], stsPos + dofSts[EFEDof.dStrr], ATc_ATr + dofSts[EFEDof.dStrr], 1E-16, true);

                        AnumRow += ATr;
                        if (Add)
                        {
                            posRef[ECone.F] = ATc_ATr; posRef[ECone.Q] = ATc;
                        }
                        K[ECone.Q].Pos.Add(ATc);
                        K[ECone.Q].Con.Add(ATr);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, ATc + ATr);
                        if (!NodCon[nod].ContainsKey(ECone.Q)) NodCon[nod][ECone.Q] = new List<int>();
                        if (!NodPos[nod].ContainsKey(ECone.Q)) NodPos[nod][ECone.Q] = new List<int>();
                        NodCon[nod][ECone.Q].Add(ATr);
                        NodPos[nod][ECone.Q].Add(ATc);
                        //======================================
                        ATr = 3;
                        // Only key 0 is overwritten here, so the deviatoric rows 1 and 2 from the
                        // first block repeat. dSzz must now be in dofLst. At φ = π/6, σzz gets
                        // −0.667 and the constant is 23.09 for c = 10.
                        ATc = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                        a_mats[EFEDof.dSxx][0] = 1;
                        a_mats[EFEDof.dSyy][0] = 1;
                        a_mats[EFEDof.dSzz][0] = -2 * g / h_;
                        if (dofLst.Contains(EFEDof.dStrr))
                            a_mats[EFEDof.dStrr][0] = 2 * f / h_;
                        else
                            Vec.Add(RA, c.HasValue ? 2 * e * c.Value / h_ : k.HasValue ? 2 * f * k.Value / h_ : 0, AnumRow, 0, true);
                        foreach (EFEDof dof in a_mats.Keys)
                        {
                            A[ECone.F].Add(a_mats[dof], AnumRow, ATc_ATr + dofSts[dof], 1E-16, -1, 1, false);
                        }

                        A[ECone.Q].Add(val, AnumRow, ATc, 0, 0, false);

                        AnumRow += ATr;
                        //===============Assembly===============
                        K[ECone.Q].Pos.Add(ATc);
                        K[ECone.Q].Con.Add(ATr);
                        A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, ATc + ATr);
                        if (!NodCon[nod].ContainsKey(ECone.Q)) NodCon[nod][ECone.Q] = new List<int>();
                        if (!NodPos[nod].ContainsKey(ECone.Q)) NodPos[nod][ECone.Q] = new List<int>();
                        NodCon[nod][ECone.Q].Add(ATr);
                        NodPos[nod][ECone.Q].Add(ATc);
                        //======================================
                        ATr = 3;
                        ATc = K[ECone.Q].Pos.Count > 0 ? K[ECone.Q].Pos.Last() + K[ECone.Q].Con.Last() : 0;
                        // In the third block row 0 becomes −σxx−σyy, with 2h/g_ on σzz and 2f/g_
                        // on dStrr, or the constant 2e·c/g_. At φ = π/6 these are 6.0, 4.0 and
                        // 69.28 for c = 10.
                        a_mats[EFEDof.dSxx][0] = -1;
                        a_mats[EFEDof.dSyy][0] = -1;
                        a_mats[EFEDof.dSzz][0] = 2 * h / g_;
                        if (dofLst.Contains(EFEDof.dStrr))
                            a_mats[EFEDof.dStrr][0] = 2 * f / g_;
                        else
                            Vec.Add(RA, c.HasValue ? 2 * e * c.Value / g_ : k.HasValue ? 2 * f * k.Value / g_ : 0, AnumRow, 0, true);
                        foreach (EFEDof dof in a_mats.Keys)
                        {
                            A[ECone.F].Add(a_mats[dof], AnumRow, ATc_ATr + dofSts[dof], 1E-16, -1, 1, false);
                        }

                        A[ECone.Q].Add(val, AnumRow, ATc, 0, 0, false);

                        AnumRow += ATr;
                    }
                    // Both axisymmetric branches end here by registering the F block and the last
                    // Q cone. Unlike the plane case, the F block is added even when ATr_ATr is 0.
                    K[ECone.F].Con.Add(ATr_ATr);
                    K[ECone.F].Pos.Add(ATc_ATr);
                    K[ECone.Q].Pos.Add(ATc);
                    K[ECone.Q].Con.Add(ATr);
                    A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, ATc_ATr + ATr_ATr);
                    A[ECone.Q].NumCol = Math.Max(A[ECone.Q].NumCol, ATc + ATr);
                    NodCon[nod][ECone.Q].Add(ATr);
                    NodPos[nod][ECone.Q].Add(ATc);
                    #endregion
                    break;
                // The solid case uses two adjacent S cones, each sized to the n stress dofs.
                case EDimensionality.Solid:
                    #region MC three-dimensional cohesion
                    int AValNum = n;
                    // The first S cone starts after the last registered S block, and the second
                    // follows it directly. For example, Pos 12, Con 6 and n = 6 give starts 18 and
                    // 24.
                    int ATr_ATs = K[ECone.S].Pos.Count > 0 ? K[ECone.S].Pos.Last() + K[ECone.S].Con.Last() : 0;
                    int ATr_ATs_ = ATr_ATs + AValNum;
                    ATr_ATr = replace ? 1 : Add ? n : 0;
                    // In this case the F block always starts past the last registered one, in
                    // every mode.
                    ATc_ATr = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;
                    if (Add)
                    {
                        // posRef is set before any rows are written, because the non-replace
                        // branch below reads posRef[F] on the first call too.
                        posRef[ECone.F] = ATc_ATr; posRef[ECone.S] = ATr_ATs;
                    }
                    // At φ = π/6, r = 1.5 and u = 0.5/1.5 ≈ 0.333.
                    double r = 1 + sin_phi;
                    double u = (1 - sin_phi) / r;
                    if (replace)
                    {
                        int posdS = 0;
                        if (dofLst.Contains(EFEDof.dStrr))
                            posdS = ATr_ATr++;
                        // The six writes below index all six stress components, so dofLst must
                        // contain each of them.
                        foreach (EFEDof dof in dofLst)
                        {
                            a_mats[dof] = new Dictionary<int, double>();
                            I_mats[dof] = new Dictionary<int, double>();
                        }
                        if (dofLst.Contains(EFEDof.dStrr))
                            a_mats[EFEDof.dStrr][posdS] = 1;
                        // Each stress component maps one-to-one onto an offset 0 to 5 of an S
                        // cone.
                        I_mats[EFEDof.dSxx][0] = 1;
                        I_mats[EFEDof.dSyy][1] = 1;
                        I_mats[EFEDof.dSzz][2] = 1;
                        I_mats[EFEDof.dSxy][3] = 1;
                        I_mats[EFEDof.dSxz][4] = 1;
                        I_mats[EFEDof.dSyz][5] = 1;
                        // The three normal stresses take −1 at the single F offset 0 reserved by
                        // ATr_ATr = 1.
                        a_mats[EFEDof.dSxx][0] = -1;
                        a_mats[EFEDof.dSyy][0] = -1;
                        a_mats[EFEDof.dSzz][0] = -1;

                        // If dStrr is present, its column gets 2 sin φ and this uses a row of its
                        // own. Otherwise the normal stresses carry the constant 2c·cos φ / r,
                        // which is 11.55 for c = 10 at φ = π/6.
                        if (dofLst.Contains(EFEDof.dStrr))
                        {
                            A[ECone.F].Add(2 * sin_phi, AnumRow, ATc_ATr + posdS, 0, false);
                            AnumRow++;
                        }
                        else
                        {
                            a_0_mats[EFEDof.dSxx] = c.HasValue ? c.Value * 2 * cos_phi / r : k.HasValue ? k.Value * 2 * sin_phi / r : 0;
                            a_0_mats[EFEDof.dSyy] = c.HasValue ? c.Value * 2 * cos_phi / r : k.HasValue ? k.Value * 2 * sin_phi / r : 0;
                            a_0_mats[EFEDof.dSzz] = c.HasValue ? c.Value * 2 * cos_phi / r : k.HasValue ? k.Value * 2 * sin_phi / r : 0;
                        }
                        // Each stress component gets one row: the same offset in both S cones,
                        // a·(1−u) in the F column, and its constant. At φ = π/6 the F coefficient
                        // is −0.667.
                        foreach (EFEDof dof in I_mats.Keys.Where(dof => dof != EFEDof.dStrr))
                        {
                            A[ECone.S].Add(I_mats[dof], AnumRow, ATr_ATs, 1E-16, 1, 1, true);
                            A[ECone.S].Add(I_mats[dof], AnumRow, ATr_ATs_, 1E-16, 1, 1, true);

                            if (a_mats.ContainsKey(dof))
                                foreach (int i in a_mats[dof].Keys)
                                {
                                    A[ECone.F].Add(a_mats[dof][i] * (1 - u), AnumRow, ATc_ATr + i, 1E-16, true);
                                }

                            if (a_0_mats.ContainsKey(dof))
                                Vec.Add(RA, a_0_mats[dof], AnumRow, 0, true);

                            AnumRow++;
                        }

                        // The first call writes the T map for both F and S entries and keeps their
                        // negated DRef copies.
                        if (Add)
                        {
                            foreach (EFEDof dof in a_mats.Keys.Where(dof => dof != EFEDof.dStrr))
                            {
                                foreach (int i in a_mats[dof].Keys)
                                {
                                    T[ECone.F].Add(a_mats[dof][i], stsPos + dofSts[dof], ATc_ATr + i, 1E-16, true);
                                }
                                if (DRef.ContainsKey(ECone.F))
                                {
                                    DRef[ECone.F][dof] = new Dictionary<int, double>();
                                    foreach (int i in a_mats[dof].Keys)
                                    {
                                        DRef[ECone.F][dof][i] = -a_mats[dof][i];
                                    }
                                }
                            }
                            foreach (EFEDof dof in I_mats.Keys.Where(dof => dof != EFEDof.dStrr))
                            {
                                foreach (int i in I_mats[dof].Keys)
                                {
                                    T[ECone.S].Add(I_mats[dof][i], stsPos + dofSts[dof], ATr_ATs + i, 1E-16, true);
                                }
                                if (DRef.ContainsKey(ECone.S))
                                {
                                    DRef[ECone.S][dof] = new Dictionary<int, double>();
                                    foreach (int i in I_mats[dof].Keys)
                                    {
                                        DRef[ECone.S][dof][i] = -I_mats[dof][i];
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Later calls add linking rows for the F and S entries. No constant is
                            // subtracted here, because this case never fills RRef.
                            foreach (EFEDof dof in dofLst.Where(dof => dof != EFEDof.dStrr))
                            {
                                if (a_mats.ContainsKey(dof)) A[ECone.F].Add(a_mats[dof], AnumRow, ATc_ATr, 1E-16, 1, 1, false);
                                if (I_mats.ContainsKey(dof)) A[ECone.S].Add(I_mats[dof], AnumRow, ATr_ATs, 1E-16, 1, 1, false);
                                foreach (ECone cone in DRef.Keys)
                                {
                                    if (DRef[cone].ContainsKey(dof)) A[cone].Add(DRef[cone][dof], AnumRow, posRef[cone], 1E-16, 1, 1, false);
                                }
                                AnumRow++;
                            }
                        }
                        if (dofLst.Contains(EFEDof.dStrr))
                            T[ECone.F].Add(a_mats[EFEDof.dStrr], stsPos + dofSts[EFEDof.dStrr], ATc_ATr, 1E-16, 1, 1, true);
                    }
                    //======================================
                    else
                    {
                        // Non-replace solid mode writes two n-row blocks, one row per stress dof
                        // at AnumRow + dofSts[dof]. Each block is filled by one S cone through the
                        // n ones in val.
                        double[] val = Vec.Init(new double[AValNum], 1.0);
                        foreach (EFEDof dof in dofLst)
                        {
                            I1_mats[dof] = 1;
                        }
                        foreach (EFEDof dof in dofLst)
                        {
                            a_mats[dof] = new Dictionary<int, double>();
                        }
                        // This adds one extra F column right after the reserved ones, at offset n
                        // on a first call and 0 later. It holds the sum of the normal stresses,
                        // and ATr_ATr is incremented so that the column is registered.
                        a_mats[EFEDof.dSxx][ATr_ATr] = 1;
                        a_mats[EFEDof.dSyy][ATr_ATr] = 1;
                        a_mats[EFEDof.dSzz][ATr_ATr] = 1;
                        ATr_ATr++;

                        // With dStrr, its coefficient is 2 sin φ / r, which is 0.667 at φ = π/6.
                        // Otherwise each normal stress row gets the constant 2c·cos φ / r.
                        if (dofLst.Contains(EFEDof.dStrr))
                            a_mats[EFEDof.dStrr][0] = 2 * sin_phi / r;
                        else
                        {
                            a_0_mats[EFEDof.dSxx] = c.HasValue ? c.Value * 2 * cos_phi / r : k.HasValue ? k.Value * 2 * sin_phi / r : 0;
                            a_0_mats[EFEDof.dSyy] = c.HasValue ? c.Value * 2 * cos_phi / r : k.HasValue ? k.Value * 2 * sin_phi / r : 0;
                            a_0_mats[EFEDof.dSzz] = c.HasValue ? c.Value * 2 * cos_phi / r : k.HasValue ? k.Value * 2 * sin_phi / r : 0;
                        }
                        // The first block negates the first call's stress columns at posRef[F] and
                        // also negates the extra-column coefficients.
                        foreach (EFEDof dof in I1_mats.Keys)
                        {
                            A[ECone.F].Add(-I1_mats[dof], AnumRow + dofSts[dof], posRef[ECone.F] + dofSts[dof], 1E-16, true);
                        }
                        foreach (EFEDof dof in a_mats.Keys)
                        {
                            foreach (int i in a_mats[dof].Keys)
                                A[ECone.F].Add(-a_mats[dof][i], AnumRow + dofSts[dof], ATc_ATr + i, 1E-16, false);
                        }

                        A[ECone.S].Add(val, AnumRow, ATr_ATs, 0, 0, false);
                        AnumRow += AValNum;
                        // The second block adds the stress columns back with u times the
                        // extra-column coefficients. It also receives the constants for the
                        // normal-stress rows.
                        foreach (EFEDof dof in I1_mats.Keys)
                        {
                            A[ECone.F].Add(I1_mats[dof], AnumRow + dofSts[dof], posRef[ECone.F] + dofSts[dof], 1E-16, true);
                        }
                        foreach (EFEDof dof in a_mats.Keys)
                        {
                            foreach (int i in a_mats[dof].Keys)
                                A[ECone.F].Add(u * a_mats[dof][i], AnumRow + dofSts[dof], ATc_ATr + i, 1E-16, false);
                        }
                        A[ECone.S].Add(val, AnumRow, ATr_ATs_, 0, 0, false);
                        foreach (EFEDof dof in a_0_mats.Keys)
                        {
                            Vec.Add(RA, a_0_mats[dof], AnumRow + dofSts[dof], 0, true);
                        }
                        AnumRow += AValNum;

                        // As in the other non-replace paths, only the first call writes the
                        // identity map into T and records IRef.
                        if (Add)
                        {
                            foreach (EFEDof dof in I1_mats.Keys)
                            {
                                T[ECone.F].Add(I1_mats[dof], stsPos + dofSts[dof], ATc_ATr + dofSts[dof], 1E-16, true);
                            }
                            foreach (EFEDof dof in I1_mats.Keys)
                            {
                                if (IRef.ContainsKey(ECone.F))
                                    IRef[ECone.F][dof] = -I1_mats[dof];
                            }
                        }
                    }
                    // The F block is registered only if columns were reserved.
                    if (ATr_ATr > 0)
                    {
                        K[ECone.F].Con.Add(ATr_ATr);
                        K[ECone.F].Pos.Add(ATc_ATr);
                    }
                    // Two S cones of n columns each are registered back to back, and NumCol is
                    // widened to cover the second.
                    K[ECone.S].Pos.Add(ATr_ATs);
                    K[ECone.S].Con.Add(AValNum);
                    K[ECone.S].Pos.Add(ATr_ATs_);
                    K[ECone.S].Con.Add(AValNum);
                    A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, ATc_ATr + ATr_ATr);
                    A[ECone.S].NumCol = Math.Max(A[ECone.S].NumCol, ATr_ATs_ + AValNum);
                    if (!NodCon[nod].ContainsKey(ECone.S)) NodCon[nod][ECone.S] = new List<int>();
                    if (!NodPos[nod].ContainsKey(ECone.S)) NodPos[nod][ECone.S] = new List<int>();
                    // For nod, both S cones are recorded as a single entry of size 2n starting at
                    // the first cone, unlike the Q cases, which record each cone separately.
                    NodCon[nod][ECone.S].Add(AValNum * 2);
                    NodPos[nod][ECone.S].Add(ATr_ATs);
                    #endregion
                    break;
            }
        }
    }
}
