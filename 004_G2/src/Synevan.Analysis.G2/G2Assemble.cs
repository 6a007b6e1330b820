/*
 * Assembles the global finite element matrices and load vectors for one analysis type and keeps
 * the analysis state variables in step with them. Element and boundary routines in
 * G2FElementStatic and G2FEBoundaryStatic add entries to coordinate-list matrices in MC and to the
 * indexed vectors RBE and RBB. The Set* methods convert those lists into sparse matrices in MS,
 * and SetDeformation reads the "Be,σ" and "Bd,ε" entries that the equilibrium and boundary steps
 * leave in MC before it clears MC. State lives in the owning analysis's Var and Val dictionaries
 * under symbol keys, and SetInitialState, SetInitialStateK0g and FormVars copy values between the
 * ᵢ-, ₒ- and unsuffixed forms of the same key. Whenever the analysis supplies a stream,
 * intermediate matrices are written to it after each element type or boundary feature.
 */
namespace Synevan.Analysis.G2
{
//----------------------------------------------------------------------------------------------------
//----------------------------------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;

using Sp.Agent.Core.Execution;

using Synevan.Data;
using Synevan.Parameters;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Shapes;

using Telmeza.Extensions;
using Telmeza.Mesh;
using Telmeza.Mesh.D2;
using Telmeza.Fem;
using System.Runtime.CompilerServices;
//----------------------------------------------------------------------------------------------------
//......................................................................................Class G2Assemble
/// <summary>Class to form global matrices and vectors
/// </summary>
public class G2Assemble
{
    #region Variables
//--------------------------------------------------Internal
//==================================================Properties
//..................................................public
//..................................................internal
	internal G2Analysis Analysis;                       // ..Object if instance of class G2Analysis
//-----------------------------------------------------Public
    public SynevanParameters Info;        // ..Synevan Parameters
    /// <summary>
    /// Copied from the analysis in the constructor; it supplies the nodes, elements, boundaries and
    /// per-dof totals that size every matrix here.
    /// </summary>
    public G2FEM Fem;                                   // ..Object of class FE

    /// <summary>
    /// Coordinate lists still being filled, keyed by symbol strings such as "Be,σ" or "C,σ"; an
    /// entry is removed or cleared once it has been converted into MS.
    /// </summary>
    internal Dictionary<string, CoordList> MC;          // ..Dictionary of intermediate constitutive matrices
    /// <summary>
    /// Compressed matrices read by the later steps, for example "Bd,ε" in UpdateInitialState and
    /// "Be,σ" in FormVars; a key stays until it is overwritten.
    /// </summary>
    internal Dictionary<string, Sparse> MS;             // ..Dictionary of sparse constitutive matrices

    /// <summary>
    /// Accumulated by FormElastic through a ref argument and square-rooted at the end of SetElastic
    /// for every analysis type except FEStressBeam.
    /// </summary>
    internal double Cnorm;
    /// <summary>
    /// Follows the same accumulate-then-root rule as Cnorm inside SetElastic.
    /// </summary>
    internal double Hnorm;
    /// <summary>
    /// Per-row factor indexed like the rows of the transpose of "Be,σ"; a nonzero entry makes
    /// SetDeformation add a scaled copy of that row into "Bd,ε".
    /// </summary>
    internal double[] dfmFct;
    
    /// <summary>
    /// Fixed by the constructor and used to pick branches in most methods; Finalise and
    /// SetInitialStateK0g also test Analysis.Type, which is read separately.
    /// </summary>
    internal EAnalysisType anlTyp;          // ..Property, Analysis Type that is being assembled
    /// <summary>
    /// Nested by load type, then load option, then row; RemovePrestress expects an inner dictionary
    /// for every pair of enum values and renumbers its rows.
    /// </summary>
    internal Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE;            // ..Dictionary of indexed intermediate RBE vectors
    /// <summary>
    /// Keyed by arbitrary objects; Finalise reads "uᶜᵒᶫ" and IsReactionSet reads "rᶜᵒᶫ", where
    /// double.MinValue marks a column with no reaction.
    /// </summary>
    internal Dictionary<object, Dictionary<int, double>> RBB;            // ..Dictionary of indexed intermediate RBB vectors
    internal Dictionary<FENode, Dictionary<DSimplex, int[]>> BBsta;  // ..Dictionary of indexed bc time dependency counters
    /// <summary>
    /// Filled per node by each material's InitDamping; each array is keyed by a string chosen by
    /// the material.
    /// </summary>
    internal Dictionary<FENode, Dictionary<string,double[]>> NodDmp;   //..Dictionary per dof, of indexed View Data that needs to be damped - final
    //Stats
    internal HashSet<int> NodStrain;  // ..HashSet of ST strain nodes with Stress dof, for printing only
    /// <summary>
    /// In flow analyses SetBoundary sets Var["Sˢ"] to zero at the integer keys stored under the
    /// WaterTable, FlowBC and Support types.
    /// </summary>
    internal Dictionary<Type, Dictionary<int, int>> NodBC; // ..Dictionary of Strategic BC Nodes indexed by LElement Name and Order
    internal Dictionary<int, HashSet<int>> Cpl;         // ..Dictionary of piezometer nodes indexed by coupling index
    /// <summary>
    /// Row indices that RemovePrestress deletes from "Be,σ", "Bd,ε" and "Be,r".
    /// </summary>
    internal List<int> PreStressRows;                    // ..Prestrained retained rows
    /// <summary>
    /// Chosen by Finalise: DISPLACEMENT only when prescribed "uᶜᵒᶫ" entries exist in a beam,
    /// elastic or beam-consolidation analysis, LOAD otherwise.
    /// </summary>
    internal ELoadControl LoadControl;                   // ..Property, load_control when there are RBB
    /// <summary>
    /// Taken from analysis.streamAsm; when it is null every matrix and vector dump in this class is
    /// skipped.
    /// </summary>
    internal StreamWriter stream;
//----------------------------------------------------------------------------------------------------
    #endregion  Variables
//----------------------------------------------------------------Return Type: void
    public G2Assemble(G2Analysis analysis, EAnalysisType type)
    {
        // Shared references are copied so later methods can reach Fem, Info and the stream without
        // going through Analysis.
        Analysis = analysis;
        Fem = analysis.Fem;
        Info = analysis.Info;
        stream = analysis.streamAsm;
        anlTyp = type;
        // Only MC and MS are created here; RBE, RBB, NodBC, dfmFct and PreStressRows must be set
        // before the methods that read them.
        MC = new Dictionary <string,CoordList>();
        MS = new Dictionary<string, Sparse>();
    }

//----------------------------------------------------------------Return Type: G2Assemble
    [MethodImpl(MethodImplOptions.NoInlining)]

