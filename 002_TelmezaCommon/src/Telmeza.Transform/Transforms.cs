/*
 * Builds the cone data of a conic program for one group of degrees of freedom at a time. K records
 * where each block of cone variables starts and how long it is, T maps stresses or other
 * quantities onto cone variables, A holds constraint rows, and RA and RT hold values keyed by row.
 * ArrangeTransforms resets these containers before the Transform methods append blocks. Each new
 * block of a cone kind starts right after the last block in K[cone].Pos and K[cone].Con, and ref
 * row counters carry the next free A row from call to call. TransformStress and TransformHead pick
 * a routine by yield type name, building constraints for options 0 to 2 and calling the Update
 * routines for option 3. GetMultiplier reads the static maps NodCon and NodStr to sum the norms of
 * a node's cone blocks in a solution vector.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telmeza.Fem;
using Telmeza.Conic;

using Synevan.Data;
using Synevan.Numeric;

namespace Telmeza.Transform
{
    public static partial class Transforms
    {
        //Cone and node dependency check
        public static Dictionary<Telmeza.Fem.FENode, Dictionary<Telmeza.Conic.ECone, List<Int32>>> NodCon;
        public static Dictionary<Telmeza.Fem.FENode, Dictionary<Telmeza.Conic.ECone, List<Int32>>> NodPos;
        /// <summary>
        /// Start index, per node and cone kind, of the node's first block in the multiplier vector;
        /// GetMultiplier reads it for every cone kind listed under the node in NodCon, so each of
        /// those needs an entry here.
        /// </summary>
        public static Dictionary<Fem.FENode, Dictionary<Conic.ECone, Int32>> NodStr;

        //Necessary output for setting multipliers
        public static Dictionary<Material, Dictionary<ECone, Dictionary<EFEDof, Dictionary<Int32, double>>>> D;
        public static Dictionary<Material, Dictionary<ECone, Dictionary<EFEDof, double>>> R;
        public static Dictionary<Material, Dictionary<ECone, Dictionary<EFEDof, double>>> I;
        public static Dictionary<Material, List<EFEDof>> DofTrf;
        public static Dictionary<Material, List<EFEDof>> DofCon;
        public static Dictionary<Material, List<EFEDof>> DofCmp;

        //directional cosine
        public static Dictionary<Material, Dictionary<EFEDof, double>> DirCos;

        /// <summary>
        /// Sums the Euclidean norms of the cone blocks that belong to nod inside multiplier, and
        /// returns 0 when NodCon is null or has no entry for the node.
        /// </summary>
        public static double GetMultiplier(this FENode nod, double[] multiplier)
        {
            double ret = 0;
            if (NodCon != null && NodCon.ContainsKey(nod))
            {
                foreach (var iCone in NodCon[nod].Keys)
                {
                    // Blocks of one cone kind lie back to back from this start index, so str is
                    // advanced by each block's size after it is read.
                    int str = NodStr[nod][iCone];
                    // Each entry is a block size; e.g. for a Q cone with str = 10 and sizes [4,
                    // 3], the first pass reads entries 11 to 13, and the second starts at 14 and
                    // reads 15 and 16.
                    foreach (var iPos in NodCon[nod][iCone])
                    {
                        switch (iCone)
                        {
                            // L blocks copy all iPos entries, starting at str, into a temporary
                            // array of that size before taking the norm.
                            case ECone.L:
                                double[] tmp1 = new double[iPos];
                                tmp1 = Vec.CopyTo(multiplier, tmp1, str, str + iPos, -str);
                                ret += Math.Sqrt(Calc.DotProduct(tmp1, tmp1));
                                break;
                            // Q blocks drop their first entry, so only the remaining iPos - 1
                            // entries enter the norm.
                            case ECone.Q:
                                double[] tmp2 = new double[iPos - 1];
                                tmp2 = Vec.CopyTo(multiplier, tmp2, str + 1, str + iPos, -str - 1);
                                ret += Math.Sqrt(Calc.DotProduct(tmp2, tmp2));
                                break;
                            // R blocks drop their first two entries and take the norm of the
                            // remaining iPos - 2.
                            case ECone.R:
                                double[] tmp3 = new double[iPos - 2];
                                tmp3 = Vec.CopyTo(multiplier, tmp3, str + 2, str + iPos, -str - 2);
                                ret += Math.Sqrt(Calc.DotProduct(tmp3, tmp3));
                                break;
                            // Other cone kinds add nothing to the sum but still move str past
                            // their block.
                            default:
                                break;
                        }
                        str += iPos;
                    }

                }
            }
            return ret;
        }


        // reset constraint cone, cone affine transform matrix, coefficients for cone preparation
        public static void RemoveTransforms(object dofTyp,
                                            SortedList<object, Dictionary<ECone, Cone>> K,
                                            SortedList<object, Dictionary<ECone, CoordList>> A,
                                            SortedList<object, Dictionary<Int32, double>> RA,
                                            SortedList<object, Dictionary<ECone, CoordList>> T,
                                            SortedList<object, Dictionary<Int32, double>> RT)
        {
            // The same key is dropped from all five lists; SortedList.Remove leaves a list
            // unchanged when the key is absent, so repeating the call has no further effect.
            K.Remove(dofTyp);
            A.Remove(dofTyp);
            RA.Remove(dofTyp);
            T.Remove(dofTyp);
            RT.Remove(dofTyp);
        }

        // clean up  constraint cone, cone affine transform matrix, coefficients for cone preparation
        public static void ArrangeTransforms(object dofTyp, int dofNum,
                                             SortedList<object, Dictionary<ECone, Cone>> K,
                                             SortedList<object, Dictionary<ECone, CoordList>> A,
                                             SortedList<object, Dictionary<Int32, double>> RA,
                                             SortedList<object, Dictionary<ECone, CoordList>> T,
                                             SortedList<object, Dictionary<Int32, double>> RT)
        {
            // The containers for dofTyp are replaced with new objects, not cleared, so any
            // reference to the old dictionaries held elsewhere keeps the old data.
            K[dofTyp] = new Dictionary<ECone, Cone>();
            A[dofTyp] = new Dictionary<ECone, CoordList>();
            T[dofTyp] = new Dictionary<ECone, CoordList>();
            RA[dofTyp] = new Dictionary<int, double>();
            RT[dofTyp] = new Dictionary<int, double>();
            foreach (ECone icone in Enum.GetValues(typeof(ECone)))
            {
                // Every ECone value gets an empty cone, so later code can index K, A and T by any
                // cone kind without checking for the key; Init is called on the cone dictionary
                // once per cone kind.
                K[dofTyp][icone] = new Cone(0);
                K[dofTyp].Init();
                A[dofTyp][icone] = new CoordList(0, 0);
                // T blocks get dofNum as their second size from the start, while A blocks start at
                // 0 by 0 and are widened later through NumCol and NumRow as blocks are added.
                T[dofTyp][icone] = new CoordList(0, dofNum);
            }
        }

        /// <summary>
        /// Adds a one-entry F block for the objective, with T coefficient 1.0 linking entry 0 to
        /// the new block's column.
        /// </summary>
        public static void TransformObj(Dictionary<ECone, Cone> K,
                                        Dictionary<ECone, CoordList> A,
                                        Dictionary<Int32, double> RA,
                                        Dictionary<ECone, CoordList> T,
                                        Dictionary<Int32, double> RT,
                                        ref Int32 AnumRow)
        {
            int rowPls = 1;

            // Next free F position is the last block's start plus its size, or 0 when there is
            // none; e.g. Pos = [0, 3] and Con = [3, 2] give 5. Every cone kind in this file uses
            // the same rule.
            Int32 posF1 = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;

            // objective
            T[ECone.F].Add(1.0, 0, posF1, 0, true);
            // structure
            K[ECone.F].Pos.Add(posF1);
            K[ECone.F].Con.Add(rowPls);
        }

        /// <summary>
        /// Appends constraints for one node's stress variables for each yield in yldLst in order,
        /// passing rowPls by ref so each routine continues at the row where the previous one ended.
        /// </summary>
        public static void TransformStress(Dictionary<ECone, Cone> K,
                                           Dictionary<ECone, CoordList> A,
                                           Dictionary<Int32, double> RA,
                                           Dictionary<ECone, CoordList> T,
                                           Dictionary<Int32, double> RT,
                                           IList<Yield> yldLst,
                                           Int32 dim,
                                           Boolean replace,
                                           EDimensionality prbSts,
                                           FENode nod,
                                           Material mat,
                                           Dictionary<EFEType, Int32[,]> dfm,
                                           Int32 numSts,
                                           ref Int32 rowPls,
                                           Int32 option = 0)
        {
            // stress snippet pack within this function
            Dictionary<EFEDof, Int32> stsPck = FENode.MatDof[mat][EFEDofType.Stress];

            // Options 0, 1 and 2 build the same constraints; option 3 only calls the Update
            // routines, and any other option value adds nothing.
            foreach (var yld in yldLst)
            {
                // transform functions
                switch (option)
                {
                    case 0:
                    case 1:
                    case 2:
                        switch (yld.Typ)
                        {
                            case "Free":
                                // All stress variables are left free; when the pack has a pore
                                // pressure entry St_p, its index goes in skipVar, so that variable
                                // gets coefficient 0 in T.
                                TransformFree(K, nod.Str, stsPck.Count, A, T, ref rowPls, false, stsPck.ContainsKey(EFEDof.St_p) ? new List<Int32> { stsPck[EFEDof.St_p] } : null);
                                break;
                            case "Mohr-Coulomb":
                            case "Fluid":
                                // Mohr-Coulomb and Fluid share one routine, which also needs the
                                // Volume entry of dfm.
                                TransformMC(K, dim, replace, prbSts, nod, yld.Par, mat, A, RA, T, RT, dfm[EFEType.Volume], ref rowPls);
                                break;
                            case "Drucker-Prager":
                                TransformDP(K, dim, replace, prbSts, nod, yld.Par, mat, A, RA, T, RT, ref rowPls);
                                break;
                            case "Tresca":
                                TransformTS(K, dim, replace, prbSts, nod, yld.Par, mat, A, RA, T, RT, ref rowPls);
                                break;
                            case "AUS":
                                TransformAUS(K, dim, replace, prbSts, nod, yld.Par, mat, A, RA, T, RT, ref rowPls);
                                break;
                            case "Hoek-Brown":
                            case "GSK":
                            case "Bolton":
                                // Hoek-Brown, GSK and Bolton share the TransformMCDynLin routine.
                                TransformMCDynLin(K, dim, replace, prbSts, nod, yld.Par, mat, A, RA, T, RT, ref rowPls);
                                break;
                            case "Modified Cam Clay":
                                TransformCC(K, dim, replace, prbSts, nod, yld.Par, mat, A, RA, T, RT, ref rowPls);
                                break;
                            case "HMC":
                                TransformHMC(K, dim, replace, prbSts, nod, yld.Par, mat, A, RA, T, RT, dfm[EFEType.Volume], ref rowPls);
                                break;
                            case "Rigid":
                            case "Rigid Plate":
                            case "Linear Elastic":
                            case "Pile":
                            case "Nail":
                                // Handled the same way as Free: the stresses get no yield
                                // constraint.
                                TransformFree(K, nod.Str, stsPck.Count, A, T, ref rowPls, false, stsPck.ContainsKey(EFEDof.St_p) ? new List<Int32> { stsPck[EFEDof.St_p] } : null);
                                break;
                            case "Plate":
                                TransformPlate(K, dim, replace, prbSts, nod, numSts, yld.Par, A, RA, T, RT, ref rowPls);
                                break;
                            case "Geogrid":
                                // Geogrid bounds the variable at nod.Str between the parameters
                                // n0- and n0+.
                                TransformBounds(K, replace, nod, nod.Str, yld.Par["n0-"], yld.Par["n0+"], A, RA, T, RT, ref rowPls);
                                break;
                            case "Connector":
                                // Plane strain and axisymmetric connectors get a module bound n0;
                                // 3D connectors leave numSts variables free, and any other
                                // dimensionality adds nothing.
                                switch (prbSts)
                                {
                                    case EDimensionality.Axisymmetric:
                                    case EDimensionality.Planestrain:
                                        TransformModule(K, replace, nod, nod.Str, yld.Par["n0"], A, RA, T, RT, ref rowPls);
                                        break;
                                    case EDimensionality.Threedim:
                                        TransformFree(K, nod.Str, numSts, A, T, ref rowPls);
                                        break;
                                }
                                break;
                            case "Hinge":
                                TransformModule(K, replace, nod, nod.Str, yld.Par["m0"], A, RA, T, RT, ref rowPls);
                                break;
                            case "SpringShaft":
                                TransformModule(K, replace, nod, nod.Str, yld.Par["FA"], A, RA, T, RT, ref rowPls);
                                // The second spring variable at nod.Str + 1 is bounded by FL when
                                // that parameter is given, and otherwise stays free.
                                if (yld.Par.ContainsKey("FL"))
                                {
                                    TransformModule(K, replace, nod, nod.Str + 1, yld.Par["FL"], A, RA, T, RT, ref rowPls);
                                }
                                else
                                {
                                    TransformFree(K, nod.Str + 1, 1, A, T, ref rowPls);
                                }
                                break;
                            case "SpringBase":
                                // The base spring variable is bounded between -FB and 0.
                                TransformBounds(K, replace, nod, nod.Str, -yld.Par["FB"], 0.0, A, RA, T, RT, ref rowPls);
                                break;
                            case "EPWP":
                                TransformEPWP(K, nod, yld.Par, stsPck, A, RA, T, RT, ref rowPls);
                                break;
                        }
                        break;
                    // In the update pass only the listed types are handled; Free, Rigid, Rigid
                    // Plate, Linear Elastic, Pile, Nail, Hoek-Brown, GSK, Bolton and HMC have no
                    // branch here.
                    case 3:
                        switch (yld.Typ)
                        {
                            case "Mohr-Coulomb":
                            case "Fluid":
                                UpdateMC(K, dim, replace, prbSts, nod, yld.Par, mat, RA, RT, dfm[EFEType.Volume], ref rowPls);
                                break;
                            case "Drucker-Prager":
                                UpdateDP(K, dim, replace, prbSts, nod, yld.Par, mat, RA, RT, ref rowPls);
                                break;
                            case "Tresca":
                                UpdateTS(K, dim, replace, prbSts, nod, yld.Par, mat, RA, RT, ref rowPls);
                                break;
                            case "AUS":
                                UpdateAUS(K, dim, replace, prbSts, nod, yld.Par, mat, RA, RT, ref rowPls);
                                break;
                            case "Modified Cam Clay":
                                UpdateCC(K, dim, replace, prbSts, nod, yld.Par, mat, RA, RT, ref rowPls);
                                break;
                            case "Plate":
                                UpdatePlate(K, dim, replace, prbSts, nod, numSts, yld.Par, RA, RT, ref rowPls);
                                break;
                            case "Geogrid":
                                UpdateBounds(replace, yld.Par["n0-"], yld.Par["n0+"], RA, ref rowPls);
                                break;
                            case "Connector":
                                // Only planar and axisymmetric connectors have a module bound to
                                // refresh; the 3D case has no branch here.
                                switch (prbSts)
                                {
                                    case EDimensionality.Axisymmetric:
                                    case EDimensionality.Planestrain:
                                        UpdateModule(replace, yld.Par["n0"], RA, ref rowPls);
                                        break;
                                }
                                break;
                            case "Hinge":
                                UpdateModule(replace, yld.Par["m0"], RA, ref rowPls);
                                break;
                            case "SpringShaft":
                                UpdateModule(replace, yld.Par["FA"], RA, ref rowPls);
                                // The FL bound is refreshed only when present, matching the free
                                // variable built in the other case.
                                if (yld.Par.ContainsKey("FL"))
                                {
                                    UpdateModule(replace, yld.Par["FL"], RA, ref rowPls);
                                }
                                break;
                            case "SpringBase":
                                UpdateBounds(replace, -yld.Par["FB"], 0.0, RA, ref rowPls);
                                break;
                            case "EPWP":
                                UpdateEPWP(K, nod, yld.Par, stsPck, RA, RT, ref rowPls);
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the same option scheme as TransformStress, but only SPWP yields add anything;
        /// dofMat gives the offset of St_W within the node's block.
        /// </summary>
        public static void TransformHead(Dictionary<ECone, Cone> K,
                                         Dictionary<ECone, CoordList> A,
                                         Dictionary<Int32, double> RA,
                                         Dictionary<ECone, CoordList> T,
                                         Dictionary<Int32, double> RT,
                                         IList<Yield> yldLst,
                                         FENode nod,
                                         Dictionary<EFEDof, Int32> dofMat,
                                         ref Int32 rowPls,
                                         Int32 option = 0)
        {
            // transform functions
            foreach (var yld in yldLst)
            {
                switch (option)
                {
                    case 0:
                    case 1:
                    case 2:
                        switch (yld.Typ)
                        {
                            case "SPWP":
                                TransformSPWP(K, nod, yld.Par, dofMat, A, RA, T, RT, ref rowPls);
                                break;
                        }
                        break;
                    case 3:
                        switch (yld.Typ)
                        {
                            case "SPWP":
                                UpdateSPWP(K, nod, yld.Par, dofMat, RA, RT, ref rowPls);
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Adds one R cone per positive entry of blocks, tying its block entries to A rows and
        /// fixing its second entry through an eta row placed after all block rows.
        /// </summary>
        public static void TransformQuad(Dictionary<ECone, Cone> K,
                                         Dictionary<ECone, CoordList> A,
                                         Dictionary<Int32, double> RA,
                                         Dictionary<ECone, CoordList> T,
                                         Dictionary<Int32, double> RT,
                                         List<Int32> blocks,
                                         Dictionary<EOptControl, double> OptCtr,
                                         ref Int32 AnumRow)
        {
            // index of A row = blocks count + row plus
            Int32 AnumRowInd = AnumRow + (blocks == null || blocks.Count == 0 ? 0 : blocks.Where(i => i > 0).Sum());

            // eta in t = totalEtas
            Int32 seqPos = -1;
            // Example: blocks = [3, 0, 2] and AnumRow = 10 give AnumRowInd = 15. The first block
            // takes rows 10 to 12 plus eta row 15, the zero block is skipped, and the second takes
            // rows 13 and 14 plus eta row 16. AnumRow ends at 17.
            for (Int32 bl = 0; blocks != null && bl < blocks.Count; bl++)
            {
                Int32 block = blocks[bl];
                if (block > 0)
                {
                    // block index
                    seqPos++;

                    // position of affine transformation
                    Int32 posR = K[ECone.R].Pos.Count > 0 ? K[ECone.R].Pos.Last() + K[ECone.R].Con.Last() : 0;

                    // initialize affine transformations for radii
                    double[] v1 = Vec.Init(new double[block], -1);
                    double[] v2 = new double[block];
                    // T links the block's sequence number seqPos, counted over positive blocks
                    // only, to the first entry of the new R cone.
                    T[ECone.R].Add(1, seqPos, posR, 0, true);
                    // Each block row puts -1 on one block entry, starting at column posR + 2, and
                    // gets value 0 from v2 in RA.
                    A[ECone.R].Add(v1, AnumRow, posR + 2, 0);
                    Vec.Add(RA, v2, AnumRow);

                    // row for epigraph variable eta
                    A[ECone.R].Add(1, AnumRowInd, posR + 1);
                    // One row fixes the second cone entry posR + 1 to maxeta * totalEtasInv, or to
                    // 1 when totalEtas is 0.
                    Vec.Add(RA, OptCtr[EOptControl.totalEtas] != 0.0 ? OptCtr[EOptControl.maxeta] * OptCtr[EOptControl.totalEtasInv] : 1, AnumRowInd);
                    AnumRow = AnumRow + block; AnumRowInd++;

                    // radii cones
                    K[ECone.R].Pos.Add(posR);
                    // The cone size is block + 2: two leading entries plus the block.
                    K[ECone.R].Con.Add(block + 2);

                    // set up limits of A
                    A[ECone.R].NumCol = Math.Max(A[ECone.R].NumCol, posR + block + 2);
                    A[ECone.R].NumRow = Math.Max(A[ECone.R].NumRow, AnumRowInd);
                }
            }
            // Leaves AnumRow past the eta rows; with null or empty blocks it is unchanged.
            AnumRow = AnumRowInd;
        }

        /// <summary>
        /// Adds mltNum free multiplier variables in one F block and, for each finite limit in
        /// OptCtr, a set of mltNum rows tying them to a new L block.
        /// </summary>
        public static void TransformMult(Dictionary<ECone, Cone> K,
                                         Dictionary<ECone, CoordList> A,
                                         Dictionary<Int32, double> RA,
                                         Dictionary<ECone, CoordList> T,
                                         Dictionary<Int32, double> RT,
                                         Dictionary<EOptControl, double> OptCtr,
                                         Int32 mltNum,
                                         ref Int32 AnumRow)
        {
            Int32 rowPls = mltNum;

            Int32 posF1 = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;
            double[] v0m = Vec.Init(new double[rowPls], 1.0);

            // mult >= 0
            T[ECone.F].Add(v0m, 0, posF1, 0, 0, true);
            K[ECone.F].Pos.Add(posF1);
            K[ECone.F].Con.Add(rowPls);

            // lUm equal to negative infinity means no such limit, so no rows or L block are added.
            if (OptCtr[EOptControl.lUm] != Double.NegativeInfinity)
            {
                Int32 num = mltNum;
                Int32 posL1 = K[ECone.L].Pos.Count > 0 ? K[ECone.L].Pos.Last() + K[ECone.L].Con.Last() : 0;
                double[] v1m = new double[num];
                v1m = Vec.Init(v1m, OptCtr[EOptControl.lUm]);

                // mult + lUm >= 0
                A[ECone.F].Add(v0m, AnumRow, posF1, 0, 0);
                // Row i reads mult_i - s_i = lUm, where s_i is entry i of the new L block.
                A[ECone.L].Add(Vec.Multiply(v0m, -1), AnumRow, posL1, 0);
                Vec.Add(RA, v1m, AnumRow);
                AnumRow = AnumRow + num;

                // set up limits of A
                A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, posF1 + rowPls);
                A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, posL1 + num);

                // cone for lUm
                K[ECone.L].Pos.Add(posL1);
                K[ECone.L].Con.Add(num);
            }

            // Likewise skipped when lLm is positive infinity.
            if (OptCtr[EOptControl.lLm] != Double.PositiveInfinity)
            {
                Int32 num = mltNum;
                Int32 posL1 = K[ECone.L].Pos.Count > 0 ? K[ECone.L].Pos.Last() + K[ECone.L].Con.Last() : 0;
                double[] v1mInv = new double[num];
                v1mInv = Vec.Init(v1mInv, OptCtr[EOptControl.lLm]);

                // mult - lLm >= 0
                A[ECone.F].Add(v0m, AnumRow, posF1, 0, 0);
                // Row i reads mult_i + s_i = lLm; both sets of rows use the same F columns, since
                // posF1 is computed once.
                A[ECone.L].Add(v0m, AnumRow, posL1, 0, 0);
                Vec.Add(RA, v1mInv, AnumRow);
                AnumRow = AnumRow + num;

                // set up limits of A
                A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, posF1 + rowPls);
                A[ECone.L].NumCol = Math.Max(A[ECone.L].NumCol, posL1 + num);

                // cone for lLm
                K[ECone.L].Pos.Add(posL1);
                K[ECone.L].Con.Add(num);
            }
        }

        /// <summary>
        /// Leaves numFxd variables free in an F block mapped from position 0; no A rows are added,
        /// since setZero keeps its default of false.
        /// </summary>
        public static void TransformFixed(Dictionary<ECone, Cone> K,
                                          Dictionary<ECone, CoordList> A,
                                          Dictionary<Int32, double> RA,
                                          Dictionary<ECone, CoordList> T,
                                          Dictionary<Int32, double> RT,
                                          Int32 numFxd,
                                          ref Int32 AnumRow)
        {
            // position of the fixed stresses
            Int32 stsPos = 0;
            // number of fixed stresses
            Int32 numSts = numFxd;

            TransformFree(K, stsPos, numSts, A, T, ref AnumRow);
        }

        /// <summary>
        /// With a terminal value pᵗ, the pore pressure variable is constrained through
        /// TransformPlane with coefficient -1 on St_p; without it, a single free variable is placed
        /// at nod.Str plus the St_p offset from dofMat.
        /// </summary>
        public static void TransformEPWP(Dictionary<ECone, Cone> K,
                                         FENode nod,
                                         Dictionary<String, double> yldPar,
                                         Dictionary<EFEDof, Int32> dofMat,
                                         Dictionary<ECone, CoordList> A,
                                         Dictionary<Int32, double> RA,
                                         Dictionary<ECone, CoordList> T,
                                         Dictionary<Int32, double> RT,
                                         ref Int32 AnumRow)
        {
            // transform the EPWP variable
            if (yldPar.ContainsKey("pᵗ"))
            {
                // the terminal EPWP
                TransformPlane(K, true, nod, yldPar["pᵗ"],
                    new Dictionary<EFEDof, double> { { EFEDof.St_p, -1.0 } },
                    A, RA, T, RT, null, null, null, ref AnumRow, nod.Str, null, dofMat);
            }
            else
            {
                // not terminal, leave the variable free
                Transforms.TransformFree(K, nod.Str + dofMat[EFEDof.St_p], 1, A, T, ref AnumRow);
            }
        }

        /// <summary>
        /// Same as TransformEPWP, but for the St_W variable.
        /// </summary>
        public static void TransformSPWP(Dictionary<ECone, Cone> K,
                                         FENode nod,
                                         Dictionary<String, double> yldPar,
                                         Dictionary<EFEDof, Int32> dofMat,
                                         Dictionary<ECone, CoordList> A,
                                         Dictionary<Int32, double> RA,
                                         Dictionary<ECone, CoordList> T,
                                         Dictionary<Int32, double> RT,
                                         ref Int32 AnumRow)
        {
            // transform the SPWP variable
            if (yldPar.ContainsKey("pᵗ"))
            {
                // the terminal SPWP
                TransformPlane(K, true, nod, yldPar["pᵗ"],
                    new Dictionary<EFEDof, double> { { EFEDof.St_W, -1.0 } },
                    A, RA, T, RT, null, null, null, ref AnumRow, nod.Str, null, dofMat);
            }
            else
            {
                // not terminal, leave the variable free
                Transforms.TransformFree(K, nod.Str + dofMat[EFEDof.St_W], 1, A, T, ref AnumRow);
            }
        }

        /// <summary>
        /// Creates an F block of numSts variables at the next F position and maps positions from
        /// stsPos onward into it with unit coefficients.
        /// </summary>
        public static void TransformFree(Dictionary<ECone, Cone> K,
                                         Int32 stsPos,
                                         Int32 numSts,
                                         Dictionary<ECone, CoordList> A,
                                         Dictionary<ECone, CoordList> T,
                                         ref Int32 AnumRow,
                                         Boolean setZero = false,
                                         List<Int32> skipVar = null)
        {
            // number of free stresses and transformation variables
            Int32 rowPls = numSts;

            // position of the affine transformation
            Int32 posF1 = K[ECone.F].Pos.Count > 0 ? K[ECone.F].Pos.Last() + K[ECone.F].Con.Last() : 0;

            // transformation
            double[] v0m = Vec.Init(new double[rowPls], 1.0);
            // Indices in skipVar at or beyond numSts are ignored; those inside get coefficient 0,
            // which also carries into the A rows when setZero is set.
            if (skipVar != null)
            {
                foreach (var skip in skipVar)
                    if (skip < rowPls)
                        v0m[skip] = 0.0;
            }
            T[ECone.F].Add(v0m, stsPos, posF1, 0, 0, true);
            K[ECone.F].Pos.Add(posF1);
            K[ECone.F].Con.Add(rowPls);

            // force the variables to be zero
            if (setZero)
            {
                // Adds one A row per variable with the same coefficients, so AnumRow moves only
                // when setZero is true.
                A[ECone.F].Add(v0m, AnumRow, posF1, 0, 0);
                AnumRow = AnumRow + rowPls;
                A[ECone.F].NumCol = Math.Max(A[ECone.F].NumCol, posF1 + rowPls);
            }
        }
    }
}
