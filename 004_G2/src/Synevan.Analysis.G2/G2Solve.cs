/*
 * Holds the state shared by all parts of the solver and forms the transformation blocks of the
 * conic program. Each FormTransform method handles one degree-of-freedom type. It arranges the
 * cone, equality and transformation blocks in K, A, RA, T and RT, fills them through Transforms,
 * sets each equality block's row count to the number of rows written, and syncs the cones. The
 * stress and head methods also accept option 3, which clears only the right-hand sides and refills
 * them over the existing structure. SetPar reads the optimizer tolerances from the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Telmeza.Conic;
using Telmeza.Extensions;
using Synevan.Data;
using Telmeza.Fem;
using Telmeza.Mesh;
using Synevan.Mesh;
using Synevan.Numeric;
using Telmeza.Mesh.D2;
using Sp.Agent.Core.Execution;
using Telmeza.Mesh.D3;
using Telmeza.Transform;
using Synevan.Parameters;
using Synevan.Localize;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// This structure class contains all information needed for solving the FEM analysis
    /// </summary>
    public partial class G2Solve
    {
        private const string PermutationId = "PERMUTATION_ID_PLACEHOLDER";

        /// <summary>
        /// The analysis, settings, assembly and optimizer are shared with the other parts;
        /// AdaptDone replaces Asm after remeshing.
        /// </summary>
        internal G2Analysis Analysis = null;
        internal SynevanParameters Info = null;
        internal G2Assemble Asm = null;
        internal SOCP Opt = null;
        internal EFlowRule FlowRule = EFlowRule.Associated;
        internal IAnalysisProgress Progress = null;
        /// <summary>
        /// newSolve is passed to the optimizer's Solve and is set true whenever the matrices are
        /// formed anew.
        /// </summary>
        private bool newSolve = false;
        /// <summary>
        /// adaptStep enables remeshing inside steps and is cleared when no control varies. adapted
        /// marks a step run on a rebuilt mesh, Soften latches after α drops in Multiplier, and
        /// Reset marks a retry started by Validate.
        /// </summary>
        private bool adaptStep = false;
        private bool adapted = false;
        private bool Soften = false;
        private bool Reset = false;
        private bool hasSolution = false;
        private ESolver SLEsolver = ESolver.Classic;
        internal EAnalysisType anlTyp = EAnalysisType.Undefined;
        internal EAnalysisPhase anlPhs = EAnalysisPhase.PhaseUnknown;
        /// <summary>
        /// phsStp, stpItr and adpItr count the steps in the phase, the iterations in the step and
        /// the remeshing passes.
        /// </summary>
        internal int phsStp = 0;
        internal int adpItr = 0;
        internal int adpNum = 0;
        internal int adpFrq = 0;
        internal int stpItr = 0;
        internal int mtxTyp = 0;
        /// <summary>
        /// psiFct is the ψ factor of the current iteration; several convergence tests accept only
        /// once it is 0.
        /// </summary>
        internal double psiFct = 0;
        internal double psiFctOld = 0;
        internal int NumStp = 0;
        internal int ElsStp = 0;
        internal int PlsStp = 0;
        internal int CrowStr = 0; // number of extended rows corresponding to the yield body
        internal double RBOnorm = 1;
        /// <summary>
        /// RBEnorm is the 1-norm that ComposeMech divides b by; Validate multiplies x back by it.
        /// </summary>
        internal double RBEnorm = 1;
        internal double CESnorm = 1;
        internal double Cnorm = 1;
        internal double cnorm = 1;
        /// <summary>
        /// Row norms and fixed-row factors from Scale, indexed by original row.
        /// </summary>
        internal double[] ArowNrm = null;
        internal double[] ArowFxd = null;
        /// <summary>
        /// actRow maps each kept row of A to its original index and rdnRow each removed row; Ar and
        /// br hold the removed rows for the residual check.
        /// </summary>
        internal int[] actRow = null;
        internal int[] rdnRow = null;
        internal Sparse Ar = null;
        internal double[] br = null;
        /// <summary>
        /// Var holds arrays and Val scalars by name, Par holds numeric parameters, and Log holds
        /// text such as the solver status.
        /// </summary>
        internal Dictionary<string, Double[]> Var;
        internal Dictionary<string, Double> Val;
        internal Dictionary<Object, Double> Par;
        internal Dictionary<string, string> Log;
        internal Dictionary<string, double[]> QuadCmp;
        internal Dictionary<int, Double> CO = new Dictionary<int, double>();
        /// <summary>
        /// RBE is the assembled equality right-hand side; RBELoad, RBEStep and RBEWork carry the
        /// load and work parts updated between steps.
        /// </summary>
        internal Dictionary<int, Double> RBE;
        internal Dictionary<int, Double> RBO;
        internal Dictionary<int, Double> RBF;
        internal Dictionary<int, Double> RBOOrig;
        internal Dictionary<int, Double> RBEOrig;
        internal Dictionary<int, Double> RBEWork;
        internal Dictionary<int, Double> RBELoad;
        internal Dictionary<int, Double> RBEStep;
        internal CoordList BE = new CoordList(0, 0);
        internal CoordList BO = null;
        internal Sparse BOS = null;
        /// <summary>
        /// Quad holds quadratic matrices by term name, Tran their transformed versions and Norm the
        /// matching normalised ones.
        /// </summary>
        internal Dictionary<string, Sparse> Quad = null;
        internal Dictionary<string, Sparse> Tran = null;
        internal Dictionary<string, Sparse> Norm = null;
        internal bool HasResults = false;
        /// <summary>
        /// StoIni holds initial variables that are mapped back at phase ends; PhaseDone clears it
        /// so a following phase does no mapping.
        /// </summary>
        internal Store StoIni = null;
        internal Store StoVar = null;
        internal Dictionary<EFEDofType, Dictionary<string, Int32>> MapLstIni;
        internal Dictionary<EFEDofType, Dictionary<string, Int32>> MapLstVar;
        internal Dictionary<EOptControl, double> OptCtr = null;
        /// <summary>
        /// Cone, transformation and equality blocks are keyed first by degree-of-freedom type, then
        /// by cone.
        /// </summary>
        internal SortedList<Object, Dictionary<ECone, Cone>> K = new SortedList<Object, Dictionary<ECone, Cone>>();
        internal SortedList<Object, Dictionary<ECone, CoordList>> TC = new SortedList<Object, Dictionary<ECone, CoordList>>();
        internal SortedList<Object, Dictionary<int, double>> RT = new SortedList<Object, Dictionary<int, double>>();
        internal SortedList<Object, Dictionary<ECone, CoordList>> AC = new SortedList<Object, Dictionary<ECone, CoordList>>();
        internal SortedList<Object, Dictionary<int, double>> RA = new SortedList<Object, Dictionary<int, double>>();
        internal Dictionary<Object, Sparse> T = new Dictionary<Object, Sparse>();
        internal Dictionary<Object, Dictionary<ECone, int>> ConPos = new Dictionary<Object, Dictionary<ECone, int>>();
        /// <summary>
        /// useQuad and useObj name the quadratic and objective terms in use per degree-of-freedom
        /// type; CheckStrain moves σ and ∫Cᵢ·σ′ᵢ between them.
        /// </summary>
        internal Dictionary<Object, HashSet<String>> useQuad = null;
        internal Dictionary<Object, HashSet<String>> useObj = null;
        internal StreamWriter stream;
        /// <summary>
        /// Static, so the per-phase iteration limits are shared by every instance.
        /// </summary>
        internal static Dictionary<EAnalysisPhase, Int32> StpMaxItr = new Dictionary<EAnalysisPhase, int>();
        internal Dictionary<String, IAnalysisProgress> progress = null;

        /// <summary>
        /// Forms the stress-based Transformations
        /// </summary>
        internal void FormTransformStress(SortedList<Object, Dictionary<ECone, Cone>> K,
            SortedList<Object, Dictionary<ECone, CoordList>> A,
            SortedList<Object, Dictionary<int, double>> RA,
            SortedList<Object, Dictionary<ECone, CoordList>> T,
            SortedList<Object, Dictionary<int, double>> RT,
            int option = 0)
        {
            // Options below 3 arrange fresh blocks and reset the per-node cone maps. Option 3
            // keeps the structure and clears only the two right-hand-side dictionaries before they
            // are refilled.
            if (option < 3)
            {
                Transforms.ArrangeTransforms(EFEDofType.DisplacementGradient, Asm.Fem.TotDof[EFEDofType.DisplacementGradient],
                    K, A, RA, T, RT);
                Transforms.NodCon = new Dictionary<FENode, Dictionary<ECone, List<Int32>>>();
                Transforms.NodPos = new Dictionary<FENode, Dictionary<ECone, List<Int32>>>();
            }
            else // option==3
            {
                RA[EFEDofType.DisplacementGradient].Clear();
                RT[EFEDofType.DisplacementGradient].Clear();
            }

            // idxRow is passed to each node's transform by reference and ends as the row count of
            // every equality block.
            int idxRow = 0; // row-index for final matrix Ar after matrix generation
            int dim = Asm.Fem.Mesh.Dim;
            EDimensionality sym = Asm.Fem.Info.Dimensionality;

            object ReductionOption = null;
            ReductionOption = Asm.Info.GetValue("ReductionOption");
            // Head-related weights are fixed at 1; stress and strain weights are set per node
            // below.
            Dictionary<string, int> nodWgt = new Dictionary<string, int>(){ { "Sˢe",1},{"pᶠ",1}};

            // generate Constraint Matrix and Right-Hand-Side
            foreach (EFEType femTyp in Asm.Fem.Nod.Keys.Where(femTyp => Asm.Fem.Nod[femTyp].ContainsKey(EFEDofType.DisplacementGradient)))
            {
                EFEType typAsm = FElement.TypAsm[femTyp];
                Dictionary<EFEDof, Int32> u = FENode.Dof[typAsm][EFEDofType.DisplacementGradient];
                // end is the position of the ERin degree of freedom when present, otherwise the
                // degree-of-freedom count.
                int end = u.ContainsKey(EFEDof.ERin) ? u[EFEDof.ERin] : u.Count;

                object convertSolidGrp = Asm.Info.GetValue("ConvertSolid");
                // Solid element types are converted unless ConvertSolid is false; structural types
                // are converted only when ConvertStruct is true.
                bool estrSolid = convertSolidGrp != null ? (Boolean)convertSolidGrp : true;
                convertSolidGrp = Asm.Info.GetValue("ConvertStruct");
                bool estrStruct = convertSolidGrp != null ? (Boolean)convertSolidGrp : false;
                bool convert = typAsm == EFEType.SolidDrained ? estrSolid : estrStruct;

                // Strength reduction divides by RF only for element types whose associated SR
                // option equals the setting, and only in that phase; RF = 1.5 gives a factor of
                // 0.667, and 1 applies otherwise.
                ESROption sro = femTyp.GetType().GetField(femTyp.ToString()).FirstAttribute<AssociatedSROption>().SROption;
                double rdn = ReductionOption != null && (ESROption)ReductionOption == sro && anlPhs == EAnalysisPhase.StrengthReduction ? 1 / Val["RF"] : 1;

                foreach (G2FENode nod in Asm.Fem.Nod[femTyp][EFEDofType.DisplacementGradient])
                {
                    Material mat = (nod.Elt as G2FElement).Mat;

                    // w === weighting factors for smoothing of nodal parameters (cohesion,tan(φ),etc.) internal static dictionaries
                    int wgtIdx = FENode.MatDof[mat][EFEDofType.DisplacementGradient].Count;

                    if (option < 3)
                    {
                        Transforms.NodCon[nod] = new Dictionary<ECone, List<Int32>>();
                        Transforms.NodPos[nod] = new Dictionary<ECone, List<Int32>>();
                    }

                    // Stress and strain weights use the number of material degrees of freedom of
                    // the node's material.
                    nodWgt["ε"] = nodWgt["εᵖ"] = nodWgt["σ′ᵢ"] = nodWgt["σ′"] = wgtIdx;
                    G2FENodeStatic.GetWeightedPar(nod, nod.Elt as G2FElement, Asm.Fem, typAsm,
                        Asm.Fem.Info.ElementCode, nodWgt, Var, Asm.Fem.NodPar[nod]);
                    // Nodes in NodEls get yield parameters as for a displacement analysis; nodal
                    // parameters and damping are passed when present.
                    IList<Yield> pari = (nod.Elt as G2FElement).Mat.GetYieldPara(nod, Analysis.Progress, Info, Par,
                        Asm.Fem.NodEls.Contains(nod) ? EAnalysisType.Displacement : anlTyp, anlPhs, u,
                        Asm.Fem.NodPar.ContainsKey(nod) ? Asm.Fem.NodPar[nod] : null,
                        sym, Analysis.TimeScope, Tables.SclFct, rdn, psiFct, true,
                        Asm.NodDmp != null && Asm.NodDmp.ContainsKey(nod) ? Asm.NodDmp[nod] : null, true);

                    Transforms.TransformStress(K[EFEDofType.DisplacementGradient], A[EFEDofType.DisplacementGradient],
                        RA[EFEDofType.DisplacementGradient], T[EFEDofType.DisplacementGradient], RT[EFEDofType.DisplacementGradient],
                        pari, dim, convert, sym, nod, mat, Asm.Fem.Dfm, end, ref idxRow, option);
                } // foreach node
            } // foreach femTyp

            // Row counts and the cone sync follow only a structural build.
            if (option < 3)
            {
                foreach (ECone cone in A[EFEDofType.DisplacementGradient].Keys)
                {
                    A[EFEDofType.DisplacementGradient][cone].NumRow = idxRow;
                }
                K[EFEDofType.DisplacementGradient].Sync();
            }

        } // void FormTransformStress()

        /// <summary>
        /// Forms the head-based Transformations
        /// </summary>
        internal void FormTransformHead(SortedList<Object, Dictionary<ECone, Cone>> K,
            SortedList<Object, Dictionary<ECone, CoordList>> A,
            SortedList<Object, Dictionary<int, double>> RA,
            SortedList<Object, Dictionary<ECone, CoordList>> T,
            SortedList<Object, Dictionary<int, double>> RT,
            int option = 0)
        {
            if (option < 3)
            {
                Transforms.ArrangeTransforms(EFEDofType.SaturatedFlow, Asm.Fem.TotDof[EFEDofType.SaturatedFlow],
                    K, A, RA, T, RT);
            }
            else // option==3
            {
                RA[EFEDofType.SaturatedFlow].Clear();
                RT[EFEDofType.SaturatedFlow].Clear();
            }

            int idxRow = 0; // row-index for final matrix Ar after matrix generation
            EDimensionality sym = Asm.Fem.Info.Dimensionality;
            Dictionary<string, int> nodWgt = new Dictionary<string, int>() { { "Sˢe", 1 }, { "pᶠ", 1 } };

            // Nodes are shared between elements, so flgNod lets each node contribute once;
            // undrained nodes are skipped.
            HashSet<G2FENode> flgNod = new HashSet<G2FENode>();
            // Only solid and structural drained domains, and element types carrying saturated
            // flow, contribute.
            foreach (D2Domain dom in Asm.Fem.Elt.Keys.Where(d => d.FEType == EFEType.SolidDrained ||
                d.FEType == EFEType.StructDrained))
            {
                foreach (EFEType femTyp in Asm.Fem.Elt[dom].Keys.Where(femTyp => FElement.DofTyp[femTyp].Contains(EFEDofType.SaturatedFlow)))
                {
                    foreach (G2FElement elt in Asm.Fem.Elt[dom][femTyp])
                    {
                        EFEType typAsm = FElement.TypAsm[femTyp];
                        Dictionary<EFEDof, Int32> u = FENode.Dof[typAsm][EFEDofType.SaturatedFlow];
                        foreach (G2FENode nod in elt.Nod[EFEDofType.SaturatedFlow])
                        {
                            if ((nod.Elt as G2FElement).Mat.Drainage() != EDrainage.Drained || flgNod.Contains(nod)) continue;
                            flgNod.Add(nod);
                            Material mat = elt.Mat;

                            Dictionary<EFEDof, Int32> v = FENode.MatDof[mat][EFEDofType.SaturatedFlow];
                            G2FENodeStatic.GetWeightedPar(nod, elt, Asm.Fem, typAsm, Asm.Fem.Info.ElementCode,
                                nodWgt, Var, Asm.Fem.NodPar[nod]);
                            IList<Yield> pari = elt.Mat.GetHeadPara(nod, Info, Par, anlTyp, anlPhs, u,
                                Asm.Fem.NodPar.ContainsKey(nod) ? Asm.Fem.NodPar[nod] : null, sym, Analysis.TimeScope, Tables.SclFct, true);

                            Transforms.TransformHead(K[EFEDofType.SaturatedFlow], A[EFEDofType.SaturatedFlow],
                                RA[EFEDofType.SaturatedFlow], T[EFEDofType.SaturatedFlow], RT[EFEDofType.SaturatedFlow],
                                pari, nod, v, ref idxRow, option);
                        } // foreach node
                    } // foreach elt
                } // foreach femTyp
            } // foreach dom

            if (option < 3)
            {
                foreach (ECone cone in A[EFEDofType.SaturatedFlow].Keys)
                {
                    A[EFEDofType.SaturatedFlow][cone].NumRow = idxRow;
                }
                K[EFEDofType.SaturatedFlow].Sync();
            }

        } // void FormTransformHead()

        /// <summary>
        /// Forms the fixed-based Transformations
        /// </summary>
        internal void FormTransformFixed(SortedList<Object, Dictionary<ECone, Cone>> K,
            SortedList<Object, Dictionary<ECone, CoordList>> A,
            SortedList<Object, Dictionary<int, double>> RA,
            SortedList<Object, Dictionary<ECone, CoordList>> T,
            SortedList<Object, Dictionary<int, double>> RT, Sparse C = null)
        {
            // Fixed transforms are always rebuilt in full; this method has no right-hand-side-only
            // option.
            Transforms.ArrangeTransforms(EFEDofType.FixedEssential, Asm.Fem.TotDof[EFEDofType.FixedEssential], K, A, RA, T, RT);

            int idxRow = 0; // row-index for final matrix Ar after matrix generation
            Transforms.TransformFixed(K[EFEDofType.FixedEssential], A[EFEDofType.FixedEssential],
                RA[EFEDofType.FixedEssential], T[EFEDofType.FixedEssential], RT[EFEDofType.FixedEssential],
                Asm.Fem.TotDof[EFEDofType.FixedEssential], ref idxRow);

            foreach (ECone cone in A[EFEDofType.FixedEssential].Keys)
            {
                A[EFEDofType.FixedEssential][cone].NumRow = idxRow;
            }

            K[EFEDofType.FixedEssential].Sync();
        } // void FormTransformFixed

        /// <summary>
        /// Transforms the s-Quadratic Stress Terms
        /// </summary>
        /// <param name="K"></param>
        /// <param name="A"></param>
        /// <param name="RA"></param>
        /// <param name="T"></param>
        /// <param name="RT"></param>
        internal void FormTransformQuadStress(SortedList<Object, Dictionary<ECone, Cone>> K,
            SortedList<Object, Dictionary<ECone, CoordList>> A,
            SortedList<Object, Dictionary<int, double>> RA,
            SortedList<Object, Dictionary<ECone, CoordList>> T,
            SortedList<Object, Dictionary<int, double>> RT,
            int option = 4)
        {
            // Options 0 and 1 recompute the quadratic stress matrix first. ElasticLoad returns
            // before any existing multiple-stress transforms are removed.
            if (option < 2) UpdateQuadStress();
            if (anlPhs == EAnalysisPhase.ElasticLoad)
            {
                return;
            }
            Transforms.RemoveTransforms(EFEDofType.MultipleStress, K, A, RA, T, RT);

            // remove inactive rows of quad when using smoothing
            if (option < 3 && Tran["σ"] != null) ScaleQuad("σ", Tran["σ"]);
            // With OptMinimize above 1 the quadratic term is left untransformed, after its old
            // transforms were removed.
            if (OptCtr[EOptControl.OptMinimize] > 1) return; // leave it untransformed
            // Blocks of the quadratic matrix are located and removed. The count of positive block
            // positions becomes the multiple-stress degree-of-freedom count that sizes the
            // transform blocks.
            List<int> blockPos = Tran["σ"].FindBlocks(true);
            double[] dummy = new double[Tran["σ"].NumCol];
            Tran["σ"] = Tran["σ"].RemoveBlocks(blockPos, ref dummy, true);

            // update dimensions of arrays
            Asm.Fem.TotDof[EFEDofType.MultipleStress] = blockPos.Count(i => i > 0);
            Transforms.ArrangeTransforms(EFEDofType.MultipleStress, Asm.Fem.TotDof[EFEDofType.MultipleStress], K, A, RA, T, RT);

            int idxRow = 0; // row-index for final matrix Ar after matrix generation
            Transforms.TransformQuad(K[EFEDofType.MultipleStress], A[EFEDofType.MultipleStress],
                RA[EFEDofType.MultipleStress], T[EFEDofType.MultipleStress],
                RT[EFEDofType.MultipleStress], blockPos, OptCtr, ref idxRow);
            foreach (ECone cone in A[EFEDofType.MultipleStress].Keys)
            {
                A[EFEDofType.MultipleStress][cone].NumRow = idxRow;
            }

            K[EFEDofType.MultipleStress].Sync();
        } // void FormTransformQuadStress

        /// <summary>
        /// Transforms the s-Quadratic Flux Terms
        /// </summary>
        /// <param name="K"></param>
        /// <param name="A"></param>
        /// <param name="RA"></param>
        /// <param name="T"></param>
        /// <param name="RT"></param>
        internal void FormTransformQuadFlux(SortedList<Object, Dictionary<ECone, Cone>> K,
            SortedList<Object, Dictionary<ECone, CoordList>> A,
            SortedList<Object, Dictionary<int, double>> RA,
            SortedList<Object, Dictionary<ECone, CoordList>> T,
            SortedList<Object, Dictionary<int, double>> RT,
            int option = 4)
        {
            // Follows the same order as the stress version, on the q term and without recomputing
            // it.
            Transforms.RemoveTransforms(EFEDofType.MultipleFlux, K, A, RA, T, RT);

            // remove inactive rows of quad when using smoothing
            if (option < 3 && Tran["q"] != null) ScaleQuad("q", Tran["q"]);
            if (OptCtr[EOptControl.OptMinimize] > 1) return; // leave it untransformed
            List<int> blockPos = Tran["q"].FindBlocks(true);
            double[] dummy = new double[Tran["q"].NumCol];
            Tran["q"] = Tran["q"].RemoveBlocks(blockPos, ref dummy, true);

            // update dimensions of arrays
            Asm.Fem.TotDof[EFEDofType.MultipleFlux] = blockPos.Count(i => i > 0);
            Transforms.ArrangeTransforms(EFEDofType.MultipleFlux, Asm.Fem.TotDof[EFEDofType.MultipleFlux], K, A, RA, T, RT);

            int idxRow = 0; // row-index for final matrix Ar after matrix generation
            Transforms.TransformQuad(K[EFEDofType.MultipleFlux], A[EFEDofType.MultipleFlux],
                RA[EFEDofType.MultipleFlux], T[EFEDofType.MultipleFlux],
                RT[EFEDofType.MultipleFlux], blockPos, OptCtr, ref idxRow);

            foreach (ECone cone in A[EFEDofType.MultipleFlux].Keys)
            {
                A[EFEDofType.MultipleFlux][cone].NumRow = idxRow;
            }

            K[EFEDofType.MultipleFlux].Sync();
        } // void FormTransformQuadFlux

        /// <summary>
        /// Forms the Transformations for the Multipliers
        /// </summary>
        internal void FormTransformMult(SortedList<Object, Dictionary<ECone, Cone>> K,
            SortedList<Object, Dictionary<ECone, CoordList>> A,
            SortedList<Object, Dictionary<int, double>> RA,
            SortedList<Object, Dictionary<ECone, CoordList>> T,
            SortedList<Object, Dictionary<int, double>> RT,
            Sparse C = null)
        {
            // Sized by the positive-scalar count that RefreshTransforms took from BO's columns.
            Transforms.ArrangeTransforms(EFEDofType.PositiveScalars, Asm.Fem.TotDof[EFEDofType.PositiveScalars], K, A, RA, T, RT);

            int idxRow = 0; // row-index for final matrix Ar after matrix generation
            Transforms.TransformMult(K[EFEDofType.PositiveScalars], A[EFEDofType.PositiveScalars],
                RA[EFEDofType.PositiveScalars], T[EFEDofType.PositiveScalars], RT[EFEDofType.PositiveScalars], OptCtr,
                Asm.Fem.TotDof[EFEDofType.PositiveScalars], ref idxRow);

            foreach (ECone cone in A[EFEDofType.PositiveScalars].Keys)
            {
                A[EFEDofType.PositiveScalars][cone].NumRow = idxRow;
            }

            K[EFEDofType.PositiveScalars].Sync();
        } // void FormTransformsMult

        /// <summary>
        /// Forms the Transformations for the coupled objective functional form
        /// </summary>
        internal void FormTransformObj(SortedList<Object, Dictionary<ECone, Cone>> K,
            SortedList<Object, Dictionary<ECone, CoordList>> A,
            SortedList<Object, Dictionary<int, double>> RA,
            SortedList<Object, Dictionary<ECone, CoordList>> T,
            SortedList<Object, Dictionary<int, double>> RT,
            Sparse C = null)
        {
            Transforms.ArrangeTransforms(EFEDofType.ObjectiveFunction, Asm.Fem.TotDof[EFEDofType.ObjectiveFunction], K, A, RA, T, RT);

            int idxRow = 0; // row-index for final matrix Ar after matrix generation
            Transforms.TransformObj(K[EFEDofType.ObjectiveFunction], A[EFEDofType.ObjectiveFunction],
                RA[EFEDofType.ObjectiveFunction], T[EFEDofType.ObjectiveFunction], RT[EFEDofType.ObjectiveFunction], ref idxRow);
            // The objective block has a single variable: CO gets −1 at index 0, and the count is
            // set to 1 after the blocks were arranged with the previous count.
            CO = new Dictionary<int, double>();
            CO.Add(-1.0, 0, 0, true);
            Asm.Fem.TotDof[EFEDofType.ObjectiveFunction] = 1;

            foreach (ECone cone in A[EFEDofType.ObjectiveFunction].Keys)
            {
                A[EFEDofType.ObjectiveFunction][cone].NumRow = idxRow;
            }

            K[EFEDofType.ObjectiveFunction].Sync();
        } // void FormTransformsObj

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="analysis"></param>
        /// <param name="type"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public G2Solve(G2Analysis analysis, EAnalysisType type)
        {
            // The analysis and type travel in an object array, together with this instance, to
            // PermutedExecutionServices2.ExecuteMethod.
            PermutedExecutionServices2.ExecuteMethod(this, "d2a62d18ea3146bebb9bfea8bbe6e2ce", PermutationId,
                new object[] { analysis, type }, null, null);
        }

        /// <summary>
        /// Sets optimizer's parameters
        /// </summary>
        /// <returns></returns>
        public SOCPpar SetPar()
        {
            SOCPpar prs = new SOCPpar();
            // Each setting is unboxed directly, so it must exist and hold exactly an Int32 or a
            // Double; a missing or differently typed value throws. Betta, RlxFct, MaxIdl, FigTol
            // and Scale are fixed here.
            prs.MaxItr = (Int32)Info.GetValue("MaximumIterations");
            prs.EpsP = (Double)Info.GetValue("PrimalTolerance");
            prs.EpsD = (Double)Info.GetValue("DualTolerance");
            prs.EpsG = (Double)Info.GetValue("GapTolerance");
            prs.EpsT = (Double)Info.GetValue("FeasibilityTolerance");
            prs.EpsQ = (Double)Info.GetValue("AccuracyThreshold");
            prs.Betta = 1e-6;
            prs.RedFct = (Double)Info.GetValue("StepReductionFactor");
            prs.RlxFct = 0.95;
            prs.MaxIdl = 4;
            prs.FigTol = 5;
            prs.Scale = false;
            return prs;
        }
    }
}