    public G2Assemble Build(EAnalysisPhase anlPhs, EMappingOption mapOption = EMappingOption.NONE)
    {

        // Hands the call to PermutedExecutionServices2.ExecuteMethod with this instance and the
        // phase and mapping option packed in an object array, then casts the returned object to
        // G2Assemble so callers can chain on it.
        return (G2Assemble)PermutedExecutionServices2.ExecuteMethod((object)this, "3743e78f1a8d4baf870e9ba5d088c459", "BC636E6FAD494EA486793279EA392B80",
            new object[2] { anlPhs, mapOption}, null, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(EMappingOption mapOption = EMappingOption.NONE)
    {

        // Passes the mapping option to PermutedExecutionServices2.ExecuteMethod in a one-element
        // array; no result is returned.
        PermutedExecutionServices2.ExecuteMethod((object)this, "f1326c3042124d238394d2e1a785354d", "BC636E6FAD494EA486793279EA392B80",
            new object[1] { mapOption}, null, null);
    }
    /// <summary>
    /// Seeds "Best RF" with an extreme start value: negative infinity when the element code is ST
    /// and positive infinity for every other code.
    /// </summary>
    private void InitVal()
    {
        Analysis.Val["Best RF"] = (Fem.Info.ElementCode == EFECode.ST ? double.NegativeInfinity : double.PositiveInfinity);

    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RelaxFixed()
    {

        // Passes an empty argument array to PermutedExecutionServices2.ExecuteMethod, so the work
        // uses only this instance's state.
        PermutedExecutionServices2.ExecuteMethod((object)this, "fd36bd48df6a47398541de2a52371459", "BC636E6FAD494EA486793279EA392B80",
            new object[0] { }, null, null);
    }
    //----------------------------------------------------------------Return Type: void
    public void RemovePrestress()
    {
        // The indexer is read before any ContainsKey check, so the "Be,σ" key must exist; a null
        // entry means there is nothing to remove.
        if (MS["Be,σ"] == null) return;
        // Sized to the row count before deletion, so it can hold every old row index used by the
        // RBE vectors.
        double[] tmpBe = new double[MS["Be,σ"].NumRow];
        Dictionary<object, Dictionary<int, double>> dummies = null;
        int[] map = null;

        // ..Reduce sizes of global data structures to remove Prestressed Dof
        if (MS.ContainsKey("Be,σ") && MS["Be,σ"] != null) MS["Be,σ"] = MS["Be,σ"].DeleteRows(PreStressRows, ref map, dummies);
        // All three DeleteRows calls share one map by ref; the RBE loop below reads map[i] as the
        // old row that new row i came from.
        if (MS.ContainsKey("Bd,ε") && MS["Bd,ε"] != null) MS["Bd,ε"] = MS["Bd,ε"].DeleteRows(PreStressRows, ref map, dummies);
        if (MS.ContainsKey("Be,r") && MS["Be,r"] != null) MS["Be,r"] = MS["Be,r"].DeleteRows(PreStressRows, ref map, dummies);

        // For each load type and option pair, the vector is expanded into tmpBe, cleared, and
        // rebuilt under the new row numbers, and zeros are not stored. Example: with map {0,2,3}
        // and old entries {1:7.0, 2:5.0}, the result is {1:5.0}, and row 1's value is dropped
        // along with that row.
        foreach (ELoadType lt in Enum.GetValues(typeof(ELoadType)))
            foreach (ELoadOption lo in Enum.GetValues(typeof(ELoadOption)))
            {
                // Reset on each pass so values from the previous load type and option pair do not
                // carry into this one.
                Vec.Init(tmpBe, 0);
                foreach (int r in RBE[lt][lo].Keys)
                    tmpBe[r] = RBE[lt][lo][r];
                RBE[lt][lo].Clear();

                for (int i = 0; i < map.Length; i++)
                {
                    int j = map[i];
                    if (tmpBe[j] != 0)
                        RBE[lt][lo][i] = tmpBe[j];
                }
            }

        // ..Update Global Variables that need update 
        Dictionary<string, double[]> Var = Analysis.Var;
        // The displacement vectors are shrunk with the same map so they stay aligned with the
        // reduced matrix rows; a vector that is absent is skipped.
        if (Var.ContainsKey("uᵢ")) Var["uᵢ"] = Vec.Shrink(Var["uᵢ"], map);
        if (Var.ContainsKey("uₒ")) Var["uₒ"] = Vec.Shrink(Var["uₒ"], map);
        if (Var.ContainsKey("u")) Var["u"] = Vec.Shrink(Var["u"], map);
        if (Var.ContainsKey("∑∆u")) Var["∑∆u"] = Vec.Shrink(Var["∑∆u"], map);
    }

    /// <summary>
    /// Rebuilds NodDmp from nothing, and each node's material adds its damped entries. The dof type
    /// is FPWP for FEFlow and DISP for every other analysis type, because both the default and the
    /// listed cases pick DISP.
    /// </summary>
    public void InitDamping(bool useDamping, bool useCavitationTracker)
    {
        NodDmp = new Dictionary<FENode, Dictionary<string, double[]>>();
        foreach (EFEType femTyp in Fem.Nod.Keys)
        {
            // The start value is always overwritten by the switch below.
            EFEDofType dofTyp = EFEDofType.FPWP;
            switch (anlTyp)
            {
                default:
                    dofTyp = EFEDofType.DISP;
                    break;
                case EAnalysisType.FEFlow:
                    dofTyp = EFEDofType.FPWP;
                    break;
                case EAnalysisType.FEStressDeformation:
                case EAnalysisType.FEConsolidation:
                case EAnalysisType.FEStressBeam:
                case EAnalysisType.FEStressConsolidation:
                case EAnalysisType.FEStressElastic:
                case EAnalysisType.FEBeamConsolidation:
                case EAnalysisType.FEK0CoupledConsolidation:
                    dofTyp = EFEDofType.DISP;
                    break;
            }
            // Element types with no nodes of the chosen dof type add nothing.
            if (Fem.Nod[femTyp].ContainsKey(dofTyp))
            {
                foreach (G2FENode nod in Fem.Nod[femTyp][dofTyp])
                    (nod.Elt as G2FElement).Mat.InitDamping(useDamping, useCavitationTracker, NodDmp, nod, dofTyp);
            }
        }
    }

    /// <summary>
    /// Sets every stored array whose first entry is finite to double.MinValue; arrays that begin
    /// with an infinity keep their values. The keys are read into arrays before the loops.
    /// </summary>
    public void ClearDamping()
    {
        foreach (G2FENode nod in NodDmp.Keys.ToArray())
        {
            foreach (string k in NodDmp[nod].Keys.ToArray())
                if (!double.IsInfinity(NodDmp[nod][k][0]))
                    Vec.Init(NodDmp[nod][k], double.MinValue);
        }
    }

    /// <summary>
    /// Runs its steps in order: choose load control, turn boundary displacements into reactions,
    /// resize the displacement vectors, set the drainage flags, then collect garbage.
    /// </summary>
    public void Finalise()
    {
        // ContainsKey avoids a missing-key lookup, but RBB itself must already exist.
        if (RBB.ContainsKey("uᶜᵒᶫ") && RBB["uᶜᵒᶫ"].Count > 0
            && (Analysis.Type == EAnalysisType.FEStressBeam || Analysis.Type == EAnalysisType.FEStressElastic || Analysis.Type == EAnalysisType.FEBeamConsolidation))
            LoadControl = ELoadControl.DISPLACEMENT;
        else
            LoadControl = ELoadControl.LOAD;

        // Runs before UpdateInitialState, so the reactions are formed from the matrices as they
        // stand before any vector is resized.
        if (MS.ContainsKey("Bb,u") && MS["Bb,u"] != null)
            this.DisplacementsToReactions(false, false);

        // Resizes the displacement vectors to the rows of MS["Bd,ε"], so that matrix must exist
        // for the stress-type analyses.
        UpdateInitialState();

        // Checks the "Sˢe" value at every DISP node of T3 assembly types against 1e-08, indexing
        // the array by node ID. Undrained stays true only if each node is above the threshold or
        // its material always iterates once; drained stays true only if each node is below it.
        // Example: values {0, 0.5} clear both flags. If no node matches, both stay true.
        if (Analysis.Var.ContainsKey("Sˢe"))
        {
            bool undrained = true;
            bool drained = true;
            foreach (EFEType femTyp in Fem.Nod.Keys.Where(f => FElement.TypAsm[f] == EFEType.T3 && Fem.Nod[f].ContainsKey(EFEDofType.DISP)))
            {
                foreach (G2FENode nod in Fem.Nod[femTyp][EFEDofType.DISP])
                {
                    undrained &= Analysis.Var["Sˢe"][nod.ID] > 1e-08 || (nod.Elt as G2FElement).Mat.AlwaysOneIterate();
                    drained &= Analysis.Var["Sˢe"][nod.ID] < 1e-08;
                }
            }
            Analysis.UnDrained = undrained;
            Analysis.Drained = drained;
            // A fully drained stress-consolidation or K0-coupled consolidation run drops its CONS
            // phase from the phase list.
            if ((Analysis.Type == EAnalysisType.FEStressConsolidation || Analysis.Type == EAnalysisType.FEK0CoupledConsolidation)
                && Analysis.Analyses[anlTyp].Contains(EAnalysisPhase.CONS) && drained)
                Analysis.Analyses[anlTyp].Remove(EAnalysisPhase.CONS);
        }
        // Forces a full collection of all generations once assembly is done.
        GC.Collect(2);
    }

//---------------------------------------------Return Type: void
    internal void SetEquilibrium(EAnalysisPhase anlPhs)
    {
        // For each domain and each element type with DISP dofs, FormEquilibrium adds entries to MC
        // and loads to RBE; dfmFct is passed along too.
        foreach (D2Domain dom in Fem.Elt.Keys)
        {
            foreach (EFEType femTyp in Fem.Elt[dom].Keys.Where(f => FElement.DofTyp[f].Contains(EFEDofType.DISP)))
            {
                DateTime Time = DateTime.Now;
                #region Formulation
                G2FElementStatic.FormEquilibrium(this, MC, RBE, dom, femTyp, anlPhs, Fem.Dfm, Info, dfmFct);
                #endregion
                #region Output
                // MC is not cleared between element types, so each dump shows the running total
                // after that type. ToSparse(-1) builds a temporary matrix used only for writing.
                if (stream != null && MC.ContainsKey("Be,σ") && MC["Be,σ"] != null)
                {
                    Sparse M = MC["Be,σ"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "Equilibrium matrix BE(σ) after " + femTyp, -1, -1);

                }
                if (stream != null && MC.ContainsKey("Bb,u") && MC["Bb,u"] != null)
                {
                    Sparse M = MC["Bb,u"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "Boundary matrix BB after " + femTyp, -1, -1);
                }
                if (stream != null && MC.ContainsKey("Be,h") && MC["Be,h"] != null)
                {
                    Sparse M = MC["Be,h"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "Equilibrium matrix BE(h) after " + femTyp, -1, -1);

                }
                #endregion
            }
        }
    }
    
    //---------------------------------------------Return Type: void
    internal void SetDeformation()
    {
        // Converts every non-null MC entry that has no MS entry yet; keys already in MS keep their
        // current matrices.
        foreach (string key in MC.Keys.Where(key => MC[key] != null && !MS.ContainsKey(key)))
            MS[key] = MC[key].ToSparse(0, true);
        switch (anlTyp)
        {
            case EAnalysisType.FEK0CoupledConsolidation:
            case EAnalysisType.FEStressDeformation:
            case EAnalysisType.FEStressBeam:
            case EAnalysisType.FEStressConsolidation:
            case EAnalysisType.FEStressElastic:
            case EAnalysisType.FEConsolidation:
            case EAnalysisType.FEBeamConsolidation:

                // Bet is the transpose of "Be,σ", so its rows (Idr, Col, Cmp) are that matrix's
                // columns. MS["Be,σ"] is then replaced by the transpose of Bet.
                Sparse Bet = MS["Be,σ"].Transpose(true);
                MS["Be,σ"] = Bet.Transpose(true);
                // A row of B with no entries means the matching column of "Bd,ε" is empty; the
                // loop below tests this.
                Sparse B = MS["Bd,ε"].Transpose(true);
                // ..specification of constantly deforming elements 
                for (int i = 0; i < dfmFct.Length; i++)
                    if (dfmFct[i] != 0)
                        for (int j = Bet.Idr[i]; j < Bet.Idr[i + 1]; j++)
                            MC["Bd,ε"].Add(Bet.Cmp[j] * dfmFct[i], Bet.Col[j], i, -1, false);
                    else
                    {
                        // When dfmFct[i] is nonzero, every entry of row i of Bet is scaled by
                        // dfmFct[i] and added to MC["Bd,ε"] with indices Bet.Col[j] and i.
                        // Example: a factor of 2 and an entry of 0.5 at column 7 add 1.0. When the
                        // factor is zero, the row is copied unscaled only if B has nothing in row
                        // i, so existing entries are not overlaid.
                        if (B.Idr[i + 1] - B.Idr[i] == 0)
                            for (int j = Bet.Idr[i]; j < Bet.Idr[i + 1]; j++)
                                MC["Bd,ε"].Add(Bet.Cmp[j], Bet.Col[j], i, -1, false);
                    }
                // Raises the row count to at least that of "Be,σ"; for example, 40 and 42 give 42.
                // The rebuilt matrix then replaces the earlier MS entry.
                MC["Bd,ε"].NumRow = Math.Max(MC["Bd,ε"].NumRow, MC["Be,σ"].NumRow);
                MS["Bd,ε"] = MC["Bd,ε"].ToSparse(0, true);
                
                // The rebuilt deformation matrix is written only for the stress-type analyses that
                // reach this branch.
                if (stream != null && MS != null && MS["Bd,ε"] != null && !MS["Bd,ε"].IsEmpty)
                {
                    MS["Bd,ε"].Write(stream, "Deformation matrix BT", -1, -1);
                }
                break;
            default:
                break;
        }
        // Runs for every analysis type and discards all coordinate lists, so later Set* methods
        // must recreate the keys they use.
        MC.Clear();
    }

//---------------------------------------------Return Type: void
    internal void SetBoundary()
    {
        #region Velocity Boundary

        // Each boundary feature is assembled separately; the element type is read from the first
        // entry's element domain, so every feature must have at least one entry.
        foreach (D2Domain dom in Fem.Bnd.Keys)
        {
            foreach (SynevanFeature f in Fem.Bnd[dom].Keys)
            {
                EFEType etyp = (Fem.Bnd[dom][f].First().Elt.Dom as D2Domain).FEType;
                // The assembly type selects the dof map and the Fem.Dfm entry passed to
                // FormBoundary.
                EFEType feTyp = FElement.TypAsm[etyp];
                DateTime Time = DateTime.Now;
                // Adds to the boundary matrices in MC and to both load stores, RBE and RBB.
                G2FEBoundaryStatic.FormBoundary(this, MC, RBE, RBB, dom, f, etyp, FENode.Dof[feTyp], Fem.Dfm[feTyp], Info);
                if (stream != null && MC.ContainsKey("Be,σ") && MC["Be,σ"] != null)
                {
                    Sparse M = MC["Be,σ"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "matrix BE(σ) after " + f.ToString(), -1, -1);

                }
                if (stream != null && MC.ContainsKey("Bb,u") && MC["Bb,u"] != null)
                {
                    Sparse M = MC["Bb,u"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "matrix BB(u) after " + f.ToString(), -1, -1);
                }
                // As with the equilibrium dumps, these show the running total after each feature.
                if (stream != null && MC.ContainsKey("Bb,h") && MC["Bb,h"] != null)
                {
                    Sparse M = MC["Bb,h"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "matrix BB(h) after " + f.ToString(), -1, -1);

                }
            }
        }
        switch (anlTyp)
        {
            // In flow analyses the listed boundary nodes get zero "Sˢ", and CST3 joints in edge
            // domains add terms to MC["Ae,h"], which SetFlow must already have created.
            case EAnalysisType.FEFlow:

                // ..Static Subsoil Boundaries
                foreach (Type t in NodBC.Keys.Where(bc => bc == typeof(WaterTable) || bc == typeof(FlowBC) || bc == typeof(Support)))
                {
                    foreach (int str in NodBC[t].Keys)
                        Analysis.Var["Sˢ"][str] = 0;
                }
                foreach (D2Domain dom in Fem.Elt.Keys.Where(d => d.Shp is Edge))
                {
                    foreach (EFEType femTyp in Fem.Elt[dom].Keys.Where(f => f == EFEType.CST3))
                    {
                        G2FElementStatic.FormFlowJoint(this, MC["Ae,h"], dom, femTyp);
                        if (stream != null && MC.ContainsKey("Ae,h") && MC["Ae,h"] != null)
                        {
                            Sparse M = MC["Ae,h"].ToSparse(-1);
                            if (M != null && !M.IsEmpty) M.Write(stream, "Flow matrix BE after " + femTyp, -1, -1);

                        }
                    }
                }
                break;
        }
        #endregion

    }

    //---------------------------------------------Return Type: void
    internal void SetElastic(EAnalysisPhase anlPhs)
    {
        // An existing "C,σ" list is cleared and resized to DISP by DISP rather than rebuilt;
        // "Cn,σ" and "STC,σ" are assumed to be present with it.
        if (MC.ContainsKey("C,σ") && MC["C,σ"] != null)
        {
            MC["C,σ"].Clear();
            MC["C,σ"].NumRow = Fem.TotDof[EFEDofType.DISP];
            MC["C,σ"].NumCol = Fem.TotDof[EFEDofType.DISP];

            MC["Cn,σ"].Clear();
            MC["Cn,σ"].NumRow = Fem.TotDof[EFEDofType.DISP];
            MC["Cn,σ"].NumCol = Fem.TotDof[EFEDofType.DISP];

            MC["STC,σ"].Clear();
            MC["STC,σ"].NumRow = Fem.TotDof[EFEDofType.DISP];
            MC["STC,σ"].NumCol = Fem.TotDof[EFEDofType.DISP];
        }
        else
        {
            MC["C,σ"] = new CoordList(Fem.TotDof[EFEDofType.DISP], Fem.TotDof[EFEDofType.DISP]);
            MC["Cn,σ"] = new CoordList(Fem.TotDof[EFEDofType.DISP], Fem.TotDof[EFEDofType.DISP]);
            MC["STC,σ"] = new CoordList(Fem.TotDof[EFEDofType.DISP], Fem.TotDof[EFEDofType.DISP]);
        }

        // Reset so each call starts from zero; FormElastic adds to both values through ref.
        Cnorm = 0.0;
        Hnorm = 0.0;

        // Domains are visited from level Fem.Mesh.Dim down to 0; with Dim 2 the order is levels 2,
        // 1, 0.
        for (int lvl = Fem.Mesh.Dim; lvl >= 0; lvl--)
        {
            foreach (D2Domain dom in Fem.Elt.Keys.Where(d => d.Lvl == lvl))
            {
                // Only element types whose assembly type has DISP dofs contribute.
                foreach (EFEType femTyp in Fem.Elt[dom].Keys.Where(f => FENode.Dof[FElement.TypAsm[f]].ContainsKey(EFEDofType.DISP)))
                {
                    #region Elastic Matrix Assembly
                    DateTime Time = DateTime.Now;
                    G2FElementStatic.FormElastic(this, MC["C,σ"], MC["Cn,σ"], MC["STC,σ"], dom, femTyp, Info, anlPhs, ref Cnorm, ref Hnorm);
                    if (stream != null && MC.ContainsKey("C,σ") && MC["C,σ"] != null)
                    {
                        Sparse M = MC["C,σ"].ToSparse(-1);
                        if (M != null && !M.IsEmpty) M.Write(stream, "Elastic matrix DE after " + femTyp, -1, -1);

                    }
		            if (stream != null && MC.ContainsKey("Cn,σ") && MC["Cn,σ"] != null)
		            {
		                Sparse M = MC["Cn,σ"].ToSparse(-1);
		                if (M != null && !M.IsEmpty) M.Write(stream, "Elastic matrix DT after " + femTyp, -1, -1);
		
		            }
		            if (stream != null && MC.ContainsKey("STC,σ") && MC["STC,σ"] != null)
		            {
		                Sparse M = MC["STC,σ"].ToSparse(-1);
		                if (M != null && !M.IsEmpty) M.Write(stream, "Elastic ST transformation matrix STC after " + femTyp, -1, -1);
		
		            }
                    #endregion
                }
            }
        }

        // Creep strains are integrated only when "∆εᶜ" exists, and the result replaces any earlier
        // "∫∆εᶜ".
        if (Analysis.Var.ContainsKey("∆εᶜ"))
        {
            // ...Form Integrated Creep Strains in Local frame
            Analysis.Var["∫∆εᶜ"] = G2FElementStatic.IntegrateStrain(this, Analysis.Var["∆εᶜ"]);
            if (stream != null)
                Analysis.Var["∫∆εᶜ"].Write(stream, "Vector of integratd Creep Strains", -1, -1);
        }
        // For example, an accumulated 16 becomes 4, while FEStressBeam keeps 16.
        Cnorm = (anlTyp == EAnalysisType.FEStressBeam ? Cnorm : Math.Sqrt(Cnorm));
        Hnorm = (anlTyp == EAnalysisType.FEStressBeam ? Hnorm : Math.Sqrt(Hnorm));

        // Each list is converted and then removed from MC, so SetDeformation finds nothing left to
        // convert for these keys.
        if (MC.ContainsKey("C,σ") && MC["C,σ"] != null) MS["C,σ"] = MC["C,σ"].ToSparse(0, true);
        if (MC.ContainsKey("Cn,σ") && MC["Cn,σ"] != null) MS["Cn,σ"] = MC["Cn,σ"].ToSparse(0, true);
        if (MC.ContainsKey("STC,σ") && MC["STC,σ"] != null) MS["STC,σ"] = MC["STC,σ"].ToSparse(0, true);

        MC.Remove("C,σ");
        MC.Remove("Cn,σ");
        MC.Remove("STC,σ");
    }

    //---------------------------------------------Return Type: void
    internal void SetK0(EAnalysisPhase anlPhs)
    {
        // Unlike SetElastic, new lists are always created, and any earlier K0 lists are replaced.
        MC["K0,σ"] = new CoordList(Fem.TotDof[EFEDofType.DISP], Fem.TotDof[EFEDofType.DISP]);
        MC["K0n,σ"] = new CoordList(Fem.TotDof[EFEDofType.DISP], Fem.TotDof[EFEDofType.DISP]);
        MC["STK0,σ"] = new CoordList(Fem.TotDof[EFEDofType.DISP], Fem.TotDof[EFEDofType.DISP]);

        foreach (D2Domain dom in Fem.Elt.Keys)
        {
            foreach (EFEType femTyp in Fem.Elt[dom].Keys.Where(f => FENode.Dof[FElement.TypAsm[f]].ContainsKey(EFEDofType.DISP)))
            {
                DateTime Time = DateTime.Now;
                #region Creep (and Elastic Prestress) Assembly
                // The material of the first element stands for every element of this domain and
                // type.
                Material mat = Fem.Elt[dom][femTyp][0].Mat;
                object obj = mat.GetParameterValue("InitialConditions", null, true);

                // Decision order: a weightless material uses EINPUT; otherwise an explicit
                // "InitialConditions" value is used; otherwise a "K0" parameter selects COEFF;
                // with neither, EINPUT is used.
                if (!mat.HasWeight())
                    obj = EInitialConditions.EINPUT;
                else if (obj != null) obj = (EInitialConditions)obj;
                else if (mat.GetParameterValue("K0", null, true) != null) obj = EInitialConditions.COEFF;
                else obj = EInitialConditions.EINPUT;
                switch ((EInitialConditions)obj)
                {
                    case EInitialConditions.COEFF:
                        G2FElementStatic.FormK0(this, MC["K0,σ"], MC["K0n,σ"], MC["STK0,σ"], dom, femTyp, FENode.Dof[FElement.TypAsm[femTyp]][EFEDofType.DISP], Info, anlPhs);
                        break;
                    case EInitialConditions.EINPUT:
                        // LinearK0 can only turn false. It stays true only while every EINPUT
                        // material is linear elastic and stationary for the mesh's dimensionality.
                        Analysis.LinearK0 &= mat.LinearElastic() && mat.StationaryEP(Analysis.Fem.Info.Dimensionality);

                        // The norms go into temporaries so that Cnorm and Hnorm from SetElastic
                        // are left unchanged.
                        double tempCnorm = 0.0, tempHnorm = 0.0;
                        G2FElementStatic.FormElastic(this, MC["K0,σ"], MC["K0n,σ"], MC["STK0,σ"], dom, femTyp, Info, anlPhs, ref tempCnorm, ref tempHnorm);

                        break;
                }

                if (stream != null && MC.ContainsKey("K0,σ") && MC["K0,σ"] != null)
                {
                    Sparse M = MC["K0,σ"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "matrix KE after " + femTyp, -1, -1);

                }
                if (stream != null && MC.ContainsKey("K0n,σ") && MC["K0n,σ"] != null)
                {
                    Sparse M = MC["K0n,σ"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "matrix KT after " + femTyp, -1, -1);

                }
                if (stream != null && MC.ContainsKey("STK0,σ") && MC["STK0,σ"] != null)
                {
                    Sparse M = MC["STK0,σ"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "matrix STK0 after " + femTyp, -1, -1);
                }
                #endregion
            }
        }

        // Conversion followed by removal mirrors SetElastic and keeps SetDeformation from
        // converting these keys again.
        if (MC.ContainsKey("K0,σ") && MC["K0,σ"] != null) MS["K0,σ"] = MC["K0,σ"].ToSparse(0, true);
        if (MC.ContainsKey("K0n,σ") && MC["K0n,σ"] != null) MS["K0n,σ"] = MC["K0n,σ"].ToSparse(0, true);
        if (MC.ContainsKey("STK0,σ") && MC["STK0,σ"] != null) MS["STK0,σ"] = MC["STK0,σ"].ToSparse(0, true);

        MC.Remove("K0,σ");
        MC.Remove("K0n,σ");
        MC.Remove("STK0,σ");
    }
    //---------------------------------------------Return Type: void
    internal void SetFlow(bool update = false)
    {
        // ..Hydraulic Cohesions
        MC["Ae,h"] = new CoordList(Fem.TotDof[EFEDofType.FPWP], 0);
        // "Ae,h" starts with FPWP rows and zero columns; "Bd,q" spans FPWP rows by FLUX columns.
        MC["Bd,q"] = new CoordList(Fem.TotDof[EFEDofType.FPWP], Fem.TotDof[EFEDofType.FLUX]);

        // ..Assemble Element Contributions
        object obj = Info.GetValue("FluidPermeabilityFactor");
        // The factor defaults to 1000 when "FluidPermeabilityFactor" is not set.
        double fak = (obj != null ? (double)obj : 1000.0);
        // Starts at 1e-05 and rises to the largest factor times the kx/ky maximum over soil face
        // domains; for example, 1000 × 1e-07 gives 1e-04.
        double krefmin = 1e-05;
        foreach (D2Domain dom in Fem.Elt.Keys.Where(d => d.Shp is Face))
        {
            foreach (EFEType femTyp in Fem.Elt[dom].Keys)
            {
                Material m = dom.Shp.FeatureOfType<Solid>().Material;
                if (m.Category == EMaterialCategory.Soil)
                {
                    krefmin = Math.Max(krefmin, fak * m.GetParMax(dom.Shp.Bounds, new List<string>() { "kx", "ky" }));
                }
            }
        }

        // Only T3, Q4 and CST3 domains with FPWP dofs are assembled; Var["kˢ"] must exist, and
        // SetInitialState creates it for flow runs.
        foreach (D2Domain dom in Fem.Elt.Keys.Where(d => d.FEType == EFEType.T3 || d.FEType == EFEType.Q4 || d.FEType == EFEType.CST3))
        {
            foreach (EFEType femTyp in Fem.Elt[dom].Keys.Where(f => FElement.DofTyp[f].Contains(EFEDofType.FPWP)))
            {
                EFEType feTyp = FElement.TypAsm[femTyp];
                DateTime Time = DateTime.Now;
                #region Formulation
                // Fills only "Bd,q"; "Ae,h" is filled by the joint step in SetBoundary.
                G2FElementStatic.FormFlowSolid(this, MC["Bd,q"], Analysis.Var["kˢ"], dom, femTyp, FENode.Dof[feTyp], Info, krefmin);
                #endregion
                #region Output
                if (stream != null && MC.ContainsKey("Ae,h") && MC["Ae,h"] != null)
                {
                    Sparse M = MC["Ae,h"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "Flow matrix BE after " + femTyp, -1, -1);
                }
                if (stream != null && MC.ContainsKey("Bd,q") && MC["Bd,q"] != null)
                {
                    Sparse M = MC["Bd,q"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "Flow matrix BT after " + femTyp, -1, -1);
                }
                #endregion
            }
        }
    }

    //---------------------------------------------Return Type: void
    internal void SetConsolidation()
    {
        // ..Mechanical Cohesions
        MC["Ae,h"] = new CoordList(Fem.TotDof[EFEDofType.FPWP], 0);
        // Both hydraulic lists start with FPWP rows and zero columns; "Bd,q" spans FPWP rows by
        // FLUX columns.
        MC["Bb,h"] = new CoordList(Fem.TotDof[EFEDofType.FPWP], 0);
        MC["Bd,q"] = new CoordList(Fem.TotDof[EFEDofType.FPWP], Fem.TotDof[EFEDofType.FLUX]);

        //  ..Static Consolidation Cohesions
        MC["C,q"] = new CoordList(Fem.TotDof[EFEDofType.FPWP], 0);

        // ..Dissipation Matrix
        MC["k̂,q"] = new CoordList(0, 0);

        // ..Assemble Solid Element Contributions
        object obj = Info.GetValue("FluidPermeabilityFactor");
        // Uses the same permeability floor rule as SetFlow: the factor defaults to 1000 and the
        // floor starts at 1e-05.
        double fak = (obj != null ? (double)obj : 1000.0);
        double krefmin = 1e-05;
        foreach (D2Domain dom in Fem.Elt.Keys.Where(d => d.Shp is Face))
        {
            foreach (EFEType femTyp in Fem.Elt[dom].Keys)// select mechanical  face for reference
            {
                Material m = dom.Shp.FeatureOfType<Solid>().Material;
                if (m.Category == EMaterialCategory.Soil)
                {
                    krefmin = Math.Max(krefmin, fak * m.GetParMax(dom.Shp.Bounds, new List<string>() { "kx", "ky" }));
                }
            }
        }

        // Unlike SetFlow, only T3 domains contribute solid consolidation terms.
        foreach (D2Domain dom in Fem.Elt.Keys.Where(d => d.FEType == EFEType.T3))
        {
            foreach (EFEType femTyp in Fem.Elt[dom].Keys.Where(f => FElement.DofTyp[f].Contains(EFEDofType.FPWP)))
            {
                EFEType feTyp = FElement.TypAsm[femTyp];
                DateTime Time = DateTime.Now;
                #region Formulation
                // Fills the "C,q", "Bd,q" and "k̂,q" lists together for each element type.
                G2FElementStatic.FormConsolidationSolid(this, MC["C,q"], MC["Bd,q"], MC["k̂,q"], dom, femTyp, FENode.Dof[feTyp], Info, krefmin);
                #endregion
                #region Output
                if (stream != null && MC.ContainsKey("C,q") && MC["C,q"] != null)
                {
                    Sparse M = MC["C,q"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "Consolidation matrix C(q) after " + femTyp, -1, -1);
                }
                #endregion
            }
        }

        // CST3 joints in edge domains add to "Ae,h".
        foreach (D2Domain dom in Fem.Elt.Keys.Where(d => d.Shp is Edge))
        {
            foreach (EFEType femTyp in Fem.Elt[dom].Keys.Where(f => f == EFEType.CST3))
            {
                G2FElementStatic.FormConsolidationJoint(this, MC["Ae,h"], dom, femTyp);
                if (stream != null && MC.ContainsKey("Ae,h") && MC["Ae,h"] != null)
                {
                    Sparse M = MC["Ae,h"].ToSparse(-1);
                    if (M != null && !M.IsEmpty) M.Write(stream, "Consolidation matrix AE(h) after " + femTyp, -1, -1);

                }
            }
        }
    }

    //---------------------------------------------Return Type: void
    internal void SetInitialState(EMappingOption mapOption = EMappingOption.NONE)
    {
        // Missing variables are created at FPWP or FLUX size; existing ones are kept as they are,
        // whatever their length.
        Dictionary<string, double> Val = Analysis.Val;
        Dictionary<string, double[]> Var = Analysis.Var;
        switch (anlTyp)
        {
            case EAnalysisType.FEFlow:
                if (!Var.ContainsKey("hˢ"))
                    Var["hˢ"] = new double[Fem.TotDof[EFEDofType.FPWP]];
                if (!Var.ContainsKey("pˢ"))
                    Var["pˢ"] = Vec.Init(new double[Fem.TotDof[EFEDofType.FPWP]], -1);
                if (!Var.ContainsKey("kˢ"))
                    Var["kˢ"] = new double[Fem.TotDof[EFEDofType.FLUX]];
                if (!Var.ContainsKey("fˢ"))
                    Var["fˢ"] = new double[Fem.TotDof[EFEDofType.FLUX]];

                if (!Var.ContainsKey("Sˢ"))
                    Var["Sˢ"] = new double[Fem.TotDof[EFEDofType.FPWP]];
                if (!Var.ContainsKey("SSˢ"))
                    Var["SSˢ"] = new double[Fem.TotDof[EFEDofType.FPWP]];
                if (!Var.ContainsKey("yˢ"))
                    Var["yˢ"] = new double[Fem.TotDof[EFEDofType.FPWP]];

                MaterialParameterData mtpd = null;
                object obj = Info.GetValue("PWPscheme");
                // Falls back to the default scheme when "PWPscheme" is not set.
                EAutoUser pwpscheme = (obj != null ? (EAutoUser)obj : EAutoUser._default_);
                // Only the User scheme reads the "pwps" material parameter (EDT dependency);
                // otherwise mtpd stays null.
                if (pwpscheme == EAutoUser.User)
                {
                    obj = Info.GetProperty("pwps");
                    if (obj != null && (obj as SynevanProperty).PropertyType == typeof(MaterialParameter))
                        mtpd = (obj as SynevanProperty).InitAsMaterialParameter("pwps", Info, Analysis.run).Data[EMaterialParameterDependency.EDT];
                }
                // Unboxing requires "Gravity" to be set.
                double gam = (double)Info.GetValue("Gravity");
                foreach (EFEType femTyp in Fem.Nod.Keys.Where(f => Fem.Nod[f].ContainsKey(EFEDofType.FPWP)))
                {
                    foreach (G2FENode nod in Fem.Nod[femTyp][EFEDofType.FPWP])
                    {
                        Material m = (nod.Elt as G2FElement).Mat;
                        EDrainage dr = m.Drainage();
                        // Coordinates are divided by the length scale factor before parameter
                        // lookups.
                        double[] crd = Vec.Divide(nod.Crd, Tables.SclFct["Length"]);
                        // Water materials use their own Gamma at the node; others use the global
                        // gravity value.
                        double g = (m != null && m.Category == EMaterialCategory.Water ? (double)m.GetParameterValue("Gamma", crd) : gam);

                        Var["yˢ"][nod.Str] = nod.Crd[1];
                        // Head equals elevation unless the User scheme applies to a
                        // non-free-draining material, in which case h = y − p·L/g. Example: p 10,
                        // L 1, g 10 and y 5 give h 4.
                        Var["hˢ"][nod.Str] = (pwpscheme == EAutoUser.User && dr != EDrainage.Free ? -mtpd.GetValue(crd) * Tables.SclFct["Length"] / g + nod.Crd[1] : nod.Crd[1]); ;
                    }
                }
                break;

            case EAnalysisType.FEStressDeformation:
            case EAnalysisType.FEConsolidation:
            case EAnalysisType.FEStressConsolidation:
            case EAnalysisType.FEK0CoupledConsolidation:
            case EAnalysisType.FEBeamConsolidation:
            case EAnalysisType.FEStressElastic:
            case EAnalysisType.FEStressBeam:

                // RF defaults to 1 and is not reset when already present.
                if (!Val.ContainsKey("RF"))
                    Val["RF"] = 1.0;

                // Hardening is synced from "σ′ᵢ" under DISPLACEMENT mapping and from "σ′ₒ" under
                // BANDWIDTH mapping.
                if (mapOption == EMappingOption.DISPLACEMENT || mapOption == EMappingOption.BANDWIDTH)
                {
                    if (Analysis.Hardening)
                        G2Extensions.SyncVars("sync hardening", Fem, this, true, (mapOption == EMappingOption.DISPLACEMENT ? Var["σ′ᵢ"] : Var["σ′ₒ"]));

                    if (Analysis.MaterialChange && Var.ContainsKey("Cᵢ·σ′ᵢ"))
                    {
                        //..Form Integrated Strains in Local frame
                        if (stream != null)
                            Var["Cᵢ·σ′ᵢ"].Write(stream, "Vector of initial Strains", -1, -1);

                        // Integrates the strain vector only after a material change, and only when
                        // "Cᵢ·σ′ᵢ" exists.
                        Var["∫Cᵢ·σ′ᵢ"] = G2FElementStatic.IntegrateStrain(this, Var["Cᵢ·σ′ᵢ"]);
                        if (stream != null)
                            Var["∫Cᵢ·σ′ᵢ"].Write(stream, "Vector of initial integrated Strains", -1, -1);

                    }


                // ..Assign Current as Previous to Store Solution Vars
                    if (mapOption == EMappingOption.DISPLACEMENT)
                    {

                        // With DISPLACEMENT mapping, every ᵢ key is copied into its ₒ form, such
                        // as "σ′ᵢ" into "σ′ₒ", and the target is reallocated when its length
                        // differs.
                        foreach (string k in Var.Keys.Where(k => k.Contains("ᵢ")).ToList())
                        {
                            string kp = k.Replace("ᵢ", "ₒ");
                            if (!Var.ContainsKey(kp) || Var[kp].Length != Var[k].Length)
                                Var[kp] = new double[Var[k].Length];
                            Var[kp] = Var[k].CopyTo(Analysis.Var[kp]);
                        }
                    }
                    if (stream != null && Var.ContainsKey("σ′ᵢ"))
                    {
                        Var["σ′ᵢ"].Write(stream, "Vector of initial Stresses", -1, -1);
                    }
                    if (stream != null && Var.ContainsKey("pₑᵢ"))
                    {
                        Var["pₑᵢ"].Write(stream, "Vector of initial EPWP", -1, -1);
                    }
                }

                // Runs for every mapping option after the step above, copying each ₒ key into its
                // unsuffixed key, such as "uₒ" into "u". With DISPLACEMENT mapping, the values
                // just copied from the ᵢ keys therefore reach the unsuffixed keys too.
                foreach (string k in Var.Keys.Where(k => k.Contains("ₒ")).ToList())
                {
                    string ks = k.Replace("ₒ", "");
                    if (!Var.ContainsKey(ks) || Var[ks].Length != Var[k].Length)
                        Var[ks] = new double[Var[k].Length];
                    Var[ks] = Var[k].CopyTo(Analysis.Var[ks]);
                }

                // "R" is rebuilt from "Rᵢ" only when it is missing or a different length;
                // otherwise it keeps its values.
                if (Var.ContainsKey("Rᵢ"))
                {
                    if (!Var.ContainsKey("R") || Var["R"].Length != Var["Rᵢ"].Length)
                    {
                        Var["R"] = new double[Var["Rᵢ"].Length];
                        Var["R"] = Var["Rᵢ"].CopyTo(Analysis.Var["R"]);
                    }  
                }

                // Node arrays are sized FENode.IDs[DISP] + 1 so the highest ID is a valid index;
                // an ID count of 99 gives 100 entries.
                if (!Var.ContainsKey("Sˢe"))
                    Var["Sˢe"] = new double[FENode.IDs[EFEDofType.DISP] + 1];
                if (!Var.ContainsKey("G"))
                    Var["G"] = new double[FENode.IDs[EFEDofType.DISP] + 1];
                if (Analysis.Hardening && !Var.ContainsKey("H"))
                    Var["H"] = new double[FENode.IDs[EFEDofType.DISP] + 1];
                // "K" and "E" exist only for analyses that are not linear elastic.
                if (!Analysis.LinearElastic && !Var.ContainsKey("K"))
                    Var["K"] = new double[FENode.IDs[EFEDofType.DISP] + 1];
                if (!Analysis.LinearElastic && !Var.ContainsKey("E"))
                    Var["E"] = new double[FENode.IDs[EFEDofType.DISP] + 1];
                if (Analysis.Creep && !Var.ContainsKey("Creep"))
                    Var["Creep"] = new double[FENode.IDs[EFEDofType.DISP] + 1];
                break;
        }   
    }

//---------------------------------------------Return Type: void
    internal void SetInitialStateK0g(EAnalysisPhase anlPhs)
    {
        // "u", "ε", "εᵖ" and "εᵉ" must already exist, because they are zeroed in place.
        Dictionary<string, double[]> Var = Analysis.Var;
        G2Extensions.SyncVars("init hardening", Analysis.Fem, Analysis.Assemble, true, Var["σ′"]);
        Vec.Init(Var["u"], 0);
        Vec.Init(Var["ε"], 0);
        Vec.Init(Var["εᵖ"], 0);
        Vec.Init(Var["εᵉ"], 0);

        // The stress is saved into "σ′ₒ" before SetElastic rebuilds the compliance matrices.
        Var["σ′ₒ"] = Var["σ′"].CopyTo(Var["σ′ₒ"]);
        SetElastic(anlPhs);
        // The initial strain is the product of the rebuilt "Cn,σ" and the current stress.
        Var["Cᵢ·σ′ᵢ"] = MS["Cn,σ"].MultV(Var["σ′"]);
        if (stream != null && Var.ContainsKey("Cᵢ·σ′ᵢ"))
            Var["Cᵢ·σ′ᵢ"].Write(stream, "Vector of initial Strains in " + anlPhs, -1, -1);

        if (!Var.ContainsKey("C·σ′")) Var["C·σ′"] = new double[Var["Cᵢ·σ′ᵢ"].Length];
         Var["C·σ′"] = Var["Cᵢ·σ′ᵢ"].CopyTo(Var["C·σ′"]);

        // ..Assign Past as Current to Store Solution Vars
        if (anlPhs != Analysis.Analyses[anlTyp].Last())
        {
            // Except in the last phase, "rₒ" is taken from "r", and then each ₒ key has its
            // unsuffixed value copied into the ᵢ form; for example, "σ′ₒ" leads to "σ′" being
            // copied into "σ′ᵢ". The unsuffixed key must exist for every ₒ key.
            if (Var.ContainsKey("r")) Var["rₒ"] = new double[Var["r"].Length];
            if (Var.ContainsKey("r")) Var["rₒ"] = Var["r"].CopyTo(Var["rₒ"]);

            foreach (string k in Var.Keys.Where(k => k.Contains("ₒ")).ToList())
            {
                string ki = k.Replace("ₒ", "");
                string kp = k.Replace("ₒ", "ᵢ");

                if (!Var.ContainsKey(kp) || Var[kp].Length != Var[k].Length)
                    Var[kp] = new double[Var[k].Length];
                Var[kp] = Var[ki].CopyTo(Analysis.Var[kp]);
            }

            // "Rᵢ" is created from "R" only when it is missing.
            if (!Var.ContainsKey("Rᵢ") && Var.ContainsKey("R"))
            {
                Var["Rᵢ"] = new double[Var["R"].Length];
                Var["Rᵢ"] = Var["R"].CopyTo(Var["Rᵢ"]);
            }
        }

        // Integrated initial strains are formed for FEStressDeformation, or under the TOTAL strain
        // option for beam, consolidation, beam-consolidation and elastic analyses.
        if (Analysis.Type == EAnalysisType.FEStressDeformation || (Analysis.StrainOption == EStrainOption.TOTAL && (anlTyp == EAnalysisType.FEStressBeam || anlTyp == EAnalysisType.FEConsolidation || anlTyp == EAnalysisType.FEBeamConsolidation || anlTyp == EAnalysisType.FEStressElastic)))
        {
            if (!Var.ContainsKey("∫Cᵢ·σ′ᵢ"))
            {
                Var["∫Cᵢ·σ′ᵢ"] = new double[Var["σ′"].Length];
            }
            // For FEStressBeam with time scope LE the result is (C·σ′)·STC; otherwise it is
            // ((C·σ′)·C)·STC, using vector-by-matrix products.
            Var["∫Cᵢ·σ′ᵢ"] = SparseExtensions.MultM(Analysis.Type == EAnalysisType.FEStressBeam && Analysis.TimeScope == ETimeScope.LE ? MS["C,σ"].MultV(Var["σ′"]) : SparseExtensions.MultM(MS["C,σ"].MultV(Var["σ′"]), MS["C,σ"]), MS["STC,σ"]);

            if (stream != null)
                Var["∫Cᵢ·σ′ᵢ"].Write(stream, "Vector of initial integrated Strains in " + anlPhs, -1, -1);

        }
        if (stream != null)
            Var["σ′"].Write(stream, "Vector of initial Stresses in " + anlPhs, -1, -1);

        object obj = Info.GetValue("TimeScope");
        // TimeScope is read after the product above, so that line uses the value already set; it
        // defaults to LE.
        Analysis.TimeScope = (obj != null ? (ETimeScope)obj : ETimeScope.LE);
    }

//---------------------------------------------Return Type: void
    internal void UpdateInitialState()
    {
        Dictionary<string, double[]> Var = Analysis.Var;
        switch (anlTyp)
        {
            case EAnalysisType.FEStressDeformation:
            case EAnalysisType.FEConsolidation:
            case EAnalysisType.FEBeamConsolidation:
            case EAnalysisType.FEStressConsolidation:
            case EAnalysisType.FEK0CoupledConsolidation:
            case EAnalysisType.FEStressElastic:
            case EAnalysisType.FEStressBeam:
                
                // Each vector is renewed to the row count of MS["Bd,ε"]; "∑∆u" passes an explicit
                // fill value of 0.
                if (Var.ContainsKey("uᵢ"))
                    Var["uᵢ"] = Vec.ReNew(Var["uᵢ"], MS["Bd,ε"].NumRow);
                if (Var.ContainsKey("uₒ"))
                    Var["uₒ"] = Vec.ReNew(Var["uₒ"], MS["Bd,ε"].NumRow);

                if (Var.ContainsKey("u"))
                    Var["u"] = Vec.ReNew(Var["u"], MS["Bd,ε"].NumRow);
                if (Var.ContainsKey("∑∆u"))
                    Var["∑∆u"] = Vec.ReNew(Var["∑∆u"], MS["Bd,ε"].NumRow, 0);
                break;
        }

        // ..Update Global Variables that need update
        if (Analysis.MaterialChange || Analysis.StrainOption == EStrainOption.TOTAL)
            if (MS.ContainsKey("STC,σ") && Var.ContainsKey("∫Cᵢ·σ′ᵢ"))
                Var["∫Cᵢ·σ′ᵢ"] = Var["∫Cᵢ·σ′ᵢ"].MultM(MS["STC,σ"]);
    }

//---------------------------------------------Return Type: void
    public void FormVars(Dictionary<string, double[]> Var, Dictionary<string, double> Val, Dictionary<object, double> Par, EAnalysisType anlTyp, EAnalysisPhase anlPhs, EScalingAction action = EScalingAction.Descale)
    {
        // The "ReductionOption" value read below decides whether the reduction factor is applied
        // during filling.
        G2FEM t = Fem;
        EDimensionality dim = t.Info.Dimensionality;

        object obj = Info.GetValue("ReductionOption");
        EFECode fec = t.Info.ElementCode;
        ETimeScope scp = Analysis.TimeScope;
        Dictionary < EFEType, Dictionary<EFEDofType, List<G2FENode>>> Nod = t.Nod;
        List<string> proc = null;
        switch (anlTyp)
        {
            // Flow: "pˢᵢ" and "hˢ" are scaled at every FPWP node, then the steps below run in a
            // fixed order that begins with pore pressures from heads and ends with the pressure
            // band.
            case EAnalysisType.FEFlow:

                proc = new List<string>() { "pˢᵢ", "hˢ" };

                foreach (EFEType f in Nod.Keys)
                {
                    EFEType FE = FElement.TypAsm[f];
                    if (Nod[f].ContainsKey(EFEDofType.FPWP))
                        foreach (G2FENode nd in Nod[f][EFEDofType.FPWP])
                            nd.ScaleVars(Var, proc, FE, fec, EFEDofType.FPWP, Tables.SclFct, action);
                }
                Var["pˢ"] = this.SetPorePressures(Var["pˢ"], Var["hˢ"], true);
                this.FormFluxes();

                this.FinalisePorePressures();

                this.SetPressureForce();
                this.FormEffectiveWeights(action);
                this.SetPressureBand();

                break;
            case EAnalysisType.FEStressDeformation:
            case EAnalysisType.FEConsolidation:
            case EAnalysisType.FEStressConsolidation:
            case EAnalysisType.FEStressElastic:
            case EAnalysisType.FEStressBeam:
            case EAnalysisType.FEBeamConsolidation:
            case EAnalysisType.FEK0CoupledConsolidation:

                // Fresh arrays are created on every call, so earlier yield and multiplier values
                // are discarded.
                Var["f(σ′)"] = new double[FENode.IDs[EFEDofType.DISP] + 1];
                Var["λ"] = new double[FENode.IDs[EFEDofType.DISP] + 1];
				this.CheckBC();

                // When "∆uᴷᴼ" exists, the displacement and strain vectors are removed before the
                // nodes are filled.
                if (Var.ContainsKey("∆uᴷᴼ"))
                {
                    Var.Remove("∑∆u");
                    Var.Remove("∆u");
                    Var.Remove("u");
                    Var.Remove("ε");
                    Var.Remove("εᵖ");
                    Var.Remove("εᵉ");
                }

                foreach (EFEType feType in Nod.Keys) 
                {
                    EFEType FE = FElement.TypAsm[feType];
                    // The strength-reduction option comes from the AssociatedSROption attribute on
                    // this element type's enum member.
                    ESROption rfMod = Numeric.Extensions.FirstAttribute<AssociatedSROption>(feType.GetType().GetField(feType.ToString())).SROption;
                    // rff is 1/RF only when the reduction option matches this element type and the
                    // phase is RFPT; RF 1.25 gives 0.8, and 1 is used otherwise.
                    double rff = (obj != null && rfMod == (ESROption)obj && anlPhs == EAnalysisPhase.RFPT ? 1 / Val["RF"] : 1);
                    foreach (EFEDofType dof in Nod[feType].Keys)
                    {
                        proc = null;
                        // Selects the variables to scale and fill for each dof type, adding ₒ or ᵢ
                        // variants only when present; other dof types are skipped.
                        switch (dof)
                        {
                            case EFEDofType.DISP:
                                proc = new List<string>() { "σ′ᵢ", "σ′" };
                                if (Var.ContainsKey("σ′ₒ")) proc.Add("σ′ₒ");
                                break;
                            case EFEDofType.RROT:
                                proc = new List<string>() { "R" };
                                if (Var.ContainsKey("Rᵢ")) proc.Add("Rᵢ");
                                break;
                            case EFEDofType.FPWP:
                                proc = new List<string>() { "pₑᵢ", "pₑ" };
                                if (Var.ContainsKey("pₑₒ")) proc.Add("pₑₒ");
                                break;
                            case EFEDofType.VINT:
                                proc = new List<string>() { "u", "∆u" };
                                if (Var.ContainsKey("uₒ")) proc.Add("uₒ");
                                if (Var.ContainsKey("∑∆u")) proc.Add("∑∆u");
                                if (Var.ContainsKey("∆uᴷᴼ")) proc.Add("∆uᴷᴼ");
                                break;
                        }
                        if (proc != null)
                            foreach (G2FENode nd in Nod[feType][dof])
                            {
                                nd.ScaleVars(Var, proc, FE, fec, dof, Tables.SclFct, action);
                                nd.FillVars(Fem, Var, Par, dim, FE, fec, dof, scp, anlTyp, anlPhs, Tables.SclFct, rff, Info);
                            }
                    }
                }
                // Total stress starts as a copy of the effective stress at DISP size.
                Var["σ"] = new double[Fem.TotDof[EFEDofType.DISP]];
                Var["σ"] = Var["σ′"].CopyTo(Var["σ"]);
                if (Var.ContainsKey("σ′ᵢ"))
                {
                    Var["σᵢ"] = new double[Fem.TotDof[EFEDofType.DISP]];
                    Var["σᵢ"] = Var["σ′ᵢ"].CopyTo(Var["σᵢ"]);
                }

                // The product of the equilibrium matrix and the stress is stored for later
                // residual use.
                Var["Be·σ′"] = MS["Be,σ"].MultV(Var["σ′"]);

                if (Var.ContainsKey("∑∆u"))
                {
                    // Assigning the array makes "∆u" refer to the same array as "∑∆u", not a copy.
                    Var["∆u"] = Var["∑∆u"];
                }
                // The mobilized volume is found with a threshold of 0.001.
                this.FindMobilizedVolume(Var, Val, 0.001);
                this.FindMaxForces(Var, Val);
                           
                if (Var.ContainsKey("u"))
                    Val["uᵗᵒᵗ"] = G2Extensions.FindMaxDisplacement(Var["u"], Fem, true, true);

                if (Var.ContainsKey("∆uᴷᴼ"))
                    Vec.Divide(Var["∆uᴷᴼ"], G2Extensions.FindMaxDisplacement(Var["∆uᴷᴼ"], Analysis.Fem, true, true));

                // Dissipation is formed only when T3 element IDs exist and a stress vector is
                // present.
                if (Telmeza.Fem.FElement.IDs.ContainsKey(EFEType.T3) && Var.ContainsKey("σ′"))
                    this.FormDissipation(Var, Val);


                switch (anlTyp)
                {
                    // Stress deformation drops displacements and strains, then rebuilds the
                    // elastic matrices to form the initial strain.
                    case EAnalysisType.FEStressDeformation:
                        Var.Remove("∆u");
                        Var.Remove("u");
                        Var.Remove("ε");
                        Var.Remove("εᵖ");
                        Var.Remove("εᵉ");
                        SetElastic(anlPhs);
                        Var["C·σ′"] = MS["Cn,σ"].MultV(Var["σ′"]);
                        if (stream != null)
                            Var["C·σ′"].Write(stream, "Vector of initial Strains in FormVars", -1, -1);
                        break;

                    case EAnalysisType.FEK0CoupledConsolidation:
                    case EAnalysisType.FEStressConsolidation:

                        // Displacements and strains are scaled by the peak displacement when it
                        // exceeds 1e-16; for example, 0.01 over 0.02 gives 0.5.
                        if (Val["uᵗᵒᵗ"] > 1e-16)
                        {
                            if (Var.ContainsKey("u"))
                                Var["u"] = Vec.Divide(Var["u"], Val["uᵗᵒᵗ"]);
                            if (Var.ContainsKey("ε"))
                                Var["ε"] = Vec.Divide(Var["ε"], Val["uᵗᵒᵗ"]);
                        }
                        break;

                    case EAnalysisType.FEStressBeam:
                    case EAnalysisType.FEStressElastic:
                    case EAnalysisType.FEBeamConsolidation:
                    case EAnalysisType.FEConsolidation:
                        // For linear elastic analyses the compliance matrices are not rebuilt
                        // here.
                        if (!Analysis.LinearElastic)
                        {
                            SetElastic(anlPhs);
                            Var["C·σ′"] = MS["Cn,σ"].MultV(Var["σ′"]);
                            if (stream != null)
                                Var["C·σ′"].Write(stream, "Vector of initial Strains in FormVars", -1, -1);
                        }
                        break;
                }      
                break;
        }
    }
    //---------------------------------------------Return Type: Boolean
    bool IsReactionSet(int c)
    {
        // Column c counts as set when its "rᶜᵒᶫ" entry differs from double.MinValue; the key must
        // exist in RBB.
        return (RBB["rᶜᵒᶫ"][c] != double.MinValue ? true : false);
    }
}
}
