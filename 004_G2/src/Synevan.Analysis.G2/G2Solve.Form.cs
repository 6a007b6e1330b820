/*
 * Builds the conic program that the optimizer solves. ComposeFlow fills Opt for the hydraulic
 * problem, and ComposeMech handles mechanical phases: it chooses ComposePlastic or ComposeElastic
 * by phase, then compresses the constraints and removes redundant rows. actRow and rdnRow record
 * where each kept or removed row came from. The option argument selects the depth of the build:
 * low values rebuild matrices and cones, while 3 only refreshes the right-hand side through those
 * stored row maps, so it needs an earlier full build of the same structure. RefreshTransforms
 * clears one degree-of-freedom type's transform blocks and reports whether they must be formed
 * again, and Scale records the row norms that Validate later uses to unscale the dual values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Telmeza.Conic;
using Telmeza.Extensions;
using Telmeza.Mesh.D2;
using Telmeza.Transform;
using Synevan.Data;
using Synevan.Numeric;
using Sp.Agent.Core.Execution;
using Synevan.Localize;

namespace Synevan.Analysis.G2
{
    public partial class G2Solve
    {
        /// <summary>
        /// Forms the solver if necessary
        /// </summary>
        /// <param name="phases">The phases to solve.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void PreSolve(List<EAnalysisPhase> phases = null)
        {
            // The phase list travels in an object array, together with this instance, to
            // PermutedExecutionServices2.ExecuteMethod.
            PermutedExecutionServices2.ExecuteMethod(this, "2130aa606e6b4a639f256e7c1a33f23b", PermutationId,
                new object[] { phases }, null, null);
        } // PreSolve

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool PrePhase(bool start = true, EFlowRule flowRule = EFlowRule.Associated)
        {
            // The result is unboxed to bool; Execute skips a phase's steps when it is false.
            return (bool)PermutedExecutionServices2.ExecuteMethod(this, "6f5b7e0dd29a4edf82415fc0dd9c61c1", PermutationId,
                new object[] { start, flowRule }, null, null);
        } // PrePhase

        /// <summary>
        /// scales columns related to quadratic stress-terms based on flow-rule
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ScaleQuad(String key, Sparse Quad)
        {
            PermutedExecutionServices2.ExecuteMethod(this, "6c61a10710d44ede85c23d93b1b340f5", PermutationId,
                new object[] { key, Quad }, null, null);
        }

        internal bool RefreshTransforms(EFEDofType dofTyp, bool refresh = true)
        {
            // Existing transforms of this type are removed first, whatever the outcome of the
            // decision below.
            Transforms.RemoveTransforms(dofTyp, K, AC, RA, TC, RT);
            switch (dofTyp)
            {
                case EFEDofType.DisplacementGradient:
                    // Displacement-gradient transforms are needed when that type has degrees of
                    // freedom and either a step length is set or OptMinimize equals 1.
                    return refresh && Asm.Fem.TotDof.ContainsKey(EFEDofType.DisplacementGradient) &&
                        Asm.Fem.TotDof[EFEDofType.DisplacementGradient] > 0 && (OptCtr[EOptControl.StepLength] != 0 ||
                        OptCtr[EOptControl.OptMinimize] == 1);
                case EFEDofType.SaturatedFlow:
                    // Flow transforms are formed only in the ShortTerm and Consolidation phases,
                    // and only when saturated-flow degrees of freedom exist.
                    if (refresh && (anlPhs == EAnalysisPhase.ShortTerm || anlPhs == EAnalysisPhase.Consolidation) &&
                        Asm.Fem.TotDof.ContainsKey(EFEDofType.SaturatedFlow) &&
                        Asm.Fem.TotDof[EFEDofType.SaturatedFlow] > 0)
                        return true;
                    return false;

                case EFEDofType.PositiveScalars:
                    // The positive-scalar count is set from BO's columns even when refresh is
                    // false.
                    Asm.Fem.TotDof[EFEDofType.PositiveScalars] = BO.NumCol; // "simple" dimension of r
                    return refresh && RBO.Count > 0;

                case EFEDofType.MultipleStress:
                    // The multiple-stress and multiple-flux counts are zeroed here;
                    // FormTransformQuadStress and FormTransformQuadFlux set them to the number of
                    // retained blocks when they run.
                    Asm.Fem.TotDof[EFEDofType.MultipleStress] = 0;
                    return refresh && OptCtr[EOptControl.OptMinimize] != 0 && Quad.ContainsKey("σ") &&
                        Quad["σ"] != null && !Quad["σ"].IsEmpty;

                case EFEDofType.MultipleFlux:
                    Asm.Fem.TotDof[EFEDofType.MultipleFlux] = 0;
                    return refresh && OptCtr[EOptControl.OptMinimize] != 0 && Quad.ContainsKey("q") &&
                        Quad["q"] != null && !Quad["q"].IsEmpty;

                case EFEDofType.ObjectiveFunction:
                    Asm.Fem.TotDof[EFEDofType.ObjectiveFunction] = 0;
                    if (refresh)
                        return useObj.Values.Any(v => v.Count > 0);
                    return false;

                case EFEDofType.FixedEssential:
                    Asm.Fem.TotDof[EFEDofType.FixedEssential] = Asm.MS["Be,r"].NumCol;
                    // Var["r"] is reallocated with the column count of Be,r on every call, which
                    // zeroes r even when no transform is formed; ElasticLoad never forms fixed
                    // transforms.
                    Analysis.Var["r"] = new double[Asm.Fem.TotDof[EFEDofType.FixedEssential]];
                    return refresh && anlPhs != EAnalysisPhase.ElasticLoad && Asm.MS["Be,r"].NumCol > 0;

                default:
                    return false;
            }
        } // RefreshTransforms

        /// <summary>
        /// Assembles the hydraulic part of the conic program
        /// </summary>
        /// <param name="option">The option for compression</param>
        /// <returns>True if compression was successful</returns>
        internal bool ComposeFlow(int option = 0)
        {
            // Works on the analysis' own variable arrays; this local Var hides the field of the
            // same name.
            Dictionary<string, Double[]> Var = Analysis.Var;
            Double[] k = Var["kˢ"];
            Double[] S = Var["Sˢ"];
            Double[] s0pp = Var["SSˢ"];
            Double[] fs = Var["fˢ"];
            Double[] s0 = Var["yˢ"];
            Double[] h = Var["hˢ"];
            Double[] p = Var["pˢ"];
            // q exists only for updates (option 1); option 0 creates it below with one entry per
            // kept row of A.
            Double[] q = option == 0 ? null : Var["qᵇˢ"];

            Opt.symmtr = true;
            // The PWP scheme defaults to Automatic. UserDefined only sets up the equality
            // constraints and derives pressures and saturation from the given heads.
            object pwpScheme = Info.GetValue("PWPscheme");
            EAutoUser scheme = pwpScheme != null ? (EAutoUser)pwpScheme : EAutoUser.Automatic;
            if (scheme == EAutoUser.Automatic)
            {
                // Without a flow matrix Bd,q there is nothing to solve, so HasResults is set and
                // false is returned.
                if (Asm.MS["Bd,q"] == null || Asm.MS["Bd,q"].IsEmpty)
                {
                    HasResults = true;
                    return false;
                }
                // The reduced system adds a penalty on the equalities to C instead of building the
                // block matrix used in the other branch.
                object reducedSystemGrp = Info.GetValue("UseReducedSystem");
                if (reducedSystemGrp != null && (EYesNo)reducedSystemGrp == EYesNo.Yes)
                {
                    switch (option)
                    {
                        case 0:
                            // A first build (option 0) scales and compresses A, removes redundant
                            // rows and resizes b to the remaining rows. Option 1 keeps the
                            // matrices and refreshes pore pressures and saturation from the
                            // current heads.
                            newSolve = true;

                            //find the RHS & Transform the obj & equ by s and M
                            Opt.SLE.MtxTyp = 2;
                            Opt.A = Asm.MS["Ae,h"];
                            Opt.b = new double[Opt.A.NumRow];
                            Scale(null, Opt.A, null, Opt.b);
                            Opt.A = Opt.A.Compress(null, 1e-16);
                            Opt.A = Opt.A.DeleteRedundant(ref Ar, ref actRow, ref rdnRow, ref Opt.b, ref br);
                            Opt.b = Synevan.Numeric.Vec.ReNew(Opt.b, Opt.A.NumRow);
                            Opt.AT = Opt.A.Transpose();
                            q = Var["qᵇˢ"] = new double[Opt.A.NumRow];
                            Asm.MS["Bdᵀ,q"] = Asm.MS["Bd,q"].Transpose();

                            // P = AᵀA later penalises the equalities. PA = AAᵀ gets its own SLE
                            // instance, SLA, with matrix type 2, and PostSolve releases SLA with
                            // PA.
                            Opt.P = Opt.AT.MultM(Opt.A, null, true, true).Transpose().Transpose(); // P = AᵀA
                            
                            // find the PA and Opt.SLA as a preconditioner
                            Opt.PA = Opt.A.MultM(Opt.AT, null, true, true).Transpose().Transpose(); // PA = AAᵀ
                            Opt.SLA = new SynevanSLE();
                            Opt.SLA.MtxTyp = 2;

                            //set initial value:
                            fs.Init(1.0);
                            if (Asm.stream != null && Var["hˢ"] != null)
                                Var["hˢ"].Write(Asm.stream, "Initial Heads");
                            break;
                        case 1:
                            newSolve = false;
                            p = Asm.SetPorePressures(p, h, false);
                            fs = Asm.SetSaturation(fs, p, false);
                            break;
                    }
                    // Element conductance is the entrywise product of permeability and saturation,
                    // s = kˢ·fˢ. It is applied as a diagonal to Bdᵀ so that C is formed from
                    // Bdᵀ·diag(s)·Bd.
                    Opt.s = k.Multiply(fs, ref Opt.s);
                    Asm.MS["Bdᵀ·k"] = Asm.MS["Bdᵀ,q"].MultVDiag(Opt.s, Asm.MS["Bdᵀ·k"]);

                    if (option == 0)
                    {
                        Opt.C = Asm.MS["Bdᵀ·k"].MultM(Asm.MS["Bd,q"], null, true, true).Transpose().Transpose();
                        Cnorm = Opt.C.Norm(0);
                        // ConeScale is the reciprocal of C's norm, so a norm of 250 gives 0.004.
                        // It is computed only on the first build and reused for updates.
                        OptCtr[EOptControl.ConeScale] = 1 / Cnorm;
                        Opt.C.Cmp.Multiply(OptCtr[EOptControl.ConeScale]);
                        Opt.idxD = Opt.C.GetDiagIdx();
                        object omega = Info.GetValue("omega");
                        // The penalty weight omega defaults to 1e6 and multiplies P once, before D
                        // = C + P is formed.
                        double San = omega != null ? (double)omega : 1e+6;
                        Opt.P.Cmp.Multiply(San);
                    }
                    else
                    {
                        Opt.C = Asm.MS["Bdᵀ·k"].MultM(Asm.MS["Bd,q"], Opt.C, true, true);
                        Opt.C.Cmp.Multiply(OptCtr[EOptControl.ConeScale]);
                        // Updates add a storage term on C's diagonal: 25·Sˢ where the pore
                        // pressure is negative and 0 elsewhere, so Sˢ = 0.01 adds 0.25 at those
                        // nodes. The same values enter c through s0pp·yˢ.
                        s0pp = S.CopyTo(ref s0pp).Multiply(25);
                        for (int i = 0; i < s0pp.Length; i++)
                            s0pp[i] = p[i] < 0 ? s0pp[i] : 0;
                        Opt.C.Cmp = Opt.C.Cmp.Plus(s0pp, Opt.idxD, Opt.C.Cmp, false);
                    }
                    Opt.D = Opt.C.PlusM(Opt.P, Opt.D);
                    // c = −(C·h − s0pp∘yˢ + q·A); on a first build s0pp is still the SSˢ array.
                    Opt.c = Opt.C.MultV(h, null, 0, -1, null, true).Minus(s0pp.Multiply(s0)).Plus(q.MultM(Opt.A)).Negate();
                }
                else // "s and h" must be fill initially by the calling function.
                {
                    switch (option)
                    {
                        case 0:
                            newSolve = true;

                            //find the RHS & Transform the obj & equ by s and M
                            Opt.A = Asm.MS["Ae,h"];
                            Opt.b = new double[Opt.A.NumRow];
                            Scale(null, Opt.A, null, Opt.b);
                            Opt.A = Opt.A.Compress(null, 1e-16);
                            Opt.A = Opt.A.DeleteRedundant(ref Ar, ref actRow, ref rdnRow, ref Opt.b, ref br);
                            Opt.b = Synevan.Numeric.Vec.ReNew(Opt.b, Opt.A.NumRow);
                            q = Var["qᵇˢ"] = new double[Opt.A.NumRow];
                            Asm.MS["Bdᵀ,q"] = Asm.MS["Bd,q"].Transpose();
                            //set initial value:
                            fs.Init(1.0);
                            if (Asm.stream != null && Var["hˢ"] != null)
                                Var["hˢ"].Write(Asm.stream, "Initial Heads");
                            break;
                        case 1:
                            newSolve = false;
                            p = Asm.SetPorePressures(p, h, false);
                            fs = Asm.SetSaturation(fs, p, false);
                            break;
                    }
                    Opt.s = k.Multiply(fs, ref Opt.s);
                    Asm.MS["Bdᵀ·k"] = Asm.MS["Bdᵀ,q"].MultVDiag(Opt.s, Asm.MS["Bdᵀ·k"]);

                    if (option == 0)
                    {
                        Opt.C = Asm.MS["Bdᵀ·k"].MultM(Asm.MS["Bd,q"], null, true, true);
                        Cnorm = Opt.C.Norm(0);
                        OptCtr[EOptControl.ConeScale] = 1 / Cnorm;
                        Opt.C.Cmp.Multiply(OptCtr[EOptControl.ConeScale]);
                        // The non-reduced first build adds the x_old vector of 1e-12 values into a
                        // copy of C with factor −1. It records C's diagonal positions for later
                        // storage updates.
                        Opt.x_old = new double[Opt.C.NumCol].Init(1e-12);
                        var newc = new CoordList(Opt.C.NumCol, Opt.C.NumCol);
                        newc.Add(Opt.C, 0, 0, 0, false, false);
                        newc.Add(Opt.x_old, 0, 0, -1.0);
                        Opt.C = newc.ToSparse(-1, true).Transpose().Transpose();
                        Opt.idxD = Opt.C.GetDiagIdx();
                    }
                    else
                    {
                        Opt.C = Asm.MS["Bdᵀ·k"].MultM(Asm.MS["Bd,q"], Opt.C, true, true);
                        Opt.C.Cmp.Multiply(OptCtr[EOptControl.ConeScale]);
                        s0pp = S.CopyTo(ref s0pp).Multiply(25);
                        for (int i = 0; i < s0pp.Length; i++)
                            s0pp[i] = p[i] < 0 ? s0pp[i] : 0;
                        Opt.C.Cmp = Opt.C.Cmp.Plus(s0pp, Opt.idxD, Opt.C.Cmp, false);
                    }
                    if (option == 0)
                    {
                        // D holds C at the top left and Aᵀ from column A.NumCol on, over n =
                        // columns + rows of A. idxC records where C's entries sit inside D, so
                        // updates add the new C values in place instead of rebuilding D.
                        int n = Opt.A.NumCol + Opt.A.NumRow;
                        var newD = new CoordList(n, n);
                        newD.Add(Opt.C, 0, 0, 0, false, false);
                        newD.Add(Opt.A.Transpose(), 0, Opt.A.NumCol, 0, false, false);
                        Opt.D = newD.ToSparse(-1, true).Transpose().Transpose();
                        if (Asm.stream != null)
                            Opt.C.Write(Asm.stream, "Flow matrix C in ComposeFlow");
                        Opt.idxC = Opt.D.GetMtxIdx(0, Opt.C.NumRow, 0, Opt.C.NumCol);
                    }
                    else
                    {
                        Opt.D.Cmp = Opt.D.Cmp.Plus(Opt.C.Cmp, Opt.idxC, Opt.D.Cmp, true);
                    }
                    Opt.c = Opt.C.MultV(h, null, 0, -1, null, true).Minus(s0pp.Multiply(s0)).Plus(q.MultM(Opt.A)).Negate();
                }
            }
            else if (scheme == EAutoUser.UserDefined)
            {
                newSolve = true;

                //find the A, b & c:
                Opt.A = Asm.MS["Ae,h"];
                Opt.b = new double[Opt.A.NumRow];
                Opt.c = new double[Opt.A.NumCol];
                Opt.C = null;
                Opt.D = null;
                Scale(null, Opt.A, null, Opt.b);
                Opt.A = Opt.A.Compress(null, 1e-16);
                Opt.A = Opt.A.DeleteRedundant(ref Ar, ref actRow, ref rdnRow, ref Opt.b, ref br);
                Opt.b = Synevan.Numeric.Vec.ReNew(Opt.b, Opt.A.NumRow);
                q = Var["qᵇˢ"] = new double[Opt.A.NumRow];
                Asm.MS["Bdᵀ,q"] = Asm.MS["Bd,q"].Transpose();
                p = Asm.SetPorePressures(p, h, false);
                fs = Asm.SetSaturation(fs, p, false);
            }
            return true;
        }

        /// <summary>
        /// Assembles the mechanical part of the conic program
        /// </summary>
        /// <param name="option">The option for compression</param>
        /// <returns>True if compression was successful</returns>
        internal bool ComposeMech(int option = 0)
        {
            // RBEnorm is reset to 1 on every call. The option-3 update below therefore divides by
            // 1, and the final normalisation sets the value that Validate multiplies x by.
            RBEnorm = 1;

            // With a debug stream, the transformation and plastic-equality blocks are written per
            // domain and cone before assembly.
            if (Asm.stream != null)
            {
                foreach (object domain in TC.Keys)
                {
                    foreach (var cone in TC[domain].Keys)
                    {
                        if (TC[domain][cone] != null && !TC[domain][cone].IsEmpty)
                            TC[domain][cone].ToSparse(0, false).Write(Asm.stream, "Transformation matrix T[" + domain + "][" + cone + "]");
                    }
                    if (RT[domain] != null)
                    {
                        RT[domain].Write(Asm.stream, "RhS for transformation matrix T[" + domain + "]");
                    }
                }
                foreach (object domain in AC.Keys)
                {
                    foreach (var cone in AC[domain].Keys)
                    {
                        if (AC[domain][cone] != null && !AC[domain][cone].IsEmpty)
                            AC[domain][cone].ToSparse(0, false).Write(Asm.stream, "Matrix of Plastic Transformation equalities A[" + domain + "][" + cone + "]");
                    }
                    if (RA[domain] != null)
                    {
                        RA[domain].Write(Asm.stream, "RhS vector for transformation equalities A[" + domain + "]");
                    }
                }
            }

            // Options below 3 start an empty equality list BE; options below 2 also create a fresh
            // empty cone for every ECone value.
            if (option < 3)
            {
                BE = new CoordList(0, 0);
            }
            if (option < 2)
            {
                Opt.K = new Dictionary<ECone, Cone>();
                foreach (ECone val in Enum.GetValues(typeof(ECone)))
                {
                    Opt.K[val] = new Cone(0);
                }
                Opt.K.Init();
            }

            // K0 uses the elastic form only for displacement analyses. ElasticLoad is always
            // elastic, every other listed phase is plastic, and a phase not listed leaves BE
            // empty.
            switch (anlPhs)
            {
                case EAnalysisPhase.K0:
                    if (anlTyp == EAnalysisType.Displacement) ComposeElastic();
                    else ComposePlastic(K, AC, RA, TC, RT, option);
                    break;

                case EAnalysisPhase.Bishop:
                case EAnalysisPhase.DegradationSmoothing:
                case EAnalysisPhase.Lower:
                case EAnalysisPhase.StrengthReduction:
                case EAnalysisPhase.Relaxation:
                case EAnalysisPhase.Relative:
                case EAnalysisPhase.Upper:
                case EAnalysisPhase.Stepping:
                case EAnalysisPhase.Multiplier:
                case EAnalysisPhase.ShortTerm:
                case EAnalysisPhase.LongTerm:
                case EAnalysisPhase.Consolidation:
                    ComposePlastic(K, AC, RA, TC, RT, option);
                    break;

                case EAnalysisPhase.ElasticLoad:
                    ComposeElastic();
                    break;
            }

            switch (option)
            {
                case 0:
                case 1:
                case 2:
                    Opt.A = BE.ToSparse(0, true);
                    Opt.b = RBE.ToVector(Opt.A.NumRow);

                    if (Asm.stream != null && Opt.C != null)
                        Opt.C.Write(Asm.stream, "Final objective functional C");
                    if (Asm.stream != null && Opt.A != null)
                        Opt.A.Write(Asm.stream, "Final matrix of equalities A");
                    if (Asm.stream != null && Opt.A != null)
                        Opt.A.Transpose().Write(Asm.stream, "Final transposed matrix of equalities A");
                    if (Asm.stream != null && Opt.b != null)
                        Opt.b.Write(Asm.stream, "Final RhS vector b");
                    if (Asm.stream != null && Opt.c != null)
                        Opt.c.Write(Asm.stream, "Final objective vector c");

                    // actRow starts as the identity map of rows. DeleteRedundant receives it
                    // together with rdnRow, Ar and br, which Validate and the option-3 update read
                    // afterwards.
                    actRow = new int[Opt.A.NumRow];
                    int n = Opt.A.NumRow;
                    for (int i = 0; i < n; i++) actRow[i] = i;

                    if (Opt.C != null) Opt.C = Opt.C.Compress(null, 1e-32);
                    // Compression against b treats entries below 1e-16 as zero, while C uses
                    // 1e-32.
                    Opt.A = Opt.A.Compress(Opt.b, 1e-16);
                    if (Asm.stream != null && Opt.A != null)
                        Opt.A.Write(Asm.stream, "Compressed matrix of equalities A");

                    Opt.A = Opt.A.DeleteRedundant(ref Ar, ref actRow, ref rdnRow, ref Opt.b, ref br);
                    Opt.b = Synevan.Numeric.Vec.ReNew(Opt.b, Opt.A.NumRow);
                    // c is resized to the column count left after compression.
                    Opt.c = Synevan.Numeric.Vec.ReNew(Opt.c, Opt.A.NumCol);

                    if (stream != null && rdnRow != null) rdnRow.Write(stream, "Redundant rows in matrix A", 20);
                    if (stream != null && Ar != null && !Ar.IsEmpty)
                        Ar.Write(stream, "Redundant matrix Ar");
                    if (stream != null && br != null) br.Write(stream, "Redundant Rhs vector br");
                    if (stream != null && Opt.A != null && !Opt.A.IsEmpty)
                        Opt.A.Write(stream, "Matrix A after compression and redundancies deletion");
                    if (stream != null && Opt.b != null)
                        Opt.b.Write(stream, "Rhs vector after compression and redundaies deletion");
                    object exportGrp = Info.GetValue("ExportSolve");
                    // The ExportSolve setting writes the program to a script file through Export.
                    if (exportGrp != null ? (Boolean)exportGrp : false)
                        Export();
                    break;
                case 3:
                    if (RBE != null)
                    {
                        // Option 3 only rebuilds the right-hand side: each RBE entry is scaled by
                        // its row norm, then kept and redundant rows are picked from the full
                        // vector through actRow and rdnRow. These maps must come from an earlier
                        // full build of the same structure.
                        foreach (int kk in RBE.Keys.ToArray())
                            RBE[kk] *= ArowNrm[kk] / RBEnorm;
                        double[] vec = RBE.ToVector(BE.NumRow);
                        for (int i = 0; i < actRow.Length; i++)
                            Opt.b[i] = vec[actRow[i]];
                        if (br != null)
                            for (int i = 0; i < rdnRow.Length; i++)
                                br[i] = vec[rdnRow[i]];
                    }
                    if (stream != null && Opt.b != null)
                        Opt.b.Write(this.stream, "updated RhS vector for matrix BE in update EP");
                    if (Asm.stream != null && RBE != null)
                        Opt.b.Write(Asm.stream, "updated RhS vector for matrix BE in update EP");
                    break;
            }
            // Without quadratic terms and without a degradation analysis, b is divided by its
            // 1-norm, or by 1 when that norm is below 1e-8; b = (3, −4) gives 7 and (3/7, −4/7).
            // Validate multiplies the solution x by RBEnorm to undo this.
            if (Quad == null || Quad.Count == 0)
            {
                if (!Analysis.Analyses.ContainsKey(EAnalysisType.Degradation))
                {
                    RBEnorm = Opt.b.Norm(1);
                    RBEnorm = RBEnorm < 1e-8 ? 1 : RBEnorm;
                    Opt.b = Opt.b.Divide(RBEnorm);
                    if (br != null)
                        br = br.Divide(RBEnorm);
                }
            }

            if (stream != null && Opt.c != null) Opt.c.Write(stream, "c vector after compression and redundancies deletion");
            // Options 0 and 1 mark the matrices as new for the next solve.
            if (option < 2) newSolve = true;
            return true;
        } // ComposeMech

        internal void SplitMultiplier(CoordList A, Dictionary<Int32, Double> M)
        {
            // Appends M.Count − 1 rows below A's existing rows, each with +1 at column i and −1 at
            // column i + 1. For three entries the new rows express x0 − x1 and x1 − x2; an empty
            // or single-entry M adds nothing.
            int dimA = A.NumRow;
            for (int i = 0; i < (M.Count - 1); i++)
            {
                A.Add(1.0, dimA + i, i, 0.0, true);
                A.Add(-1.0, dimA + i, 1 + i, 0.0, true);
            }
        }

        internal void Scale(CoordList AC = null, Sparse AS = null, Dictionary<int, double> RAC = null, double[] RAS = null)
        {
            // Row norms start at 1 and fixed-row factors at 0, sized by AC's rows if given, else
            // AS's, else empty. ArowNrm is passed to Normalize, and Validate and ComposeMech's
            // option-3 update read it afterwards.
            ArowNrm = new double[(AC != null ? AC.NumRow : AS != null ? AS.NumRow : 0)].Init(1);
            ArowFxd = new double[(AC != null ? AC.NumRow : AS != null ? AS.NumRow : 0)].Init(0);
            if (AC != null)
                AC = AC.Normalize(1, RAC, ArowNrm, false, false);
            if (AS != null)
                AS = AS.Normalize(1, RAS, ArowNrm, false);
        }
    }
}
